// Stand-in for the engine side of WebView2 (Microsoft.Web.WebView2.Core), for machines without the
// Edge WebView2 runtime. It is no renderer: it loads a page over HTTP(S) with the framework's web
// client and hands its title and links to the WinForms control to show.
using System.Net;
using System.Text.RegularExpressions;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public sealed class WebView2RuntimeNotFoundException : Exception
{
}

public sealed class CoreWebView2EnvironmentOptions
{
}

public enum CoreWebView2PreferredColorScheme
{
    Auto,
    Light,
    Dark
}

public enum CoreWebView2ContextMenuItemKind
{
    Command
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment(string userDataFolder)
    {
        UserDataFolder = userDataFolder;
    }

    public string UserDataFolder { get; }

    /// <summary>
    /// In this stub browserExecutableFolder and options are ignored and the call never fails,
    /// unlike WebView2, which looks for the runtime there and throws
    /// WebView2RuntimeNotFoundException when it finds none.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder,
        string userDataFolder,
        CoreWebView2EnvironmentOptions? options)
    {
        // The data folder is the caller's: it is created if need be and never deleted here.
        Directory.CreateDirectory(userDataFolder);
        return Task.FromResult(new CoreWebView2Environment(userDataFolder));
    }

    /// <summary>
    /// The icon stream and kind are ignored here, while WebView2 gives the item that icon and kind.
    /// </summary>
    public CoreWebView2ContextMenuItem CreateContextMenuItem(string label, Stream? iconStream, CoreWebView2ContextMenuItemKind kind) =>
        new(label);
}

public sealed class CoreWebView2ContextMenuItem
{
    internal CoreWebView2ContextMenuItem(string label)
    {
        Label = label;
    }

    public string Label { get; }

    public event EventHandler<object>? CustomItemSelected;

    internal void Select() => CustomItemSelected?.Invoke(this, this);
}

public sealed class CoreWebView2Profile
{
    /// <summary>
    /// Setting the color scheme changes nothing in this stub, since pages are shown as plain
    /// controls, whereas WebView2 passes it on as the scheme pages see.
    /// </summary>
    public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
}

public sealed class CoreWebView2ContextMenuTarget
{
    internal CoreWebView2ContextMenuTarget(string? linkUri)
    {
        LinkUri = linkUri ?? string.Empty;
        HasLinkUri = linkUri is not null;
    }

    public bool HasLinkUri { get; }

    public string LinkUri { get; }
}

public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
{
    internal CoreWebView2ContextMenuRequestedEventArgs(string? linkUri)
    {
        ContextMenuTarget = new CoreWebView2ContextMenuTarget(linkUri);
    }

    public CoreWebView2ContextMenuTarget ContextMenuTarget { get; }

    /// <summary>
    /// The list starts empty in this stub, whereas WebView2 fills it with the default menu items
    /// before it raises the event.
    /// </summary>
    public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = new List<CoreWebView2ContextMenuItem>();
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }

    public bool Cancel { get; set; }
}

public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
{
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
    {
        IsSuccess = isSuccess;
    }

    public bool IsSuccess { get; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri)
    {
        Uri = uri;
    }

    public string Uri { get; }

    public bool Handled { get; set; }
}

/// <summary>A link that a loaded page shows: its text, its absolute address and whether it asks for a new window.</summary>
internal sealed class PageLink
{
    internal PageLink(string text, string uri, bool opensNewWindow)
    {
        Text = text;
        Uri = uri;
        OpensNewWindow = opensNewWindow;
    }

    internal string Text { get; }

    internal string Uri { get; }

    internal bool OpensNewWindow { get; }
}

public sealed class CoreWebView2
{
    private static readonly Regex TitlePattern = new("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex LinkPattern = new(@"<a\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex HrefPattern = new(@"\bhref\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
    private static readonly Regex NewWindowPattern = new(@"\btarget\s*=\s*[""']?_blank", RegexOptions.IgnoreCase);
    private static readonly Regex TagPattern = new("<[^>]*>");

    private readonly WebView2Control view;
    private readonly List<string> history = new();
    private int historyIndex = -1;
    private int loadCount;

    internal CoreWebView2(CoreWebView2Environment environment, WebView2Control view)
    {
        Environment = environment;
        this.view = view;
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public CoreWebView2Environment Environment { get; }

    public CoreWebView2Profile Profile { get; } = new();

    public string Source { get; private set; } = "about:blank";

    internal bool CanGoBack => historyIndex > 0;

    internal bool CanGoForward => historyIndex < history.Count - 1;

    public void Navigate(string uri)
    {
        if (!System.Uri.TryCreate(uri, UriKind.Absolute, out _))
        {
            throw new ArgumentException("The address is not an absolute URI.", nameof(uri));
        }
        Load(uri, () =>
        {
            history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
            history.Add(uri);
            historyIndex = history.Count - 1;
        });
    }

    internal void GoBack() => GoTo(historyIndex - 1);

    internal void GoForward() => GoTo(historyIndex + 1);

    internal void Reload()
    {
        if (historyIndex >= 0)
        {
            Load(history[historyIndex], () => { });
        }
    }

    /// <summary>Raises ContextMenuRequested for a link and returns the items that the handlers added.</summary>
    internal IList<CoreWebView2ContextMenuItem> RequestContextMenu(string linkUri)
    {
        CoreWebView2ContextMenuRequestedEventArgs args = new(linkUri);
        ContextMenuRequested?.Invoke(this, args);
        return args.MenuItems;
    }

    /// <summary>A link that asks for a new window loads in place when no handler took it.</summary>
    internal void RequestNewWindow(string uri)
    {
        CoreWebView2NewWindowRequestedEventArgs args = new(uri);
        NewWindowRequested?.Invoke(this, args);
        // WebView2 instead opens the link in a new popup window when no handler sets Handled.
        if (!args.Handled)
        {
            Navigate(uri);
        }
    }

    private void GoTo(int index)
    {
        if (index >= 0 && index < history.Count)
        {
            Load(history[index], () => historyIndex = index);
        }
    }

    private async void Load(string uri, Action commit)
    {
        CoreWebView2NavigationStartingEventArgs starting = new(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            return;
        }
        commit();
        int load = ++loadCount;
        if (Source != uri)
        {
            Source = uri;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        }

        string title;
        List<PageLink> links = new();
        bool success;
        try
        {
            using WebClient client = new() { Encoding = System.Text.Encoding.UTF8 };
            string html = await client.DownloadStringTaskAsync(new Uri(uri));
            Match titleMatch = TitlePattern.Match(html);
            title = titleMatch.Success ? TextOf(titleMatch.Groups[1].Value) : uri;
            foreach (Match link in LinkPattern.Matches(html))
            {
                Match href = HrefPattern.Match(link.Groups[1].Value);
                string value = WebUtility.HtmlDecode(href.Groups[1].Value + href.Groups[2].Value + href.Groups[3].Value);
                if (href.Success && System.Uri.TryCreate(new Uri(uri), value, out Uri? resolved))
                {
                    string text = TextOf(link.Groups[2].Value);
                    links.Add(new PageLink(text.Length > 0 ? text : resolved.AbsoluteUri, resolved.AbsoluteUri, NewWindowPattern.IsMatch(link.Groups[1].Value)));
                }
            }
            success = true;
        }
        catch (Exception ex) when (ex is WebException or NotSupportedException or IOException)
        {
            title = "This page could not be loaded: " + ex.Message;
            success = false;
        }

        // A newer navigation that started while this one loaded takes over.
        if (load != loadCount || view.IsDisposed)
        {
            return;
        }
        view.ShowPage(title, links);
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
    }

    private static string TextOf(string html) => WebUtility.HtmlDecode(TagPattern.Replace(html, string.Empty)).Trim();
}
