namespace Rendarex.Core.Servers;

/// <summary>A game server the user can play on.</summary>
public sealed record SavedServer
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Address of the server, typically including a port.</summary>
    public required string Address { get; init; }

    public bool Favourite { get; init; }
    public DateTimeOffset AddedAt { get; init; }
    public DateTimeOffset? LastPlayedAt { get; init; }

    /// <summary>
    /// Optional profile that should be used when playing this server.
    /// Null means "ask".
    /// </summary>
    public string? ProfileId { get; init; }
}

public sealed record ServersFile
{
    /// <summary>
    /// Starts empty so a file with no servers entry still reads as an empty list.
    /// </summary>
    private readonly IReadOnlyList<SavedServer> _servers = Array.Empty<SavedServer>();

    public int SchemaVersion { get; init; } = 1;
    public IReadOnlyList<SavedServer> Servers
    {
        get => _servers;
        // Maps null, such as a JSON "servers": null, to an empty list so Servers is never null.
        init => _servers = value ?? Array.Empty<SavedServer>();
    }
}
