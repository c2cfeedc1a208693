using System.Diagnostics;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using Xunit;

namespace AlreVik.Desktop.Tests;

/// <summary>
/// Finding the client, starting it, and the Unix folder fix.
/// </summary>
public class GameTests
{
    [Fact]
    public void FindsShallowestClientWithinDepth()
    {
        var root = TestEnvironment.NewFolder("games");
        var client = Path.Combine(root, "a", "b", "XSO Client");
        TestEnvironment.WriteClient(client);
        TestEnvironment.WriteClient(Path.Combine(root, "a", "b", "c", "d", "e", "f"));

        Assert.Equal(client, PathUtilities.FindXSOClientPath(root, 5));
        Assert.Equal(client, PathUtilities.FindXSOClientPath(client, 0));
        Assert.Null(PathUtilities.FindXSOClientPath(root, 2));
        Assert.Null(PathUtilities.FindXSOClientPath(Path.Combine(root, "missing"), 5));
        Assert.Equal(Path.Combine(client, "FreeSO.exe"), new GameService().GetGameExecutablePath(client));
        Assert.Null(new GameService().GetGameExecutablePath(root));
    }

    [Fact]
    public void ShortensLongPathsKeepingBothEnds()
    {
        Assert.Equal("/short/path", PathUtilities.ShortenPathForDisplay("/short/path", 20));
        var shortened = PathUtilities.ShortenPathForDisplay("/home/player/games/very/deep/XSO Client", 20);
        Assert.Equal("/home/pl...SO Client", shortened);
        Assert.Equal(20, shortened.Length);
    }

    [Fact]
    public async Task LaunchStartsClientWithFlagsForSettingsThatAreOn()
    {
        var root = TestEnvironment.NewFolder("games");
        var client = Path.Combine(root, "x", "y", "XSO Client");
        var executable = TestEnvironment.WriteClient(client);
        // As extracted from a zip on Unix: no execute bit.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var argsFile = Path.Combine(client, "launch-args.txt");

        try
        {
            Assert.True(await new GameService().LaunchGameAsync(new LauncherSettings { GamePath = root, Use3DMode = true, UseVSync60FPS = true }));
            for (int i = 0; i < 50 && !File.Exists(argsFile); i++)
                await Task.Delay(100);
            Assert.Equal("-3d -vsync60", File.ReadAllText(argsFile).Trim());
        }
        finally
        {
            await new FilePermissionService().KillLockingProcessesAsync(client);
        }

        Assert.False(await new GameService().LaunchGameAsync(new LauncherSettings { GamePath = TestEnvironment.NewFolder("empty") }));
        Assert.False(await new GameService().LaunchGameAsync(new LauncherSettings { GamePath = "" }));
    }

    [Fact]
    public async Task FixTurnsBackslashNamesIntoFolders()
    {
        var target = TestEnvironment.NewFolder("extracted");
        Directory.CreateDirectory(Path.Combine(target, "XSO Client"));
        File.WriteAllText(Path.Combine(target, "XSO Client", @"Content\Textures\a.png"), "png");
        File.WriteAllText(Path.Combine(target, @"XSO Client\readme.txt"), "text");

        await new GameService().FixUnixDirectoriesAsync(target);

        Assert.Equal("png", File.ReadAllText(Path.Combine(target, "XSO Client", "Content", "Textures", "a.png")));
        Assert.Equal("text", File.ReadAllText(Path.Combine(target, "XSO Client", "readme.txt")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(target, "*\\*", SearchOption.AllDirectories));
    }
}
