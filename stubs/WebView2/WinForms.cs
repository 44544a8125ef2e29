// Stand-in for the WebView2 Windows Forms control (Microsoft.Web.WebView2.WinForms), for machines
// without the Edge WebView2 runtime. It shows the loaded page's title and its links; a click on a
// link follows it and a right-click asks for the context menu.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly FlowLayoutPanel page = new()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        BackColor = System.Drawing.Color.White,
    };
    private ContextMenuStrip? contextMenu;

    public WebView2()
    {
        Controls.Add(page);
    }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Uri? Source
    {
        get => CoreWebView2 is null ? null : new Uri(CoreWebView2.Source);
        // If EnsureCoreWebView2Async has not been called, setting Source here meets a null
        // CoreWebView2, whereas WebView2 starts initializing itself with a default environment.
        set => CoreWebView2.Navigate(value!.AbsoluteUri);
    }

    public bool CanGoBack => CoreWebView2?.CanGoBack ?? false;

    public bool CanGoForward => CoreWebView2?.CanGoForward ?? false;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        if (CoreWebView2 is null)
        {
            CoreWebView2 = new CoreWebView2(environment, this);
            CoreWebView2.NavigationCompleted += (_, args) => NavigationCompleted?.Invoke(this, args);
        }
        return Task.CompletedTask;
    }

    public void GoBack() => CoreWebView2?.GoBack();

    public void GoForward() => CoreWebView2?.GoForward();

    public void Reload() => CoreWebView2?.Reload();

    internal void ShowPage(string title, IReadOnlyList<PageLink> links)
    {
        page.SuspendLayout();
        foreach (Control old in page.Controls.Cast<Control>().ToList())
        {
            old.Dispose();
        }
        page.Controls.Add(new Label { Text = title, AutoSize = true, Font = new System.Drawing.Font(Font.FontFamily, 14f), Margin = new Padding(8) });
        foreach (PageLink link in links)
        {
            LinkLabel label = new() { Text = link.Text, AutoSize = true, Margin = new Padding(8, 2, 8, 2), Tag = link };
            label.LinkClicked += (_, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    FollowLink(link);
                }
            };
            label.MouseUp += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    ShowContextMenu(link.Uri);
                }
            };
            page.Controls.Add(label);
        }
        page.ResumeLayout();
    }

    internal void FollowLink(PageLink link)
    {
        if (link.OpensNewWindow)
        {
            CoreWebView2.RequestNewWindow(link.Uri);
        }
        else
        {
            CoreWebView2.Navigate(link.Uri);
        }
    }

    /// <summary>Shows the items that the ContextMenuRequested handlers added, at the pointer.</summary>
    internal ContextMenuStrip? ShowContextMenu(string linkUri)
    {
        IList<CoreWebView2ContextMenuItem> items = CoreWebView2.RequestContextMenu(linkUri);
        contextMenu?.Dispose();
        contextMenu = null;
        if (items.Count == 0)
        {
            return null;
        }
        contextMenu = new ContextMenuStrip();
        foreach (CoreWebView2ContextMenuItem item in items)
        {
            contextMenu.Items.Add(item.Label, null, (_, _) => item.Select());
        }
        contextMenu.Show(Cursor.Position);
        return contextMenu;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            contextMenu?.Dispose();
        }
        base.Dispose(disposing);
    }
}
