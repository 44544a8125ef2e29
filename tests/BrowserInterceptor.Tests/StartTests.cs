/*
 * Starts the built BrowserInterceptor.exe under mono as a child process, as a user would launch
 * it. HOME and MONO_REGISTRY_PATH point at two fresh temporary folders, so the current-user and
 * machine hives land in separate places. The tests then inspect those hives directly as folders
 * and values.xml files. xUnit creates the class for each test, so every test gets new folders.
 */
using System.Diagnostics;

namespace BrowserInterceptor.Tests;

/// <summary>Runs the program itself, as Windows would start it, on a registry of its own.</summary>
public class StartTests
{
    private readonly string home = Sandbox.NewFolder();
    private readonly string machine = Sandbox.NewFolder();

    [Fact]
    public void CommandLineRegistersAndUnregistersEachScope()
    {
        // The user hive sits under HOME/.mono/registry and the machine hive directly under
        // MONO_REGISTRY_PATH, with key names lowercase in the folder path.
        string userClient = Path.Combine(home, ".mono/registry/CurrentUser/software/clients/startmenuinternet/dradavex.org browser interceptor");
        string machineClient = Path.Combine(machine, "LocalMachine/software/clients/startmenuinternet/dradavex.org browser interceptor");

        Start("--register-user");
        Start("--register-machine");
        Assert.True(Directory.Exists(userClient));
        Assert.True(Directory.Exists(machineClient));

        // Removing the user scope must leave the machine scope's client in place.
        Start("--unregister-user");
        Assert.False(Directory.Exists(userClient));
        Assert.True(Directory.Exists(machineClient));
        Start("--unregister-machine");
        Assert.False(Directory.Exists(machineClient));
    }

    [Fact]
    public void ListPrintsTheInstalledBrowsers()
    {
        string clients = Path.Combine(home, ".mono/registry/CurrentUser/software/clients/startmenuinternet");
        string script = Path.Combine(home, "alpha.sh");
        File.WriteAllText(script, "#!/bin/sh\n");
        // The planted command is the quoted script path followed by "%1", and --list must print
        // only the name, a tab and the bare script path.
        PlantKey(Path.Combine(clients, "alpha"), "Alpha Browser");
        PlantKey(Path.Combine(clients, "alpha/shell/open/command"), "\"" + script + "\" \"%1\"");
        // --register-user adds the program's own client, yet the expected output holds only
        // Alpha's line.
        Start("--register-user");

        Assert.Equal("Alpha Browser\t" + script + "\n", Start("--list"));
    }

    private string Start(string argument)
    {
        // The exe path is quoted so a base folder containing spaces stays one argument.
        ProcessStartInfo start = new("mono", "\"" + Path.Combine(AppContext.BaseDirectory, "BrowserInterceptor.exe") + "\" " + argument)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = machine;
        using Process process = Process.Start(start)!;
        // Standard output is read to the end before waiting, so the child cannot block on a full
        // pipe; the process then gets 30 seconds and must exit with 0.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(30000), argument + " did not finish");
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    /// <summary>Writes a key's default value the way Mono's registry stores it on disk.</summary>
    private static void PlantKey(string folder, string value)
    {
        Directory.CreateDirectory(folder);
        // An empty value name is the key's default value, and Escape turns the command's quotes
        // into &quot; so the XML stays well formed.
        File.WriteAllText(Path.Combine(folder, "values.xml"),
            "<values>\n<value name=\"\"\ntype=\"string\">" + System.Security.SecurityElement.Escape(value) + "</value>\n</values>");
    }
}
