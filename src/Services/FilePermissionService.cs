using System;
using System.IO;
using System.Threading.Tasks;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Recovery actions offered by the error panel: restart elevated, close running clients and clear
/// leftover downloads.
/// </summary>
public class FilePermissionService
{
    /// <summary>
    /// Starts the launcher again elevated. True when the new instance started.
    /// </summary>
    public bool RestartAsAdministrator()
    {
        return FilePermissionManager.RestartAsAdministrator();
    }

    /// <summary>
    /// Ends the running client processes started from the game folder or below it. True when it
    /// ended any.
    /// </summary>
    public async Task<bool> KillLockingProcessesAsync(string? gamePath)
    {
        var killedAny = false;
        foreach (var process in FilePermissionManager.GetClientProcesses(gamePath))
        {
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                    killedAny = true;
                }
                catch (Exception)
                {
                    // Already ended, or not ours to end
                }
            }
        }
        return killedAny;
    }

    /// <summary>
    /// Removes leftover temporary update downloads, so the next try downloads afresh.
    /// </summary>
    public void ClearCache()
    {
        foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), "bradetec_update_*.zip"))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception)
            {
                // Left for the next clean-up
            }
        }
    }
}
