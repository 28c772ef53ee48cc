/*
 * Tests Java detection, inspection and selection against fake runtime folders and the machine's
 * own Java. JavaEnvironment swaps JAVA_HOME, PATH and the XDG data and config folders for one test
 * and puts them back on Dispose. FakeJava writes a release file so inspection never has to run the
 * empty bin/java. Each test builds a fresh JavaManager over its TempFolder paths, so no detection
 * results carry over between tests.
 */
using Rendarex.Core;
using Rendarex.Core.Downloads;
using Rendarex.Core.Providers;
using Rendarex.Java;

namespace Rendarex.Tests;

/// <summary>These tests set JAVA_HOME and PATH, so they run alone.</summary>
[CollectionDefinition("Java environment", DisableParallelization = true)]
public class JavaEnvironmentCollection;

/// <summary>
/// Sets JAVA_HOME and PATH for one test, and puts local application data and application data
/// (where vendor folders and the official launcher's runtimes are searched) under its data folder.
/// </summary>
public sealed class JavaEnvironment : IDisposable
{
    /// <summary>
    /// Order matters: values in the constructor and _saved are matched to these names by index, and
    /// on Linux .NET takes local application data from XDG_DATA_HOME and application data from
    /// XDG_CONFIG_HOME.
    /// </summary>
    private static readonly string[] Names = ["JAVA_HOME", "PATH", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    /// <summary>
    /// Field initializers run before the constructor body, so the saved values are the ones from
    /// before this test; a null entry makes Dispose remove that variable again.
    /// </summary>
    private readonly string?[] _saved = Names.Select(Environment.GetEnvironmentVariable).ToArray();

    public JavaEnvironment(TempFolder data, string? javaHome, params string[] path)
    {
        // With no path entries PATH joins to an empty string, which hides the machine's java. A
        // null javaHome removes JAVA_HOME.
        string?[] values = [javaHome, string.Join(Path.PathSeparator, path), Path.Combine(data.Path, "local"), Path.Combine(data.Path, "config")];
        for (int i = 0; i < Names.Length; i++) Environment.SetEnvironmentVariable(Names[i], values[i]);
    }

    public void Dispose()
    {
        for (int i = 0; i < Names.Length; i++) Environment.SetEnvironmentVariable(Names[i], _saved[i]);
    }

    /// <summary>The machine's own java, found on PATH.</summary>
    public static string MachineJava() => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator).Select(d => Path.Combine(d, "java")).First(File.Exists);

    /// <summary>A runtime folder whose release file says what it is; its bin/java is never run.</summary>
    public static string FakeJava(string home, string version, string arch = "x86_64")
    {
        Directory.CreateDirectory(Path.Combine(home, "bin"));
        File.WriteAllText(Path.Combine(home, "release"), $"IMPLEMENTOR=\"Test\"\nJAVA_VERSION=\"{version}\"\nOS_ARCH=\"{arch}\"\n");
        string exe = Path.Combine(home, "bin", "java");
        File.WriteAllText(exe, "");
        return exe;
    }

    public static JavaManager Manager(IRendarexPaths paths)
        => new(new JavaDetector(paths), new MojangRuntimeCatalog(new DownloadManager(), paths));
}

[Collection("Java environment")]
public class JavaTests
{
    [Fact]
    public async Task Detection_lists_managed_runtimes_first_finds_java_home_once_and_keeps_the_list()
    {
        using var data = new TempFolder();
        // A folder under Runtimes counts as a managed runtime named after the folder, here
        // java-runtime-delta.
        JavaEnvironment.FakeJava(Path.Combine(data.Paths.Runtimes, "java-runtime-delta"), "21.0.3");
        string home = Path.Combine(data.Path, "jdk-11");
        JavaEnvironment.FakeJava(home, "11.0.2");
        string link = Path.Combine(data.Path, "alt", "bin", "java");
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        // MachineJava reads PATH, so it runs here and in the arguments below before the
        // constructor replaces PATH. The link gives a second PATH route to the same java, so the
        // single 17 asserted later shows that the two routes are counted once.
        File.CreateSymbolicLink(link, JavaEnvironment.MachineJava());
        // JAVA_HOME's bin is also on PATH, so the same 11 can be reached twice; the test expects
        // it listed once.
        using var env = new JavaEnvironment(data, home, Path.Combine(home, "bin"), Path.GetDirectoryName(JavaEnvironment.MachineJava())!, Path.GetDirectoryName(link)!);
        JavaEnvironment.FakeJava(Path.Combine(data.Path, "local", "Eclipse Adoptium", "jdk-8"), "1.8.0_412");
        // This sits under the launcher's runtime folder in XDG_CONFIG_HOME.
        JavaEnvironment.FakeJava(Path.Combine(data.Path, "config", ".minecraft", "runtime", "java-runtime-alpha", "linux", "java-runtime-alpha"), "16.0.1");
        var manager = JavaEnvironment.Manager(data.Paths);

        var found = await manager.DetectAsync();

        // Managed 21 comes first, then detected runtimes by descending major: machine 17, launcher
        // 16, JAVA_HOME 11, vendor-folder 8 (release version 1.8.0_412 reads as major 8).
        Assert.Equal([21, 17, 16, 11, 8], found.Select(j => j.MajorVersion));
        Assert.Equal(("java-runtime-delta", JavaSource.ManagedRuntime, 21), (found[0].ManagedComponent, found[0].Source, found[0].MajorVersion));
        Assert.Single(found, j => j.HomeDirectory == home);
        Assert.Single(found, j => j is { MajorVersion: 17, Is64Bit: true, Source: JavaSource.Detected });
        // This runtime is added after detection, so only a refresh can see it.
        JavaEnvironment.FakeJava(Path.Combine(data.Paths.Runtimes, "java-runtime-gamma"), "17.0.8");
        // Without refresh the same manager returns the cached list instance, not a new list.
        Assert.Same(found, await manager.DetectAsync());
        Assert.Equal(2, (await manager.DetectAsync(refresh: true)).Count(j => j.Source == JavaSource.ManagedRuntime));
    }

    /// <summary>
    /// Uses the real environment, so this passes only on a machine with a 64-bit Java 17 on PATH.
    /// </summary>
    [Fact]
    public async Task The_machines_Java_17_on_PATH_is_detected_and_chosen()
    {
        using var data = new TempFolder();
        var manager = JavaEnvironment.Manager(data.Paths);

        var found = await manager.DetectAsync();
        // java-runtime-gamma is not installed in the empty data folder and downloads are off, so
        // the result must come from detection.
        var chosen = await manager.ResolveAsync(17, "java-runtime-gamma", null, allowDownload: false);

        Assert.Contains(found, j => j is { MajorVersion: 17, Is64Bit: true });
        Assert.Equal((17, true), (chosen.Value.MajorVersion, chosen.Value.Is64Bit));
    }

    [Fact]
    public async Task Inspection_reads_the_release_file_else_runs_java()
    {
        using var data = new TempFolder();
        // The arch x86 should make Is64Bit false, and the vendor comes from the IMPLEMENTOR line.
        string old = JavaEnvironment.FakeJava(Path.Combine(data.Path, "jre8"), "1.8.0_412", "x86");

        var fromRelease = (await JavaInspector.InspectAsync(old, JavaSource.Detected)).Value;
        // VerifyAsync reports the path as Configured, because it checks a path the user chose.
        var fromProcess = (await JavaEnvironment.Manager(data.Paths).VerifyAsync(JavaEnvironment.MachineJava())).Value;

        Assert.Equal((8, "1.8.0_412", "Test", false), (fromRelease.MajorVersion, fromRelease.VersionString, fromRelease.Vendor, fromRelease.Is64Bit));
        Assert.Equal((17, "OpenJDK", true, JavaSource.Configured), (fromProcess.MajorVersion, fromProcess.Vendor, fromProcess.Is64Bit, fromProcess.Source));
        // The legacy 1.x scheme gives the second number (8), the modern scheme gives the first
        // (17), and an unparsable string gives 0.
        Assert.Equal((8, 17, 0), (JavaInspector.MajorFromVersion("1.8.0_412"), JavaInspector.MajorFromVersion("17.0.2+8"), JavaInspector.MajorFromVersion("x")));
    }

    [Fact]
    public async Task A_path_that_is_not_Java_is_a_failure_not_a_throw()
    {
        using var data = new TempFolder();
        string script = Path.Combine(data.Path, "java");
        File.WriteAllText(script, "#!/bin/sh\necho hello\n");
        // The script needs the execute bit to run; it prints no version, so inspection must fail
        // gracefully instead of throwing.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        string plain = Path.Combine(data.Path, "notes.txt");
        File.WriteAllText(plain, "not a program");

        // Three failure kinds: no file, a program without a version line, and a file that cannot
        // run at all.
        var missing = await JavaInspector.InspectAsync(Path.Combine(data.Path, "none"), JavaSource.Detected);
        var silent = await JavaInspector.InspectAsync(script, JavaSource.Detected);
        var unrunnable = await JavaInspector.InspectAsync(plain, JavaSource.Detected);

        Assert.Equal(ErrorCode.PathNotFound, missing.Error.Code);
        Assert.Equal("That file did not report a Java version.", silent.Error.Cause);
        Assert.Equal(ErrorCode.ToolOutputInvalid, unrunnable.Error.Code);
    }

    [Fact]
    public async Task Resolve_takes_the_managed_runtime_then_the_exact_64_bit_major_then_the_lowest_newer()
    {
        using var data = new TempFolder();
        // The managed component holds major 16, yet the test expects it for a request of 17: a
        // named managed runtime is taken before any match by major.
        JavaEnvironment.FakeJava(Path.Combine(data.Paths.Runtimes, "java-runtime-gamma"), "16.0.1");
        // Two 17s differ only in arch, so the exact pick must be the amd64 one; 21 and 25 are both
        // newer than 18, so the lowest, 21, must win.
        string[] bins = new[] { ("17-x86", "17.0.1", "x86"), ("17", "17.0.9", "amd64"), ("25", "25.0.1", "amd64"), ("21", "21.0.4", "amd64") }
            .Select(j => Path.GetDirectoryName(JavaEnvironment.FakeJava(Path.Combine(data.Path, "jdk-" + j.Item1), j.Item2, j.Item3))!)
            .ToArray();
        // JAVA_HOME is removed, so PATH is the only place these are found.
        using var env = new JavaEnvironment(data, null, bins);
        var manager = JavaEnvironment.Manager(data.Paths);

        var managed = await manager.ResolveAsync(17, "java-runtime-gamma", null, allowDownload: false);
        var exact = await manager.ResolveAsync(17, "java-runtime-delta", null, allowDownload: false);
        var newer = await manager.ResolveAsync(18, "java-runtime-delta", null, allowDownload: false);
        // 26 is above every runtime on offer and downloads are off, so the error must list
        // recovery actions.
        var none = await manager.ResolveAsync(26, "java-runtime-delta", null, allowDownload: false);

        Assert.Equal((JavaSource.ManagedRuntime, 16), (managed.Value.Source, managed.Value.MajorVersion));
        Assert.Equal(("17.0.9", true), (exact.Value.VersionString, exact.Value.Is64Bit));
        Assert.Equal(21, newer.Value.MajorVersion);
        Assert.Equal((ErrorCode.JavaNotFound, "Java 26 was not found."), (none.Error.Code, none.Error.Cause));
        Assert.Equal(["java.install-recommended", "java.choose", "logs.view"], none.Error.Actions.Select(a => a.Id));
    }

    [Fact]
    public async Task The_profiles_own_Java_wins_or_fails_plainly()
    {
        using var data = new TempFolder();
        string jdk21 = JavaEnvironment.FakeJava(Path.Combine(data.Path, "jdk-21"), "21.0.4");
        string jre8 = JavaEnvironment.FakeJava(Path.Combine(data.Path, "jre-8"), "1.8.0_412");
        using var env = new JavaEnvironment(data, null);
        var manager = JavaEnvironment.Manager(data.Paths);

        // A profile path wins even with a newer major, 21 for a requested 17; downloads being
        // allowed does not change this.
        var pinned = await manager.ResolveAsync(17, "java-runtime-gamma", jdk21, allowDownload: true);
        // A profile path with an older major is a mismatch error rather than a fallback to another
        // Java.
        var older = await manager.ResolveAsync(17, "java-runtime-gamma", jre8, allowDownload: true);
        var missing = await manager.ResolveAsync(17, "java-runtime-gamma", Path.Combine(data.Path, "none"), allowDownload: true);

        Assert.Equal((jdk21, JavaSource.Configured), (pinned.Value.ExecutablePath, pinned.Value.Source));
        Assert.Equal(ErrorCode.JavaVersionMismatch, older.Error.Code);
        Assert.Equal(ErrorCode.JavaNotFound, missing.Error.Code);
        Assert.Equal("java.use-recommended", missing.Error.Actions[0].Id);
    }
}
