using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

public enum ServerStatus { Online, Issues, Offline }
public enum PathType
{
    /// <summary>
    /// EmptyDirectory is value 0, the default for an unset PathType.
    /// </summary>
    EmptyDirectory,
    ParentDirectory,
    XSOClientDirectory,
    NestedInXSOClient,
    MultipleXSOClients,
    Invalid
}

/// <summary>
/// Checks the download address and the target folder before an install or update starts.
/// </summary>
public class UpdateValidationService
{
    /// <summary>
    /// Success for an absolute http or https address.
    /// </summary>
    public Task<UpdateResult> ValidateDownloadUrlAsync(string url)
    {
        var valid = Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        return Task.FromResult(valid
            ? UpdateResult.CreateSuccess()
            : UpdateResult.CreateGenericError($"Invalid download URL: '{url}'. Enter a full http:// or https:// address."));
    }

    /// <summary>
    /// Checks, in turn, that the path is usable, the folder writable, the drive roomy enough for
    /// twice the download, no client running from the folder and, for an update in place, that
    /// the folder holds a client.
    /// </summary>
    public async Task<UpdateResult> ValidateInstallationEnvironmentAsync(string targetPath, string url, bool updateInPlace)
    {
        var (hasIssue, description, issueType) = FilePermissionManager.AnalyzePathForIssues(targetPath);
        if (hasIssue && issueType is PermissionIssueType.InvalidPath or PermissionIssueType.PathTooLong)
            return UpdateResult.CreatePathError(targetPath, description);

        if (!await FilePermissionManager.PrepareDirectoryForWriteAsync(targetPath, allowElevation: false))
            return UpdateResult.CreatePermissionError(targetPath, FilePermissionManager.IsRunningAsAdministrator(), $"Cannot write to {targetPath}");

        var downloadSize = await GetDownloadSizeAsync(url);
        if (downloadSize > 0)
        {
            var available = new DriveInfo(Path.GetFullPath(targetPath)).AvailableFreeSpace;
            if (available < downloadSize * 2)
                return UpdateResult.CreateDiskSpaceError(targetPath, downloadSize * 2, available);
        }

        var running = FilePermissionManager.GetClientProcesses(targetPath);
        if (running.Count > 0)
        {
            var names = running.Select(process => $"{process.ProcessName} (PID {process.Id})").ToArray();
            running.ForEach(process => process.Dispose());
            return UpdateResult.CreateProcessConflictError(names);
        }

        if (updateInPlace && !PathUtilities.IsValidXSOClientPath(targetPath))
            return UpdateResult.CreatePathError(targetPath, "The folder does not contain a valid XSO Client installation");

        return UpdateResult.CreateSuccess();
    }

    /// <summary>
    /// The size the server gives for the download, or 0 when it gives none or cannot be asked.
    /// </summary>
    private static async Task<long> GetDownloadSizeAsync(string url)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
            return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength ?? 0 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
