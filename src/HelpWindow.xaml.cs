/*
 * Shows the bundled help page in a WebView2 window with a light or dark theme. The constructor
 * sets the background and disposal, then starts setup that waits for the browser core, maps a host
 * to the web folder and navigates.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ZenveNix
{
    public partial class HelpWindow : Window
    {
        public HelpWindow(CoreWebView2Environment env, bool isDark)
        {
            InitializeComponent();
            // Dark uses RGB 15,19,30, shown until the page paints.
            Viewer.DefaultBackgroundColor = isDark ? System.Drawing.Color.FromArgb(15, 19, 30) : System.Drawing.Color.White;
            Closed += (s, e) => Viewer.Dispose();
            // Not awaited, so the constructor returns before navigation.
            InitializeViewerAsync(env, isDark);
        }

        private async void InitializeViewerAsync(CoreWebView2Environment env, bool isDark)
        {
            // CoreWebView2 is null until this completes.
            await Viewer.EnsureCoreWebView2Async(env);
            string webRoot = Path.Combine(AppContext.BaseDirectory, "web");
            Viewer.CoreWebView2.SetVirtualHostNameToFolderMapping("app.local", webRoot, CoreWebView2HostResourceAccessKind.Allow);
            Viewer.CoreWebView2.Navigate("https://app.local/help.html?theme=" + (isDark ? "dark" : "light"));
        }
    }
}
