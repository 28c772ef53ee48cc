/*
 * Tests installing a managed Java runtime from a catalogue served by a local RuntimeServer, and
 * the DownloadManager rules under it. Each test gets a served tree holding a fake Java 21, a
 * nested data file and a relative symlink, plus an empty data folder whose cache already holds a
 * catalogue copy taken from the server. Because the environment clears JAVA_HOME and PATH,
 * detection sees only what a test installs or adds. Dispose restores the environment first, then
 * stops the server, then removes both folders.
 */
using System.Security.Cryptography;
using Rendarex.Core.Downloads;
using Rendarex.Core.Providers;
using Rendarex.Stubs;

namespace Rendarex.Tests;

/// <summary>
/// Installs through the runtime server stand-in: Mojang's hosts are not reachable, so the
/// catalogue falls back to the last good copy, which each test seeds from the stand-in.
/// </summary>
[Collection("Java environment")]
public sealed class RuntimeInstallTests : IDisposable
{
    private const string Component = "java-runtime-test";
    private readonly TempFolder _served = new();
    private readonly TempFolder _data = new();
    private readonly RuntimeServer _server;
    private readonly JavaEnvironment _env;

    public RuntimeInstallTests()
    {
        string root = Path.Combine(_served.Path, Component);
        JavaEnvironment.FakeJava(root, "21.0.3");
        // The executable bit set here is what the install test later expects to survive the copy.
        File.SetUnixFileMode(Path.Combine(root, "bin", "java"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Directory.CreateDirectory(Path.Combine(root, "lib", "sub"));
        File.WriteAllText(Path.Combine(root, "lib", "sub", "data.txt"), "data");
        // A relative link inside the runtime; after install, reading it must still reach the
        // file's "data".
        File.CreateSymbolicLink(Path.Combine(root, "lib", "current.txt"), "sub/data.txt");
        _server = new RuntimeServer(_served.Path);
        _env = new JavaEnvironment(_data, null);
        Directory.CreateDirectory(_data.Paths.Cache);
        using var http = new HttpClient();
        // A constructor cannot await, so .Result blocks until the catalogue has been fetched and
        // saved as the cached copy that the catalogue falls back to.
        File.WriteAllText(CatalogueCopy, http.GetStringAsync(_server.CatalogueUrl).Result);
    }

    private string CatalogueCopy => Path.Combine(_data.Paths.Cache, "java-runtimes.json");
    private string Installed => Path.Combine(_data.Paths.Runtimes, Component);

    public void Dispose()
    {
        _env.Dispose();
        _server.Dispose();
        _data.Dispose();
        _served.Dispose();
    }

    [Fact]
    public async Task A_runtime_installs_from_the_catalogue_and_the_next_detection_finds_it()
    {
        var manager = JavaEnvironment.Manager(_data.Paths);
        // Empty at first: JAVA_HOME is gone, PATH is empty and nothing is installed yet.
        Assert.Empty(await manager.DetectAsync());

        var installed = await manager.AcquireAsync(Component);

        Assert.Equal((21, JavaSource.ManagedRuntime, Component), (installed.Value.MajorVersion, installed.Value.Source, installed.Value.ManagedComponent));
        Assert.Equal("data", File.ReadAllText(Path.Combine(Installed, "lib", "current.txt")));
        Assert.True(File.GetUnixFileMode(installed.Value.ExecutablePath).HasFlag(UnixFileMode.UserExecute));
        // This same manager already cached an empty detection, yet this call must return the new
        // install, so acquiring has to leave the old list behind.
        Assert.Equal(installed.Value, Assert.Single(await manager.DetectAsync()));
    }

    [Fact]
    public async Task A_manifest_that_does_not_match_the_catalogue_fails_the_install()
    {
        string catalogue = File.ReadAllText(CatalogueCopy);
        // Takes the first 40-character SHA-1 after the first "sha1" key and zeroes it, which
        // breaks the manifest check.
        string sha1 = catalogue.Split("\"sha1\":\"")[1][..40];
        File.WriteAllText(CatalogueCopy, catalogue.Replace(sha1, new string('0', 40)));

        var result = await JavaEnvironment.Manager(_data.Paths).AcquireAsync(Component);

        Assert.Equal(ErrorCode.DownloadFailed, result.Error.Code);
        Assert.EndsWith("did not match its SHA-1.", result.Error.Cause);
        // A failed install must leave no partial runtime folder.
        Assert.False(Directory.Exists(Installed));
    }

    [Fact]
    public async Task An_unknown_component_is_reported_as_not_published()
    {
        var result = await JavaEnvironment.Manager(_data.Paths).AcquireAsync("java-runtime-nowhere");

        // An unpublished component is reported as a version mismatch, not a download failure.
        Assert.Equal(ErrorCode.JavaVersionMismatch, result.Error.Code);
        Assert.Contains("does not publish 'java-runtime-nowhere'", result.Error.Cause);
    }

    [Fact]
    public async Task Resolve_downloads_the_component_before_taking_a_newer_major()
    {
        string newer = JavaEnvironment.FakeJava(Path.Combine(_data.Path, "jdk-25"), "25.0.1");
        // Nested over _env, so disposing it restores the values _env set. A 25 is on PATH, but the
        // download of the requested component still comes first.
        using var env = new JavaEnvironment(_data, null, Path.GetDirectoryName(newer)!);

        var chosen = await JavaEnvironment.Manager(_data.Paths).ResolveAsync(21, Component, null, allowDownload: true);

        Assert.Equal((JavaSource.ManagedRuntime, 21), (chosen.Value.Source, chosen.Value.MajorVersion));
    }

    [Fact]
    public async Task Downloads_reuse_a_matching_file_and_fail_a_wrong_one_after_its_retries()
    {
        string served = Path.Combine(_served.Path, Component, "lib", "sub", "data.txt");
        // Size 4 and the SHA-1 hex of the served bytes, so the first download verifies.
        var item = new DownloadItem(new Uri(_server.BaseUrl, $"{Component}/files/lib/sub/data.txt").ToString(),
            Path.Combine(_data.Path, "got", "data.txt"), Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(served))), 4, "data");
        var options = new DownloadOptions(4, ContinueOnError: true, MaxRetries: 2, "Test");
        var downloads = new DownloadManager();

        Assert.True((await downloads.DownloadAsync([item], options, null, default)).Value.Succeeded);
        File.Delete(served);
        // The served file is gone, so success here means the matching file already at the
        // destination was reused.
        Assert.True((await downloads.DownloadAsync([item], options, null, default)).Value.Succeeded);

        // Same length, different content: the hash no longer matches while size 4 still does.
        File.WriteAllText(served, "DATA");
        var wrongHash = item with { Destination = item.Destination + "2" };
        var wrongSize = item with { Destination = item.Destination + "3", Size = 5 };
        var report = (await downloads.DownloadAsync([wrongHash, wrongSize], options, null, default)).Value;

        // Sorted because the two items can fail in either order.
        Assert.Equal(["expected 5 bytes, got 4", "the SHA-1 did not match"], report.Failures.Select(f => f.Reason).Order());
        Assert.All(report.Failures, f => Assert.Equal(ErrorCode.DownloadFailed, f.Code));
        // Failed items leave no file behind; only the first good download remains.
        Assert.Equal(["data.txt"], Directory.EnumerateFiles(Path.GetDirectoryName(item.Destination)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task A_failure_stops_the_rest_of_the_batch()
    {
        string url = new Uri(_server.BaseUrl, $"{Component}/files/release").ToString();
        var bad = new DownloadItem(url + "-missing", Path.Combine(_data.Path, "bad"), "00", 1, "bad");
        var good = bad with { Url = url, Destination = Path.Combine(_data.Path, "good"), DisplayName = "good" };

        // Stop on the first error with no retries, so the missing URL fails and the good item is
        // never fetched, and it is reported as cancelled.
        var stopped = (await new DownloadManager().DownloadAsync([bad, good], new(1, false, 0, "Test"), null, default)).Value;

        Assert.Equal([(bad, ErrorCode.DownloadFailed), (good, ErrorCode.DownloadCancelled)], stopped.Failures.Select(f => (f.Item, f.Code)));
        Assert.False(File.Exists(good.Destination));
    }
}
