/*
 * Shows an update message with one button that opens the given address through the shell and one
 * that closes the form.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace ZenveNix
{
    public partial class UpdateForm : Window
    {
        private readonly string _url;

        public UpdateForm(string message, string url)
        {
            InitializeComponent();
            MessageText.Text = message;
            _url = url;
        }

        private void Website_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The address is opened by the shell's default handler; launch failures are
                // ignored and the form stays open.
                Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
