/*
 * Hosts a Markdown editor page in a WebView2 control and drives it from the window. File, find,
 * theme, undo and navigation commands go to the page as script calls on window functions. The page
 * answers with string web messages such as ready, split:, find: and cmd:. Nothing is sent until
 * the ready message sets _editorReady. _savedContent holds the text as last loaded or saved, so
 * closing can detect unsaved edits. Closing is deferred: the first close is cancelled and changes
 * are confirmed, then the browser is disposed, and the app shuts down once the browser process
 * exits so its data folder can be deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace ZenveNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The settings files sit in the application's base directory, so all users of this install
        /// share them.
        /// </summary>
        private readonly string _recentStorePath = Path.Combine(AppContext.BaseDirectory, "recent.json");
        /// <summary>
        /// Browser data folder given to the WebView2 environment; it is deleted after the browser
        /// process exits during shutdown.
        /// </summary>
        private readonly string _userDataFolder = Path.Combine(AppContext.BaseDirectory, "ZenveNix.exe.WebView2");
        private readonly string _splitStorePath = Path.Combine(AppContext.BaseDirectory, "split.json");
        private readonly string _themeStorePath = Path.Combine(AppContext.BaseDirectory, "theme.json");
        /// <summary>
        /// Upper bound on _recent; AddRecent trims any entries beyond it.
        /// </summary>
        private const int MaxRecent = 10;

        /// <summary>
        /// Theme dictionary currently merged into the application resources, kept so the next
        /// switch can remove it before adding the new one.
        /// </summary>
        private ResourceDictionary _themeDict;
        private CoreWebView2Environment _env;
        /// <summary>
        /// Set once the close flow is confirmed; it lets the later OnClosing pass through and lets
        /// the browser-exit handler shut the app down.
        /// </summary>
        private bool _closing;
        private string _currentFile;
        /// <summary>
        /// First existing path from the command line; it is opened when the page reports ready and
        /// then cleared.
        /// </summary>
        private string _startupFile;
        private List<string> _recent = new List<string>();
        /// <summary>
        /// Editor text as of the last new, open or save; it is compared with the live text on close
        /// to detect unsaved changes.
        /// </summary>
        private string _savedContent;
        /// <summary>
        /// Stays false until the page posts "ready"; every script call checks it, so commands
        /// before then are skipped.
        /// </summary>
        private bool _editorReady;
        /// <summary>
        /// Fraction of the width given to the first pane. LoadSplit clamps stored values to 0.15 to
        /// 0.85, while values posted by the page are stored as sent.
        /// </summary>
        private double _splitRatio = 0.5;
        private bool _isDark = true;

        public MainWindow()
        {
            // The saved theme is read and its dictionary merged before InitializeComponent, so
            // controls are created with that theme's resources in place.
            LoadTheme();
            ApplyChromeTheme();
            InitializeComponent();
            _startupFile = GetStartupFile();
            LoadRecent();
            LoadSplit();
            UpdateThemeButton();
            Editor.DefaultBackgroundColor = EditorBackColor();
            // This async void returns at its first await, so the constructor finishes while the
            // browser starts up.
            InitializeEditorAsync();
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // When CheckExpiry returns true the window closes and no update check runs.
            if (UpdateService.CheckExpiry(this)) { Close(); return; }
            await UpdateService.CheckForUpdateAsync(this);
        }

        /// <summary>
        /// Skips args[0], the executable path, and returns the first argument that names an
        /// existing file; other arguments are ignored, and null means start with an empty document.
        /// </summary>
        private static string GetStartupFile()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                if (File.Exists(args[i])) return args[i];
            }
            return null;
        }

        /// <summary>
        /// The window chrome and the editor's background switch at once; the page is told only if
        /// it is ready, and otherwise the ready handler sends it the current _isDark.
        /// </summary>
        private async void Theme_Click(object sender, RoutedEventArgs e)
        {
            _isDark = !_isDark;
            ApplyChromeTheme();
            UpdateThemeButton();
            Editor.DefaultBackgroundColor = EditorBackColor();
            if (_editorReady)
                await Editor.CoreWebView2.ExecuteScriptAsync("window.setTheme('" + (_isDark ? "dark" : "light") + "')");
            SaveTheme();
        }

        private void ApplyChromeTheme()
        {
            var newDict = new ResourceDictionary { Source = new Uri(_isDark ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative) };
            var merged = Application.Current.Resources.MergedDictionaries;
            // Removing the previous dictionary first keeps exactly one theme merged; without it
            // the list would grow on every toggle.
            if (_themeDict != null) merged.Remove(_themeDict);
            _themeDict = newDict;
            merged.Add(newDict);
        }

        private void UpdateThemeButton()
        {
            ThemeButton.Content = _isDark ? "Light Mode" : "Dark Mode";
        }

        private System.Drawing.Color EditorBackColor()
        {
            // Colour the WebView2 control paints behind the page, matched to the theme so the area
            // fits it while the page loads.
            return _isDark ? System.Drawing.Color.FromArgb(15, 19, 30) : System.Drawing.Color.White;
        }

        private void LoadTheme()
        {
            try
            {
                if (File.Exists(_themeStorePath))
                {
                    // The file holds a bare word, possibly quoted. Only "light", in any case,
                    // selects light mode, so empty or unknown text means dark; read errors keep
                    // the default.
                    var v = File.ReadAllText(_themeStorePath).Trim().Trim('"');
                    _isDark = !v.Equals("light", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }
        }

        private void SaveTheme()
        {
            // Write failures are ignored, so the next start uses whatever value was stored before.
            try { File.WriteAllText(_themeStorePath, _isDark ? "dark" : "light"); }
            catch { }
        }

        private async void InitializeEditorAsync()
        {
            // Kept in _env because HelpWindow is created on the same environment, and because
            // closing checks it to choose between disposing the browser and shutting down
            // directly.
            _env = await CoreWebView2Environment.CreateAsync(null, _userDataFolder);
            // The browser process exiting after Editor.Dispose is the signal that finishes
            // shutdown.
            _env.BrowserProcessExited += OnBrowserProcessExited;
            await Editor.EnsureCoreWebView2Async(_env);
            // Built-in browser shortcuts such as find and reload are turned off so they do not act
            // on the editor page.
            Editor.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            string webRoot = Path.Combine(AppContext.BaseDirectory, "web");
            // Maps the app.local host name to the web folder beside the executable, so the page
            // loads from disk under an https origin.
            Editor.CoreWebView2.SetVirtualHostNameToFolderMapping("app.local", webRoot, CoreWebView2HostResourceAccessKind.Allow);
            Editor.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            Editor.CoreWebView2.Navigate("https://app.local/index.html");
        }

        /// <summary>
        /// Dispatches on the page's string message: exact words for ready and the cmd: commands,
        /// and prefixes ending in a colon for messages that carry a value. Messages that match
        /// nothing are ignored.
        /// </summary>
        private async void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // A null result is treated as empty text, which matches no branch.
            string raw = e.TryGetWebMessageAsString() ?? "";
            if (raw == "ready")
            {
                _editorReady = true;
                StatusText.Text = "Ready";
                // Theme and split are pushed before any content loads. The ratio is formatted with
                // the invariant culture so the decimal point is a dot in every locale.
                await Editor.CoreWebView2.ExecuteScriptAsync("window.setTheme('" + (_isDark ? "dark" : "light") + "')");
                await Editor.CoreWebView2.ExecuteScriptAsync("window.setSplitRatio(" + _splitRatio.ToString(CultureInfo.InvariantCulture) + ")");
                if (_startupFile != null)
                {
                    await OpenFileAsync(_startupFile);
                    _startupFile = null;
                }
                else
                {
                    // With no startup file, the page's initial text becomes the baseline, so
                    // closing without edits asks nothing.
                    _savedContent = await GetMarkdownAsync();
                }
            }
            else if (raw.StartsWith("split:"))
            {
                // For example, "split:0.62" stores 0.62 and writes it to split.json; text that
                // does not parse is dropped.
                if (double.TryParse(raw.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                {
                    _splitRatio = v;
                    SaveSplit();
                }
            }
            else if (raw.StartsWith("focusfind"))
            {
                // Matches both "focusfind" and "focusfind:word"; text after the first colon
                // replaces the search box text only when it is not blank.
                int cIdx = raw.IndexOf(':');
                string prefill = cIdx >= 0 ? raw.Substring(cIdx + 1) : string.Empty;
                if (!string.IsNullOrWhiteSpace(prefill))
                    SearchBox.Text = prefill;
                SearchBox.Focus();
                SearchBox.SelectAll();
            }
            else if (raw.StartsWith("find:"))
            {
                // The text after "find:" is shown unchanged, so the page decides the count's
                // format.
                FindCount.Text = raw.Substring(5);
            }
            else if (raw.StartsWith("openurl:"))
            {
                string url = raw.Substring(8);
                // Only http and https addresses are passed to the shell; other schemes are ignored
                // without any message.
                if (url.StartsWith("http://") || url.StartsWith("https://"))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        StatusText.Text = "Failed to open link: " + ex.Message;
                    }
                }
            }
            else if (raw == "cmd:new")
                New_Click(this, new RoutedEventArgs());
            else if (raw == "cmd:open")
                Open_Click(this, new RoutedEventArgs());
            else if (raw == "cmd:save")
                Save_Click(this, new RoutedEventArgs());
            else if (raw == "cmd:saveas")
                SaveAs_Click(this, new RoutedEventArgs());
            else if (raw.StartsWith("error:"))
                StatusText.Text = raw;
        }

        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_editorReady) return;
            // JSON-encoding the search text makes it a valid JavaScript string literal, even with
            // quotes or backslashes.
            await Editor.CoreWebView2.ExecuteScriptAsync("window.findStart(" + JsonSerializer.Serialize(SearchBox.Text) + ")");
        }

        private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_editorReady) return;
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Enter moves forward and Shift+Enter backward. Escape clears the box, which also
                // raises TextChanged with empty text, and then clears the highlights.
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                await Editor.CoreWebView2.ExecuteScriptAsync(shift ? "window.findPrev()" : "window.findNext()");
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                SearchBox.Clear();
                await Editor.CoreWebView2.ExecuteScriptAsync("window.findClear()");
            }
        }

        private async void FindNext_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.findNext()");
        }

        private async void FindPrev_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.findPrev()");
        }

        /// <summary>
        /// The preview event runs before the focused WPF control sees the key, so the shortcuts
        /// also work from the search box. Ctrl+Shift+N and Ctrl+Shift+O fall through, while
        /// Ctrl+Shift+S means Save As.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                if (e.Key == Key.N && !shift)
                {
                    New_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.O && !shift)
                {
                    Open_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.S)
                {
                    if (shift) SaveAs_Click(this, new RoutedEventArgs());
                    else Save_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Once HandleCloseAsync has set _closing, the close that comes with application
            // shutdown proceeds normally.
            if (_closing) { base.OnClosing(e); return; }
            // The unsaved check must await the page, which OnClosing cannot do, so this close is
            // cancelled and HandleCloseAsync takes over.
            e.Cancel = true;
            _ = HandleCloseAsync();
        }

        private async Task HandleCloseAsync()
        {
            if (_editorReady)
            {
                string curr = await GetMarkdownAsync();
                // Skip leaves the switch without saving. Cancel, or a failed or cancelled save,
                // returns with _closing still false, which keeps the window open.
                if (curr != (_savedContent ?? string.Empty))
                {
                    var dlg = new UnsavedChangesDialog { Owner = this };
                    dlg.ShowDialog();
                    switch (dlg.Result)
                    {
                        case UnsavedChoice.Cancel:
                            return;
                        case UnsavedChoice.Save:
                            if (!await SaveCurrentAsync()) return;
                            break;
                        case UnsavedChoice.SaveAs:
                            if (!await SaveAsDialogAsync()) return;
                            break;
                    }
                }
            }

            _closing = true;
            // ToList takes a snapshot of the owned windows, such as the help window, before they
            // are closed.
            foreach (var w in OwnedWindows.OfType<Window>().ToList())
                w.Close();

            // With an environment, disposing the editor ends its browser process and
            // OnBrowserProcessExited finishes shutdown; without one, the app shuts down here.
            if (_env != null)
                Editor.Dispose();
            else
                Application.Current.Shutdown();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // Help needs the shared environment, so it does nothing until the browser exists; a
            // second click activates the help window that is already open.
            if (_env == null) return;
            var existing = OwnedWindows.OfType<HelpWindow>().FirstOrDefault();
            if (existing != null) { existing.Activate(); return; }
            new HelpWindow(_env, _isDark) { Owner = this }.Show();
        }

        private void OnBrowserProcessExited(object sender, CoreWebView2BrowserProcessExitedEventArgs e)
        {
            // Browser exits outside the close flow are ignored here.
            if (!_closing) return;
            TryDeleteUserDataFolder();
            Dispatcher.Invoke(() => Application.Current.Shutdown());
        }

        private void TryDeleteUserDataFolder()
        {
            // Makes up to ten attempts 100 ms apart, about one second in all, since the folder may
            // still be in use. A missing folder counts as success, and a final failure is silent.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (Directory.Exists(_userDataFolder))
                        Directory.Delete(_userDataFolder, true);
                    break;
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }

        private async void New_Click(object sender, RoutedEventArgs e)
        {
            if (!_editorReady) return;
            await SetMarkdownAsync(string.Empty);
            _currentFile = null;
            // The baseline is read back from the page rather than assumed empty, so it matches
            // what getMarkdown returns.
            _savedContent = await GetMarkdownAsync();
            UpdateTitle();
            StatusText.Text = "New document";
        }

        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            if (!_editorReady) return;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Markdown files (*.md;*.markdown)|*.md;*.markdown|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
                await OpenFileAsync(dialog.FileName);
        }

        private async Task OpenFileAsync(string path)
        {
            if (!_editorReady) return;
            // A missing file, such as a stale recent entry, is removed from the recent list and
            // the list is saved.
            if (!File.Exists(path))
            {
                StatusText.Text = "File not found: " + path;
                _recent.Remove(path);
                SaveRecent();
                return;
            }
            string text;
            try
            {
                // Read as UTF-8; ReadAllText still honours a byte order mark if the file has one.
                text = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                StatusText.Text = "Failed to open: " + ex.Message;
                return;
            }
            await SetMarkdownAsync(text);
            _currentFile = path;
            // The baseline is taken from the page after loading rather than from text, so later
            // comparisons are against getMarkdown output on both sides.
            _savedContent = await GetMarkdownAsync();
            UpdateTitle();
            StatusText.Text = "Opened: " + path;
            AddRecent(path);
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await SaveCurrentAsync();
        }

        private async void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await SaveAsDialogAsync();
        }

        /// <summary>
        /// Returns true only when the text was written; with no current file it becomes Save As,
        /// and the close flow depends on this result.
        /// </summary>
        private async Task<bool> SaveCurrentAsync()
        {
            if (_currentFile == null)
                return await SaveAsDialogAsync();
            string md = await GetMarkdownAsync();
            try
            {
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(_currentFile, md, new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                StatusText.Text = "Failed to save: " + ex.Message;
                return false;
            }
            _savedContent = md;
            StatusText.Text = "Saved: " + _currentFile;
            return true;
        }

        private async Task<bool> SaveAsDialogAsync()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Markdown files (*.md)|*.md|All files (*.*)|*.*",
                DefaultExt = ".md",
                FileName = _currentFile != null ? Path.GetFileName(_currentFile) : "document.md"
            };
            if (dialog.ShowDialog() == true)
            {
                string md = await GetMarkdownAsync();
                try
                {
                    File.WriteAllText(dialog.FileName, md, new UTF8Encoding(false));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    StatusText.Text = "Failed to save: " + ex.Message;
                    return false;
                }
                // Path, baseline and title change only after a successful write, so a failed save
                // keeps the old state.
                _currentFile = dialog.FileName;
                _savedContent = md;
                UpdateTitle();
                StatusText.Text = "Saved: " + dialog.FileName;
                AddRecent(dialog.FileName);
                return true;
            }
            // Cancelling the dialog counts as not saved.
            return false;
        }

        private void Recent_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The menu is rebuilt on each click so it always shows the current list.
            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            if (_recent.Count == 0)
            {
                menu.Items.Add(new MenuItem { Header = "(no recent files)", IsEnabled = false });
            }
            else
            {
                foreach (string path in _recent)
                {
                    var item = new MenuItem { Header = path, Tag = path };
                    item.Click += RecentItem_Click;
                    menu.Items.Add(item);
                }
            }
            button.ContextMenu = menu;
            menu.IsOpen = true;
        }

        private async void RecentItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag is string path) await OpenFileAsync(path);
        }

        private void AddRecent(string path)
        {
            // Case-insensitive removal keeps one entry per path, and the newest goes first. For
            // example, a new path added to ten entries leaves the ten most recent.
            _recent.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            _recent.Insert(0, path);
            if (_recent.Count > MaxRecent) _recent.RemoveRange(MaxRecent, _recent.Count - MaxRecent);
            SaveRecent();
        }

        private void LoadRecent()
        {
            try
            {
                if (File.Exists(_recentStorePath))
                    _recent = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_recentStorePath)) ?? new List<string>();
            }
            catch { _recent = new List<string>(); }
        }

        private void SaveRecent()
        {
            try
            {
                File.WriteAllText(_recentStorePath, JsonSerializer.Serialize(_recent));
            }
            catch { }
        }

        private void LoadSplit()
        {
            try
            {
                // Clamped to the range 0.15 to 0.85; for example, a stored 0.95 loads as 0.85.
                if (File.Exists(_splitStorePath) && double.TryParse(File.ReadAllText(_splitStorePath), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    _splitRatio = Math.Min(0.85, Math.Max(0.15, v));
            }
            catch { }
        }

        private void SaveSplit()
        {
            try { File.WriteAllText(_splitStorePath, _splitRatio.ToString(CultureInfo.InvariantCulture)); }
            catch { }
        }

        private async void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.undo()");
        }

        private async void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.redo()");
        }

        private async void Home_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.goHome()");
        }

        private async void Back_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.goBack()");
        }

        private async void Forward_Click(object sender, RoutedEventArgs e)
        {
            if (_editorReady) await Editor.CoreWebView2.ExecuteScriptAsync("window.goForward()");
        }

        private async Task SetMarkdownAsync(string markdown)
        {
            // JSON encoding turns the text into a JavaScript string literal, so newlines and
            // quotes survive.
            string js = JsonSerializer.Serialize(markdown);
            await Editor.CoreWebView2.ExecuteScriptAsync("window.setMarkdown(" + js + ")");
        }

        private async Task<string> GetMarkdownAsync()
        {
            // ExecuteScriptAsync returns the result as JSON, so a string arrives quoted and is
            // decoded here; a JSON null gives empty text.
            string result = await Editor.CoreWebView2.ExecuteScriptAsync("window.getMarkdown()");
            return JsonSerializer.Deserialize<string>(result) ?? string.Empty;
        }

        private void UpdateTitle()
        {
            Title = "FENVONEX Markdown Editor" + (_currentFile != null ? " - " + Path.GetFileName(_currentFile) : string.Empty);
        }
    }
}
