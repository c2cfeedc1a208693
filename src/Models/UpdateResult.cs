using System;

namespace AlreVik.Desktop.Models;

/// <summary>
/// Represents the result of an update operation with detailed error information
/// </summary>
public class UpdateResult
{
    /// <summary>
    /// Whether the operation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// User-friendly error message
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// Type of error that occurred
    /// </summary>
    public UpdateErrorType ErrorType { get; set; } = UpdateErrorType.Unknown;

    /// <summary>
    /// Whether running as administrator is required
    /// </summary>
    public bool RequiresAdminRestart { get; set; }

    /// <summary>
    /// Suggested actions for the user to resolve the issue
    /// </summary>
    public string[] SuggestedActions { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Alternative installation paths that might work
    /// </summary>
    public string[] SuggestedPaths { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Whether the operation can be retried (for network issues)
    /// </summary>
    public bool CanRetry { get; set; }

    /// <summary>
    /// Whether the error requires user intervention
    /// </summary>
    public bool RequiresUserAction { get; set; }

    /// <summary>
    /// Technical details for debugging (shown in expandable section)
    /// </summary>
    public string TechnicalDetails { get; set; } = "";

    /// <summary>
    /// Estimated retry delay for automatic retries
    /// </summary>
    public TimeSpan? EstimatedRetryDelay { get; set; }

    /// <summary>
    /// Processes that are preventing the update
    /// </summary>
    public string[] ProcessesToClose { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Icon emoji for the error type
    /// </summary>
    public string IconEmoji => GetIconForErrorType();

    /// <summary>
    /// Primary action text for the user
    /// </summary>
    public string PrimaryAction => GetPrimaryActionText();

    /// <summary>
    /// Whether to show the restart button
    /// </summary>
    public bool ShowRestartButton => RequiresAdminRestart;

    /// <summary>
    /// Whether to show the path selector
    /// </summary>
    public bool ShowPathSelector => SuggestedPaths.Length > 0;

    /// <summary>
    /// Whether to show the process killer
    /// </summary>
    public bool ShowProcessKiller => ProcessesToClose.Length > 0;

    /// <summary>
    /// User-friendly title for the error dialog
    /// </summary>
    public string UserFriendlyTitle { get; set; } = "";

    /// <summary>
    /// Create a successful result
    /// </summary>
    public static UpdateResult CreateSuccess()
    {
        // ErrorMessage stays null on success. ErrorType None maps to the check-mark icon.
        return new UpdateResult
        {
            Success = true,
            ErrorType = UpdateErrorType.None,
            UserFriendlyTitle = "Update Successful",
            SuggestedActions = new[] { "You can now click PLAY to start BradeTec!" }
        };
    }

    /// <summary>
    /// Create a permission error result
    /// </summary>
    public static UpdateResult CreatePermissionError(string path, bool isAdmin, string technicalError = "")
    {
        var result = new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.PermissionDenied,
            UserFriendlyTitle = "Permission Error",
            ErrorMessage = $"Cannot access the installation directory: {path}",
            TechnicalDetails = technicalError,
            RequiresUserAction = true
        };

        // Both branches fill SuggestedPaths, so ShowPathSelector depends only on that list being
        // non-empty. Only the non-admin branch sets RequiresAdminRestart, which turns on the
        // restart button and switches PrimaryAction to "Restart as Administrator".
        if (isAdmin)
        {
            result.SuggestedActions = new[]
            {
                "Choose a different installation location",
                "Check if antivirus software is blocking access",
                "Ensure no other programs are using the folder"
            };
            result.SuggestedPaths = Services.FilePermissionManager.GetRecommendedInstallPaths();
        }
        else
        {
            result.RequiresAdminRestart = true;
            result.SuggestedActions = new[]
            {
                "Restart as administrator (recommended)",
                "Or choose a different installation location"
            };
            result.SuggestedPaths = Services.FilePermissionManager.GetRecommendedInstallPaths();
        }

        return result;
    }

    /// <summary>
    /// Create a process conflict error result
    /// </summary>
    public static UpdateResult CreateProcessConflictError(string[] lockingProcesses)
    {
        // lockingProcesses is stored as given. ShowProcessKiller reads its Length, so it has to be
        // non-null.
        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.ProcessConflict,
            UserFriendlyTitle = "Process Conflict",
            ErrorMessage = "Files are being used by other programs",
            ProcessesToClose = lockingProcesses,
            RequiresUserAction = true,
            CanRetry = true,
            SuggestedActions = new[]
            {
                "Close the running game or programs",
                "Wait a few seconds and try again",
                "Restart your computer if programs won't close"
            }
        };
    }

    /// <summary>
    /// Create a network error result
    /// </summary>
    public static UpdateResult CreateNetworkError(string url, Exception exception, int retryAttempt = 0, int maxRetries = 3)
    {
        // With the defaults (0 and 3), attempts 0, 1 and 2 are retryable, and attempt 3 is not.
        var canRetry = retryAttempt < maxRetries;
        // The delay doubles per attempt: 0 → 1 s, 1 → 2 s, 2 → 4 s. It is only exposed when a
        // retry is allowed.
        var delay = TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)); // Exponential backoff

        // exception.Message is read unconditionally, so a null exception throws here.
        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.NetworkError,
            UserFriendlyTitle = "Download Failed",
            ErrorMessage = "Failed to download the update file",
            TechnicalDetails = $"URL: {url}\nError: {exception.Message}",
            CanRetry = canRetry,
            EstimatedRetryDelay = canRetry ? delay : null,
            SuggestedActions = canRetry 
                ? new[]
                {
                    $"Will automatically retry in {delay.TotalSeconds:F0} seconds",
                    "Check your internet connection",
                    "Try again later if the server is busy"
                }
                : new[]
                {
                    "Check your internet connection",
                    "Verify the download URL is correct",
                    "Try again later - the server may be temporarily unavailable"
                }
        };
    }

    /// <summary>
    /// Create a disk space error result
    /// </summary>
    public static UpdateResult CreateDiskSpaceError(string path, long requiredBytes, long availableBytes)
    {
        // The required size and the shortfall are rounded up to whole MB and the available size
        // down, so a real shortfall is never shown as 0 MB. For example, 3.9 MB required and
        // 3.1 MB available give 4 MB, 3 MB and a 1 MB shortfall. If available is at least the
        // required size, the shortfall is zero or negative.
        var requiredMB = (requiredBytes + 1024 * 1024 - 1) / (1024 * 1024);
        var availableMB = availableBytes / (1024 * 1024);
        var shortfallMB = (requiredBytes - availableBytes + 1024 * 1024 - 1) / (1024 * 1024);

        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.InsufficientDiskSpace,
            UserFriendlyTitle = "Not Enough Disk Space",
            ErrorMessage = $"Need {requiredMB:N0} MB, but only {availableMB:N0} MB available",
            TechnicalDetails = $"Path: {path}\nShortfall: {shortfallMB:N0} MB",
            RequiresUserAction = true,
            SuggestedActions = new[]
            {
                $"Free up at least {shortfallMB:N0} MB of disk space",
                "Choose a different drive with more space",
                "Run Disk Cleanup to remove temporary files",
                "Uninstall unused programs"
            }
        };
    }

    /// <summary>
    /// Create a path error result
    /// </summary>
    public static UpdateResult CreatePathError(string path, string pathIssue)
    {
        // pathIssue is shown verbatim as the message. No technical details are attached.
        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.InvalidPath,
            UserFriendlyTitle = "Invalid Installation Path",
            ErrorMessage = pathIssue,
            RequiresUserAction = true,
            SuggestedPaths = Services.FilePermissionManager.GetRecommendedInstallPaths(),
            SuggestedActions = new[]
            {
                "Choose a different installation location",
                "Use one of the recommended paths below",
                "Avoid system folders and cloud-synced directories"
            }
        };
    }

    /// <summary>
    /// Create a corruption error result
    /// </summary>
    public static UpdateResult CreateCorruptionError(string details)
    {
        // The result is retryable without requiring user action, and its primary action is
        // "Download Again".
        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.FileCorruption,
            UserFriendlyTitle = "File Corruption Detected",
            ErrorMessage = "Downloaded file is corrupted or incomplete",
            TechnicalDetails = details,
            CanRetry = true,
            SuggestedActions = new[]
            {
                "Try downloading again",
                "Check your internet connection stability",
                "Temporarily disable antivirus during download",
                "Clear browser cache and temporary files"
            }
        };
    }

    /// <summary>
    /// Create a generic error result
    /// </summary>
    public static UpdateResult CreateGenericError(string message, Exception exception = null)
    {
        // Exception.ToString includes the type and stack trace. The details are empty when no
        // exception is passed.
        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.Unknown,
            UserFriendlyTitle = "Update Failed",
            ErrorMessage = message,
            TechnicalDetails = exception?.ToString() ?? "",
            SuggestedActions = new[]
            {
                "Try the update again",
                "Restart the launcher",
                "Check if antivirus software is interfering",
                "Contact support if the problem persists"
            }
        };
    }

    /// <summary>
    /// Create a cancellation result
    /// </summary>
    public static UpdateResult CreateCancellation(string message = "Operation was cancelled by user")
    {
        // A cancellation counts as retryable and needs no user action. Its primary action falls
        // through to "Try Again".
        return new UpdateResult
        {
            Success = false,
            ErrorType = UpdateErrorType.Cancelled,
            UserFriendlyTitle = "Operation Cancelled",
            ErrorMessage = message,
            CanRetry = true,
            RequiresUserAction = false,
            SuggestedActions = new[]
            {
                "Click the download/install button to start again",
                "The operation was stopped at your request"
            }
        };
    }

    /// <summary>
    /// Get the appropriate icon for the error type
    /// </summary>
    private string GetIconForErrorType()
    {
        // U+FE0F requests emoji presentation for symbols that otherwise may render as plain text.
        // Unknown and any unlisted value fall to the cross mark.
        return ErrorType switch
        {
            UpdateErrorType.None => "✅",
            UpdateErrorType.PermissionDenied => "🔒",
            UpdateErrorType.ProcessConflict => "⚠\uFE0F",
            UpdateErrorType.NetworkError => "🌐",
            UpdateErrorType.InsufficientDiskSpace => "💾",
            UpdateErrorType.InvalidPath => "📁",
            UpdateErrorType.FileCorruption => "🔧",
            UpdateErrorType.ServerError => "🚫",
            UpdateErrorType.Cancelled => "⏹\uFE0F",
            _ => "❌"
        };
    }

    /// <summary>
    /// Get the primary action text for the error type
    /// </summary>
    private string GetPrimaryActionText()
    {
        // NetworkError gets "Retry Download" only when CanRetry is set. Otherwise it, like None,
        // Cancelled and ServerError, gets "Try Again".
        return ErrorType switch
        {
            UpdateErrorType.PermissionDenied => RequiresAdminRestart ? "Restart as Administrator" : "Choose Different Location",
            UpdateErrorType.ProcessConflict => "Close Programs",
            UpdateErrorType.NetworkError when CanRetry => "Retry Download",
            UpdateErrorType.InsufficientDiskSpace => "Free Disk Space",
            UpdateErrorType.InvalidPath => "Choose Different Path",
            UpdateErrorType.FileCorruption => "Download Again",
            _ => "Try Again"
        };
    }
}
