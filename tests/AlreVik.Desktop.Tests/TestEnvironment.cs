using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AlreVik.Stubs;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AlreVik.Desktop.Tests.TestEnvironment))]
// Tests share the process environment (HOME, ALREVIK_SERVER_URL) and the temp folder.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlreVik.Desktop.Tests;

/// <summary>
/// Points HOME and the config folder at a temporary folder before any test runs, so no test
/// touches the user's own AppSettings.json or window_state.json, and starts Avalonia headless.
/// </summary>
public static class TestEnvironment
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), $"alrevik-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    public static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Home, true); } catch (IOException) { } };
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// A new empty folder under the test home.
    /// </summary>
    public static string NewFolder(string name = "work")
    {
        var folder = Path.Combine(Home, $"{name}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The stand-in game server on a free loopback port, serving a fresh copy of its data folder.
    /// </summary>
    public static StubGameServer StartServer(out string dataFolder)
    {
        dataFolder = NewFolder("data");
        Directory.CreateDirectory(Path.Combine(dataFolder, "images"));
        Directory.CreateDirectory(Path.Combine(dataFolder, "files"));
        File.WriteAllText(Path.Combine(dataFolder, "status.json"), "{\"status\":\"online\"}");
        File.WriteAllText(Path.Combine(dataFolder, "lots.json"), "[]");

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var server = new StubGameServer(dataFolder, port);
        server.Start();
        return server;
    }

    /// <summary>
    /// A stand-in client executable in the folder: a script that writes its arguments to
    /// launch-args.txt beside it and runs until ended.
    /// </summary>
    public static string WriteClient(string folder)
    {
        Directory.CreateDirectory(folder);
        var executable = Path.Combine(folder, "FreeSO.exe");
        File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/launch-args.txt\"\nwhile true; do sleep 1; done\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return executable;
    }

    /// <summary>
    /// Writes a zip with the given entries; random padding keeps it over UpdateService's 1 KB floor.
    /// </summary>
    public static void WriteZip(string zipPath, params (string Name, string Content)[] entries)
    {
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, content) in entries.Append(("XSO Client/padding.bin", Convert.ToBase64String(RandomNumberGenerator.GetBytes(4096)))))
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(content);
        }
    }
}
