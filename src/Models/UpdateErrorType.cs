/*
 * Enumerates error categories; None comes first, so it is the enum's default value.
 */
namespace AlreVik.Desktop.Models;

public enum UpdateErrorType
{
    None,
    PermissionDenied,
    ProcessConflict,
    NetworkError,
    InsufficientDiskSpace,
    InvalidPath,
    FileCorruption,
    ServerError,
    Cancelled,
    FallbackRequired,
    Unknown
}
