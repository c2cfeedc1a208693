/*
 * Declares the options for resolving a conflict and the kinds of issue a path analysis can report.
 */
using System.Security.Principal;

namespace AlreVik.Desktop.Services;

public enum ConflictResolution
{
    Overwrite,
    CreateNew,
    UpdateInPlace,
    RequiresUserChoice
}

public enum PermissionIssueType
{
    None,
    InvalidPath,
    /// <summary>
    /// The installation-environment check stops early only for InvalidPath and PathTooLong; it goes
    /// on past the other issue types.
    /// </summary>
    PathTooLong,
    NetworkPath,
    ProtectedLocation,
    CloudSyncPath,
    SuboptimalLocation,
    AnalysisError
}
