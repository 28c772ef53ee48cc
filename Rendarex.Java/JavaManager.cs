/*
 * Chooses a Java runtime for a launch. Detected installations are cached behind a single-entry
 * gate, and a successful download clears that cache so the next detection runs again. ResolveAsync
 * tries sources in a fixed order. A profile's override path is used when set and it must verify.
 * Otherwise it takes the managed runtime for the component, then an exact 64-bit major, then a
 * download if allowed, and finally the lowest newer 64-bit major.
 */
using Rendarex.Core;
using Rendarex.Core.Downloads;
using Rendarex.Core.Providers;

namespace Rendarex.Java;

/// <summary>Implements <see cref="IJavaProvider"/> from detection, inspection, and Mojang's runtime catalogue.</summary>
public sealed class JavaManager : IJavaProvider
{
    private JavaDetector _detector;
    private MojangRuntimeCatalog _catalogue;
    /// <summary>
    /// Lets one detection run at a time, so concurrent callers cannot probe the system twice at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _detectGate = new(1, 1);
    /// <summary>
    /// Null until the first detection, and reset to null by a successful AcquireAsync.
    /// </summary>
    private IReadOnlyList<JavaInstallation>? _detected;

    /// <summary>Creates a manager.</summary>
    public JavaManager(JavaDetector detector, MojangRuntimeCatalog catalog)
    {
        _detector = detector;
        _catalogue = catalog;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<JavaInstallation>> DetectAsync(bool refresh = false,
        CancellationToken ct = default)
    {
        // Returns the cached list without taking the gate when there is one and no refresh is
        // asked for.
        if (_detected is not null && !refresh) return _detected;
        await _detectGate.WaitAsync(ct);
        try
        {
            // Checked again after waiting: a caller queued behind another detection reuses that
            // result instead of probing again, unless it asked for a refresh.
            if (_detected is null || refresh)
            {
                _detected = await _detector.DetectAsync(ct);
                LauncherLog.Info("java",
                    $"Detected {_detected.Count} Java runtime(s): {string.Join(", ", _detected.Select(static j => $"{j.MajorVersion}@{j.Source}"))}");
            }
            return _detected;
        }
        finally { _detectGate.Release(); }
    }

    /// <inheritdoc />
    public Task<Result<JavaInstallation>> VerifyAsync(string javaExecutable, CancellationToken ct = default)
        => JavaInspector.InspectAsync(javaExecutable, JavaSource.Configured, null, ct);

    /// <inheritdoc />
    public async Task<Result<JavaInstallation>> AcquireAsync(string component,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var result = await _catalogue.InstallAsync(component, progress, ct);
        if (result.IsSuccess) _detected = null; // next detection must pick up what we just installed
        return result;
    }

    /// <inheritdoc />
    public async Task<Result<JavaInstallation>> ResolveAsync(int requiredMajor, string component,
        string? overridePath, bool allowDownload, IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (overridePath is not null)
        {
            var pinned = await VerifyAsync(overridePath, ct);
            if (!pinned.IsSuccess)
                return Result<JavaInstallation>.Fail(ErrorCode.JavaNotFound,
                    $"The Java set on this profile is not usable: {pinned.Error.Cause}",
                    new ErrorAction("java.use-recommended", "Use Recommended Java", true),
                    new ErrorAction("java.choose", "Choose Java", false));
            // Only an older runtime is rejected. With 17 required, a pinned 21 is returned, while
            // a pinned 8 fails as a version mismatch.
            if (pinned.Value.MajorVersion < requiredMajor)
                return Result<JavaInstallation>.Fail(ErrorCode.JavaVersionMismatch,
                    $"This version needs Java {requiredMajor}, but the profile's Java is {pinned.Value.MajorVersion}.",
                    new ErrorAction("java.use-recommended", "Use Recommended Java", true),
                    new ErrorAction("java.choose", "Choose Java", false));
            return pinned;
        }

        var detected = await DetectAsync(ct: ct);
        // Once we have downloaded it, re-launching should find it here rather than ask again.
        var managed = detected.FirstOrDefault(j => j.Source == JavaSource.ManagedRuntime
            && j.ManagedComponent == component);
        // A managed runtime is matched on source and component name alone, without checking its
        // major version or bitness.
        if (managed is not null) return managed;
        // With 17 required, a 64-bit Java 17 is taken here and a 32-bit one is skipped.
        var exact = detected.FirstOrDefault(j => j.MajorVersion == requiredMajor && j.Is64Bit);
        if (exact is not null) return exact;

        // A newer runtime still runs an old game, so it's an acceptable last resort — but only
        // after the exact one has failed, and it must be 64-bit too.
        var newer = detected.Where(j => j.MajorVersion > requiredMajor && j.Is64Bit)
                            .OrderBy(j => j.MajorVersion).FirstOrDefault();

        // The newer fallback is the lowest qualifying major: with 21 and 25 installed and 17
        // required, 21 is picked. When downloading is allowed, it is used only if the download
        // fails.
        if (allowDownload)
        {
            var downloaded = await AcquireAsync(component, progress, ct);
            if (downloaded.IsSuccess) return downloaded;
            if (newer is not null)
            {
                // Say plainly that we did not get the recommended runtime. Silently handing back
                // a different version is the opposite of the contract.
                LauncherLog.Warn("java", $"Runtime download failed ({downloaded.Error.Cause}); using Java {newer.MajorVersion} at {newer.ExecutablePath}");
                return newer;
            }
            // ZipInvalid and UserCancelled errors from the download are both reported as
            // UserCancelled; any other cause becomes JavaNotFound.
            return Result<JavaInstallation>.Fail(
                downloaded.Error.Code is ErrorCode.ZipInvalid or ErrorCode.UserCancelled
                    ? ErrorCode.UserCancelled : ErrorCode.JavaNotFound,
                $"Java {requiredMajor} was not found and could not be downloaded: {downloaded.Error.Cause}",
                new ErrorAction("java.install-recommended", "Retry Download", true),
                new ErrorAction("java.choose", "Choose Java", false),
                new ErrorAction("logs.view", "View Logs", false));
        }

        // Without download permission, the newer runtime is returned with no warning logged.
        if (newer is not null) return newer;
        return Result<JavaInstallation>.Fail(ErrorCode.JavaNotFound,
            $"Java {requiredMajor} was not found.",
            new ErrorAction("java.install-recommended", $"Install Java {requiredMajor}", true),
            new ErrorAction("java.choose", "Choose Java", false),
            new ErrorAction("logs.view", "View Logs", false));
    }
}
