/*
 * Downloads an update archive to a temporary file, extracts it into a target folder, and reports
 * failures as UpdateResult values instead of exceptions.
 * PerformUpdateWithValidatedPathAndStrategyAsync drives the pipeline in order: URL validation,
 * environment validation, PerformDownloadAsync, extraction, temp file removal, then GameService
 * directory fixing. Retry and extraction events from the owned HTTP client and extraction service
 * are re-raised with this service as sender, and download progress is raised through a Progress
 * wrapper. The _isDownloading flag makes a second update call fail while one is running.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

public class UpdateService : IDisposable
{
    private readonly LargeFileHttpClient _httpClient;
    private readonly ExtractionService _extractionService;
    private readonly UpdateValidationService _validationService;
    private readonly GameService _gameService;
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Set at the start of an update and cleared in its finally block; volatile so IsDownloading
    /// sees the latest value from any thread.
    /// </summary>
    private volatile bool _isDownloading;
    private bool _disposed;

    public event EventHandler<DownloadProgressEventArgs>? DownloadProgress;
    public event EventHandler<ExtractionProgressEventArgs>? ExtractionProgress;
    public event EventHandler<RetryAttemptEventArgs>? RetryAttempt;

    /// <summary>
    /// Throws ArgumentNullException only for settings; without a gameService a new GameService is
    /// created. Dispose removes the handlers subscribed here.
    /// </summary>
    public UpdateService(LauncherSettings settings, GameService? gameService = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _gameService = gameService ?? new GameService();
        _httpClient = new LargeFileHttpClient();
        _extractionService = new ExtractionService();
        _validationService = new UpdateValidationService();
        
        _httpClient.RetryAttempt += OnRetryAttempt;
        _extractionService.ExtractionProgress += OnExtractionProgress;
    }

    public bool IsDownloading => _isDownloading;
    public void StopProgressReporting()
    {
        _extractionService.StopProgressReporting();
    }

    public async Task<UpdateResult> PerformUpdateWithValidatedPathAndStrategyAsync(
        string targetPath, 
        string sourceUrl, 
        ExtractionStrategy extractionStrategy, 
        CancellationToken cancellationToken = default)
    {
        // These guards return failure results rather than throwing, and they run before the flag
        // is set, so a rejected call leaves a running update's flag untouched.
        if (_isDownloading)
            return UpdateResult.CreateGenericError("A download is already in progress");

        if (extractionStrategy == null)
            return UpdateResult.CreateGenericError("No extraction strategy provided");

        if (string.IsNullOrEmpty(targetPath))
            return UpdateResult.CreateGenericError("No target path provided");

        _isDownloading = true;

        try
        {
            var urlValidationResult = await _validationService.ValidateDownloadUrlAsync(sourceUrl);
            if (!urlValidationResult.Success)
                return urlValidationResult;

            var environmentResult = await _validationService.ValidateInstallationEnvironmentAsync(
                targetPath, sourceUrl, extractionStrategy.UpdateInPlace);
            if (!environmentResult.Success)
                return environmentResult;

            // PerformDownloadAsync does not turn cancellation into a result; it rethrows, so a
            // cancel reaches the OperationCanceledException catch below and becomes a cancellation
            // result.
            var downloadResult = await PerformDownloadAsync(sourceUrl, cancellationToken);
            if (!downloadResult.Success)
                return UpdateResult.CreateNetworkError(sourceUrl, new Exception(downloadResult.ErrorMessage), 0, 3);

            var extractionResult = await _extractionService.ExtractFileAsync(
                downloadResult.FilePath, targetPath, extractionStrategy, cancellationToken);
            
            // Runs before the extraction result is checked, so the archive is deleted whether
            // extraction succeeded or returned a failure.
            CleanupTempFile(downloadResult.FilePath);

            if (!extractionResult.Success)
                return extractionResult;

            await _gameService.FixUnixDirectoriesAsync(targetPath);
            
            // The update is done, so a cancel arriving now no longer turns it into a cancellation.
            await Task.Delay(500);
            StopProgressReporting();

            return UpdateResult.CreateSuccess();
        }
        catch (OperationCanceledException)
        {
            return UpdateResult.CreateCancellation("Update was cancelled by user");
        }
        catch (Exception ex)
        {
            return UpdateResult.CreateGenericError("An unexpected error occurred during the update", ex);
        }
        finally
        {
            // Cleared on every exit from the try, including early failure returns and caught
            // exceptions, so a later update can start.
            _isDownloading = false;
        }
    }

    private async Task<DownloadResult> PerformDownloadAsync(string sourceUrl, CancellationToken cancellationToken)
    {
        var tempDir = Path.GetTempPath();
        // A timestamp plus a GUID in N format (32 hex digits, no hyphens) gives each call its own
        // file in the system temp folder.
        var fileName = $"bradetec_update_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip";
        var tempFilePath = Path.Combine(tempDir, fileName);

        try
        {
            // Progress captures the synchronization context current at this point, so
            // DownloadProgress handlers run on that context, such as a UI thread, when one exists.
            var progress = new Progress<DownloadProgressEventArgs>(progress => 
                DownloadProgress?.Invoke(this, progress));

            using var downloadStream = await _httpClient.DownloadStreamAsync(sourceUrl, progress, cancellationToken);
            
            // Uses 1 MiB buffers for both the file and the copy; FileShare.Read lets other readers
            // open the file while it is being written.
            using var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 1048576, useAsync: true);
            await downloadStream.CopyToAsync(fileStream, 1048576, cancellationToken);
            // Flushing before FileInfo reads the size makes the length include every buffered
            // byte.
            await fileStream.FlushAsync(cancellationToken);

            var fileInfo = new FileInfo(tempFilePath);
            if (fileInfo.Length < 1024) // Less than 1KB is likely an error
            {
                // The stream is closed before deletion because an open handle can make File.Delete
                // fail, and that error would be swallowed and leave the file behind. For example,
                // a 512-byte response returns "Download file is too small (512 bytes)".
                fileStream.Dispose();
                CleanupTempFile(tempFilePath);
                return DownloadResult.CreateError($"Download file is too small ({fileInfo.Length} bytes)");
            }

            return DownloadResult.CreateSuccess(tempFilePath, fileInfo.Length);
        }
        catch (Exception ex)
        {
            // Partial files are removed on every exception; cancellation is then rethrown so the
            // caller reports a cancellation, while other errors become a failed DownloadResult.
            CleanupTempFile(tempFilePath);
            if (ex is OperationCanceledException)
                throw;
            return DownloadResult.CreateError($"Download failed: {ex.Message}");
        }
    }

    private void CleanupTempFile(string filePath)
    {
        try
        {
            // Does nothing for a null, empty or missing path; deletion errors are swallowed so
            // cleanup never replaces the update's own outcome.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                File.Delete(filePath);
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    [Obsolete("Use InstallationController.StartInstallationAsync() instead")]
    public async Task<UpdateResult> PerformUpdateWithPermissionHandlingAsync(string gamePath, string updateUrl, CancellationToken cancellationToken = default)
    {
        // Fixed strategy for in-place updates that overwrite existing files in the client folder.
        var strategy = new ExtractionStrategy
        {
            RemoveRootPrefix = true,
            TargetIsXSOClientFolder = true,
            UpdateInPlace = true,
            OverwriteExisting = true,
            ExtractBothFolders = false
        };

        return await PerformUpdateWithValidatedPathAndStrategyAsync(gamePath, updateUrl, strategy, cancellationToken);
    }

    [Obsolete("Use InstallationController.StartInstallationAsync() instead")]
    public async Task PerformUpdateAsync(string gamePath, string updateUrl, CancellationToken cancellationToken = default)
    {
        // Turns an unsuccessful result into a plain Exception carrying its ErrorMessage.
        var result = await PerformUpdateWithPermissionHandlingAsync(gamePath, updateUrl, cancellationToken);
        if (!result.Success)
            throw new Exception(result.ErrorMessage);
    }

    /// <summary>
    /// Passes straight to the HTTP client, bypassing the _isDownloading guard and temp file
    /// handling.
    /// </summary>
    public async Task<Stream> DownloadFileStreamAsync(string url, IProgress<DownloadProgressEventArgs>? progress = null, CancellationToken cancellationToken = default)
    {
        return await _httpClient.DownloadStreamAsync(url, progress, cancellationToken);
    }

    public async Task<byte[]> DownloadFileAsync(string url, IProgress<DownloadProgressEventArgs>? progress = null, CancellationToken cancellationToken = default)
    {
        return await _httpClient.DownloadBytesAsync(url, progress, cancellationToken);
    }
    
    public async Task<bool> SupportsResumeAsync(string url, CancellationToken cancellationToken = default)
    {
        try
        {
            // Sends a HEAD request with its own client and a 10-second timeout; the result is true
            // only when the Accept-Ranges header lists bytes. Any exception, including a timeout
            // or cancellation, yields false.
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var response = await client.SendAsync(request, cancellationToken);
            
            return response.Headers.AcceptRanges?.Contains("bytes") == true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<UpdateResult> ValidateTargetPathForUpdateAsync(string targetPath)
    {
        try
        {
            // Checks stop at the first failure, in this order: empty path, missing directory, no
            // valid XSO Client install, then write access without elevation.
            if (string.IsNullOrEmpty(targetPath))
                return UpdateResult.CreatePathError(targetPath, "No target path provided");

            if (!Directory.Exists(targetPath))
                return UpdateResult.CreatePathError(targetPath, "Target directory does not exist");

            if (!PathUtilities.IsValidXSOClientPath(targetPath))
                return UpdateResult.CreatePathError(targetPath, "Target path does not contain a valid XSO Client installation");

            if (!await FilePermissionManager.PrepareDirectoryForWriteAsync(targetPath, allowElevation: false))
                return UpdateResult.CreatePermissionError(targetPath, FilePermissionManager.IsRunningAsAdministrator(), "Cannot write to target directory");

            return UpdateResult.CreateSuccess();
        }
        catch (Exception ex)
        {
            return UpdateResult.CreateGenericError($"Target path validation failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Both forwarders re-raise the event with this service as sender, so subscribers see the same
    /// source for events from either inner object.
    /// </summary>
    private void OnRetryAttempt(object? sender, RetryAttemptEventArgs e)
    {
        RetryAttempt?.Invoke(this, e);
    }

    private void OnExtractionProgress(object? sender, ExtractionProgressEventArgs e)
    {
        ExtractionProgress?.Invoke(this, e);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // _disposed is set before cleanup so a second Dispose call does nothing, even if cleanup
        // throws; errors during cleanup are swallowed.
        if (!_disposed && disposing)
        {
            _disposed = true;
            
            try
            {
                StopProgressReporting();
                
                if (_httpClient != null)
                {
                    // The handler is unsubscribed before the client is disposed, so the client no
                    // longer holds a reference to this service.
                    _httpClient.RetryAttempt -= OnRetryAttempt;
                    _httpClient.Dispose();
                }
                
                if (_extractionService != null)
                    _extractionService.ExtractionProgress -= OnExtractionProgress;
            }
            catch
            {
                // Ignore disposal errors
            }
        }
    }
}
