namespace Rendarex.Core.Downloads;

/// <summary>One file to fetch, and what it must be once fetched.</summary>
public sealed record DownloadItem(string Url, string Destination, string Sha1, long Size, string DisplayName);

public sealed record DownloadOptions(int MaxParallel, bool ContinueOnError, int MaxRetries, string Title);

/// <summary>How far a download has come. <see cref="FilesTotal"/> is 0 while the amount is not known yet.</summary>
public sealed record DownloadProgress(string Title, string Message, int FilesDone, int FilesTotal, long BytesDone, long BytesTotal)
{
    public static DownloadProgress Indeterminate(string title, string message) => new(title, message, 0, 0, 0, 0);
}

public sealed record DownloadFailure(DownloadItem Item, ErrorCode Code, string Reason);

/// <summary>What a batch did: every file that did not arrive is among the failures.</summary>
public sealed record DownloadReport(IReadOnlyList<DownloadFailure> Failures)
{
    public bool Succeeded => Failures.Count == 0;
}

public interface IDownloadManager
{
    /// <summary>
    /// A text file, checked by <paramref name="sha1"/> when one is given and kept at
    /// <paramref name="cachePath"/> when one is given; a cached copy that matches the hash is used
    /// without asking the network.
    /// </summary>
    Task<Result<string>> GetTextAsync(string url, string? cachePath, string? sha1, CancellationToken ct);

    /// <summary>Fetches a batch of files, each checked by size and SHA-1 before it is moved into place.</summary>
    Task<Result<DownloadReport>> DownloadAsync(IReadOnlyList<DownloadItem> items, DownloadOptions options,
        IProgress<DownloadProgress>? progress, CancellationToken ct);
}
