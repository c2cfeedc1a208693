using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Finds and starts the game client, and repairs folders extracted from Windows archives on Unix.
/// </summary>
public class GameService
{
    /// <summary>
    /// The full path of the client executable in the folder, or null when it is not there.
    /// </summary>
    public string? GetGameExecutablePath(string? clientFolder)
    {
        if (string.IsNullOrEmpty(clientFolder))
            return null;

        var executable = Path.Combine(clientFolder, PathUtilities.ClientExecutableName);
        return File.Exists(executable) ? Path.GetFullPath(executable) : null;
    }

    /// <summary>
    /// Starts the client found under settings.GamePath with a flag for each option that is on.
    /// False when there is no client or it fails to start.
    /// </summary>
    public async Task<bool> LaunchGameAsync(LauncherSettings settings)
    {
        try
        {
            var clientFolder = PathUtilities.FindXSOClientPath(settings.GamePath, 5);
            var executable = GetGameExecutablePath(clientFolder);
            if (executable == null)
                return false;

            var startInfo = new ProcessStartInfo(executable)
            {
                WorkingDirectory = clientFolder,
                UseShellExecute = false
            };
            if (settings.Use3DMode) startInfo.ArgumentList.Add("-3d");
            if (settings.UseDirectX11) startInfo.ArgumentList.Add("-dx11");
            if (settings.UseVSync60FPS) startInfo.ArgumentList.Add("-vsync60");

            // A client extracted from a zip on Unix has no execute bit.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable)
                    | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            }

            return await Task.Run(() => Process.Start(startInfo) != null);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// On Unix, turns files whose names hold backslashes (entries of archives made on Windows)
    /// into the folders and files they name. Does nothing on Windows.
    /// </summary>
    public async Task FixUnixDirectoriesAsync(string targetPath)
    {
        if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(targetPath) || !Directory.Exists(targetPath))
            return;

        await Task.Run(() =>
        {
            var misnamed = Directory.EnumerateFiles(targetPath, "*", SearchOption.AllDirectories)
                .Where(file => Path.GetFileName(file).Contains('\\'))
                .ToList();

            foreach (var file in misnamed)
            {
                var parts = Path.GetFileName(file).Split('\\', StringSplitOptions.RemoveEmptyEntries);
                var destination = Path.Combine(Path.GetDirectoryName(file)!, Path.Combine(parts));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(file, destination, overwrite: true);
            }
        });
    }
}
