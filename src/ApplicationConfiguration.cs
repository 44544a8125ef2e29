namespace BrowserInterceptor;

/// <summary>
/// The net48 equivalent of the startup settings that newer .NET generates under this name.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
