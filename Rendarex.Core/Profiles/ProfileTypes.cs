/*
 * Declares the profile store contract, the enums a profile is stored with, and the
 * source-generated JSON context that writes Profile with camelCase names, enums as strings and
 * indentation.
 */
using System.Text.Json.Serialization;

namespace Rendarex.Core.Profiles;

public interface IProfileStore
{
    event EventHandler? Changed;
    IReadOnlyList<Profile> All { get; }
    Profile? Get(string id);
    string ProfileDirectory(Profile profile);
    string GameDirectory(Profile profile);
    void Reload();
    Result<Profile> Create(Profile draft);
    Result<Profile> Save(Profile profile);
    Task<Result<Profile>> DuplicateAsync(string id, string newName, bool copyGameData, CancellationToken ct = default);
    Task<Result<bool>> DeleteAsync(string id, CancellationToken ct = default);
    Task<Result<bool>> ResetGameDataAsync(string id, CancellationToken ct = default);
}

/// <summary>One mod installed into a profile.</summary>
public sealed record InstalledMod
{
    /// <summary>
    /// A mod starts enabled, and a stored entry without this property keeps that default when read;
    /// the tests count enabled mods by this flag.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

public enum ModLoader
{
    Vanilla,
    Forge,
    NeoForge,
    Fabric,
    Quilt,
}

/// <summary>
/// Values combine bitwise, e.g. Building | Extended is 10, and None (0) means no style.
/// </summary>
[Flags]
public enum PlayStyle
{
    None = 0,
    Adventure = 1,
    Building = 2,
    Technology = 4,
    /// <summary>Mods the player picks by hand, beyond the automatic styles.</summary>
    Extended = 8,
}

public enum PerformancePreset
{
    Default,
    Optimized,
    Quality,
}

public enum RendererChoice
{
    Auto,
    OpenGL,
    Vulkan,
}

/// <summary>Only the stored values are written; the derived views (labels, flags) are not.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    IgnoreReadOnlyProperties = true, UseStringEnumConverter = true, WriteIndented = true)]
[JsonSerializable(typeof(Profile))]
public sealed partial class ProfileJsonContext : JsonSerializerContext;
