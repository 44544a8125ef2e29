/*
 * Shows a modal dialog with steps for choosing this program as the default for HTTP and HTTPS in
 * Windows Settings, with a button that reopens the Default apps page for the given scope. The one
 * entry point opens that page first and then blocks on the dialog until the user closes it.
 */
namespace BrowserInterceptor;

/// <summary>
/// Tells the user how to make this program the default for web links in Windows Settings.
/// </summary>
internal sealed class DefaultAppsInstructionsForm : Form
{
    private DefaultAppsInstructionsForm(InstallationScope scope)
    {
        Text = Registration.AppName;
        Icon = AppAssets.LoadAppIcon();
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // A MaximumSize height of 0 means no height limit, so the text wraps at 440 pixels and
        // grows downward.
        Label instructions = new()
        {
            Text = "To open web links with " + Registration.AppName + ":\n\n"
                + "1. On the Default apps page of Windows Settings, choose " + Registration.AppName + ".\n"
                + "2. Set it as the default for HTTP and HTTPS.",
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Margin = new Padding(0, 0, 0, 12),
        };
        Button openSettingsButton = new() { Text = "Open Default apps settings", AutoSize = true };
        // The button can be pressed any number of times, and the dialog stays open.
        openSettingsButton.Click += (_, _) => Registration.OpenDefaultAppsSettings(scope);
        // Its Cancel DialogResult ends ShowDialog when it is clicked, and setting it as
        // CancelButton lets Esc do the same.
        Button closeButton = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        CancelButton = closeButton;

        FlowLayoutPanel buttons = new() { AutoSize = true, WrapContents = false };
        buttons.Controls.Add(openSettingsButton);
        buttons.Controls.Add(closeButton);
        FlowLayoutPanel layout = new()
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(12),
        };
        layout.Controls.Add(instructions);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }

    /// <summary>
    /// Opens the Default apps page for the scope, then shows the instructions modally over the
    /// owner, if there is one.
    /// </summary>
    internal static void ShowAndOpenSettings(IWin32Window? owner, InstallationScope scope)
    {
        // Settings is opened before the dialog because ShowDialog blocks until the dialog closes.
        Registration.OpenDefaultAppsSettings(scope);
        using DefaultAppsInstructionsForm form = new(scope);
        form.ShowDialog(owner);
    }
}
