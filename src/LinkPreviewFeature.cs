/*
 * Adds a "Preview link" item to the browser's context menu when the user right-clicks a web link,
 * and opens that link in a small preview window placed next to the cursor. Attach subscribes to
 * the browser's menu, owner-closing and disposal events; menu selection is queued to the owner's
 * UI thread and then reaches ShowPreview. The feature holds at most one open preview in the
 * preview field, and the browser's CoreWebView2 must already be initialized before Attach is
 * called.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BrowserInterceptor;

internal sealed class LinkPreviewFeature
{
    private readonly Form owner;
    private readonly WebView2 browser;
    /// <summary>
    /// The open preview, or null. It is cleared only by that same window's FormClosed handler, so a
    /// newer window is never forgotten.
    /// </summary>
    private LinkPreviewForm? preview;

    private LinkPreviewFeature(Form owner, WebView2 browser)
    {
        this.owner = owner;
        this.browser = browser;
        browser.CoreWebView2.ContextMenuRequested += OnContextMenuRequested;
        owner.FormClosing += (_, _) => preview?.Close();
        browser.Disposed += (_, _) => preview?.Dispose();
    }

    internal static void Attach(Form owner, WebView2 browser)
    {
        // The instance is not stored anywhere; it stays alive because the event handlers wired in
        // the constructor reference it.
        _ = new LinkPreviewFeature(owner, browser);
    }

    private void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        if (!e.ContextMenuTarget.HasLinkUri || !LinkPreviewForm.IsWebAddress(e.ContextMenuTarget.LinkUri))
        {
            return;
        }

        string address = e.ContextMenuTarget.LinkUri;
        // Captured when the menu opens, so the preview appears where the user right-clicked rather
        // than where the menu item was chosen.
        Point anchor = Cursor.Position;
        CoreWebView2ContextMenuItem item = browser.CoreWebView2.Environment.CreateContextMenuItem("Preview link", null, CoreWebView2ContextMenuItemKind.Command);
        item.CustomItemSelected += (_, _) =>
        {
            if (!owner.IsDisposed && owner.IsHandleCreated)
            {
                owner.BeginInvoke(() => ShowPreview(address, anchor));
            }
        };
        e.MenuItems.Add(item);
    }

    private void ShowPreview(string address, Point anchor)
    {
        if (owner.IsDisposed || browser.IsDisposed)
        {
            return;
        }

        // Closing the old preview first keeps at most one preview open from this feature.
        preview?.Close();
        LinkPreviewForm window = new(browser.CoreWebView2.Environment, address, currentAddress =>
        {
            if (!browser.IsDisposed)
            {
                browser.CoreWebView2.Navigate(currentAddress);
            }
        });

        preview = window;
        window.FormClosed += (_, _) =>
        {
            // The old window's close can fire after preview already points to a newer window, so
            // only the matching window clears the field.
            if (ReferenceEquals(preview, window))
            {
                preview = null;
            }
        };
        window.Show(owner);

        Rectangle safeBounds = Rectangle.Intersect(
            browser.RectangleToScreen(browser.ClientRectangle),
            Screen.FromPoint(anchor).WorkingArea);
        // A browser that is off the anchor's screen gives an empty intersection of width 0, so
        // this falls back to the whole working area.
        if (safeBounds.Width < 200 || safeBounds.Height < 200)
        {
            safeBounds = Screen.FromPoint(anchor).WorkingArea;
        }

        window.Bounds = LinkPreviewForm.GetPreviewBounds(anchor, window.Size, safeBounds);
    }
}
