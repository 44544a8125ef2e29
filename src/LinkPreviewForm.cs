/*
 * Shows one web address in a small owned tool window with its own WebView2 control, created on the
 * CoreWebView2Environment passed in. The constructor builds the toolbar, status line and web view,
 * and OnShown initializes the engine and wires navigation events. Navigation is limited to http
 * and https addresses, and new-window requests are loaded in this same view. "Open fully" passes
 * the page currently shown to the openFully callback and closes. The window also closes through
 * the Close button, Escape, or losing focus.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrowserInterceptor;

internal sealed class LinkPreviewForm : Form
{
    private readonly WebView2 webView = new() { Dock = DockStyle.Fill };
    private readonly Label domain = new() { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 28, Text = "Loading preview…", AutoEllipsis = true };
    private readonly Button openButton = new() { Text = "Open fully", AutoSize = true, Enabled = false };
    private readonly CoreWebView2Environment environment;
    private readonly string address;
    private readonly Action<string> openFully;

    internal LinkPreviewForm(CoreWebView2Environment environment, string address, Action<string> openFully)
    {
        this.environment = environment;
        this.address = address;
        this.openFully = openFully;
        Text = "Link preview";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(400, 600);
        KeyPreview = true;
        // The address must be an absolute URI or the Uri constructor throws; LinkPreviewFeature
        // checks IsWebAddress before creating this form.
        domain.Text = new Uri(address).Host;
        Button closeButton = new() { Text = "Close", AutoSize = true };
        closeButton.Click += (_, _) => Close();
        // Escape closes the form through CancelButton while focus is on the WinForms controls;
        // Escape inside the web view is handled by OnPreviewKeyDown.
        CancelButton = closeButton;
        openButton.Click += (_, _) =>
        {
            // Uses the page currently shown rather than the starting address, so links followed
            // inside the preview are opened at the page the user reached.
            string? current = webView.Source?.AbsoluteUri;
            if (IsWebAddress(current))
            {
                openFully(current!);
                Close();
            }
        };
        TableLayoutPanel toolbar = new()
        {
            Dock = DockStyle.Top,
            Height = 40,
            ColumnCount = 3,
            Padding = new Padding(4),
        };
        // Column 0 takes all remaining width for the host label, and the two buttons size to their
        // text.
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.Controls.Add(domain, 0, 0);
        toolbar.Controls.Add(openButton, 1, 0);
        toolbar.Controls.Add(closeButton, 2, 0);
        // Docking runs from the last-added control, so the toolbar takes the top, the status bar
        // the bottom, and the web view fills what remains.
        Controls.Add(webView);
        Controls.Add(status);
        Controls.Add(toolbar);
        Deactivate += (_, _) =>
        {
            if (!IsDisposed && IsHandleCreated)
            {
                // The check is deferred until pending messages are processed, so the form stays
                // open if focus ends up back inside it.
                BeginInvoke(() =>
                {
                    if (!IsDisposed && !ContainsFocus)
                    {
                        Close();
                    }
                });
            }
        };
    }

    internal static bool IsWebAddress(string? address)
    {
        return Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    internal static Rectangle GetPreviewBounds(Point anchor, Size desired, Rectangle available)
    {
        // For example, anchor (1800, 900), desired 400×600 and available (0, 0, 1920, 1040) give
        // width 400 and height 600. X clamps 1812 into 0..1520, giving 1520, and Y clamps 912 into
        // 0..440, giving 440. Width and height are capped at the available size, so the clamp
        // range is never inverted.
        int width = Math.Min(desired.Width, available.Width);
        int height = Math.Min(desired.Height, available.Height);
        return new Rectangle(
            Math.Clamp(anchor.X + 12, available.Left, available.Right - width),
            Math.Clamp(anchor.Y + 12, available.Top, available.Bottom - height),
            width,
            height);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            await webView.EnsureCoreWebView2Async(environment);
            // The form can be closed while the engine is starting, so nothing is wired up after
            // disposal.
            if (IsDisposed)
            {
                return;
            }

            CoreWebView2 core = webView.CoreWebView2;
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto;
            webView.KeyDown += OnPreviewKeyDown;
            core.NavigationStarting += (_, args) =>
            {
                // Non-web schemes are cancelled, and the message explains why nothing loaded.
                if (!IsWebAddress(args.Uri))
                {
                    args.Cancel = true;
                    status.Text = "This link cannot be displayed in a preview.";
                    status.Show();
                    return;
                }
                status.Text = "Loading preview…";
                status.Show();
            };
            core.SourceChanged += (_, _) =>
            {
                // Falls back to a generic title when the new source is not an absolute URI.
                domain.Text = Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? uri) ? uri.Host : "Link preview";
                openButton.Enabled = IsWebAddress(core.Source);
            };
            core.NavigationCompleted += (_, args) =>
            {
                status.Text = args.IsSuccess ? "" : "Could not load this page. Try Open fully.";
                status.Visible = !args.IsSuccess;
            };
            core.NewWindowRequested += (_, args) =>
            {
                // Marking the request handled stops a separate popup window; web addresses load
                // here instead, and other addresses are dropped.
                args.Handled = true;
                if (IsWebAddress(args.Uri))
                {
                    core.Navigate(args.Uri);
                }
            };
            core.Navigate(address);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            if (IsDisposed)
            {
                return;
            }
            status.Text = "Preview unavailable. Close and try again.";
            status.Show();
        }
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            // Deferred so the form closes after the key event has finished.
            BeginInvoke(Close);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The web view is disposed explicitly when the form is disposed.
            webView.Dispose();
        }
        base.Dispose(disposing);
    }
}
