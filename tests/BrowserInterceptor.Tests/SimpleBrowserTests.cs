/*
 * Drives the Simple Browser, its picker and the link preview through their own controls on the
 * shared UI thread, against a LocalSite that serves pages "one" and "two". Each page is recognised
 * by PageTitle, which reads the first non-link Label among the WebView2's child controls. The
 * first test opens the browser from the picker and navigates with Enter, Go, Back and Forward. It
 * then checks how text without a scheme becomes an address, and that closing the browser removes
 * its session folder and passes its size on to the next window. The second test checks when the
 * context menu offers a preview, that a new preview replaces an open one, and that Open fully
 * moves the page into the browser.
 */
using Microsoft.Web.WebView2.WinForms;

namespace BrowserInterceptor.Tests;

public class SimpleBrowserTests
{
    /// <summary>
    /// Each subfolder here counts as one browser session, and comparing listings before and after
    /// opening the browser finds the folder that browser made.
    /// </summary>
    private static readonly string SessionsFolder = Path.Combine(Path.GetTempPath(), "BrowserInterceptor", "PrivacyBrowser");

    /// <summary>
    /// xUnit builds the class anew for each test, so every test starts with empty Software keys in
    /// both hives.
    /// </summary>
    public SimpleBrowserTests() => Sandbox.ResetRegistry();

    [Fact]
    public void SimpleBrowserFromThePickerOpensTheLinkAndFollowsTheAddressBox()
    {
        using LocalSite site = new();
        Ui.Run(async () =>
        {
            // The snapshot is taken before the picker opens, so the Except below leaves only this
            // browser's folder; Assert.Single fails if there are none or several.
            string[] sessionsBefore = Sessions();
            BrowserPickerForm picker = new(site.Root + "one");
            picker.Show();
            Ui.Find<Button>(picker, PrivacyBrowserForm.DisplayName).PerformClick();

            // WaitFor polls about 10 seconds (200 tries, 50 ms apart) for a visible
            // PrivacyBrowserForm.
            PrivacyBrowserForm browser = await Ui.WaitFor(Ui.OpenForm<PrivacyBrowserForm>, "the Simple Browser");
            WebView2 webView = Ui.Field<WebView2>(browser, "webView");
            ToolStripTextBox addressBox = Ui.Field<ToolStripTextBox>(browser, "addressBox");
            ToolStrip toolbar = Ui.All(browser).OfType<ToolStrip>().Single();
            await Ui.WaitUntil(() => PageTitle(webView) == "Page one", "page one");
            Assert.False(picker.Visible);
            Assert.Equal(site.Root + "one", addressBox.Text);
            string session = Assert.Single(Sessions().Except(sessionsBefore));

            // Enter in the address box, as the box raises it.
            addressBox.Text = site.Root + "two";
            // OnKeyDown is protected on ToolStripControlHost, so it is reached through reflection
            // to deliver the key as a real press would.
            typeof(ToolStripControlHost).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(addressBox, new object[] { new KeyEventArgs(Keys.Enter) });
            await Ui.WaitUntil(() => PageTitle(webView) == "Page two", "page two");

            // Whitespace-only text followed by Go must leave Source on page two, checked at once
            // without waiting.
            addressBox.Text = "   ";
            toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Go").PerformClick();
            Assert.Equal(new Uri(site.Root + "two"), webView.Source);

            toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Back").PerformClick();
            await Ui.WaitUntil(() => PageTitle(webView) == "Page one", "back to page one");
            toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Forward").PerformClick();
            await Ui.WaitUntil(() => PageTitle(webView) == "Page two", "forward to page two");

            addressBox.Text = "example.test";
            toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Go").PerformClick();
            Assert.Equal("https://example.test/", webView.Source!.AbsoluteUri);
            addressBox.Text = "example.test:8443/a";
            toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Go").PerformClick();
            Assert.Equal("https://example.test:8443/a", webView.Source!.AbsoluteUri);

            // The size set just before closing is the one expected of the next window, created
            // further down.
            browser.Size = new Size(950, 640);
            browser.Close();
            // Closing the browser deletes its session folder, which is polled for, and also
            // disposes the hidden picker.
            await Ui.WaitUntil(() => !Directory.Exists(session), "the data folder to be removed");
            Assert.True(picker.IsDisposed);

            PrivacyBrowserForm next = new(site.Root);
            next.Show();
            Assert.Equal(new Size(950, 640), next.Size);
        });
    }

    [Fact]
    public void PreviewIsOfferedForWebLinksAndOpensFullyInTheBrowser()
    {
        using LocalSite site = new();
        Ui.Run(async () =>
        {
            PrivacyBrowserForm browser = new(site.Root + "one");
            browser.Show();
            WebView2 webView = Ui.Field<WebView2>(browser, "webView");
            await Ui.WaitUntil(() => PageTitle(webView) == "Page one", "page one");

            // A mailto link yields no menu at all, so only web links are offered a preview.
            Assert.Null(webView.ShowContextMenu("mailto:someone@example.test"));
            ContextMenuStrip menu = webView.ShowContextMenu(site.Root + "two")!;
            ToolStripItem previewItem = Assert.Single(menu.Items.Cast<ToolStripItem>());
            Assert.Equal("Preview link", previewItem.Text);
            previewItem.PerformClick();

            LinkPreviewForm preview = await Ui.WaitFor(Ui.OpenForm<LinkPreviewForm>, "the preview");
            WebView2 previewView = Ui.Field<WebView2>(preview, "webView");
            await Ui.WaitUntil(() => PageTitle(previewView) == "Page two", "the preview's page");
            Button openFully = Ui.Find<Button>(preview, "Open fully");
            Assert.True(openFully.Enabled);

            // A second preview replaces the first.
            webView.ShowContextMenu(site.Root + "two")!.Items[0].PerformClick();
            await Ui.WaitUntil(() => preview.IsDisposed, "the first preview to close");
            preview = await Ui.WaitFor(Ui.OpenForm<LinkPreviewForm>, "the second preview");
            Assert.Single(Application.OpenForms.OfType<LinkPreviewForm>());
            previewView = Ui.Field<WebView2>(preview, "webView");
            await Ui.WaitUntil(() => PageTitle(previewView) == "Page two", "the second preview's page");

            // Open fully loads the link in the browser behind the preview and disposes the
            // preview.
            Ui.Find<Button>(preview, "Open fully").PerformClick();
            await Ui.WaitUntil(() => PageTitle(webView) == "Page two", "page two in the browser");
            Assert.True(preview.IsDisposed);
        });
    }

    /// <summary>
    /// Before any browser has run, the folder may not exist, which counts as no sessions.
    /// </summary>
    private static string[] Sessions() => Directory.Exists(SessionsFolder) ? Directory.GetDirectories(SessionsFolder) : Array.Empty<string>();

    /// <summary>
    /// Null is returned until such a label exists, so a title comparison fails and WaitUntil keeps
    /// polling.
    /// </summary>
    private static string? PageTitle(WebView2 webView) => Ui.All(webView).OfType<Label>().FirstOrDefault(label => label is not LinkLabel)?.Text;
}
