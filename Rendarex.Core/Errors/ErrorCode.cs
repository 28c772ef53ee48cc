namespace Rendarex.Core.Errors;

/// <summary>What kind of failure a <see cref="RendarexError"/> reports.</summary>
public enum ErrorCode
{
    Unknown,
    NotFound,
    PermissionDenied,
    DependencyUnavailable,
    PathNotFound,
    ToolOutputInvalid,
    JavaNotFound,
    JavaVersionMismatch,
    UserCancelled,
    ZipInvalid,
    DownloadFailed,
    DownloadCancelled,
}
