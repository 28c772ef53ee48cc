/*
 * Keeps the saved server list in memory and mirrors it to servers.json under the paths root. The
 * constructor loads the file once. After that, every change builds a new ServersFile under _gate
 * and passes it to Commit, which writes and replaces the file, swaps the in-memory state, and
 * raises Changed. Servers is read without the lock and returns whichever snapshot was last
 * committed.
 */
using System.Text.Json;

namespace Rendarex.Core.Servers;

/// <summary>
/// Plain JSON on disk, written through a temp file so a crash mid-save can't leave the list unreadable.
/// </summary>
public sealed class JsonServerStore : IServerStore
{
    private readonly string _file;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole on each successful commit rather than edited in place.
    /// </summary>
    private ServersFile _state;

    public JsonServerStore(IRendarexPaths paths)
    {
        _file = Path.Combine(paths.Root, "servers.json");
        _state = Load();
    }

    public event EventHandler? Changed;

    public IReadOnlyList<SavedServer> Servers => _state.Servers;

    public Result<SavedServer> Add(string name, string address)
    {
        if (!ServerAddress.TryParse(address, out _, out _))
        {
            return Result<SavedServer>.Fail(ErrorCode.Unknown, "Enter an address like play.example.net or play.example.net:25566.");
        }

        string normalized = ServerAddress.Normalize(address);
        string display = name.Trim();
        if (display.Length == 0)
        {
            display = normalized;
        }

        lock (_gate)
        {
            // Compares normalized forms, so "Play.Example.net:25565" and "play.example.net" both
            // become "play.example.net" and count as duplicates.
            if (_state.Servers.Any(s => s.Address == normalized))
            {
                // Silently adding a duplicated box would leave two rows that both launch the same thing.
                return Result<SavedServer>.Fail(ErrorCode.Unknown, $"{normalized} is already in your list.");
            }
            // Id is the first 12 hex characters of a GUID's "N" form.
            var server = new SavedServer
            {
                Id = Guid.NewGuid().ToString("N")[..12],
                Name = display,
                Address = normalized,
                AddedAt = DateTimeOffset.UtcNow,
            };
            var next = _state with { Servers = [.. _state.Servers, server] };
            return Commit(next).Map(_ => server);
        }
    }

    public Result<SavedServer> Save(SavedServer server)
    {
        lock (_gate)
        {
            // If no entry has server.Id, the list is unchanged but is still written and Changed
            // still fires.
            var next = _state with
            {
                Servers = [.. _state.Servers.Select(s => s.Id == server.Id ? server : s)],
            };
            return Commit(next).Map(_ => server);
        }
    }

    public Result<bool> Remove(string id)
    {
        lock (_gate)
        {
            // Reports success even when no entry has this id, because the unfiltered list still
            // commits.
            return Commit(_state with { Servers = [.. _state.Servers.Where(s => s.Id != id)] });
        }
    }

    public void MarkPlayed(string id)
    {
        lock (_gate)
        {
            // Commit's result is discarded, so a failed write silently leaves LastPlayedAt
            // unrecorded.
            Commit(_state with
            {
                Servers = [.. _state.Servers.Select(s => s.Id == id ? s with { LastPlayedAt = DateTimeOffset.UtcNow } : s)],
            });
        }
    }

    private Result<bool> Commit(ServersFile next)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            string tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, ServersJsonContext.Default.ServersFile));
            // The overwrite swaps in the finished temp file, so the real file never holds a
            // partial write.
            File.Move(tmp, _file, overwrite: true);
            // Assigned only after the write succeeds, so a failure leaves memory matching the
            // disk.
            _state = next;
            // Runs while the caller still holds _gate, so handlers execute inside the lock.
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<bool>.Fail(ErrorCode.PermissionDenied, "Servers could not be saved.", new[]
            {
                new ErrorAction("settings.open-folder", "Open Folder", false),
            });
        }
    }

    private ServersFile Load()
    {
        try
        {
            // A file containing JSON null yields an empty list instead of failing.
            return File.Exists(_file)
                ? JsonSerializer.Deserialize(File.ReadAllText(_file), ServersJsonContext.Default.ServersFile) ?? new ServersFile()
                : new ServersFile();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A bad file starts the list fresh rather than crashing the launcher at startup.
            try { File.Move(_file, _file + ".corrupt", overwrite: true); } catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException) { }
            // A failed rename to .corrupt is ignored, and startup continues with an empty list.
            return new ServersFile();
        }
    }
}
