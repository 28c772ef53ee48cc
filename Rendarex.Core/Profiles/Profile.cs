using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rendarex.Core.Profiles;

/// <summary>
/// One complete launch configuration: which Minecraft version, which loader,
/// which mods, how much memory, which java, what window size.
/// </summary>
/// <remarks>
/// Profiles are files on the user's disk. They must stay readable across versions,
/// so <see cref="Profile"/> is <b>additive only</b>: new properties get a default
/// through the constructor.
/// </remarks>
public sealed record Profile
{
    /// <summary>
    /// Starts empty so a profile read from a file with no mods entry, or built without setting
    /// Mods, still reads as having no mods rather than null.
    /// </summary>
    private readonly IReadOnlyList<InstalledMod> _mods = [];

    /// <summary>Schema version, bumped only when the on-disk shape changes incompatibly.</summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>Stable identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Display name shown in the UI.</summary>
    public required string Name { get; init; }

    /// <summary>Target Minecraft version, e.g. <c>1.7.10</c>.</summary>
    public required string MinecraftVersion { get; init; }

    /// <summary>Which mod loader the profile plays with. <see cref="ModLoader.Vanilla"/> means none.</summary>
    public ModLoader Loader { get; init; } = ModLoader.Vanilla;

    /// <summary>Specific loader version, e.g. a Forge build string; null means no specific version.</summary>
    public string? LoaderVersion { get; init; }

    // ---- Player choices ----

    /// <summary>Play styles the player asked for.</summary>
    public PlayStyle PlayStyles { get; init; } = PlayStyle.None;

    /// <summary>
    /// The style set whose mods were last resolved — what's actually installed
    /// and selected right now.
    /// </summary>
    public PlayStyle AppliedPlayStyles { get; init; } = PlayStyle.None;

    /// <summary>Performance preset.</summary>
    public PerformancePreset Preset { get; init; } = PerformancePreset.Default;

    /// <summary>The preset the mods were last resolved for — what's installed right now.</summary>
    public PerformancePreset? AppliedPreset { get; init; }

    /// <summary>Renderer backend preference.</summary>
    public RendererChoice Renderer { get; init; } = RendererChoice.Auto;

    /// <summary>The renderer the installed rendering mods were resolved for — what's installed right now.</summary>
    public RendererChoice? AppliedRenderer { get; init; }

    /// <summary>
    /// The mods installed for this profile. Empty for a vanilla profile.
    /// </summary>
    public IReadOnlyList<InstalledMod> Mods
    {
        get => _mods;
        // A null from a profile file or an initializer becomes an empty list, so Mods is never
        // null and EnabledModCount and ModsLabel can count it without checks.
        init => _mods = value ?? [];
    }

    // ---- Launch settings ----

    /// <summary>JVM heap ceiling, in megabytes.</summary>
    public int MemoryMb { get; init; } = 3072;

    /// <summary>Custom java executable; null means use the default.</summary>
    public string? JavaPath { get; init; }

    /// <summary>Extra JVM arguments beyond the memory flags. The tuned GC flags are the default.</summary>
    public string JvmArguments { get; init; } = "-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC -XX:G1NewSizePercent=20 -XX:G1ReservePercent=20 -XX:MaxGCPauseMillis=50 -XX:G1HeapRegionSize=32M";

    /// <summary>Extra game arguments, appended after the required ones.</summary>
    public string GameArguments { get; init; } = "";

    /// <summary>Custom window width in pixels; null means use Minecraft's default.</summary>
    public int? ResolutionWidth { get; init; }

    /// <summary>Custom window height in pixels; null means use Minecraft's default.</summary>
    public int? ResolutionHeight { get; init; }

    /// <summary>Whether to start in fullscreen.</summary>
    public bool Fullscreen { get; init; }

    /// <summary>Custom game directory; null means use the profile's own directory.</summary>
    public string? GameDirectoryOverride { get; init; }

    // ---- Bookkeeping ----

    /// <summary>When the profile was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>When the profile was last launched; null if never.</summary>
    public DateTimeOffset? LastPlayedAt { get; init; }

    /// <summary>Total time played with this profile, in seconds.</summary>
    public long PlaytimeSeconds { get; init; }

    /// <summary>How many times the profile has been launched.</summary>
    public int LaunchCount { get; init; }

    // ---- Derived views over the player's high-level choices ----

    /// <summary>Whether the profile uses a non-default resolution.</summary>
    public bool HasCustomResolution => ResolutionWidth is > 0 && ResolutionHeight is > 0;

    /// <summary>Whether the profile plays with a mod loader (as opposed to vanilla).</summary>
    public bool IsModded => Loader != ModLoader.Vanilla;

    /// <summary>How many installed mods are switched on.</summary>
    public int EnabledModCount => Mods.Count(m => m.Enabled);

    /// <summary>The mod count as the user reads it: “No mods”, “1 mod”, “12 mods”.</summary>
    public string ModsLabel => Mods.Count switch
    {
        0 => "No mods",
        1 => "1 mod",
        var n => $"{n} mods"
    };

    /// <summary>Whether the loader still has to be installed before this profile can launch.</summary>
    public bool NeedsLoaderInstall => IsModded;

    /// <summary>The automatic play styles — what the applied set was formed from.</summary>
    public PlayStyle AutomaticStyles => PlayStyles & ~PlayStyle.Extended;

    /// <summary>
    /// True when the mods must be (re)resolved: the loader is present and the
    /// applied set differs from the play styles and renderer the mods were
    /// last chosen for.
    /// </summary>
    public bool NeedsModSetup =>
        IsModded
        && AutomaticStyles != PlayStyle.None
        && (AutomaticStyles != (AppliedPlayStyles & ~PlayStyle.Extended)
            || AppliedRenderer != Renderer);

    /// <summary>A short, user-facing loader name (“Vanilla” for no loader).</summary>
    public string LoaderLabel => Loader switch
    {
        ModLoader.Vanilla => "Vanilla",
        ModLoader.NeoForge => "NeoForge",
        var other => other.ToString()
    };

    /// <summary>Memory formatted for display: 3072 → “3 GB”, 1536 → “1.5 GB”.</summary>
    public string MemoryLabel =>
        MemoryMb % 1024 == 0 ? $"{MemoryMb / 1024} GB" : $"{MemoryMb / 1024d:0.#} GB";

    /// <summary>
    /// The display name of the selected performance preset.
    /// </summary>
    public string PresetLabel => PresetName(Preset);

    /// <summary>The user-facing name of a preset.</summary>
    public static string PresetName(PerformancePreset preset) => preset switch
    {
        PerformancePreset.Optimized => "Optimized",
        PerformancePreset.Quality => "Quality",
        _ => "Default"
    };

    /// <summary>
    /// Normalizes user-entered values: trims the name, clamps memory into the platform
    /// envelope, clamps resolution, and treats blank paths/strings as "unset".
    /// </summary>
    public Profile Normalized(long systemMemoryMb)
    {
        // The memory range depends on IsModded, so it is taken from this profile's Loader, which
        // the copy below keeps unchanged. Math.Clamp throws if MinimumMb exceeds MaxSafeMb, so the
        // advice must keep its minimum at or below its maximum.
        var advice = MemoryAdvisor.Advise(systemMemoryMb, IsModded);

        // Returns a new record and leaves this one untouched. Anything not listed here carries
        // over as it is, including Mods, the applied choices and the play statistics. A blank or
        // whitespace name becomes "Untitled", and " Survival " becomes "Survival". Memory is
        // clamped into the advised range for the given system memory. A width or height of zero, a
        // negative value or null becomes null. A positive value is clamped, so a width of 100
        // becomes 320 and 20000 becomes 16384. Each side is handled on its own, so a set width
        // with an unset height leaves HasCustomResolution false. Blank Java and game-directory
        // paths become null, meaning the default, and other paths are trimmed.
        return this with
        {
            Name = string.IsNullOrWhiteSpace(Name) ? "Untitled" : Name.Trim(),
            MemoryMb = Math.Clamp(MemoryMb, advice.MinimumMb, advice.MaxSafeMb),
            ResolutionWidth = ResolutionWidth is > 0
                ? Math.Clamp(ResolutionWidth.Value, 320, 16384)
                : null,
            ResolutionHeight = ResolutionHeight is > 0
                ? Math.Clamp(ResolutionHeight.Value, 240, 16384)
                : null,
            JvmArguments = JvmDefaults.StripHeapFlags(JvmArguments),
            JavaPath = string.IsNullOrWhiteSpace(JavaPath) ? null : JavaPath.Trim(),
            GameDirectoryOverride = string.IsNullOrWhiteSpace(GameDirectoryOverride)
                ? null
                : GameDirectoryOverride.Trim()
        };
    }
}
