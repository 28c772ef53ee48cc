/*
 * Tests the JSON-backed stores for accounts, profiles, servers and settings, each against its own
 * temporary data folder. Values are read back through new store instances to prove they reached
 * disk. Other tests cover server address parsing and how unreadable files are moved aside. The
 * rest check the display properties of errors, log entries, mod summaries and Java installations.
 * One test runs chattr, so it needs a Linux file system that supports the immutable flag and the
 * right to set it.
 */
using System.Diagnostics;
using Rendarex.Core;
using Rendarex.Core.Accounts;
using Rendarex.Core.Profiles;
using Rendarex.Core.Providers;
using Rendarex.Core.Servers;
using Rendarex.Core.Settings;

namespace Rendarex.Tests;

/// <summary>A new data folder for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder with the "rendarex-" prefix, so tests
    /// running in parallel never share data.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("rendarex-").FullName;
    /// <summary>
    /// A new RendarexPaths is built on each read, which costs nothing because it only holds the
    /// root.
    /// </summary>
    public RendarexPaths Paths => new(Path);
    /// <summary>
    /// The recursive delete also removes anything a store wrote, including ".corrupt" copies.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public class AccountTests
{
    [Fact]
    public void Local_accounts_are_added_switched_removed_and_read_back()
    {
        using var data = new TempFolder();
        var store = new JsonAccountStore(data.Paths);

        var steve = store.AddLocal("Steve").Value;
        var alex = store.AddLocal("Alex").Value;
        // The expected value is the version 3 name-based UUID of "OfflinePlayer:Steve" that
        // LocalAccounts.Create computes; the 3 opening the third group is its version digit.
        Assert.Equal("5627dd98-e6be-3c21-b8a8-e92344183641", steve.Uuid);
        // The first account added becomes active without a SetActive call.
        Assert.Equal(steve.Id, store.Active!.Id);
        Assert.True(store.SetActive(alex.Id).IsSuccess);
        store.MarkUsed(alex.Id);
        // Adding Steve again succeeds, and because the id comes from the name the reread list
        // still holds Steve only once.
        Assert.True(store.AddLocal("Steve").IsSuccess);

        // A second store reads the file fresh, proving the active id and the last-used time were
        // written.
        var reread = new JsonAccountStore(data.Paths);
        Assert.Equal(["Alex", "Steve"], reread.Accounts.Select(a => a.Username));
        Assert.Equal(alex.Id, reread.Active!.Id);
        Assert.NotNull(reread.Accounts[0].LastUsedAt);
    }

    /// <summary>
    /// Each case breaks one rule of IsValidUsername: 2 characters is too short, "seventeen_letters"
    /// has 17 and is too long, and a hyphen is not allowed.
    /// </summary>
    [Theory]
    [InlineData("ab")]
    [InlineData("seventeen_letters")]
    [InlineData("Bad-Name")]
    public void A_bad_player_name_is_refused_with_the_store_message(string name)
    {
        using var data = new TempFolder();
        var store = new JsonAccountStore(data.Paths);

        var added = store.AddLocal(name);

        Assert.False(added.IsSuccess);
        Assert.Equal("Player names are 3–16 letters, digits or underscores.", added.Error.Cause);
        Assert.Empty(store.Accounts);
    }

    [Fact]
    public void An_unknown_account_cannot_be_made_active()
    {
        using var data = new TempFolder();
        var store = new JsonAccountStore(data.Paths);
        store.AddLocal("Steve");

        var result = store.SetActive("local-nobody");

        // A failed SetActive leaves the previous active account in place.
        Assert.Equal(ErrorCode.NotFound, result.Error.Code);
        Assert.Equal("Steve", store.Active!.Username);
    }

    [Fact]
    public void Removing_the_active_account_moves_the_marker_on_and_then_clears_it()
    {
        using var data = new TempFolder();
        var store = new JsonAccountStore(data.Paths);
        var steve = store.AddLocal("Steve").Value;
        var alex = store.AddLocal("Alex").Value;

        // Removing the active account hands the marker to a remaining account; with none left it
        // is cleared, on disk as well.
        store.Remove(steve.Id);
        Assert.Equal(alex.Id, store.Active!.Id);
        store.Remove(alex.Id);

        Assert.Null(store.Active);
        Assert.Null(new JsonAccountStore(data.Paths).Active);
    }
}

public class ProfileTests
{
    /// <summary>
    /// Id is left empty because Create assigns it from the name.
    /// </summary>
    private static Profile Draft(string name) => new() { Id = "", Name = name, MinecraftVersion = "1.21.1" };

    [Fact]
    public void A_profile_is_created_normalized_and_read_back_newest_first()
    {
        using var data = new TempFolder();
        // The memory function fixes system memory at 8192 MB, so MemoryAdvisor allows 8192 −
        // max(2048, 2048) = 6144 MB at most, with a 2048 minimum for a modded profile and 1024 for
        // a vanilla one.
        var store = new JsonProfileStore(data.Paths, () => 8192);

        var first = store.Create(Draft(" My: World ") with
        {
            MemoryMb = 999_999, ResolutionWidth = 100, ResolutionHeight = 20_000, JavaPath = "  ",
            JvmArguments = "-Xmx4G -XX:+UseG1GC -Xms1G", Loader = ModLoader.NeoForge,
            PlayStyles = PlayStyle.Building, Mods = [new InstalledMod(), new InstalledMod { Enabled = false }],
        }).Value;
        var second = store.Create(Draft("My: World") with { MemoryMb = 100 }).Value;

        // 999_999 MB is clamped to the 6144 ceiling, and the width and height to 320 and 16384;
        // the id is the trimmed name made path-safe, while the name is only trimmed.
        Assert.Equal(("My_ World", "My: World", 6144, 320, 16384), (first.Id, first.Name, first.MemoryMb, first.ResolutionWidth, first.ResolutionHeight));
        // StripHeapFlags removes -Xmx4G and -Xms1G, and a blank Java path is stored as null.
        Assert.Equal(("-XX:+UseG1GC", null), (first.JvmArguments, first.JavaPath));
        // The second name maps to the same id, so it gets the suffix -2, and its 100 MB rises to
        // the vanilla minimum of 1024.
        Assert.Equal(("My_ World-2", 1024), (second.Id, second.MemoryMb));
        // MemoryLabel shows 6144 MB as "6 GB"; ModsLabel counts both mods, while EnabledModCount
        // counts only the enabled one.
        Assert.Equal(("NeoForge", "6 GB", "2 mods", 1, true), (first.LoaderLabel, first.MemoryLabel, first.ModsLabel, first.EnabledModCount, first.NeedsModSetup));
        // Recording applied styles that cover the chosen Building style, together with a renderer,
        // clears NeedsModSetup.
        Assert.False((first with { AppliedPlayStyles = PlayStyle.Building | PlayStyle.Extended, AppliedRenderer = RendererChoice.Auto }).NeedsModSetup);
        // Derived labels stay out of profile.json because the JSON context ignores read-only
        // properties.
        Assert.DoesNotContain("memoryLabel", File.ReadAllText(Path.Combine(store.ProfileDirectory(first), "profile.json")));

        var reread = new JsonProfileStore(data.Paths, () => 8192);
        // Profiles are listed newest first.
        Assert.Equal([second.Id, first.Id], reread.All.Select(p => p.Id));
        // Mods is copied across before comparing because record equality compares a list by
        // reference, so the list is checked by its count instead.
        Assert.Equal(first, reread.Get(first.Id)! with { Mods = first.Mods });
        Assert.Equal(2, reread.Get(first.Id)!.Mods.Count);
    }

    [Fact]
    public async Task Save_does_not_recreate_a_deleted_profile()
    {
        using var data = new TempFolder();
        var store = new JsonProfileStore(data.Paths, () => 8192);
        var profile = store.Create(Draft("Gone")).Value;
        Assert.True((await store.DeleteAsync(profile.Id)).IsSuccess);

        // After a delete, Save refuses with NotFound instead of writing the folder back.
        var saved = store.Save(profile with { Name = "Back" });

        Assert.Equal(ErrorCode.NotFound, saved.Error.Code);
        Assert.False(Directory.Exists(store.ProfileDirectory(profile)));
        Assert.Empty(store.All);
    }

    [Fact]
    public void An_unreadable_profile_is_skipped_and_logged_while_the_rest_load()
    {
        using var data = new TempFolder();
        var store = new JsonProfileStore(data.Paths, () => 8192);
        store.Create(Draft("Good"));
        // A folder whose profile.json is not valid JSON is skipped on Reload and logged as a
        // warning that names its path.
        var broken = Path.Combine(data.Paths.ProfileDirectory("Broken"), "profile.json");
        Directory.CreateDirectory(Path.GetDirectoryName(broken)!);
        File.WriteAllText(broken, "{ not json");

        store.Reload();

        Assert.Equal(["Good"], store.All.Select(p => p.Id));
        Assert.Contains(LauncherLog.Entries, e => e.Level == LogLevel.Warn && e.Message.Contains(broken));
        // The broken folder still takes up the id, so a new profile named Broken gets Broken-2.
        Assert.Equal("Broken-2", store.Create(Draft("Broken")).Value.Id);
    }

    [Fact]
    public async Task Duplicate_resets_stats_and_copies_game_data_only_when_asked()
    {
        using var data = new TempFolder();
        var store = new JsonProfileStore(data.Paths, () => 8192);
        // Save returns the stored profile, so source carries the launch count and playtime that
        // both copies must reset.
        var source = store.Save(store.Create(Draft("Main")).Value with { LaunchCount = 4, PlaytimeSeconds = 99 }).Value;
        var save = Path.Combine(store.GameDirectory(source), "saves", "world.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(save)!);
        File.WriteAllText(save, "world");

        var bare = (await store.DuplicateAsync(source.Id, "Bare", copyGameData: false)).Value;
        var full = (await store.DuplicateAsync(source.Id, "Full", copyGameData: true)).Value;

        Assert.Equal((0, 0L, null), (bare.LaunchCount, bare.PlaytimeSeconds, bare.LastPlayedAt));
        // Without copyGameData, no game folder is created for the copy.
        Assert.False(Directory.Exists(store.GameDirectory(bare)));
        Assert.Equal("world", File.ReadAllText(Path.Combine(store.GameDirectory(full), "saves", "world.dat")));
        // Duplicating an unknown id fails with NotFound.
        Assert.Equal(ErrorCode.NotFound, (await store.DuplicateAsync("missing", "X", false)).Error.Code);
    }

    [Fact]
    public async Task Reset_empties_the_game_folder_and_delete_removes_the_profile()
    {
        using var data = new TempFolder();
        var store = new JsonProfileStore(data.Paths, () => 8192);
        var profile = store.Create(Draft("Main")).Value;
        var game = store.GameDirectory(profile);
        Directory.CreateDirectory(Path.Combine(game, "mods"));

        Assert.True((await store.ResetGameDataAsync(profile.Id)).IsSuccess);
        // Reset keeps the game folder but empties it; enumerating a missing folder would throw
        // here.
        Assert.Empty(Directory.EnumerateFileSystemEntries(game));

        Assert.True((await store.DeleteAsync(profile.Id)).IsSuccess);
        // Deleting a profile that is already gone still succeeds.
        Assert.True((await store.DeleteAsync(profile.Id)).IsSuccess);
        Assert.False(Directory.Exists(store.ProfileDirectory(profile)));
        Assert.Empty(new JsonProfileStore(data.Paths).All);
        // Resetting a deleted profile fails with NotFound.
        Assert.Equal(ErrorCode.NotFound, (await store.ResetGameDataAsync(profile.Id)).Error.Code);
    }
}

public class ServerAndSettingsTests
{
    [Fact]
    public void Servers_are_added_saved_played_and_removed()
    {
        using var data = new TempFolder();
        var store = new JsonServerStore(data.Paths);

        // The blank name is expected to fall back to the address, which is lowercased and loses
        // the default port 25565.
        var hub = store.Add("  ", "Play.Example.NET:25565").Value;
        var other = store.Add("Other", "other.example.net:25566").Value;
        store.Save(hub with { Favourite = true });
        store.MarkPlayed(hub.Id);
        store.Remove(other.Id);

        // Only hub remains after reading back, with its favourite flag and last-played time.
        var saved = Assert.Single(new JsonServerStore(data.Paths).Servers);
        Assert.Equal(("play.example.net", "play.example.net", true), (saved.Name, saved.Address, saved.Favourite));
        Assert.NotNull(saved.LastPlayedAt);
        // An address containing a space is refused.
        Assert.False(store.Add("x", "bad address").IsSuccess);
    }

    /// <summary>
    /// Hostnames are lowercased and the default port 25565 is dropped on normalizing, and bracketed
    /// IPv6 keeps its brackets. A bare IPv6 address, a port above 65535, an unclosed bracket or a
    /// space fails TryParse, and Normalize then returns the input unchanged. On failure the out
    /// values hold whatever parsing reached, e.g. host and 70000 for "host:70000".
    /// </summary>
    [Theory]
    [InlineData("Play.Example.net", true, "play.example.net", 25565, "play.example.net")]
    [InlineData("host:25566", true, "host", 25566, "host:25566")]
    [InlineData("[::1]", true, "::1", 25565, "[::1]")]
    [InlineData("[::1]:30000", true, "::1", 30000, "[::1]:30000")]
    [InlineData("::1", false, "::1", 25565, "::1")]
    [InlineData("host:70000", false, "host", 70000, "host:70000")]
    [InlineData("[::1", false, "", 25565, "[::1")]
    [InlineData("a b", false, "", 25565, "a b")]
    public void Server_addresses_parse_and_normalize(string input, bool ok, string host, int port, string normalized)
    {
        Assert.Equal((ok, host, port), (ServerAddress.TryParse(input, out var h, out var p), h, p));
        Assert.Equal(normalized, ServerAddress.Normalize(input));
    }

    [Fact]
    public void The_same_server_is_refused_a_second_time()
    {
        using var data = new TempFolder();
        var store = new JsonServerStore(data.Paths);
        store.Add("Hub", "play.example.net");

        // Duplicates are detected after normalizing, so a different case or an explicit default
        // port does not make a new entry.
        var again = store.Add("Hub again", "PLAY.example.net:25565");

        Assert.Equal("play.example.net is already in your list.", again.Error.Cause);
        Assert.Single(store.Servers);
    }

    [Fact]
    public void Settings_load_defaults_and_save_normalized_values()
    {
        using var data = new TempFolder();
        var store = new JsonSettingsStore(data.Paths);
        // A missing settings file loads as the defaults.
        Assert.Equal(new LauncherSettings(), store.Load());

        // A NaN scale becomes 1.0, 99 downloads are capped at 16, and the accent colour is
        // uppercased.
        Assert.True(store.Save(new LauncherSettings
        {
            Theme = ThemeMode.Dark, UiScale = double.NaN, MaxConcurrentDownloads = 99, AccentColor = "#00ff00",
        }).IsSuccess);

        var loaded = new JsonSettingsStore(data.Paths).Load();
        Assert.Equal((ThemeMode.Dark, 1.0, 16, "#00FF00"), (loaded.Theme, loaded.UiScale, loaded.MaxConcurrentDownloads, loaded.AccentColor));
        store.Save(loaded with { AccentColor = "red" });
        // A colour that is not in #RRGGBB form is replaced by #FF6A2C.
        Assert.Equal("#FF6A2C", store.Load().AccentColor);
    }

    [Fact]
    public void Unreadable_accounts_servers_and_settings_files_are_moved_aside()
    {
        using var data = new TempFolder();
        var paths = data.Paths;
        string servers = Path.Combine(paths.Root, "servers.json");
        foreach (var file in new[] { paths.AccountsFile, paths.SettingsFile, servers })
            File.WriteAllText(file, "{ broken");

        Assert.Empty(new JsonAccountStore(paths).Accounts);
        Assert.Empty(new JsonServerStore(paths).Servers);
        Assert.Equal(new LauncherSettings(), new JsonSettingsStore(paths).Load());

        // Each broken file is renamed with ".corrupt" appended and its content kept, so the stores
        // start empty.
        foreach (var file in new[] { paths.AccountsFile, paths.SettingsFile, servers })
        {
            Assert.False(File.Exists(file));
            Assert.Equal("{ broken", File.ReadAllText(file + ".corrupt"));
        }
        // Once its broken file has been moved aside, the accounts store can write again.
        Assert.True(new JsonAccountStore(paths).AddLocal("Steve").IsSuccess);

        // A broken file that cannot be moved aside either (immutable, so even root is refused).
        File.WriteAllText(paths.AccountsFile, "{ broken");
        File.WriteAllText(servers, "{ broken");
        // chattr +i makes the files immutable so the rename fails, and the stores are still
        // expected to load empty rather than throw; the finally clears the flag so TempFolder can
        // delete the folder.
        void Chattr(string flag) => Process.Start("chattr", [flag, paths.AccountsFile, servers])!.WaitForExit();
        Chattr("+i");
        try
        {
            Assert.Empty(new JsonAccountStore(paths).Accounts);
            Assert.Empty(new JsonServerStore(paths).Servers);
        }
        finally { Chattr("-i"); }
    }
}

public class RecordTests
{
    [Fact]
    public void Errors_logs_and_provider_records_read_as_the_launcher_shows_them()
    {
        var error = RendarexError.From(ErrorCode.NotFound, "Gone.", new ErrorAction("a", "A"));
        // ToString joins the code and the cause, and Detail stays null when From is given none.
        Assert.Equal(("NotFound: Gone.", 1, (string?)null), (error.ToString(), error.Actions.Count, error.Detail));

        var at = new DateTimeOffset(2026, 1, 2, 3, 4, 5, 6, TimeSpan.Zero);
        // A log line shows the entry's own time to the millisecond and the level in capitals
        // padded to five characters.
        Assert.Equal("03:04:05.006 [INFO ] java: found", new LogEntry(at, LogLevel.Info, "java", "found").ToString());
        LauncherLog.Info("tests", "recorded once");
        // LauncherLog is static state shared by every test, so the check looks for this entry
        // among any others.
        Assert.Contains(LauncherLog.Entries, e => e is { Level: LogLevel.Info, Category: "tests", Message: "recorded once" });

        var mod = new ModSummary("p", "id", "slug", "T", "D", "A", null, 1_540_000, [], ModCategory.Utility, [], [],
            null, "optional", "unsupported", null);
        // Download counts are abbreviated, 1,540,000 as 1.5M and 12,000 as 12K, while a negative
        // count is printed as is.
        Assert.Equal(("1.5M", "12K", "-5"), (mod.DownloadsLabel, (mod with { Downloads = 12_000 }).DownloadsLabel, (mod with { Downloads = -5 }).DownloadsLabel));
        Assert.True(mod.IsClientSideOnly);
        // Clearing ClientSide turns IsClientSideOnly off.
        Assert.False((mod with { ClientSide = null }).IsClientSideOnly);

        var java = new JavaInstallation("/j/bin/java", "/j", 21, "21.0.4", "Adoptium Temurin", true, JavaSource.Detected);
        Assert.Equal("Java 21 (21.0.4) — Adoptium Temurin", java.DisplayName);
        // DisplayName appends the vendor after a dash only when one is known.
        Assert.Equal("Java 21 (21.0.4)", (java with { Vendor = null }).DisplayName);
    }
}
