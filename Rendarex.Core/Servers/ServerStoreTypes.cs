/*
 * Declares the saved-server store contract and the source-generated JSON context for the servers
 * file, written with camelCase names, string enums and indentation.
 */
using System.Text.Json.Serialization;

namespace Rendarex.Core.Servers;

public interface IServerStore
{
    event EventHandler? Changed;
    IReadOnlyList<SavedServer> Servers { get; }
    Result<SavedServer> Add(string name, string address);
    Result<SavedServer> Save(SavedServer server);
    Result<bool> Remove(string id);
    void MarkPlayed(string id);
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    IgnoreReadOnlyProperties = true, UseStringEnumConverter = true, WriteIndented = true)]
[JsonSerializable(typeof(ServersFile))]
public sealed partial class ServersJsonContext : JsonSerializerContext;
