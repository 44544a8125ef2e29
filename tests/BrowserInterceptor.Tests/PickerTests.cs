/*
 * Tests browser discovery, the picker window and the Default apps instructions against registry
 * keys that Sandbox.ResetRegistry clears in the constructor before each test. Window tests run
 * inside Ui.Run. A test that leads to a modal dialog starts CloseWhenShown before the click that
 * opens the dialog, because that click returns only after the dialog closes.
 */
using Microsoft.Win32;

namespace BrowserInterceptor.Tests;

public class PickerTests
{
    public PickerTests() => Sandbox.ResetRegistry();

    [Fact]
    public void FindInstalledBrowsersListsEachExistingBrowserOnceAndNotItself()
    {
        string folder = Sandbox.NewFolder();
        string alpha = Sandbox.PlantBrowser(RegistryHive.CurrentUser, "Alpha", "Alpha Browser", folder);
        string beta = Sandbox.PlantBrowser(RegistryHive.LocalMachine, "Beta", null, folder);
        using (RegistryKey duplicate = Sandbox.Open(RegistryHive.LocalMachine, @"Software\Clients\StartMenuInternet\AlphaMachine"))
        {
            duplicate.SetValue(null, "Alpha for everyone");
            using RegistryKey command = duplicate.CreateSubKey(@"shell\open\command");
            command.SetValue(null, alpha);
        }
        string gone = Sandbox.PlantBrowser(RegistryHive.LocalMachine, "Gone", "Gone Browser", folder);
        File.Delete(gone);
        Registration.Install(InstallationScope.User);
        Sandbox.PlantBrowser(RegistryHive.CurrentUser, "BrowserInterceptor", "Old self", folder);

        IReadOnlyList<Browser> browsers = BrowserDiscovery.FindInstalledBrowsers();

        // Alpha appears once because the current user's key is read first and AlphaMachine points
        // at the same file. Gone is missing because its file was deleted, and neither the
        // installed program nor the old BrowserInterceptor key is listed. The names sort
        // case-insensitively, so Alpha Browser comes before beta.
        Assert.Equal(new[] { ("Alpha Browser", alpha), ("beta", beta) },
            browsers.Select(browser => (browser.Name, browser.ExecutablePath)).ToArray());
    }

    [Theory]
    [InlineData("http://127.0.0.1:8000/a b?x=1&y=2")]
    [InlineData(null)]
    public void ChoosingABrowserStartsItWithTheLinkAsOneArgument(string? link)
    {
        string script = Sandbox.PlantBrowser(RegistryHive.CurrentUser, "Alpha", "Alpha Browser", Sandbox.NewFolder());
        Ui.Run(async () =>
        {
            BrowserPickerForm picker = new(link);
            picker.Show();
            Ui.Find<Button>(picker, "Alpha Browser").PerformClick();

            await Ui.WaitUntil(() => File.Exists(script + ".log"), "the browser's log");
            await Task.Delay(200);
            // A link must arrive as exactly one argument, one log line. No link gives empty
            // Arguments and so no lines.
            Assert.Equal(link is null ? Array.Empty<string>() : new[] { link }, File.ReadAllLines(script + ".log"));
            // Close on a modeless form disposes it, so this shows that the picker closed after
            // starting the browser.
            Assert.True(picker.IsDisposed);
        });
    }

    [Fact]
    public void SettingsButtonRegistersThenOffersDefaultAppsThenOpensSettings()
    {
        string record = Sandbox.RecordSettingsUris();
        string userUri = "ms-settings:defaultapps?registeredAppUser=DRADAVEX.ORG%20Browser%20Interceptor";
        Ui.Run(async () =>
        {
            BrowserPickerForm picker = new(null);
            picker.Show();
            Button settings = Ui.All(picker).OfType<Button>().Single(button => button.AccessibleName == "Settings");

            // With nothing registered, the first click registers, and the scope that Registration
            // detects in the sandbox is User.
            settings.PerformClick();
            Assert.Equal(InstallationScope.User, Registration.GetState().Scope);

            // The second click finds the program registered but not the default. It opens Settings
            // once and then shows the modal instructions, which this task closes.
            Task closeDialog = CloseWhenShown<DefaultAppsInstructionsForm>();
            settings.PerformClick();
            await closeDialog;
            await Ui.WaitUntil(() => Sandbox.ReadLines(record).Length == 1, "the Settings page");
            Assert.Equal(new[] { userUri }, Sandbox.ReadLines(record));

            // Setting both UserChoice ProgIds to this program makes it the default, so the third
            // click only opens Settings again and shows no dialog.
            foreach (string protocol in new[] { "http", "https" })
            {
                using RegistryKey choice = Sandbox.Open(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + protocol + @"\UserChoice");
                choice.SetValue("ProgId", Registration.UrlProgId);
            }
            settings.PerformClick();
            await Ui.WaitUntil(() => Sandbox.ReadLines(record).Length == 2, "the Settings page again");
            Assert.Equal(new[] { userUri, userUri }, Sandbox.ReadLines(record));
            Assert.Null(Ui.OpenForm<DefaultAppsInstructionsForm>());
        });
    }

    [Theory]
    [InlineData(false, "registeredAppUser")]
    [InlineData(true, "registeredAppMachine")]
    public void DefaultAppsInstructionsOpenTheSettingsPageForTheScope(bool machine, string query)
    {
        string record = Sandbox.RecordSettingsUris();
        string uri = "ms-settings:defaultapps?" + query + "=DRADAVEX.ORG%20Browser%20Interceptor";
        Ui.Run(async () =>
        {
            Task useDialog = CloseWhenShown<DefaultAppsInstructionsForm>(dialog =>
                Ui.Find<Button>(dialog, "Open Default apps settings").PerformClick());
            DefaultAppsInstructionsForm.ShowAndOpenSettings(null, machine ? InstallationScope.Machine : InstallationScope.User);
            await useDialog;
            // Two identical URIs come from two openings: one from ShowAndOpenSettings before the
            // dialog and one from the dialog's own button.
            await Ui.WaitUntil(() => Sandbox.ReadLines(record).Length == 2, "the Settings page twice");
            Assert.Equal(new[] { uri, uri }, Sandbox.ReadLines(record));
        });
    }

    /// <summary>Waits for a modal window of the type, lets the test use it, then presses its Close button.</summary>
    internal static async Task CloseWhenShown<T>(Action<T>? use = null) where T : Form
    {
        T dialog = await Ui.WaitFor(Ui.OpenForm<T>, typeof(T).Name);
        use?.Invoke(dialog);
        Ui.Find<Button>(dialog, "Close").PerformClick();
    }
}
