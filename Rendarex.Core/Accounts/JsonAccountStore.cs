/*
 * Keeps the account list and active account id in memory and mirrors each change to one JSON file.
 * Mutating methods take the lock, build a new AccountsFile from the current one with a
 * with-expression, and pass it to Commit. Commit writes a temp file, moves it over the real one,
 * and only then swaps the in-memory state and raises Changed. Load runs once in the constructor,
 * and an unreadable file leaves the store empty.
 */
using System.Text.Json;

namespace Rendarex.Core.Accounts;

/// <summary>The store: one transactional JSON file (temp + atomic rename).</summary>
public sealed class JsonAccountStore : IAccountStore
{
    private readonly string _file;
    private AccountsFile _state;
    private readonly object _gate = new();

    public JsonAccountStore(IRendarexPaths paths)
    {
        _file = paths.AccountsFile;
        _state = Load();
    }
    public event EventHandler? Changed;

    public IReadOnlyList<StoredAccount> Accounts => _state.Accounts;
    /// <summary>
    /// A stale or missing active id falls back to the first account; with no accounts this is null.
    /// </summary>
    public StoredAccount? Active => _state.Accounts.FirstOrDefault(a => a.Id == _state.ActiveAccountId)
                                    ?? _state.Accounts.FirstOrDefault();

    public Result<StoredAccount> AddLocal(string username)
    {
        if (!LocalAccounts.IsValidUsername(username))
        {
            return Result<StoredAccount>.Fail(ErrorCode.Unknown,
                "Player names are 3–16 letters, digits or underscores.");
        }
        var local = LocalAccounts.Create(username);
        var stored = new StoredAccount
        {
            Id = local.Id, Kind = AccountKind.Local, Username = local.Username,
            Uuid = local.Uuid, AddedAt = DateTimeOffset.UtcNow,
        };
        return Upsert(stored);
    }

    public Result<StoredAccount> Upsert(StoredAccount account)
    {
        lock (_gate)
        {
            // Drops any entry with the same Id before appending, so an updated account moves to
            // the end of the list.
            var list = _state.Accounts.Where(a => a.Id != account.Id).Append(account).ToList();
            // The first account added becomes active when none is set; an existing choice is kept.
            var active = _state.ActiveAccountId ?? account.Id;
            return Commit(_state with { Accounts = list, ActiveAccountId = active }).Map(_ => account);
        }
    }

    public Result<bool> Remove(string accountId)
    {
        lock (_gate)
        {
            var list = _state.Accounts.Where(a => a.Id != accountId).ToList();
            // Removing the active account hands the role to the first remaining one, or to null
            // when the list empties.
            var active = _state.ActiveAccountId == accountId
                ? list.FirstOrDefault()?.Id
                : _state.ActiveAccountId;
            return Commit(_state with { Accounts = list, ActiveAccountId = active });
        }
    }

    public Result<bool> SetActive(string accountId)
    {
        lock (_gate)
        {
            if (!_state.Accounts.Any(a => a.Id == accountId))
                return Result<bool>.Fail(ErrorCode.NotFound, "That account is no longer in the list.");
            return Commit(_state with { ActiveAccountId = accountId });
        }
    }

    public void MarkUsed(string accountId)
    {
        lock (_gate)
        {
            var list = _state.Accounts
                .Select(a => a.Id == accountId ? a with { LastUsedAt = DateTimeOffset.UtcNow } : a)
                .ToList();
            // The result is ignored, so a failed save just leaves the old timestamp in memory.
            Commit(_state with { Accounts = list });   // best-effort; no UI
        }
    }

    private Result<bool> Commit(AccountsFile next)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next, AccountsJsonContext.Default.AccountsFile));
            File.Move(tmp, _file, overwrite: true);
            // State is swapped only after the move succeeds, so a failed write keeps memory on the
            // old state; Changed then fires while the caller still holds the lock.
            _state = next;
            Changed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result<bool>.Fail(ErrorCode.PermissionDenied, "Accounts could not be saved.",
                new ErrorAction("settings.open-folder", "Open Folder"));
        }
    }

    private AccountsFile Load()
    {
        try
        {
            if (!File.Exists(_file)) return new AccountsFile();
            return JsonSerializer.Deserialize(File.ReadAllText(_file), AccountsJsonContext.Default.AccountsFile)
                   ?? new AccountsFile();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The unreadable file is renamed to .corrupt, so its content survives the next save;
            // if even the rename fails, the store still starts empty.
            try { File.Move(_file, _file + ".corrupt", overwrite: true); }
            catch (Exception moveEx) when (moveEx is IOException or UnauthorizedAccessException) { /* keep defaults */ }
            return new AccountsFile();
        }
    }
}
