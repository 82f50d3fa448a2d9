/*
 * Asks what to do with unsaved text when closing. Each button records an UnsavedChoice and ends
 * the modal dialog, and the caller reads Result after ShowDialog returns.
 */
using System.Windows;

namespace ZenveNix
{
    public enum UnsavedChoice { Save, SaveAs, Skip, Cancel }

    public partial class UnsavedChangesDialog : Window
    {
        /// <summary>
        /// Cancel is the default, so closing the dialog without a button keeps the main window
        /// open.
        /// </summary>
        public UnsavedChoice Result { get; private set; } = UnsavedChoice.Cancel;

        public UnsavedChangesDialog()
        {
            InitializeComponent();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChoice.Save;
            DialogResult = true;
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChoice.SaveAs;
            DialogResult = true;
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChoice.Skip;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Result = UnsavedChoice.Cancel;
            DialogResult = false;
        }
    }
}
