using System.Runtime.Versioning;
using Microsoft.Win32;
using Rendarex.Core;
using Rendarex.Core.Providers;

namespace Rendarex.Java;

/// <summary>
/// Searches the known places a Java install lives: java the Launcher downloaded itself,
/// JAVA_HOME, the registry, the usual vendor directories, the official Minecraft launcher's
/// runtime, then PATH. Every candidate is handed to <see cref="JavaInspector"/>, which decides
/// whether a file is really java. Deduplication comes before the version read, because the
/// same file is often reachable several different ways.
/// </summary>
public sealed class JavaDetector
{
    public JavaDetector(IRendarexPaths paths) => _paths = paths;

    /// <summary>
    /// Runs the whole search on the thread pool, since the registry and file-system probes are
    /// synchronous and would otherwise block the caller.
    /// </summary>
    public Task<IReadOnlyList<JavaInstallation>> DetectAsync(CancellationToken ct = default) =>
        Task.Run(() => DetectCoreAsync(ct), ct);

    private async Task<IReadOnlyList<JavaInstallation>> DetectCoreAsync(CancellationToken ct)
    {
        // Candidates are kept in search order; because the first path to reach a file claims it in
        // the dedup set, the source recorded for a file is that of the earliest place it was
        // found.
        var candidates = new List<(string Exe, JavaSource Source, string? Component)>();

        foreach (var (exe, component) in ManagedRuntimes())
            candidates.Add((exe, JavaSource.ManagedRuntime, component));

        // A set but blank JAVA_HOME is skipped so it does not become a relative "bin\java"
        // resolved against the working directory.
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { } home && !string.IsNullOrWhiteSpace(home))
            candidates.Add((Path.Combine(home, "bin", ExeName), JavaSource.Detected, null));

        if (OperatingSystem.IsWindows())
            foreach (var exe in RegistryHomes().Select(h => Path.Combine(h, "bin", ExeName)))
                candidates.Add((exe, JavaSource.Detected, null));

        foreach (var exe in VendorDirectories())
            candidates.Add((exe, JavaSource.Detected, null));

        foreach (var exe in OfficialLauncherRuntimes())
            candidates.Add((exe, JavaSource.Detected, null));

        var pathSearch = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Empty entries are dropped so a doubled separator does not turn into the working
        // directory; Trim removes spaces around each entry.
        foreach (var dir in pathSearch.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            candidates.Add((Path.Combine(dir.Trim(), ExeName), JavaSource.Detected, null));

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var results = new List<JavaInstallation>();

        foreach (var candidate in candidates)
        {
            ct.ThrowIfCancellationRequested();

            string full;
            // A malformed PATH or JAVA_HOME entry can make the path invalid; such a candidate is
            // skipped rather than ending the whole search.
            try { full = Path.GetFullPath(candidate.Exe); }
            catch (Exception ex) when (ex is ArgumentException or PathTooLongException or NotSupportedException)
            { continue; }

            // Dedup uses the full path ignoring case, so "C:\Java\bin\java.exe" reached through
            // PATH and again through the registry is inspected only once; a link counts as the
            // file it leads to, so /usr/bin/java and the JDK it points at are one.
            if (!File.Exists(full) || !seen.Add(new FileInfo(full).ResolveLinkTarget(true)?.FullName ?? full))
                continue;

            // Inspection failures come back as a Result, so one broken install never aborts
            // detection; they are only logged at debug level.
            Result<JavaInstallation> result =
                await JavaInspector.InspectAsync(full, candidate.Source, candidate.Component, ct);

            if (result.IsSuccess)
                results.Add(result.Value);
            else
                LauncherLog.Debug("java", $"Ignoring {full}: {result.Error.Cause}");
        }

        // Ordering is by source enum value first, then newest major, then 64-bit ahead of 32-bit
        // within the same major.
        return results
            .OrderBy(j => j.Source)
            .ThenByDescending(j => j.MajorVersion)
            .ThenByDescending(j => j.Is64Bit)
            .ToList();
    }

    /// <summary>
    /// Each subdirectory of the launcher's runtimes folder is one component, and its directory name
    /// is reported as the component.
    /// </summary>
    private IEnumerable<(string Exe, string Component)> ManagedRuntimes()
    {
        if (!Directory.Exists(_paths.Runtimes))
            yield break;

        foreach (string dir in Directory.EnumerateDirectories(_paths.Runtimes))
        {
            string exe = Path.Combine(dir, "bin", ExeName);
            if (File.Exists(exe))
                yield return (exe, Path.GetFileName(dir));
        }
    }

    /// <summary>
    /// The home directories that java's installers record in the registry, under the keys
    /// the known vendors use, read from both the 64-bit and the 32-bit view.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<string> RegistryHomes()
    {
        // Both views are read, so a 64-bit key mirrored into the 32-bit view adds the same home
        // twice; the dedup by full path in the caller removes the repeat.
        var results = new List<string>();

        // Reads valueName from every direct child of path, where each child is one installed
        // version.
        void Collect(RegistryKey root, string path, string valueName)
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(path);
                if (key is null)
                    return;

                foreach (string sub in key.GetSubKeyNames())
                {
                    using RegistryKey? child = key.OpenSubKey(sub);
                    if (child?.GetValue(valueName) is string value && value.Length > 0)
                        results.Add(value);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            { }
        }

        // Like Collect, but the value sits a fixed nested path below each version key.
        void CollectNested(RegistryKey root, string path, string nested, string valueName)
        {
            try
            {
                using RegistryKey? key = root.OpenSubKey(path);
                if (key is null)
                    return;

                foreach (string sub in key.GetSubKeyNames())
                {
                    using RegistryKey? child = key.OpenSubKey($@"{sub}\{nested}");
                    if (child?.GetValue(valueName) is string value && value.Length > 0)
                        results.Add(value);
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
            { }
        }

        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);

            Collect(hklm, @"SOFTWARE\JavaSoft\JDK", "JavaHome");
            Collect(hklm, @"SOFTWARE\JavaSoft\JRE", "JavaHome");
            Collect(hklm, @"SOFTWARE\JavaSoft\Java Development Kit", "JavaHome");
            Collect(hklm, @"SOFTWARE\JavaSoft\Java Runtime Environment", "JavaHome");

            CollectNested(hklm, @"SOFTWARE\Eclipse Adoptium\JDK", @"hotspot\MSI", "Path");
            CollectNested(hklm, @"SOFTWARE\Eclipse Adoptium\JRE", @"hotspot\MSI", "Path");
            CollectNested(hklm, @"SOFTWARE\Eclipse Foundation\JDK", @"hotspot\MSI", "Path");
            CollectNested(hklm, @"SOFTWARE\Microsoft\JDK", @"hotspot\MSI", "Path");

            Collect(hklm, @"SOFTWARE\Azul Systems\Zulu", "InstallationPath");
            Collect(hklm, @"SOFTWARE\BellSoft\Liberica", "InstallationPath");
        }

        return results;
    }

    /// <summary>
    /// Java runtimes install in one directory per build under a few well-known parents, and
    /// <c>ProgramFilesX86</c> is where a 32-bit build lands on a 64-bit system.
    /// </summary>
    private static IEnumerable<string> VendorDirectories()
    {
        var parents = new List<string>();
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.LocalApplicationData,
        })
        {
            // DoNotVerify returns the path even when the folder is absent; an empty result means
            // the folder does not exist on this platform.
            string path = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(path)) continue;

            parents.AddRange([
                Path.Combine(path, "Java"),
                Path.Combine(path, "Eclipse Adoptium"),
                Path.Combine(path, "Eclipse Foundation"),
                Path.Combine(path, "Temurin"),
                Path.Combine(path, "Microsoft"),
                Path.Combine(path, "Zulu"),
                Path.Combine(path, "BellSoft"),
                Path.Combine(path, "Amazon Corretto"),
                Path.Combine(path, "AdoptOpenJDK"),
                Path.Combine(path, "Programs", "Eclipse Adoptium"),
            ]);
        }

        // Only parents that exist are listed, and each one is enumerated in its own try.
        foreach (string parent in parents.Where(Directory.Exists))
        {
            // One directory that cannot be listed must not take the others with it.
            IEnumerable<string> builds;
            try { builds = Directory.EnumerateDirectories(parent); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            foreach (string build in builds)
            {
                string exe = Path.Combine(build, "bin", ExeName);
                if (File.Exists(exe))
                    yield return exe;
            }
        }
    }

    /// <summary>
    /// The official launcher's own runtimes. Its runtime folders are searched several levels
    /// deep for java, so that components added later are found as well.
    /// </summary>
    private static IEnumerable<string> OfficialLauncherRuntimes()
    {
        // With DoNotVerify this may name a folder that does not exist; the Directory.Exists filter
        // below drops those.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        string[] candidates =
        [
            // The runtime folder of the Store package.
            Path.Combine(local, "Packages", "Microsoft.4297127D64EC6_8wekyb3d8bbwe", "LocalCache", "Local", "runtime"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolderOption.DoNotVerify), "Minecraft Launcher", "runtime"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), ".minecraft", "runtime"),
        ];

        // java.exe sits under runtime \ <component> \ <os> \ <component> \ bin, so the search
        // has to reach several directories below the start.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 5,
            IgnoreInaccessible = true,
        };

        foreach (string folder in candidates.Where(Directory.Exists))
        {
            IEnumerable<string> found;
            try { found = Directory.EnumerateFiles(folder, ExeName, options); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

            // The recursive search can also match a java executable outside a bin folder; only
            // ones directly inside bin are kept.
            foreach (string file in found)
            {
                // Only an executable inside a bin directory.
                if (string.Equals(Path.GetFileName(Path.GetDirectoryName(file)), "bin", StringComparison.OrdinalIgnoreCase))
                    yield return file;
            }
        }
    }

    private readonly IRendarexPaths _paths;

    /// <summary>
    /// Decided once per process; every candidate path ends in this name.
    /// </summary>
    private static readonly string ExeName = OperatingSystem.IsWindows() ? "java.exe" : "java";
}
