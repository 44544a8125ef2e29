/*
 * Checks Registration against the sandboxed registry, which the constructor resets before each
 * test. The tests cover installing and uninstalling in each scope, the order in which the
 * installation scope is detected, the removal of old current-user keys, and how RegistrationState
 * picks its next action from whether the program is registered and whether it is the default.
 */
using Microsoft.Win32;

namespace BrowserInterceptor.Tests;

public class RegistrationTests
{
    public RegistrationTests() => Sandbox.ResetRegistry();

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InstallRegistersInItsScopeAndUninstallRemovesIt(bool machine)
    {
        InstallationScope scope = machine ? InstallationScope.Machine : InstallationScope.User;
        RegistryHive hive = machine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
        Registration.Install(scope);

        RegistrationState state = Registration.GetState();
        Assert.True(state.IsRegistered);
        Assert.Equal(scope, state.Scope);
        using (RegistryKey command = Sandbox.Open(hive, @"Software\Classes\" + Registration.UrlProgId + @"\shell\open\command"))
            Assert.EndsWith("\" \"%1\"", (string)command.GetValue(null)!);

        Registration.Uninstall(scope);

        Assert.False(Registration.GetState().IsRegistered);
        using RegistryKey clients = Sandbox.Open(hive, @"Software\Clients\StartMenuInternet");
        // Registry key names ignore case, so both sides are lowercased before comparing.
        Assert.DoesNotContain(Registration.AppName.ToLowerInvariant(), clients.GetSubKeyNames().Select(name => name.ToLowerInvariant()));
    }

    [Fact]
    public void DetectInstallationScopePrefersMetadataThenTheRegisteredScopeThenUser()
    {
        // Before any install, detection falls back to User.
        Assert.Equal(InstallationScope.User, Registration.DetectInstallationScope());

        Registration.Install(InstallationScope.Machine);
        // The scope of the latest install is detected: Machine first, then User after the second
        // install.
        Assert.Equal(InstallationScope.Machine, Registration.DetectInstallationScope());

        Registration.Install(InstallationScope.User);
        Assert.Equal(InstallationScope.User, Registration.DetectInstallationScope());

        // Without install metadata, the registered scope decides.
        Registration.Uninstall(InstallationScope.User);
        using (RegistryKey software = Sandbox.Open(RegistryHive.LocalMachine, "Software"))
            software.DeleteSubKeyTree(@"DRADAVEX.ORG\BrowserInterceptor");
        // After the user scope is uninstalled only the machine registration remains, so with the
        // metadata key also gone detection follows it to Machine.
        Assert.Equal(InstallationScope.Machine, Registration.DetectInstallationScope());
    }

    [Fact]
    public void LegacyCleanupRemovesOldKeysAndKeepsTheCurrentRegistration()
    {
        Registration.Install(InstallationScope.User);
        // These three keys plant the old names that the cleanup is expected to remove: a
        // StartMenuInternet client, a URL class and a RegisteredApplications value.
        using (RegistryKey legacy = Sandbox.Open(RegistryHive.CurrentUser, @"Software\Clients\StartMenuInternet\BrowserInterceptor")) legacy.SetValue(null, "old");
        using (RegistryKey legacy = Sandbox.Open(RegistryHive.CurrentUser, @"Software\Classes\BrowserInterceptor.Url")) legacy.SetValue(null, "old");
        using (RegistryKey registered = Sandbox.Open(RegistryHive.CurrentUser, @"Software\RegisteredApplications")) registered.SetValue("Browser Interceptor", "old");

        Registration.CleanupLegacyCurrentUserRegistration();

        using (RegistryKey clients = Sandbox.Open(RegistryHive.CurrentUser, @"Software\Clients\StartMenuInternet"))
            Assert.DoesNotContain("browserinterceptor", clients.GetSubKeyNames().Select(name => name.ToLowerInvariant()));
        using (RegistryKey classes = Sandbox.Open(RegistryHive.CurrentUser, @"Software\Classes"))
            Assert.DoesNotContain("browserinterceptor.url", classes.GetSubKeyNames().Select(name => name.ToLowerInvariant()));
        using (RegistryKey registered = Sandbox.Open(RegistryHive.CurrentUser, @"Software\RegisteredApplications"))
            Assert.Null(registered.GetValue("Browser Interceptor"));
        // The cleanup must leave the registration made under the current names.
        Assert.True(Registration.GetState().IsRegistered);
    }

    [Theory]
    [InlineData(false, false, nameof(RegistrationAction.Register))]
    [InlineData(true, false, nameof(RegistrationAction.ChooseAsDefault))]
    [InlineData(true, true, nameof(RegistrationAction.DefaultAppSettings))]
    public void StateLeadsToTheNextAction(bool registered, bool defaultForBoth, string expected)
    {
        // Both protocol flags get the same value. Unregistered gives Register, registered but not
        // default gives ChooseAsDefault, and registered and default for HTTP and HTTPS gives
        // DefaultAppSettings.
        Assert.Equal(expected, new RegistrationState(registered, defaultForBoth, defaultForBoth, InstallationScope.User).Action.ToString());
    }
}
