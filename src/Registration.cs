/*
 * Registers the running executable with Windows as a browser that can handle http and https links,
 * removes that registration, and reports whether it is present and chosen as the default. Install
 * and Uninstall write or delete one set of keys in either the current-user or the local-machine
 * hive, picked by OpenBaseKey from an InstallationScope, and both then notify the shell. An
 * Unknown scope is resolved by DetectInstallationScope from saved install metadata, then the
 * executable's folder, then any existing registration. RegisterUsingElevationIfNeeded wraps
 * Install and relaunches the executable elevated when machine scope is asked for without
 * administrator rights.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace BrowserInterceptor;

/// <summary>
/// Unknown means the scope has not been resolved: Install and Uninstall replace it with
/// DetectInstallationScope's result, and OpenBaseKey treats it like User.
/// </summary>
internal enum InstallationScope
{
    Unknown,
    User,
    Machine
}

internal enum RegistrationAction
{
    Register,
    ChooseAsDefault,
    DefaultAppSettings
}

internal static class Registration
{
    /// <summary>
    /// AppName is reused as the client key name, the RegisteredApplications value name and the
    /// Settings query value, so Uninstall cannot find entries that were written under an earlier
    /// value.
    /// </summary>
    internal const string AppId = "DRADAVEX.ORG.BrowserInterceptor";
    internal const string AppName = "DRADAVEX.ORG Browser Interceptor";
    /// <summary>
    /// http and https capabilities point at this ProgId, and IsProtocolDefault compares the user's
    /// choice against it.
    /// </summary>
    internal const string UrlProgId = "DRADAVEXORG.BrowserInterceptor.Url";

    private const string ClientKeyPath = @"Software\Clients\StartMenuInternet\" + AppName;
    private const string RegisteredApplicationsKeyPath = @"Software\RegisteredApplications";
    private const string InstallMetadataKeyPath = @"Software\DRADAVEX.ORG\BrowserInterceptor";
    /// <summary>
    /// These older names are removed only from the current-user hive, by
    /// CleanupLegacyCurrentUserRegistration before each install.
    /// </summary>
    private const string LegacyClientKeyPath = @"Software\Clients\StartMenuInternet\BrowserInterceptor";
    private const string LegacyUrlProgId = "BrowserInterceptor.Url";
    private const string LegacyHtmlProgId = "BrowserInterceptor.Html";
    private const string LegacyAppName = "Browser Interceptor";
    /// <summary>
    /// This event and flag go to SHChangeNotify so the shell rereads file and URL associations at
    /// once.
    /// </summary>
    private const uint AssociationChanged = 0x08000000;
    private const uint FlushNotification = 0x00001000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>
    /// Registered is true if either hive holds a full registration, but the default flags come only
    /// from the current user's choices.
    /// </summary>
    internal static RegistrationState GetState()
    {
        var scope = GetRegisteredScope();
        return new RegistrationState(scope != InstallationScope.Unknown, IsProtocolDefault("http"), IsProtocolDefault("https"), scope);
    }

    /// <summary>
    /// Stored metadata wins over folder heuristics, and user metadata is checked before machine
    /// metadata.
    /// </summary>
    internal static InstallationScope DetectInstallationScope()
    {
        var executablePath = Path.GetFullPath(Application.ExecutablePath);
        if (InstallMetadataMatches(InstallationScope.User, executablePath)) return InstallationScope.User;
        if (InstallMetadataMatches(InstallationScope.Machine, executablePath)) return InstallationScope.Machine;

        // For example, an executable under %LOCALAPPDATA%\Programs\SomeApp\ resolves to User, and
        // one under Program Files resolves to Machine.
        var localPrograms = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        if (IsPathWithin(executablePath, localPrograms)) return InstallationScope.User;

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (IsPathWithin(executablePath, programFiles)) return InstallationScope.Machine;

        var registeredScope = GetRegisteredScope();
        // With no match anywhere, the result is User, the scope that can be written without
        // administrator rights.
        return registeredScope == InstallationScope.Unknown ? InstallationScope.User : registeredScope;
    }

    internal static void Install(InstallationScope scope)
    {
        // Legacy cleanup always targets the current-user hive, even for a machine install.
        if (scope == InstallationScope.Unknown) scope = DetectInstallationScope();
        CleanupLegacyCurrentUserRegistration();
        using var baseKey = OpenBaseKey(scope);
        var executablePath = Application.ExecutablePath;
        // The ProgId command receives the clicked URL as a quoted %1, while the client's own open
        // command starts the executable with no argument.
        var openCommand = "\"" + executablePath + "\" \"%1\"";
        using var client = CreateSubKey(baseKey, ClientKeyPath);
        client.SetValue(null, AppName);
        client.SetValue("LocalizedString", AppName);
        using (var command = CreateSubKey(client, @"shell\open\command")) command.SetValue(null, "\"" + executablePath + "\"");
        // IsRegisteredInScope only counts a registration once both the http and https associations
        // here name UrlProgId.
        using (var capabilities = CreateSubKey(client, "Capabilities"))
        {
            capabilities.SetValue("ApplicationName", AppName);
            capabilities.SetValue("ApplicationDescription", "Lets you choose which installed browser opens each web link.");
            capabilities.SetValue("ApplicationIcon", "\"" + executablePath + "\",0");
            using var associations = CreateSubKey(capabilities, "URLAssociations");
            associations.SetValue("http", UrlProgId);
            associations.SetValue("https", UrlProgId);
        }
        using (var registered = CreateSubKey(baseKey, RegisteredApplicationsKeyPath))
            registered.SetValue(AppName, ClientKeyPath + @"\Capabilities");
        CreateUrlProgId(baseKey, openCommand);
        // InstallMetadataMatches reads InstallLocation back; the trailing separator is trimmed
        // before the directory is stored.
        using (var metadata = CreateSubKey(baseKey, InstallMetadataKeyPath))
        {
            metadata.SetValue("InstallScope", scope == InstallationScope.Machine ? "Machine" : "User");
            metadata.SetValue("InstallLocation", AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // If ProductVersion is null, "2.0.0" is written instead.
            metadata.SetValue("Version", Application.ProductVersion ?? "2.0.0");
        }
        NotifyAssociationChanged();
    }

    /// <summary>
    /// Only entries under the current names in one hive are removed; legacy keys and the other hive
    /// stay untouched. Missing keys or values are tolerated, so repeating the call does no harm.
    /// </summary>
    internal static void Uninstall(InstallationScope scope)
    {
        if (scope == InstallationScope.Unknown) scope = DetectInstallationScope();
        using var baseKey = OpenBaseKey(scope);
        baseKey.DeleteSubKeyTree(ClientKeyPath, throwOnMissingSubKey: false);
        baseKey.DeleteSubKeyTree(@"Software\Classes\" + UrlProgId, throwOnMissingSubKey: false);
        baseKey.DeleteSubKeyTree(InstallMetadataKeyPath, throwOnMissingSubKey: false);
        using var registeredApplications = baseKey.OpenSubKey(RegisteredApplicationsKeyPath, writable: true);
        registeredApplications?.DeleteValue(AppName, throwOnMissingValue: false);
        NotifyAssociationChanged();
    }

    /// <summary>
    /// User or Unknown scope, or an already elevated process, installs in-process. Otherwise the
    /// executable is relaunched with the runas verb, which raises the elevation prompt, and this
    /// call blocks until that child exits.
    /// </summary>
    internal static bool RegisterUsingElevationIfNeeded(InstallationScope scope, IWin32Window? owner = null)
    {
        try
        {
            if (scope != InstallationScope.Machine || IsProcessElevated())
            {
                Install(scope);
                return true;
            }

            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Application.ExecutablePath,
                Arguments = "--register-machine",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (process is null) return false;
            process.WaitForExit();
            // An exit code of 0 alone is not accepted; the machine hive must also hold a complete
            // registration.
            return process.ExitCode == 0 && IsRegisteredInScope(InstallationScope.Machine);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This native error returns false quietly. Any other failure, including one thrown by
            // an in-process Install, is shown in a message box.
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Windows could not register DRADAVEX.ORG Browser Interceptor.\n\n" + ex.Message, AppName,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// User maps to registeredAppUser, while Machine and Unknown map to registeredAppMachine.
    /// AppName is URI-escaped, so its spaces become %20. If the targeted page fails to launch, the
    /// general default-apps page is opened instead.
    /// </summary>
    internal static void OpenDefaultAppsSettings(InstallationScope scope)
    {
        var scopeQuery = scope == InstallationScope.User ? "registeredAppUser" : "registeredAppMachine";
        var uri = "ms-settings:defaultapps?" + scopeQuery + "=" + Uri.EscapeDataString(AppName);
        try
        {
            Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
        }
        catch
        {
            Process.Start(new ProcessStartInfo { FileName = "ms-settings:defaultapps", UseShellExecute = true });
        }
    }

    /// <summary>
    /// This checks the Administrator role of the current process token, not only whether the
    /// account is an administrator.
    /// </summary>
    internal static bool IsProcessElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    internal static void CleanupLegacyCurrentUserRegistration()
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        baseKey.DeleteSubKeyTree(LegacyClientKeyPath, throwOnMissingSubKey: false);
        baseKey.DeleteSubKeyTree(@"Software\Classes\" + LegacyUrlProgId, throwOnMissingSubKey: false);
        baseKey.DeleteSubKeyTree(@"Software\Classes\" + LegacyHtmlProgId, throwOnMissingSubKey: false);
        using var registeredApplications = baseKey.OpenSubKey(RegisteredApplicationsKeyPath, writable: true);
        registeredApplications?.DeleteValue(LegacyAppName, throwOnMissingValue: false);
    }

    /// <summary>
    /// The user hive is checked first, so when both hives hold a registration, User is reported.
    /// </summary>
    private static InstallationScope GetRegisteredScope()
    {
        if (IsRegisteredInScope(InstallationScope.User)) return InstallationScope.User;
        return IsRegisteredInScope(InstallationScope.Machine) ? InstallationScope.Machine : InstallationScope.Unknown;
    }

    private static bool IsRegisteredInScope(InstallationScope scope)
    {
        using var baseKey = OpenBaseKey(scope);
        using var registeredApplications = baseKey.OpenSubKey(RegisteredApplicationsKeyPath);
        // The RegisteredApplications value must be a non-blank string; anything else counts as not
        // registered.
        if (registeredApplications?.GetValue(AppName) is not string capabilitiesPath || string.IsNullOrWhiteSpace(capabilitiesPath))
            return false;

        using var capabilities = baseKey.OpenSubKey(capabilitiesPath);
        using var associations = capabilities?.OpenSubKey("URLAssociations");
        // A missing Capabilities or URLAssociations key gives null, and null never equals
        // UrlProgId, so the result is false.
        return string.Equals(associations?.GetValue("http") as string, UrlProgId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(associations?.GetValue("https") as string, UrlProgId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing UserChoice keys or ProgId values count as not default.
    /// </summary>
    private static bool IsProtocolDefault(string protocol)
    {
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var userChoice = baseKey.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + protocol + @"\UserChoice");
        return string.Equals(userChoice?.GetValue("ProgId") as string, UrlProgId, StringComparison.OrdinalIgnoreCase);
    }

    private static bool InstallMetadataMatches(InstallationScope scope, string executablePath)
    {
        using var baseKey = OpenBaseKey(scope);
        using var metadata = baseKey.OpenSubKey(InstallMetadataKeyPath);
        // A blank or missing InstallLocation never matches, even if the executable lies under some
        // folder.
        if (metadata?.GetValue("InstallLocation") is not string location || string.IsNullOrWhiteSpace(location)) return false;
        return IsPathWithin(executablePath, location);
    }

    /// <summary>
    /// A separator is appended to the parent before the prefix test, so C:\Apps does not match
    /// C:\AppsOld\x.exe. A path equal to the parent itself also does not match.
    /// </summary>
    private static bool IsPathWithin(string path, string parentPath)
    {
        if (string.IsNullOrWhiteSpace(parentPath)) return false;
        var fullPath = Path.GetFullPath(path);
        var parent = Path.GetFullPath(parentPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var prefix = parent + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static RegistryKey OpenBaseKey(InstallationScope scope) =>
        RegistryKey.OpenBaseKey(scope == InstallationScope.Machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>
    /// Turns a null result from CreateSubKey into an exception, so callers never write through a
    /// null key.
    /// </summary>
    private static RegistryKey CreateSubKey(RegistryKey parent, string path) =>
        parent.CreateSubKey(path, writable: true)
        ?? throw new InvalidOperationException("Windows could not create the registry key '" + path + "'.");

    private static void CreateUrlProgId(RegistryKey baseKey, string openCommand)
    {
        using var progId = CreateSubKey(baseKey, @"Software\Classes\" + UrlProgId);
        progId.SetValue(null, "DRADAVEX.ORG Browser Interceptor web link");
        progId.SetValue("FriendlyTypeName", "DRADAVEX.ORG Browser Interceptor web link");
        // An empty "URL Protocol" value is what marks this class as a URL protocol handler.
        progId.SetValue("URL Protocol", string.Empty);
        using (var icon = CreateSubKey(progId, "DefaultIcon")) icon.SetValue(null, "\"" + Application.ExecutablePath + "\",0");
        using var command = CreateSubKey(progId, @"shell\open\command");
        command.SetValue(null, openCommand);
    }

    /// <summary>
    /// Called after every write or delete so the shell picks up the changes without a restart.
    /// </summary>
    private static void NotifyAssociationChanged() => SHChangeNotify(AssociationChanged, FlushNotification, 0, 0);
}
