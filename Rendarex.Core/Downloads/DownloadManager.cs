/*
 * Fetches files over HTTP and returns network, HTTP and integrity problems as Result failures
 * instead of exceptions. GetTextAsync serves one text file: it prefers a cached copy whose SHA-1
 * matches, and writes a freshly checked body back to the cache. DownloadAsync runs a batch of
 * DownloadItems concurrently under a semaphore, skips files already in place, and retries each
 * fetch. It collects failures in one list guarded by a lock. FetchAsync writes into a ".part"
 * sibling, checks its size and SHA-1, and only then moves it over the destination.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rendarex.Core.Downloads;

/// <summary><see cref="IDownloadManager"/> over HttpClient. Network and HTTP errors come back as failures, not throws.</summary>
public sealed class DownloadManager : IDownloadManager
{
    private readonly HttpClient _http;

    /// <summary>
    /// A caller may pass its own HttpClient, for example one with its own handler or timeout;
    /// otherwise one client is created and reused for every request this manager makes.
    /// </summary>
    public DownloadManager(HttpClient? http = null) => _http = http ?? new HttpClient();

    public async Task<Result<string>> GetTextAsync(string url, string? cachePath, string? sha1, CancellationToken ct)
    {
        // The cache is read only when a hash is also given, since a cached copy cannot be checked
        // without one; a cached file that fails the hash falls through to the network.
        if (cachePath is not null && sha1 is not null && File.Exists(cachePath))
        {
            byte[] cached = await File.ReadAllBytesAsync(cachePath, ct);
            if (Matches(SHA1.HashData(cached), sha1)) return Encoding.UTF8.GetString(cached);
        }

        byte[] body;
        // HttpClient reports its own timeout as TaskCanceledException while ct is not cancelled,
        // so that case becomes a failure, whereas a cancellation the caller asked for still
        // throws.
        try { body = await _http.GetByteArrayAsync(url, ct); }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return Result<string>.Fail(ErrorCode.DownloadFailed, $"{url} could not be fetched: {ex.Message}");
        }

        // A body that does not match its hash is never written, so the cache only holds good copies.
        if (sha1 is not null && !Matches(SHA1.HashData(body), sha1))
            return Result<string>.Fail(ErrorCode.DownloadFailed, $"{url} did not match its SHA-1.");
        // A cache write that fails is only logged, because the body in hand has already passed its
        // hash and can still be returned.
        if (cachePath is not null)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
                await File.WriteAllBytesAsync(cachePath, body, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LauncherLog.Warn("downloads", $"Could not cache {url} at {cachePath}: {ex.Message}");
            }
        }
        return Encoding.UTF8.GetString(body);
    }

    public async Task<Result<DownloadReport>> DownloadAsync(IReadOnlyList<DownloadItem> items, DownloadOptions options,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var failures = new List<DownloadFailure>();
        // bytesTotal is the sum of the declared sizes, e.g. items of 100 and 250 bytes give 350; a
        // file found already in place still adds its size to bytesDone when its task finishes.
        long bytesTotal = items.Sum(i => i.Size);
        long bytesDone = 0;
        int filesDone = 0;
        // stop follows the caller's ct and can also be cancelled by the first failure when
        // ContinueOnError is false, which stops the items still waiting or fetching.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A MaxParallel of zero or less still allows one download at a time.
        using var gate = new SemaphoreSlim(Math.Max(1, options.MaxParallel));

        progress?.Report(new DownloadProgress(options.Title, "Starting", 0, items.Count, 0, bytesTotal));

        async Task Run(DownloadItem item)
        {
            string? reason = null;
            try
            {
                // The wait sits inside the outer try, so an item cancelled before it gets a slot
                // is reported as cancelled; the release is in the inner finally, so it runs only
                // after a slot was taken.
                await gate.WaitAsync(stop.Token);
                try
                {
                    // A file already in place with the right hash is kept, so a repeated install
                    // fetches only what is missing or wrong.
                    if (!await IsInPlaceAsync(item, stop.Token))
                        for (int attempt = 0; attempt <= options.MaxRetries; attempt++)
                        {
                            // MaxRetries counts extra attempts, so 2 allows up to three fetches;
                            // reason keeps the message of the last attempt, or null once one
                            // succeeds.
                            reason = await FetchAsync(item, stop.Token);
                            if (reason is null) break;
                        }
                }
                finally { gate.Release(); }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the caller or from another item's failure is recorded against
                // this item as DownloadCancelled; failures doubles as the lock for every shared
                // counter.
                lock (failures) failures.Add(new DownloadFailure(item, ErrorCode.DownloadCancelled, "The download was cancelled."));
                return;
            }

            // The counters and each progress report are built under the lock, so no two items
            // update filesDone or bytesDone at once.
            lock (failures)
            {
                if (reason is not null)
                {
                    failures.Add(new DownloadFailure(item, ErrorCode.DownloadFailed, reason));
                    // Recorded before the rest are cancelled, so this failure comes first in the report.
                    if (!options.ContinueOnError) stop.Cancel();
                    return;
                }
                filesDone++;
                bytesDone += item.Size;
                progress?.Report(new DownloadProgress(options.Title, item.DisplayName, filesDone, items.Count, bytesDone, bytesTotal));
            }
        }

        // Run catches the cancellation itself, so a cancelled batch still ends here with a report;
        // the Result wraps the report even when files failed, and callers read
        // DownloadReport.Succeeded.
        await Task.WhenAll(items.Select(Run));
        return new DownloadReport(failures);
    }

    /// <summary>Fetches one file beside its destination and moves it into place once checked; returns why it failed, or null.</summary>
    private async Task<string?> FetchAsync(DownloadItem item, CancellationToken ct)
    {
        // Writing to a ".part" sibling keeps a partial or unchecked file from ever sitting at the
        // destination.
        string part = item.Destination + ".part";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
            // ResponseHeadersRead streams the body to disk instead of buffering it in memory; this
            // block closes the response and the file before the part is measured, hashed and
            // moved.
            using (var response = await _http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(part);
                await response.Content.CopyToAsync(file, ct);
            }
            long size = new FileInfo(part).Length;
            // Size is checked before the hash because it is cheap: an item declaring 1024 bytes
            // that arrives as 1000 is dropped with "expected 1024 bytes, got 1000".
            if (size != item.Size) return Discard(part, $"expected {item.Size} bytes, got {size}");
            if (!Matches(await HashFileAsync(part, ct), item.Sha1)) return Discard(part, "the SHA-1 did not match");
            // overwrite replaces a destination that exists but failed IsInPlaceAsync.
            File.Move(part, item.Destination, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Every failure path deletes the part file, so the next attempt starts from nothing.
            return Discard(part, ex.Message);
        }
    }

    private static async Task<bool> IsInPlaceAsync(DownloadItem item, CancellationToken ct)
        => File.Exists(item.Destination)
           && new FileInfo(item.Destination).Length == item.Size
           && Matches(await HashFileAsync(item.Destination, ct), item.Sha1);

    /// <summary>
    /// Deletion errors are swallowed so that the original reason is what gets reported.
    /// </summary>
    private static string Discard(string part, string reason)
    {
        try { File.Delete(part); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return reason;
    }

    private static async Task<byte[]> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        return await SHA1.HashDataAsync(stream, ct);
    }

    /// <summary>
    /// The comparison ignores case, so upper- and lowercase hex both match; a string of any other
    /// length never matches.
    /// </summary>
    private static bool Matches(byte[] hash, string sha1) => Convert.ToHexString(hash).Equals(sha1, StringComparison.OrdinalIgnoreCase);
}
