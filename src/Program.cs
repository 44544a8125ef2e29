/*
 * Entry point that sets the process's AppUserModelID, initializes WinForms, and then acts on the
 * first matching command-line switch. Register, unregister, install, uninstall, instructions,
 * cleanup and list switches each do one job and return 0. With no switch, the program cleans up
 * legacy per-user registration and runs the browser picker for the first argument that does not
 * start with "--". Any exception becomes an error message box and exit code 1.
 */
using System.Runtime.InteropServices;

namespace BrowserInterceptor;

internal static class Program
{
    /// <summary>
    /// The value AttachConsole takes to mean the console of the parent process.
    /// </summary>
    private const uint AttachParentProcess = 0xFFFFFFFF;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(uint processId);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    [STAThread]
    private static int Main(string[] args)
    {
        // Set before any window is created; its return value is not checked.
        SetCurrentProcessExplicitAppUserModelID(Registration.AppId);
        ApplicationConfiguration.Initialize();
        try
        {
            // Every check scans all arguments and the first branch in this order wins; for
            // example, "--register-user --register" installs only for the user. Matches are exact,
            // so "--register" does not match "--register-user".
            if (HasArgument(args, "--register-machine"))
            {
                Registration.Install(InstallationScope.Machine);
                return 0;
            }

            if (HasArgument(args, "--register-user"))
            {
                Registration.Install(InstallationScope.User);
                return 0;
            }

            if (HasArgument(args, "--unregister-machine"))
            {
                Registration.Uninstall(InstallationScope.Machine);
                return 0;
            }

            if (HasArgument(args, "--unregister-user"))
            {
                Registration.Uninstall(InstallationScope.User);
                return 0;
            }

            if (HasArgument(args, "--register"))
            {
                Registration.Install(Registration.DetectInstallationScope());
                return 0;
            }

            if (HasArgument(args, "--unregister"))
            {
                Registration.Uninstall(Registration.DetectInstallationScope());
                return 0;
            }

            if (HasArgument(args, "--install"))
            {
                InstallationScope installScope = Registration.DetectInstallationScope();
                Registration.Install(installScope);
                DefaultAppsInstructionsForm.ShowAndOpenSettings(null, installScope);
                return 0;
            }

            if (HasArgument(args, "--uninstall"))
            {
                Registration.Uninstall(Registration.DetectInstallationScope());
                MessageBox.Show("DRADAVEX.ORG Browser Interceptor has been unregistered.", Registration.AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            if (HasArgument(args, "--show-default-apps-instructions"))
            {
                InstallationScope scope = Registration.GetState().Scope;
                // A default scope means no scope was recorded for this registration, so the scope
                // is detected instead.
                if (scope == default)
                {
                    scope = Registration.DetectInstallationScope();
                }
                DefaultAppsInstructionsForm.ShowAndOpenSettings(null, scope);
                return 0;
            }

            if (HasArgument(args, "--cleanup-legacy-registration"))
            {
                Registration.CleanupLegacyCurrentUserRegistration();
                return 0;
            }

            if (HasArgument(args, "--list"))
            {
                // Lets --list write to the terminal that started the program; the result is not
                // checked.
                AttachConsole(AttachParentProcess);
                using StreamWriter output = new(Console.OpenStandardOutput()) { AutoFlush = true };
                foreach (Browser browser in BrowserDiscovery.FindInstalledBrowsers())
                {
                    output.WriteLine($"{browser.Name}\t{browser.ExecutablePath}");
                }
                return 0;
            }

            Registration.CleanupLegacyCurrentUserRegistration();
            // Runs the picker's message loop until the picker closes; GetTarget may pass null.
            Application.Run(new BrowserPickerForm(GetTarget(args)));
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"DRADAVEX.ORG Browser Interceptor encountered a problem.\n\n{ex.Message}", Registration.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static bool HasArgument(IEnumerable<string> args, string expected)
    {
        // Arguments must match the whole switch, ignoring case.
        return args.Any(argument => argument.Equals(expected, StringComparison.OrdinalIgnoreCase));
    }

    private static string? GetTarget(IReadOnlyList<string> args)
    {
        // Returns the first argument not starting with "--", or null if there is none; for
        // example, "--x", "page", "other" gives "page".
        return args.FirstOrDefault(argument => !argument.StartsWith("--", StringComparison.Ordinal));
    }
}
