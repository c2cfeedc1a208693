using AlreVik.Desktop.Services;
using Xunit;

namespace AlreVik.Desktop.Tests;

/// <summary>
/// Path analysis, folder preparation and ending running clients.
/// </summary>
public class PermissionTests
{
    [Theory]
    [InlineData("games/XSO", PermissionIssueType.InvalidPath)]
    [InlineData("//fileserver/share/Games", PermissionIssueType.NetworkPath)]
    [InlineData("/usr/share/games", PermissionIssueType.ProtectedLocation)]
    [InlineData("/home/player/OneDrive/Games", PermissionIssueType.CloudSyncPath)]
    [InlineData("/home/player/Downloads/XSO", PermissionIssueType.SuboptimalLocation)]
    [InlineData("/home/player/Games", PermissionIssueType.None)]
    public void AnalyzePathFindsEachIssue(string path, PermissionIssueType expected)
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", "/home/player");
        try
        {
            var (hasIssue, description, issueType) = FilePermissionManager.AnalyzePathForIssues(path);

            Assert.Equal(expected, issueType);
            Assert.Equal(expected != PermissionIssueType.None, hasIssue);
            Assert.Equal(hasIssue, description.Length > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void TempAndOverlongPathsAreFlagged()
    {
        Assert.Equal(PermissionIssueType.SuboptimalLocation, FilePermissionManager.AnalyzePathForIssues(Path.Combine(Path.GetTempPath(), "XSO")).issueType);
        Assert.Equal(PermissionIssueType.PathTooLong, FilePermissionManager.AnalyzePathForIssues("/home/player/" + new string('g', 240)).issueType);
    }

    [Fact]
    public async Task PrepareDirectoryMakesWritableFolderAndRefusesOneThatCannotBeWritten()
    {
        var root = TestEnvironment.NewFolder("prepare");
        var fresh = Path.Combine(root, "new", "folder");
        Assert.True(await FilePermissionManager.PrepareDirectoryForWriteAsync(fresh, allowElevation: false));
        Assert.True(Directory.Exists(fresh));
        Assert.Empty(Directory.EnumerateFileSystemEntries(fresh));

        // A folder under a plain file cannot be made or written, even by root.
        File.WriteAllText(Path.Combine(root, "file"), "");
        Assert.False(await FilePermissionManager.PrepareDirectoryForWriteAsync(Path.Combine(root, "file", "sub"), allowElevation: false));
    }

    [Fact]
    public async Task KillEndsClientStartedFromTheFolderOnly()
    {
        var gamePath = TestEnvironment.NewFolder("running");
        var client = Path.Combine(gamePath, "XSO Client");
        var executable = TestEnvironment.WriteClient(client);
        var otherFolder = TestEnvironment.NewFolder("other");
        using var process = System.Diagnostics.Process.Start(executable)!;
        using var other = System.Diagnostics.Process.Start(TestEnvironment.WriteClient(otherFolder))!;
        await Task.Delay(300);

        try
        {
            Assert.True(await new FilePermissionService().KillLockingProcessesAsync(gamePath));
            Assert.True(process.WaitForExit(5000));
            Assert.False(other.HasExited);
            Assert.False(await new FilePermissionService().KillLockingProcessesAsync(gamePath));
        }
        finally
        {
            other.Kill(true);
        }
    }

    [Fact]
    public void ClearCacheRemovesLeftoverUpdateDownloads()
    {
        var leftover = Path.Combine(Path.GetTempPath(), $"bradetec_update_test_{Guid.NewGuid():N}.zip");
        var unrelated = Path.Combine(Path.GetTempPath(), $"unrelated_{Guid.NewGuid():N}.zip");
        File.WriteAllText(leftover, "partial");
        File.WriteAllText(unrelated, "keep");

        new FilePermissionService().ClearCache();

        Assert.False(File.Exists(leftover));
        Assert.True(File.Exists(unrelated));
        File.Delete(unrelated);
    }
}
