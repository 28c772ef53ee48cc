/*
 * Keeps an in-memory list of profiles that mirrors the per-profile folders under the profiles
 * root, each folder holding a profile.json. Reload rebuilds the list from disk. Create, Save,
 * DuplicateAsync, DeleteAsync and ResetGameDataAsync change the disk first and update the list
 * only after that succeeds. Create and Save hand off to Write, which normalizes the profile,
 * replaces its file and raises Changed. The list is kept sorted newest first, by last-played time
 * or else by creation time.
 */
using System.Text.Json;

namespace Rendarex.Core.Profiles;

public sealed class JsonProfileStore : IProfileStore
{
    private const string FileName = "profile.json";
    private readonly IRendarexPaths _paths;
    /// <summary>
    /// Called on every write rather than once, and its result is passed to Profile.Normalized.
    /// </summary>
    private readonly Func<long> _systemMemoryMb;
    private readonly object _gate = new();
    /// <summary>
    /// Always replaced with a new list and never edited in place, so a list already handed out
    /// through All does not change under its reader.
    /// </summary>
    private List<Profile> _profiles = new();

    public JsonProfileStore(IRendarexPaths paths, Func<long>? systemMemoryMb = null)
    {
        _paths = paths;
        // A null argument falls back to MemoryAdvisor.DetectSystemMb.
        _systemMemoryMb = systemMemoryMb ?? MemoryAdvisor.DetectSystemMb;
        // Changed fires here too, but nothing can have subscribed yet.
        Reload();
    }

    public event EventHandler? Changed;

    public IReadOnlyList<Profile> All => _profiles;

    public Profile? Get(string id)
        => _profiles.FirstOrDefault(p => p.Id == id);

    public string ProfileDirectory(Profile profile)
        => _paths.ProfileDirectory(profile.Id);

    public string GameDirectory(Profile profile)
        => profile.GameDirectoryOverride ?? Path.Combine(ProfileDirectory(profile), "game");

    public void Reload()
    {
        var loaded = new List<Profile>();
        if (Directory.Exists(_paths.Profiles))
        {
            foreach (var dir in Directory.EnumerateDirectories(_paths.Profiles))
            {
                var file = Path.Combine(dir, FileName);
                // Subfolders without a profile.json are ignored rather than reported.
                if (!File.Exists(file))
                {
                    continue;
                }
                try
                {
                    var parsed = JsonSerializer.Deserialize(
                        File.ReadAllText(file), ProfileJsonContext.Default.Profile);
                    if (parsed is not null)
                    {
                        // The folder name is the identity.
                        loaded.Add(parsed with { Id = Path.GetFileName(dir) });
                    }
                }
                catch (Exception ex) when (
                    ex is IOException or JsonException or UnauthorizedAccessException)
                {
                    // One corrupt profile must never hide the rest.
                    LauncherLog.Warn("profiles", $"Skipping unreadable profile at {file}: {ex.Message}");
                }
            }
        }

        lock (_gate)
        {
            // Sort example: a profile created today and never played comes before one created last
            // year and played yesterday.
            _profiles = loaded
                .OrderByDescending(p => p.LastPlayedAt ?? p.CreatedAt)
                .ToList();
        }

        // Raised outside the lock, so handlers that call back into the store cannot deadlock on
        // _gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Result<Profile> Create(Profile draft)
    {
        lock (_gate)
        {
            // Done under the lock so two concurrent creates with the same name cannot receive the
            // same id.
            var id = UniqueId(draft.Name);
            // A CreatedAt supplied by the caller is kept; only the default value is replaced with
            // the current UTC time.
            var profile = draft with
            {
                Id = id,
                CreatedAt = draft.CreatedAt == default ? DateTimeOffset.UtcNow : draft.CreatedAt,
            };
            return Write(profile);
        }
    }

    public Result<Profile> Save(Profile profile)
    {
        lock (_gate)
        {
            // Write would recreate a missing folder, so this check stops a save from bringing back
            // a profile that was deleted on disk.
            if (!Directory.Exists(ProfileDirectory(profile)))
            {
                return Result<Profile>.Fail(
                    ErrorCode.NotFound,
                    "That profile no longer exists on disk.");
            }
            return Write(profile);
        }
    }

    public async Task<Result<Profile>> DuplicateAsync(
        string id,
        string newName,
        bool copyGameData,
        CancellationToken ct = default)
    {
        var source = Get(id);
        if (source is null)
        {
            return Result<Profile>.Fail(ErrorCode.NotFound, "That profile no longer exists.");
        }

        // A duplicate is a different universe by default: never copy stats.
        var draft = source with
        {
            Name = newName,
            CreatedAt = DateTimeOffset.UtcNow,
            LastPlayedAt = null,
            PlaytimeSeconds = 0,
            LaunchCount = 0,
            GameDirectoryOverride = null,
        };

        // The new id is derived from newName, and clearing GameDirectoryOverride makes the copy
        // target the new profile's own game folder.
        var created = Create(draft);
        if (!created.IsSuccess || !copyGameData)
        {
            return created;
        }

        var from = GameDirectory(source);
        var to = GameDirectory(created.Value);
        if (Directory.Exists(from))
        {
            try
            {
                // Cancellation is not among the caught exceptions, so it reaches the caller; files
                // copied up to that point stay in place.
                await Task.Run(() => CopyDirectory(from, to, ct), ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The new profile stays on disk and in the list even though this returns a
                // failure.
                return Result<Profile>.Fail(
                    ErrorCode.Unknown,
                    "The profile was created but its game data could not be copied: " + ex.Message);
            }
        }
        return created;
    }

    public async Task<Result<bool>> DeleteAsync(string id, CancellationToken ct = default)
    {
        var profile = Get(id);
        if (profile is null)
        {
            // An unknown id counts as already deleted.
            return true;
        }
        var dir = ProfileDirectory(profile);
        try
        {
            if (Directory.Exists(dir))
            {
                // Only the profile folder is removed; a game folder set through an override lies
                // outside it and is left alone.
                await Task.Run(() => Directory.Delete(dir, recursive: true), ct);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<bool>.Fail(
                ErrorCode.PermissionDenied,
                "The profile folder is in use. Close Minecraft and any file explorer window inside it, then try again.",
                new ErrorAction("profile.open-folder", "Open Folder"));
        }

        lock (_gate)
        {
            // The entry is dropped only after the folder has been removed, so a failed delete
            // leaves the list unchanged.
            _profiles = _profiles.Where(p => p.Id != id).ToList();
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async Task<Result<bool>> ResetGameDataAsync(string id, CancellationToken ct = default)
    {
        var profile = Get(id);
        if (profile is null)
        {
            return Result<bool>.Fail(ErrorCode.NotFound, "That profile no longer exists.");
        }
        var game = GameDirectory(profile);
        try
        {
            if (Directory.Exists(game))
            {
                await Task.Run(() => Directory.Delete(game, recursive: true), ct);
            }
            // The game folder always exists and is empty after a successful reset, including an
            // override folder.
            Directory.CreateDirectory(game);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<bool>.Fail(
                ErrorCode.PermissionDenied,
                "The game folder is in use. Close Minecraft first.");
        }
    }

    private Result<Profile> Write(Profile profile)
    {
        // Defaults are repaired on save, but never silently rewritten at startup —
        // that would make Rendarex mutate files while the user is looking at them.
        var normalized = profile.Normalized(_systemMemoryMb());
        var dir = ProfileDirectory(normalized);
        var file = Path.Combine(dir, FileName);
        try
        {
            Directory.CreateDirectory(dir);
            // The temporary file sits next to the target, so the move is a rename within one
            // directory.
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(normalized, ProfileJsonContext.Default.Profile));
            // Atomic replace so a crash mid-write can never truncate the profile.
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<Profile>.Fail(
                ErrorCode.PermissionDenied,
                "The profile could not be saved: " + ex.Message,
                new ErrorAction("profile.open-folder", "Open Folder"));
        }

        // Replaces any entry with the same id and sorts again. This method takes no lock itself;
        // both callers already hold _gate.
        _profiles = _profiles
            .Where(p => p.Id != normalized.Id)
            .Append(normalized)
            .OrderByDescending(p => p.LastPlayedAt ?? p.CreatedAt)
            .ToList();

        Changed?.Invoke(this, EventArgs.Empty);
        return normalized;
    }

    private string UniqueId(string name)
    {
        var baseId = SafeName.ForPathSegment(name);
        var candidate = baseId;
        var n = 2;
        // The comparison ignores case, and existing folders are checked as well as loaded
        // profiles. For a base id B, the candidates tried are B, then B-2, then B-3, stopping at
        // the first one that is free.
        while (_profiles.Any(p => string.Equals(p.Id, candidate, StringComparison.OrdinalIgnoreCase))
               || Directory.Exists(Path.Combine(_paths.Profiles, candidate)))
        {
            candidate = $"{baseId}-{n++}";
        }
        return candidate;
    }

    private static void CopyDirectory(string from, string to, CancellationToken ct)
    {
        Directory.CreateDirectory(to);
        // Only files are enumerated, so empty subfolders of the source are not recreated.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            // Keeping the relative path reproduces the nested layout; for example, from/a/b.txt is
            // copied to to/a/b.txt.
            var relative = Path.GetRelativePath(from, file);
            var dest = Path.Combine(to, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest, overwrite: true);
        }
    }
}
