/*
 * Top-level browser window whose WebView2 runs on a fresh temporary user data folder from
 * PrivacyBrowserSession, so cookies and cache do not outlive the window. The constructor creates
 * the session and builds the toolbar. OnShown starts the engine, attaches link previews, and
 * navigates to the target or to a fixed home page. Text typed in the address box is turned into an
 * absolute address by NormalizeAddress before it is loaded. Dispose removes the web view and then
 * the session folder.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.RegularExpressions;

namespace BrowserInterceptor;

internal sealed class PrivacyBrowserForm : Form
{
    internal const string DisplayName = "DRADAVEX.ORG Simple Browser";

    private readonly string target;
    private readonly PrivacyBrowserSession session;
    private readonly WebView2 webView = new();
    private readonly ToolStripTextBox addressBox = new() { AutoSize = false, Width = 520 };

    internal PrivacyBrowserForm(string target)
    {
        this.target = target;
        // The folder exists from here on and is owned by this form; Dispose deletes it.
        session = PrivacyBrowserSession.Create();

        Text = DisplayName;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 600);
        Size = new Size(1080, 750);
        Icon = AppAssets.LoadAppIcon();

        BuildLayout();
        WindowSizePreferences.Attach(this, "privacy-browser");
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // InitializeBrowserAsync reports a missing WebView2 runtime itself and then closes the
        // form.
        await InitializeBrowserAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The web view is disposed before the session so the browser control is gone before
            // the folder delete; if files are still locked, the session retries in the background.
            webView.Dispose();
            session.Dispose();
        }
        base.Dispose(disposing);
    }

    private void BuildLayout()
    {
        ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, ImageScalingSize = new Size(20, 20) };
        ToolStripButton backButton = new("Back") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        ToolStripButton forwardButton = new("Forward") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        ToolStripButton refreshButton = new("Refresh") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        ToolStripButton goButton = new("Go") { DisplayStyle = ToolStripItemDisplayStyle.Text };

        backButton.Click += (_, _) =>
        {
            if (webView.CanGoBack)
            {
                webView.GoBack();
            }
        };
        forwardButton.Click += (_, _) =>
        {
            if (webView.CanGoForward)
            {
                webView.GoForward();
            }
        };
        refreshButton.Click += (_, _) => webView.Reload();
        // Go and Enter both call the same Navigate path, so both go through normalization.
        goButton.Click += (_, _) => Navigate(addressBox.Text);
        addressBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                Navigate(addressBox.Text);
                // Suppressing the key press stops the text box from handling Enter after
                // navigation has started.
                e.SuppressKeyPress = true;
            }
        };

        toolbar.Items.Add(backButton);
        toolbar.Items.Add(forwardButton);
        toolbar.Items.Add(refreshButton);
        toolbar.Items.Add(new ToolStripLabel("Address"));
        toolbar.Items.Add(addressBox);
        toolbar.Items.Add(goButton);

        webView.Dock = DockStyle.Fill;
        // Refreshes the address box with the final address, including after redirects and Back or
        // Forward.
        webView.NavigationCompleted += (_, _) => addressBox.Text = webView.Source?.ToString() ?? string.Empty;

        Controls.Add(webView);
        Controls.Add(toolbar);
    }

    private async Task InitializeBrowserAsync()
    {
        try
        {
            // A null browser folder uses the installed runtime, and the session folder keeps this
            // window's profile apart from others.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                null,
                session.UserDataFolder,
                null);

            await webView.EnsureCoreWebView2Async(environment);
            // Must run after EnsureCoreWebView2Async, because LinkPreviewFeature subscribes to
            // CoreWebView2 events, which are only available after initialization.
            LinkPreviewFeature.Attach(this, webView);
            webView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
            Navigate(string.IsNullOrWhiteSpace(target) ? "https://www.dradavex.org/" : target);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(
                "Microsoft WebView2 Runtime is required for the DRADAVEX.ORG Simple Browser. Install WebView2 Runtime from Microsoft, then try again.",
                Registration.AppName,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
        }
    }

    private void Navigate(string address)
    {
        string? normalized = NormalizeAddress(address);
        // Input that cannot become an absolute address is ignored, and the address box keeps what
        // the user typed.
        if (normalized is null || !Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
        {
            return;
        }
        addressBox.Text = normalized;
        webView.Source = uri;
    }

    private static string? NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        string trimmed = address.Trim();
        // A host name with a port, such as "example.com:8080", would parse as a scheme, so it gets
        // the https prefix too.
        bool hostWithPort = Regex.IsMatch(trimmed, @"^[^:/?#]+:\d+([/?#]|$)");
        if (!hostWithPort && Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? absolute) && !string.IsNullOrWhiteSpace(absolute.Scheme))
        {
            return absolute.ToString();
        }
        return "https://" + trimmed;
    }
}
