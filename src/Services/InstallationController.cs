using System;
using System.Threading;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Runs an install or update for the Installer and Updater views: picks the target folder and
/// extraction strategy, drives UpdateService and reports state changes and the outcome.
/// </summary>
public class InstallationController : IDisposable
{
    public enum InstallationState { Ready, Starting, InProgress, Completed, Failed, Cancelled }

    public enum OperationType { Install, Update }

    public class InstallationStateChangedEventArgs : EventArgs
    {
        public InstallationState State { get; init; }

        /// <summary>
        /// The failure, set with the Failed state.
        /// </summary>
        public UpdateResult? ErrorResult { get; init; }
    }

    public class InstallationCompletedEventArgs : EventArgs
    {
        public bool Success { get; init; }
        public string Message { get; init; } = "";
    }

    private readonly LauncherSettings _settings;
    private readonly Action? _saveSettingsCallback;
    private readonly UpdateService _updateService;
    private CancellationTokenSource? _cancellation;
    private bool _disposed;

    public event EventHandler<InstallationStateChangedEventArgs>? StateChanged;
    public event EventHandler<string>? StatusUpdateRequested;
    public event EventHandler<InstallationCompletedEventArgs>? OperationCompleted;
    public event EventHandler<DownloadProgressEventArgs>? DownloadProgress;
    public event EventHandler<ExtractionProgressEventArgs>? ExtractionProgress;
    public event EventHandler<RetryAttemptEventArgs>? RetryAttempt;

    /// <summary>
    /// permissionService is the views' own; recovery actions such as closing programs run through
    /// it there, so the controller keeps no copy.
    /// </summary>
    public InstallationController(LauncherSettings settings, Action? saveSettingsCallback, GameService gameService, FilePermissionService permissionService)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _saveSettingsCallback = saveSettingsCallback;
        _updateService = new UpdateService(settings, gameService);
        _updateService.DownloadProgress += OnDownloadProgress;
        _updateService.ExtractionProgress += OnExtractionProgress;
        _updateService.RetryAttempt += OnRetryAttempt;
    }

    public bool IsOperationInProgress => _cancellation != null;

    /// <summary>
    /// Downloads the archive at url and installs it under the game path, or updates the client
    /// found there in place. The result is also reported through StateChanged and, unless the
    /// operation was cancelled, OperationCompleted.
    /// </summary>
    public async Task<UpdateResult> StartInstallationAsync(string url, OperationType operationType)
    {
        if (_cancellation != null)
            return UpdateResult.CreateGenericError("An installation or update is already in progress");

        _cancellation = new CancellationTokenSource();
        try
        {
            SetState(InstallationState.Starting);
            var isInstall = operationType == OperationType.Install;
            StatusUpdateRequested?.Invoke(this, isInstall ? "Preparing installation..." : "Preparing update...");

            var gamePath = _settings.GamePath;
            string? targetPath;
            ExtractionStrategy strategy;
            if (isInstall)
            {
                if (string.IsNullOrWhiteSpace(gamePath))
                    return Finish(UpdateResult.CreatePathError(gamePath, "No installation directory selected. Choose a folder first."), operationType);

                // The portable branch keeps the archive's root folder, so the client lands in a
                // folder under the chosen one.
                targetPath = gamePath;
                strategy = new ExtractionStrategy { OverwriteExisting = true };
            }
            else
            {
                targetPath = PathUtilities.FindXSOClientPath(gamePath, 5);
                if (targetPath == null)
                    return Finish(UpdateResult.CreatePathError(gamePath, $"No XSO Client installation found in '{gamePath}' (searched up to 5 levels deep)."), operationType);

                var targetCheck = await _updateService.ValidateTargetPathForUpdateAsync(targetPath);
                if (!targetCheck.Success)
                    return Finish(targetCheck, operationType);

                // The strategy of ExtractionService.ExtractDirectlyToXSOClientAsync.
                strategy = new ExtractionStrategy { RemoveRootPrefix = true, TargetIsXSOClientFolder = true, UpdateInPlace = true, OverwriteExisting = true };
            }

            SetState(InstallationState.InProgress);
            var result = await _updateService.PerformUpdateWithValidatedPathAndStrategyAsync(targetPath, url, strategy, _cancellation.Token);
            return Finish(result, operationType);
        }
        catch (Exception ex)
        {
            return Finish(UpdateResult.CreateGenericError("An unexpected error occurred", ex), operationType);
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
        }
    }

    /// <summary>
    /// Asks the running operation to stop; it ends in the Cancelled state.
    /// </summary>
    public void CancelOperation()
    {
        _cancellation?.Cancel();
    }

    private UpdateResult Finish(UpdateResult result, OperationType operationType)
    {
        var what = operationType == OperationType.Install ? "Installation" : "Update";
        if (result.Success)
        {
            // The views leave their in-progress state on Completed, so the refresh that the save
            // callback brings finds the new client.
            SetState(InstallationState.Completed);
            _saveSettingsCallback?.Invoke();
            OperationCompleted?.Invoke(this, new InstallationCompletedEventArgs { Success = true, Message = $"{what} complete! You can now click PLAY to start the game." });
        }
        else if (result.ErrorType == UpdateErrorType.Cancelled)
        {
            // The Cancelled state is the whole report: the views show their own cancelled status.
            SetState(InstallationState.Cancelled, result);
        }
        else
        {
            SetState(InstallationState.Failed, result);
            OperationCompleted?.Invoke(this, new InstallationCompletedEventArgs { Success = false, Message = result.ErrorMessage ?? $"{what} failed" });
        }
        return result;
    }

    private void SetState(InstallationState state, UpdateResult? errorResult = null)
    {
        StateChanged?.Invoke(this, new InstallationStateChangedEventArgs { State = state, ErrorResult = errorResult });
    }

    private void OnDownloadProgress(object? sender, DownloadProgressEventArgs e) => DownloadProgress?.Invoke(this, e);

    private void OnExtractionProgress(object? sender, ExtractionProgressEventArgs e) => ExtractionProgress?.Invoke(this, e);

    private void OnRetryAttempt(object? sender, RetryAttemptEventArgs e) => RetryAttempt?.Invoke(this, e);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try
        {
            _cancellation?.Cancel();
            _updateService.DownloadProgress -= OnDownloadProgress;
            _updateService.ExtractionProgress -= OnExtractionProgress;
            _updateService.RetryAttempt -= OnRetryAttempt;
            _updateService.Dispose();
        }
        catch (Exception)
        {
            // Ignore disposal errors
        }
    }
}
