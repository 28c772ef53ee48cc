using System.Text.Json.Serialization;

namespace Rendarex.Core.Accounts;

public interface IAccountStore
{
    event EventHandler? Changed;
    IReadOnlyList<StoredAccount> Accounts { get; }
    StoredAccount? Active { get; }
    Result<StoredAccount> AddLocal(string username);
    Result<StoredAccount> Upsert(StoredAccount account);
    Result<bool> Remove(string accountId);
    Result<bool> SetActive(string accountId);
    void MarkUsed(string accountId);
}

public enum AccountKind
{
    Local,
}

/// <summary>One account the launcher can play with.</summary>
public sealed record StoredAccount
{
    public required string Id { get; init; }
    public AccountKind Kind { get; init; }
    public required string Username { get; init; }
    public required string Uuid { get; init; }
    public DateTimeOffset AddedAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
}

public sealed record AccountsFile
{
    /// <summary>
    /// Starts empty so a file with no accounts entry still reads as an empty list.
    /// </summary>
    private readonly IReadOnlyList<StoredAccount> _accounts = Array.Empty<StoredAccount>();

    public IReadOnlyList<StoredAccount> Accounts
    {
        get => _accounts;
        // Maps a JSON "accounts": null to an empty list so Accounts is never null.
        init => _accounts = value ?? Array.Empty<StoredAccount>();
    }

    public string? ActiveAccountId { get; init; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    IgnoreReadOnlyProperties = true, UseStringEnumConverter = true, WriteIndented = true)]
[JsonSerializable(typeof(AccountsFile))]
public sealed partial class AccountsJsonContext : JsonSerializerContext;
