/*
 * Creates a unique folder under the temp directory for one browser window's user data and deletes
 * it when disposed. If the delete throws IOException or UnauthorizedAccessException, a background
 * task retries it. The disposed flag makes repeated Dispose calls do nothing.
 */
namespace BrowserInterceptor;

internal sealed class PrivacyBrowserSession : IDisposable
{
    private readonly string userDataFolder;
    private bool disposed;

    private PrivacyBrowserSession(string userDataFolder)
    {
        this.userDataFolder = userDataFolder;
    }

    internal string UserDataFolder => userDataFolder;

    internal static PrivacyBrowserSession Create()
    {
        // The "N" format gives 32 hex digits with no hyphens, so windows open at the same time
        // never share a folder.
        string runRoot = Path.Combine(Path.GetTempPath(), "BrowserInterceptor", "PrivacyBrowser", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(runRoot);
        return new PrivacyBrowserSession(runRoot);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        TryDeleteUserDataFolder(userDataFolder);
    }

    private static void TryDeleteUserDataFolder(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }
        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (IOException)
        {
            QueueCleanup(folder);
        }
        catch (UnauthorizedAccessException)
        {
            QueueCleanup(folder);
        }
    }

    private static void QueueCleanup(string folder)
    {
        // This is fire-and-forget: Dispose returns at once, and if every attempt fails the folder
        // stays.
        _ = Task.Run(async () =>
        {
            const int maxAttempts = 5;
            // Five attempts 250 ms apart, so the task stops after about 1.25 seconds.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250));
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, recursive: true);
                    }
                    // The task also stops here once the folder has already been removed by
                    // something else.
                    return;
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        });
    }
}
