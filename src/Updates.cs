/*
 * Checks whether this build has passed a fixed expiry day and whether a newer release exists, and
 * shows an UpdateForm that links to the website in either case. CheckExpiry runs synchronously and
 * tells the caller whether it blocked with a dialog. CheckForUpdateAsync gets the latest version
 * through GetLatestVersionAsync and compares it with the running assembly's version. Network,
 * parsing and version errors are absorbed, so neither check ever throws to its caller.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace ZenveNix;

internal static class UpdateService
{
    private const string AppName = "VU-Markdown-Editor";
    private const string Key = "YOUR_API_KEY";
    private const string LogUrl = "https://updates.example/download/log/softwarestart-log.php";
    private const string WebsiteUrl = "https://updates.example/md-editor";

    private static readonly DateTime ExpiryDate = new(2096, 6, 26);

    public static bool CheckExpiry(Window owner)
    {
        // The comparison is inclusive, so the expiry day itself still counts as valid and the
        // caller is told to carry on.
        if (DateTime.Today <= ExpiryDate)
            return false;

        var expiry = ExpiryDate.ToString("yyyy. MM. dd.");
        var dlg = new UpdateForm(
            $"This version expired on {expiry}.\n\n" +
            "For a newer version, please visit the application website.",
            WebsiteUrl)
        { Owner = owner };
        dlg.ShowDialog();
        return true;
    }

    public static async Task CheckForUpdateAsync(Window owner)
    {
        try
        {
            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

            var latestVersion = await GetLatestVersionAsync();
            if (latestVersion is null)
                return;

            // Version compares component by component, so 1.10.0 counts as newer than 1.9.5.
            if (latestVersion <= currentVersion)
                return;

            var dlg = new UpdateForm($"New version is available.\n\n" +
            $"Latest version: {latestVersion}\n" +
            $"Installed version: {currentVersion}", WebsiteUrl)
            { Owner = owner };
            dlg.ShowDialog();
        }
        catch (Exception)
        {
        }
    }

    private static async Task<Version?> GetLatestVersionAsync()
    {
        try
        {
            var url = $"{LogUrl}?key={Uri.EscapeDataString(Key)}&app={Uri.EscapeDataString(AppName)}";
            var machineName = Environment.MachineName;
            // Only on matching machine names is a debug flag added to the query.
            if (machineName.Contains("DevStation", StringComparison.OrdinalIgnoreCase) ||
                machineName.Contains("Workstation7", StringComparison.OrdinalIgnoreCase))
            {
                url += "&debug=1";
            }

            // The five-second timeout limits how long the await in CheckForUpdateAsync can hang.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var json = JsonDocument.Parse(await client.GetStringAsync(url));
            if (json.RootElement.TryGetProperty("verzio", out var versionElement))
            {
                var versionText = versionElement.GetString();
                // new Version throws on text such as "1" or "abc", and the catch below turns that
                // into a null result.
                if (!string.IsNullOrWhiteSpace(versionText))
                    return new Version(versionText);
            }
        }
        catch (Exception)
        {
        }

        return null;
    }
}
