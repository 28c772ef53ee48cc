using System.Diagnostics;
using System.Text.RegularExpressions;
using Rendarex.Core;
using Rendarex.Core.Providers;

namespace Rendarex.Java;

/// <summary>
/// Reads the facts out of a java executable: where it says it is, what version it is, what
/// vendor built it and whether it is 32 or 64 bit. Two sources, tried in order. The
/// <c>release</c> file is instant and is how every JDK or JRE stores this; running the
/// executable is the fallback, for a file that was copied out of its folder and left the
/// release file behind.
/// </summary>
public static partial class JavaInspector
{
    /// <summary>
    /// Returns a failure rather than throwing when the path is not a usable Java.
    /// </summary>
    public static async Task<Result<JavaInstallation>> InspectAsync(
        string javaExecutable,
        JavaSource source,
        string? managedComponent = null,
        CancellationToken ct = default)
    {
        // Checked here as well as by the caller, because this is public and may be given any path.
        if (string.IsNullOrWhiteSpace(javaExecutable) || !File.Exists(javaExecutable))
            return Result<JavaInstallation>.Fail(ErrorCode.PathNotFound, "No Java executable at that path.");

        string exe = Path.GetFullPath(javaExecutable);
        // The release file is looked up in the home, so the home must be resolved before reading
        // it.
        string home = HomeFromExecutable(exe);

        (string version, int major, string? vendor, bool x64)? fromRelease =
            await Task.Run(() => ReadReleaseFile(home), ct);

        if (fromRelease is { } info)
            return new JavaInstallation(exe, home, info.major, info.version, info.vendor, info.x64, source, managedComponent);

        return await ProbeProcessAsync(exe, home, source, managedComponent, ct);
    }

    /// <summary>
    /// <c>bin</c> is a detail of where java lives, not part of its home. Everything else
    /// stores the home, so this one has to as well or the two would disagree about what a
    /// path means.
    /// </summary>
    public static string HomeFromExecutable(string exe)
    {
        string? bin = Path.GetDirectoryName(exe);
        // When the executable is not inside a bin folder, its own directory is treated as the
        // home.
        if (bin is null || !string.Equals(Path.GetFileName(bin), "bin", StringComparison.OrdinalIgnoreCase))
            return bin ?? exe;

        return Path.GetDirectoryName(bin) ?? bin;
    }

    /// <summary>
    /// "1.8.0_412" is version eight, and it stays eight. Everything since jettisoned that
    /// arithmetic, so a modern release file reporting a bare "17" still means seventeen.
    /// </summary>
    public static int MajorFromVersion(string version)
    {
        // Example: "1.8.0_412" splits to 1, 8, 0, 412 and returns 8; "17.0.2+8" gives 17; text
        // with no leading number gives 0.
        string[] parts = version.Split(['.', '_', '-', '+'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !int.TryParse(parts[0], out int first))
            return 0;

        if (first == 1 && parts.Length > 1 && int.TryParse(parts[1], out int second))
            return second;

        return first;
    }

    /// <summary>
    /// <see langword="null"/> when there is no usable release file, so the caller falls back
    /// to running the executable.
    /// </summary>
    private static (string Version, int Major, string? Vendor, bool X64)? ReadReleaseFile(string home)
    {
        string file = Path.Combine(home, "release");
        if (!File.Exists(file))
            return null;

        try
        {
            string? version = null, vendor = null, arch = null;
            foreach (string line in File.ReadLines(file))
            {
                int split = line.IndexOf('=');
                // Lines without "=" or with it at the very start carry no key and are skipped.
                if (split <= 0) continue;

                string key = line[..split].Trim();
                // Release files quote their values, as in JAVA_VERSION="17.0.2".
                string value = line[(split + 1)..].Trim().Trim('"');

                switch (key)
                {
                    case "JAVA_VERSION": version = value; break;
                    case "IMPLEMENTOR": vendor = value; break;
                    case "OS_ARCH": arch = value; break;
                }
            }

            if (version is null)
                return null;

            int major = MajorFromVersion(version);
            // A version that yields no major makes the file unusable, so the caller falls back to
            // running java.
            if (major == 0)
                return null;

            // A missing OS_ARCH is taken as 64-bit; an arch such as "x86_64" or "aarch64" contains
            // "64".
            bool x64 = arch is null || arch.Contains("64", StringComparison.Ordinal);
            return (version, major, vendor, x64);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static async Task<Result<JavaInstallation>> ProbeProcessAsync(
        string exe, string home, JavaSource source, string? managedComponent, CancellationToken ct)
    {
        try
        {
            var start = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            start.ArgumentList.Add("-version");

            using Process? process = Process.Start(start);
            if (process is null)
                return Result<JavaInstallation>.Fail(ErrorCode.PathNotFound, "Java could not be started.");

            // Ten seconds bounds a java that does not answer.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));

            // Both streams are read concurrently before the wait, so a full pipe buffer cannot
            // stall the process waiting for its output to be read.
            Task<string> stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            Task<string> stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            // A java that is given up on is stopped, so it does not go on running unseen.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw; }

            // java -version normally writes to stderr; stdout is appended for builds that print
            // there.
            string output = await stderr + await stdout;
            Match match = VersionPattern().Match(output);
            if (!match.Success)
                return Result<JavaInstallation>.Fail(ErrorCode.ToolOutputInvalid, "That file did not report a Java version.");

            string version = match.Groups["v"].Value;
            // Bitness and vendor are guessed from the banner text, so a banner without these words
            // gives 32-bit and no vendor.
            bool x64 = output.Contains("64-Bit", StringComparison.OrdinalIgnoreCase);
            string? vendor = output.Contains("OpenJDK", StringComparison.OrdinalIgnoreCase)
                ? "OpenJDK"
                : output.Contains("Java(TM)", StringComparison.Ordinal) ? "Oracle" : null;

            return new JavaInstallation(exe, home, MajorFromVersion(version), version, vendor, x64, source, managedComponent);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Result<JavaInstallation>.Fail(ErrorCode.ToolOutputInvalid, "Java did not respond within 10 seconds.");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            return Result<JavaInstallation>.Fail(ErrorCode.ToolOutputInvalid, "Java could not be run: " + ex.Message);
        }
    }

    [GeneratedRegex(@"version ""(?<v>[^""]+)""", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();
}
