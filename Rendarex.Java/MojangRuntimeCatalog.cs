using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rendarex.Core;
using Rendarex.Core.Downloads;
using Rendarex.Core.Providers;

namespace Rendarex.Java;

/// <summary>
/// Installs the official runtime standard users can use: Mojang's own. Their manifest carries SHA-1
/// for every file, so what we run is exactly what Mojang signed off — not a third-party repackaging
/// of an OpenJDK build.
/// </summary>
public sealed class MojangRuntimeCatalog
{
    private IDownloadManager _downloads;
    private IRendarexPaths _paths;

    /// <summary>Feed of every runtime, the same API the official launcher reads.</summary>
    public const string AllRuntimesUrl =
        "https://piston-meta.mojang.com/v1/products/java-runtime/2ec0cc96c44e5a76b9c8b7c39df7210883d12871/all.json";

    /// <summary>Creates a catalogue.</summary>
    public MojangRuntimeCatalog(IDownloadManager downloads, IRendarexPaths paths)
    {
        _downloads = downloads;
        _paths = paths;
    }

    /// <summary>Mojang's platform key for this machine — the part of the catalogue we need.</summary>
    public static string PlatformKey
    {
        get
        {
            // Any Windows architecture other than X86 and Arm64 falls back to the x64 key; on
            // Linux every architecture other than X86 maps to plain "linux".
            if (OperatingSystem.IsWindows())
                return RuntimeInformation.OSArchitecture switch
                {
                    Architecture.X86 => "windows-x86",
                    Architecture.Arm64 => "windows-arm64",
                    _ => "windows-x64",
                };
            if (OperatingSystem.IsMacOS())
                return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "mac-os-arm64" : "mac-os";
            // Any OS that is neither Windows nor macOS is treated as Linux.
            return RuntimeInformation.OSArchitecture == Architecture.X86 ? "linux-i386" : "linux";
        }
    }

    /// <summary>
    /// Downloads a runtime component into Rendarex's private runtime store. Files are taken
    /// one at a time rather than as the official "raw" archive — a game ships hundreds of
    /// megabytes of runtime, so per-file hashing gives real progress and a failure costs one file,
    /// not a whole re-download.
    /// </summary>
    public async Task<Result<JavaInstallation>> InstallAsync(string component, IProgress<DownloadProgress>? progress,
        CancellationToken ct)
    {
        progress?.Report(DownloadProgress.Indeterminate("Java runtime", "Reading runtime catalogue"));
        var indexFile = Path.Combine(_paths.Cache, "java-runtimes.json");
        // No cache path or hash is passed here, so the catalogue is always fetched fresh and
        // checked by no hash; the local copy is written and read only in this method.
        var feed = await _downloads.GetTextAsync(AllRuntimesUrl, null, null, ct);
        if (!feed.IsSuccess)
        {
            // Fall back to the last good copy: a launcher should not stop working for want of a
            // fresh catalogue it already had yesterday.
            if (File.Exists(indexFile))
                feed = Result<string>.Ok(await File.ReadAllTextAsync(indexFile, ct));
            else feed = Result<string>.Fail(feed.Error);
        }
        else
        {
            try
            {
                Directory.CreateDirectory(_paths.Cache);
                await File.WriteAllTextAsync(indexFile, feed.Value, ct);
            }
            catch (IOException) { }
        }
        if (!feed.IsSuccess) return Result<JavaInstallation>.Fail(feed.Error);

        RuntimeEntry? runtime;
        try
        {
            var index = JsonSerializer.Deserialize(feed.Value, RuntimeJsonContext.Default.DictionaryStringDictionaryStringListRuntimeEntry);
            // Only the first entry listed for the platform and component is used. A missing
            // platform or component yields null and is reported below as not published.
            runtime = index?.GetValueOrDefault(PlatformKey)?.GetValueOrDefault(component)?.FirstOrDefault();
        }
        catch (JsonException ex)
        {
            return Result<JavaInstallation>.Fail(ErrorCode.DownloadFailed,
                $"The runtime catalogue could not be read: {ex.Message}");
        }
        if (runtime?.Manifest is null)
            return Result<JavaInstallation>.Fail(ErrorCode.JavaVersionMismatch,
                $"Mojang does not publish '{component}' for {PlatformKey}.",
                new ErrorAction("java.choose", "Choose Java Manually", false));

        // The catalogue's SHA-1 is handed over with the manifest request, so a manifest that does
        // not match it is expected to fail here rather than be parsed.
        var manifestBody = await _downloads.GetTextAsync(runtime.Manifest.Url,
            Path.Combine(_paths.Cache, "java-runtimes", $"{component}-{PlatformKey}.json"), runtime.Manifest.Sha1, ct);
        if (!manifestBody.IsSuccess) return Result<JavaInstallation>.Fail(manifestBody.Error);

        RuntimeManifest? manifest;
        try { manifest = JsonSerializer.Deserialize(manifestBody.Value, RuntimeJsonContext.Default.RuntimeManifest); }
        catch (JsonException ex)
        {
            return Result<JavaInstallation>.Fail(ErrorCode.DownloadFailed,
                $"The runtime manifest could not be read: {ex.Message}");
        }
        if (manifest?.Files is null)
            return Result<JavaInstallation>.Fail(ErrorCode.DownloadFailed, "The runtime manifest was empty.");

        var target = Path.Combine(_paths.Runtimes, SafeName.ForPathSegment(component));
        var downloads = new List<DownloadItem>();
        var links = new List<(string Path, string Target)>();
        var executables = new List<string>();
        foreach (var (relative, file) in manifest.Files)
        {
            // Every manifest path goes through SafeJoin before anything is created, so one bad
            // entry aborts the whole install before any directory or download is made.
            var destination = SafeJoin(target, relative);
            if (destination is null)
                return Result<JavaInstallation>.Fail(ErrorCode.DownloadFailed,
                    $"The runtime manifest contains an unsafe path: {relative}");
            // Entries of any other type, files without a raw download and links without a target
            // are skipped without error.
            switch (file.Type)
            {
                case "directory":
                    // Directories are created while the manifest is walked, before any download
                    // starts, so a later failure can leave empty folders behind.
                    Directory.CreateDirectory(destination);
                    break;
                case "file" when file.Downloads?.Raw is { } raw:
                    downloads.Add(new DownloadItem(raw.Url, destination, raw.Sha1, raw.Size, relative));
                    if (file.Executable) executables.Add(destination);
                    break;
                case "link" when file.Target is not null:
                    links.Add((destination, file.Target));
                    break;
            }
        }

        // ContinueOnError is false, so the first failing file stops the batch. Each file gets up
        // to 3 retries, with at most 8 running at once.
        var report = await _downloads.DownloadAsync(downloads, new DownloadOptions(
            MaxParallel: 8, ContinueOnError: false, MaxRetries: 3,
            Title: $"Java {runtime.Version?.Name ?? component}"), progress, ct);
        if (!report.IsSuccess) return Result<JavaInstallation>.Fail(report.Error);
        if (!report.Value.Succeeded)
        {
            var failure = report.Value.Failures[0];
            return Result<JavaInstallation>.Fail(
                failure.Code == ErrorCode.DownloadCancelled ? ErrorCode.UserCancelled : failure.Code,
                $"{report.Value.Failures.Count} runtime file(s) could not be downloaded. First failure: " +
                $"{failure.Item.DisplayName} — {failure.Reason}");
        }

        // Symlinks are unchecked against their hash (Mojang publishes none), so point them at the
        // real file rather than creating a link Windows won't let us make without elevation.
        foreach (var (path, linkTarget) in links)
        {
            // The link target is resolved against the link's own folder and held to that folder by
            // SafeJoin, so any target that climbs with ".." is dropped.
            var source = SafeJoin(Path.GetDirectoryName(path)!, linkTarget);
            // The copy is skipped when the target file is missing or the link path already exists,
            // so re-running an install never overwrites anything.
            if (source is not null && File.Exists(source) && !File.Exists(path)) File.Copy(source, path);
        }

        // Downloaded files arrive without the execute bit the manifest asks for; Windows has none.
        if (!OperatingSystem.IsWindows())
            foreach (var path in executables)
                File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute
                    | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        var java = Path.Combine(target, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
        // Tagging the install as ManagedRuntime with its component name is what lets ResolveAsync
        // find it on later launches without downloading again.
        var installed = await JavaInspector.InspectAsync(java, JavaSource.ManagedRuntime, component, ct);
        if (!installed.IsSuccess)
            return Result<JavaInstallation>.Fail(ErrorCode.JavaVersionMismatch,
                $"The runtime downloaded but did not verify: {installed.Error.Cause}");

        LauncherLog.Info("java", $"Installed {component} ({installed.Value.VersionString}) to {target}");
        return installed;
    }

    /// <summary>Joins a manifest path onto the runtime folder, refusing anything that escapes it.</summary>
    private static string? SafeJoin(string root, string relative)
    {
        // Any ".." is refused, even one inside a file name, and so are rooted paths. The prefix
        // check below then catches whatever else could escape.
        if (relative.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return null;
        // Manifest paths use forward slashes; turn them into this platform's separator first.
        var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The root gets exactly one trailing separator, so "runtimes/java" does not pass as a
        // prefix of "runtimes/java-old/...".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The comparison ignores case on every platform, including file systems where case
        // matters.
        return combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ? combined : null;
    }
}

/// <summary>One entry of the catalogue (platform → component → [entry]).</summary>
public sealed class RuntimeEntry
{
    /// <summary>Where the component's file list lives, and how to verify it.</summary>
    public RuntimeFileRef? Manifest { get; set; }
    /// <summary>Display version, used for the progress title only.</summary>
    public RuntimeVersion? Version { get; set; }
}
/// <summary>Version details.</summary>
public sealed class RuntimeVersion
{
    /// <summary>String form.</summary>
    public string? Name { get; set; }
    /// <summary>Release date.</summary>
    public string? Released { get; set; }
}

/// <summary>A verified reference to a remote file. Every one carries a SHA-1 — nothing is trusted on
/// the strength of a host name.</summary>
public sealed class RuntimeFileRef
{
    /// <summary>Always present; the manifest and every file are checked against it.</summary>
    public required string Sha1 { get; set; }
    /// <summary>Expected length.</summary>
    public long Size { get; set; }
    /// <summary>URL.</summary>
    public required string Url { get; set; }
}

/// <summary>Mojang's per-component file list.</summary>
public sealed class RuntimeManifest { public Dictionary<string, RuntimeFile>? Files { get; set; } }

/// <summary>One entry in the runtime: a file to download, a directory to create, or a link.</summary>
public sealed class RuntimeFile
{
    /// <summary>"file", "directory" or "link".</summary>
    public required string Type { get; set; }
    /// <summary>Files only.</summary>
    public bool Executable { get; set; }
    /// <summary>Links only: where it points, relative to this file's directory.</summary>
    public string? Target { get; set; }
    /// <summary>Where the bytes come from, when there are any.</summary>
    public RuntimeFileDownloads? Downloads { get; set; }
}

/// <summary>Where to get a file's bytes.</summary>
public sealed class RuntimeFileDownloads
{
    /// <summary>The file as stored.</summary>
    public RuntimeFileRef? Raw { get; set; }
    /// <summary>Compressed form; not used by this launcher.</summary>
    public RuntimeFileRef? Lzma { get; set; }
}

/// <summary>Reads the catalogue and the manifests with the feed's camelCase keys.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    IgnoreReadOnlyProperties = true, UseStringEnumConverter = true, WriteIndented = true)]
[JsonSerializable(typeof(Dictionary<string, Dictionary<string, List<RuntimeEntry>>>))]
[JsonSerializable(typeof(RuntimeManifest))]
public sealed partial class RuntimeJsonContext : JsonSerializerContext;
