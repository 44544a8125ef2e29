/*
 * Builds the picker window: a header with the link and a settings button, then one button per
 * browser that BrowserDiscovery returns, and a last button for the Simple Browser. A browser
 * button starts that executable with the link and closes the picker. The Simple Browser button
 * hides the picker and closes it when that window closes. The settings button reads Registration's
 * current state, takes the one step that state calls for, and then rewrites its tooltip from the
 * new state.
 */
using System.Diagnostics;

namespace BrowserInterceptor;

/// <summary>
/// The main window: one button per installed browser and one for the Simple Browser, each opening
/// the target link.
/// </summary>
internal sealed class BrowserPickerForm : Form
{
    private readonly string? target;
    private readonly Button settingsButton = new() { Image = SettingsCogIcon.Create(), Size = new Size(32, 32), AccessibleName = "Settings" };
    private readonly ToolTip toolTip = new();

    internal BrowserPickerForm(string? target)
    {
        this.target = target;
        Text = Registration.AppName;
        Icon = AppAssets.LoadAppIcon();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        FlowLayoutPanel layout = new()
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(12),
        };
        FlowLayoutPanel header = new() { AutoSize = true, WrapContents = false };
        // UseMnemonic is off so an ampersand in a link shows as typed instead of marking a
        // shortcut key; long links are cut with an ellipsis at the fixed 282-pixel width.
        header.Controls.Add(new Label
        {
            Text = string.IsNullOrEmpty(target) ? "No link to open." : "Open " + target,
            AutoEllipsis = true,
            UseMnemonic = false,
            Size = new Size(282, 32),
            TextAlign = ContentAlignment.MiddleLeft,
        });
        settingsButton.Click += (_, _) => OnSettingsClick();
        header.Controls.Add(settingsButton);
        layout.Controls.Add(header);

        // Each lambda captures its own loop variable, so every button opens the browser it is
        // labelled with.
        foreach (Browser browser in BrowserDiscovery.FindInstalledBrowsers())
        {
            layout.Controls.Add(CreateChoice(browser.Name, () => OpenInBrowser(browser)));
        }
        // The Simple Browser button is added whether or not any browser was found, so the list is
        // never empty.
        layout.Controls.Add(CreateChoice(PrivacyBrowserForm.DisplayName, OpenInSimpleBrowser));
        Controls.Add(layout);
        UpdateSettingsButton();
    }

    private static Button CreateChoice(string text, Action choose)
    {
        Button button = new() { Text = text, Size = new Size(320, 36) };
        button.Click += (_, _) => choose();
        return button;
    }

    private void OpenInBrowser(Browser browser)
    {
        // The link is quoted so spaces and ampersands reach the browser as a single argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = browser.ExecutablePath,
            Arguments = string.IsNullOrEmpty(target) ? string.Empty : "\"" + target + "\"",
            UseShellExecute = false,
        })?.Dispose();
        Close();
    }

    private void OpenInSimpleBrowser()
    {
        // The picker stays hidden until the Simple Browser closes, which ends the program.
        Hide();
        PrivacyBrowserForm browser = new(target ?? string.Empty);
        browser.FormClosed += (_, _) => Close();
        browser.Show();
    }

    private void OnSettingsClick()
    {
        RegistrationState state = Registration.GetState();
        // Each action moves one step: Register leads to ChooseAsDefault, and choosing the default
        // leads to DefaultAppSettings, which only reopens the Settings page.
        switch (state.Action)
        {
            case RegistrationAction.Register:
                Registration.RegisterUsingElevationIfNeeded(Registration.DetectInstallationScope(), this);
                break;
            case RegistrationAction.ChooseAsDefault:
                DefaultAppsInstructionsForm.ShowAndOpenSettings(this, state.Scope);
                break;
            case RegistrationAction.DefaultAppSettings:
                Registration.OpenDefaultAppsSettings(state.Scope);
                break;
        }
        // The action may have changed the registration, so the tooltip is read again.
        UpdateSettingsButton();
    }

    private void UpdateSettingsButton()
    {
        // The default arm covers DefaultAppSettings.
        string action = Registration.GetState().Action switch
        {
            RegistrationAction.Register => "Register " + Registration.AppName + " with Windows",
            RegistrationAction.ChooseAsDefault => "Choose " + Registration.AppName + " as the default for web links",
            _ => "Open Default apps settings",
        };
        toolTip.SetToolTip(settingsButton, action);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip is a component that is not in Controls, so base.Dispose would not
            // release it; the settings button is in Controls and is disposed there.
            toolTip.Dispose();
        }
        base.Dispose(disposing);
    }
}
