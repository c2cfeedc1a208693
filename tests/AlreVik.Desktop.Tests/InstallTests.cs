using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using AlreVik.Stubs;
using Xunit;
using State = AlreVik.Desktop.Services.InstallationController.InstallationState;

namespace AlreVik.Desktop.Tests;

/// <summary>
/// Installs and updates through InstallationController against the stand-in file server.
/// </summary>
public class InstallTests : IDisposable
{
    private readonly StubGameServer _server;
    private readonly string _files;
    private readonly List<State> _states = new();
    private readonly List<InstallationController.InstallationCompletedEventArgs> _completions = new();
    private int _saves;

    public InstallTests()
    {
        _server = TestEnvironment.StartServer(out var data);
        _files = Path.Combine(data, "files");
    }

    public void Dispose() => _server.Dispose();

    private InstallationController ControllerFor(string gamePath)
    {
        var controller = new InstallationController(new LauncherSettings { GamePath = gamePath }, () => _saves++, new GameService(), new FilePermissionService());
        controller.StateChanged += (s, e) => _states.Add(e.State);
        controller.OperationCompleted += (s, e) => _completions.Add(e);
        return controller;
    }

    [Fact]
    public async Task InstallPutsClientFolderUnderChosenFolder()
    {
        TestEnvironment.WriteZip(Path.Combine(_files, "client.zip"),
            ("XSO Client/FreeSO.exe", "#!/bin/sh\n"),
            (@"XSO Client\Content\Textures\a.png", "png"));
        var gamePath = TestEnvironment.NewFolder("install");
        using var controller = ControllerFor(gamePath);

        var result = await controller.StartInstallationAsync($"{_server.BaseUrl}/files/client.zip", InstallationController.OperationType.Install);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new[] { State.Starting, State.InProgress, State.Completed }, _states);
        Assert.True(Assert.Single(_completions).Success);
        Assert.Equal(1, _saves);
        Assert.Equal(Path.Combine(gamePath, "XSO Client"), PathUtilities.FindXSOClientPath(gamePath, 5));
        Assert.Equal("png", File.ReadAllText(Path.Combine(gamePath, "XSO Client", "Content", "Textures", "a.png")));
        Assert.False(controller.IsOperationInProgress);
    }

    [Fact]
    public async Task UpdateReplacesAndAddsFilesInPlace()
    {
        var gamePath = TestEnvironment.NewFolder("update");
        var client = Path.Combine(gamePath, "XSO Client");
        TestEnvironment.WriteClient(client);
        File.WriteAllText(Path.Combine(client, "version.txt"), "1.0");
        TestEnvironment.WriteZip(Path.Combine(_files, "patch.zip"),
            ("XSO Client/version.txt", "1.1"),
            ("XSO Client/patch-notes.txt", "notes"));
        using var controller = ControllerFor(gamePath);

        var result = await controller.StartInstallationAsync($"{_server.BaseUrl}/files/patch.zip", InstallationController.OperationType.Update);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("1.1", File.ReadAllText(Path.Combine(client, "version.txt")));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(client, "patch-notes.txt")));
        Assert.True(File.Exists(Path.Combine(client, "FreeSO.exe")));
        Assert.False(Directory.Exists(Path.Combine(client, "XSO Client")));
        Assert.Equal(State.Completed, _states[^1]);
    }

    [Fact]
    public async Task MissingPathsFailWithPathErrors()
    {
        using var noPath = ControllerFor("");
        var install = await noPath.StartInstallationAsync($"{_server.BaseUrl}/files/client.zip", InstallationController.OperationType.Install);
        using var noClient = ControllerFor(TestEnvironment.NewFolder("noclient"));
        var update = await noClient.StartInstallationAsync($"{_server.BaseUrl}/files/client.zip", InstallationController.OperationType.Update);

        Assert.Equal(UpdateErrorType.InvalidPath, install.ErrorType);
        Assert.Equal(UpdateErrorType.InvalidPath, update.ErrorType);
        Assert.Equal(new[] { State.Starting, State.Failed, State.Starting, State.Failed }, _states);
        Assert.Equal(2, _completions.Count(c => !c.Success));
        Assert.Empty(_server.FileRequests);
        Assert.Equal(0, _saves);
    }

    [Fact]
    public async Task BadAddressesFail()
    {
        using var controller = ControllerFor(TestEnvironment.NewFolder("bad"));

        var invalid = await controller.StartInstallationAsync("not a url", InstallationController.OperationType.Install);
        var unreachable = await controller.StartInstallationAsync("http://127.0.0.1:9/client.zip", InstallationController.OperationType.Install);
        File.WriteAllBytes(Path.Combine(_files, "broken.zip"), new byte[8192]);
        var corrupt = await controller.StartInstallationAsync($"{_server.BaseUrl}/files/broken.zip", InstallationController.OperationType.Install);

        Assert.False(invalid.Success);
        Assert.Contains("not a url", invalid.ErrorMessage);
        Assert.Equal(("Download Failed", "Retry Download"), (unreachable.UserFriendlyTitle, unreachable.PrimaryAction));
        Assert.Equal(("File Corruption Detected", "Download Again"), (corrupt.UserFriendlyTitle, corrupt.PrimaryAction));
        Assert.Equal(State.Failed, _states[^1]);
    }

    [Fact]
    public async Task RunningClientIsAProcessConflict()
    {
        var gamePath = TestEnvironment.NewFolder("conflict");
        var client = Path.Combine(gamePath, "XSO Client");
        using var running = System.Diagnostics.Process.Start(TestEnvironment.WriteClient(client))!;
        TestEnvironment.WriteZip(Path.Combine(_files, "patch.zip"), ("XSO Client/version.txt", "1.1"));
        using var controller = ControllerFor(gamePath);

        try
        {
            var result = await controller.StartInstallationAsync($"{_server.BaseUrl}/files/patch.zip", InstallationController.OperationType.Update);

            Assert.Equal(UpdateErrorType.ProcessConflict, result.ErrorType);
            Assert.Equal("Close Programs", result.PrimaryAction);
            Assert.Contains(result.ProcessesToClose, name => name.Contains($"PID {running.Id}"));
        }
        finally
        {
            running.Kill(true);
        }
    }

    [Fact]
    public async Task CancelDuringDownloadEndsCancelled()
    {
        File.WriteAllBytes(Path.Combine(_files, "client.zip"), new byte[4 * 1024 * 1024]);
        _server.BytesPerSecond = 512 * 1024;
        using var controller = ControllerFor(TestEnvironment.NewFolder("cancel"));
        controller.DownloadProgress += (s, e) => controller.CancelOperation();

        var result = await controller.StartInstallationAsync($"{_server.BaseUrl}/files/client.zip", InstallationController.OperationType.Install);

        Assert.Equal(UpdateErrorType.Cancelled, result.ErrorType);
        Assert.Equal(State.Cancelled, _states[^1]);
        Assert.Empty(_completions);
        Assert.False(controller.IsOperationInProgress);
    }

    [Fact]
    public async Task ExtractionReportsItsEndAndWritesEveryEntryOnEachRun()
    {
        var zip = Path.Combine(TestEnvironment.NewFolder("zip"), "client.zip");
        TestEnvironment.WriteZip(zip, Enumerable.Range(0, 60).Select(i => ($"XSO Client/file{i}.txt", $"{i}")).ToArray());
        var extraction = new ExtractionService();
        var reports = new List<ExtractionProgressEventArgs>();
        extraction.ExtractionProgress += (s, e) => reports.Add(e);
        var previous = SynchronizationContext.Current;
        // Reports are delivered as they are posted, so the order seen is the order of the run.
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        try
        {
            var first = TestEnvironment.NewFolder("extract");
            Assert.True((await extraction.ExtractFileAsync(zip, first, new ExtractionStrategy { OverwriteExisting = true })).Success);
            Assert.Equal(61, reports[^1].ProcessedEntries);
            Assert.Equal(reports[^1].TotalEntries, reports[^1].ProcessedEntries);

            // A direct update after a finished run still extracts.
            var client = TestEnvironment.NewFolder("client");
            using (var stream = File.OpenRead(zip))
                await extraction.ExtractDirectlyToXSOClientAsync(stream, client, null, CancellationToken.None);
            Assert.Equal("59", File.ReadAllText(Path.Combine(client, "file59.txt")));

            // Silencing the reports mid-run leaves the rest of the entries to be written.
            var second = TestEnvironment.NewFolder("extract");
            extraction.ExtractionProgress += (s, e) => extraction.StopProgressReporting();
            Assert.True((await extraction.ExtractFileAsync(zip, second, new ExtractionStrategy { OverwriteExisting = true })).Success);
            Assert.Equal(61, Directory.GetFiles(Path.Combine(second, "XSO Client")).Length);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Runs each posted callback at once on the posting thread, and stays current while it runs.
    /// </summary>
    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            var prior = Current;
            SetSynchronizationContext(this);
            try { d(state); }
            finally { SetSynchronizationContext(prior); }
        }
    }
}
