namespace BrowserInterceptor;

internal static class AppAssets
{
    /// <summary>
    /// The program's own icon, taken from its executable.
    /// </summary>
    internal static Icon? LoadAppIcon() => Icon.ExtractAssociatedIcon(Application.ExecutablePath);
}
