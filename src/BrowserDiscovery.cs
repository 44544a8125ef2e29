using Microsoft.Win32;

namespace BrowserInterceptor;

internal static class BrowserDiscovery
{
    private const string StartMenuInternetKeyPath = @"Software\Clients\StartMenuInternet";

    /// <summary>
    /// The browsers registered with Windows, current user first, then the machine; this program's
    /// own entries, entries without a command and entries whose file is missing are left out.
    /// </summary>
    internal static IReadOnlyList<Browser> FindInstalledBrowsers()
    {
        var browsers = new Dictionary<string, Browser>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var clients = baseKey.OpenSubKey(StartMenuInternetKeyPath);
            if (clients is null) continue;
            foreach (var keyName in clients.GetSubKeyNames())
            {
                if (keyName.Equals(Registration.AppName, StringComparison.OrdinalIgnoreCase)
                    || keyName.Equals("BrowserInterceptor", StringComparison.OrdinalIgnoreCase))
                    continue;
                using var client = clients.OpenSubKey(keyName);
                using var command = client?.OpenSubKey(@"shell\open\command");
                var executablePath = GetExecutablePath(command?.GetValue(null) as string);
                // The current user's entry wins over the machine's for the same executable.
                if (executablePath is null || !File.Exists(executablePath) || browsers.ContainsKey(executablePath)) continue;
                var name = client?.GetValue(null) as string;
                browsers[executablePath] = new Browser(string.IsNullOrWhiteSpace(name) ? keyName : name!, executablePath);
            }
        }
        return browsers.Values.OrderBy(browser => browser.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// The quoted first part of the command, or the whole command when it does not start with a
    /// quote.
    /// </summary>
    private static string? GetExecutablePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var trimmed = command!.Trim();
        if (!trimmed.StartsWith("\"", StringComparison.Ordinal)) return trimmed;
        var end = trimmed.IndexOf('"', 1);
        return end > 1 ? trimmed.Substring(1, end - 1) : null;
    }
}
