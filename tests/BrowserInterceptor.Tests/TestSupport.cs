/*
 * Shared plumbing for the tests, in three parts. Sandbox checks and empties the file-backed Mono
 * registry, plants script browsers in it and makes temporary folders. Ui keeps one STA thread
 * running a Windows Forms message loop; every UI test body is posted there and waits on conditions
 * by polling. LocalSite serves three fixed HTML pages on a free loopback port. Parallel runs are
 * turned off for the whole assembly because the registry, environment variables and UI thread are
 * shared by the whole process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrowserInterceptor.Tests;

/// <summary>The registry, folders and processes that the tests use; the registry is Mono's file-backed one in temporary folders.</summary>
internal static class Sandbox
{
    /// <summary>
    /// Found once, when Sandbox is first used; if no stubs folder holding xdg-open exists above the
    /// output folder, the type initializer throws.
    /// </summary>
    internal static readonly string Stubs = FindStubs();

    /// <summary>Empties both hives' Software keys, after checking that they are the test run's own.</summary>
    internal static void ResetRegistry()
    {
        string? machineStore = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
        string home = Environment.GetEnvironmentVariable("HOME") ?? "";
        // Nothing is deleted unless both stores lie under the temp path, compared without its
        // trailing slash; an unset HOME becomes "" and fails the check.
        if (machineStore is null || !machineStore.StartsWith(Path.GetTempPath().TrimEnd('/')) || !home.StartsWith(Path.GetTempPath().TrimEnd('/')))
            throw new InvalidOperationException("Run the tests with HOME and MONO_REGISTRY_PATH in temporary folders (see README).");
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            // Not throwing on a missing key lets the very first run start from an empty hive.
            root.DeleteSubKeyTree("Software", throwOnMissingSubKey: false);
        }
    }

    internal static RegistryKey Open(RegistryHive hive, string path)
    {
        using RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // CreateSubKey opens or creates the key for writing; the root is disposed here, but the
        // returned key belongs to the caller.
        return root.CreateSubKey(path);
    }

    /// <summary>Plants a browser whose executable is a script that writes each argument it gets to a line of a log.</summary>
    internal static string PlantBrowser(RegistryHive hive, string key, string? name, string folder)
    {
        string script = Path.Combine(folder, key + ".sh");
        // The log is named after the script itself via $0, for example alpha.sh writes
        // alpha.sh.log, and is overwritten on each run.
        File.WriteAllText(script, "#!/bin/sh\nfor a in \"$@\"; do echo \"$a\"; done > \"$0.log\"\n");
        Process.Start("chmod", "+x \"" + script + "\"")!.WaitForExit();
        using RegistryKey client = Open(hive, @"Software\Clients\StartMenuInternet\" + key);
        // A null name leaves the client key without a default value.
        if (name is not null) client.SetValue(null, name);
        using RegistryKey command = client.CreateSubKey(@"shell\open\command");
        command.SetValue(null, "\"" + script + "\" \"%1\"");
        return script;
    }

    internal static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each folder name is new.
        string folder = Path.Combine(Path.GetTempPath(), "bi-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Points the Settings-app stand-in at a new record file and returns its path.</summary>
    internal static string RecordSettingsUris()
    {
        string record = Path.Combine(NewFolder(), "uris");
        // The variable is set on this process, so programs it starts inherit the record path.
        Environment.SetEnvironmentVariable("XDG_OPEN_RECORD", record);
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Putting the stubs folder first on PATH makes its xdg-open win over any other; the prefix
        // check stops repeated calls from adding it twice.
        if (!path.StartsWith(Stubs + ":")) Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
        return record;
    }

    /// <summary>
    /// A file that was never written reads as no lines.
    /// </summary>
    internal static string[] ReadLines(string path) => File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>();

    private static string FindStubs()
    {
        // Walks from the output folder up through each parent to the root.
        for (DirectoryInfo? folder = new(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            string stubs = Path.Combine(folder.FullName, "stubs");
            if (File.Exists(Path.Combine(stubs, "xdg-open"))) return stubs;
        }
        throw new DirectoryNotFoundException("stubs/ was not found above " + AppContext.BaseDirectory);
    }
}

/// <summary>Runs test bodies on one thread kept for them, with a Windows Forms message loop.</summary>
internal static class Ui
{
    /// <summary>
    /// The UI thread starts on the first Run and is reused by every later test.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Context = new(StartUiThread);

    internal static void Run(Func<Task> body)
    {
        TaskCompletionSource<bool> done = new();
        // Post queues the body onto the message loop, and every await inside it resumes on the
        // same context, so all form code runs on the UI thread.
        Context.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
            finally
            {
                // Forms are disposed whatever the outcome, so the next test begins with none open;
                // the list copy is needed because disposing changes OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
            }
        }, null);
        // Blocks the test thread up to 30 seconds; a failure in the body surfaces wrapped in an
        // AggregateException.
        if (!done.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("The UI test did not finish.");
    }

    private static SynchronizationContext StartUiThread()
    {
        TaskCompletionSource<SynchronizationContext> started = new();
        Thread thread = new(() =>
        {
            // The context is created on the new thread before Application.Run, so Post delivers
            // onto that thread's loop.
            WindowsFormsSynchronizationContext context = new();
            SynchronizationContext.SetSynchronizationContext(context);
            started.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the new thread has published its context.
        return started.Task.Result;
    }

    internal static async Task<T> WaitFor<T>(Func<T?> find, string what) where T : class
    {
        for (int attempt = 0; attempt < 200; attempt++)
        {
            if (find() is T found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException("Timed out waiting for " + what + ".");
    }

    /// <summary>
    /// True maps to a non-null "" that WaitFor accepts, false to null, giving the same 10-second
    /// polling limit.
    /// </summary>
    internal static Task WaitUntil(Func<bool> condition, string what) => WaitFor(() => condition() ? "" : null, what);

    /// <summary>
    /// Only visible forms count, so a hidden picker or a form not yet shown is not returned.
    /// </summary>
    internal static T? OpenForm<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);

    internal static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    internal static T Find<T>(Control parent, string text) where T : Control =>
        All(parent).OfType<T>().First(control => control.Text == text);

    /// <summary>The field of a form that the test reads, such as the Simple Browser's WebView2.</summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(owner)!;
}

/// <summary>A small site of linked pages on 127.0.0.1, served while the test runs.</summary>
internal sealed class LocalSite : IDisposable
{
    private readonly HttpListener listener = new();

    internal LocalSite()
    {
        // Port 0 asks the system for a free port, and the probe is stopped to release it before
        // HttpListener binds to it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Root = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Root);
        listener.Start();
        // The serving loop runs in the background; its task is not awaited.
        _ = Task.Run(Serve);
    }

    internal string Root { get; }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception)
            {
                // GetContextAsync fails once Dispose closes the listener, which ends the loop.
                return;
            }
            // Slashes are trimmed, so "/one" and "/one/" both serve page one; any other path,
            // including the root, serves Home.
            string page = context.Request.Url.AbsolutePath.Trim('/');
            string html = page switch
            {
                "one" => "<html><head><title>Page one</title></head><body><a href=\"two\">To two</a> <a href=\"mailto:someone@example.test\">Mail</a></body></html>",
                "two" => "<html><head><title>Page two</title></head><body><a href=\"/one\">To one</a></body></html>",
                _ => "<html><head><title>Home</title></head><body><a href=\"one\">Page one</a></body></html>",
            };
            byte[] body = System.Text.Encoding.UTF8.GetBytes(html);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Closing the listener stops Serve at its next wait.
    /// </summary>
    public void Dispose() => listener.Close();
}
