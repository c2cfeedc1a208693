namespace AlreVik.Desktop.Services;

/// <summary>
/// Outcome of downloading an update archive to a temporary file.
/// </summary>
public class DownloadResult
{
    /// <summary>
    /// Whether the file was downloaded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Path of the downloaded file; empty on failure.
    /// </summary>
    public string FilePath { get; set; } = "";

    /// <summary>
    /// Size of the downloaded file in bytes.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// Why the download failed; empty on success.
    /// </summary>
    public string ErrorMessage { get; set; } = "";

    public static DownloadResult CreateSuccess(string filePath, long fileSize) =>
        new DownloadResult { Success = true, FilePath = filePath, FileSize = fileSize };

    public static DownloadResult CreateError(string errorMessage) =>
        new DownloadResult { Success = false, ErrorMessage = errorMessage };
}
