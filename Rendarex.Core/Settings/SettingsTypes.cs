/*
 * Declares the settings store contract, the theme choices, the settings schema version and the
 * source-generated JSON context for LauncherSettings.
 */
using System.Text.Json.Serialization;

namespace Rendarex.Core.Settings;

public interface ISettingsStore
{
    /// <summary>
    /// Load returns settings rather than a Result; the tests expect defaults when the file is
    /// missing or unreadable.
    /// </summary>
    LauncherSettings Load();
    Result<bool> Save(LauncherSettings settings);
}

public enum ThemeMode
{
    System,
    Light,
    Dark,
}

public static class LauncherStateSchema
{
    /// <summary>Bumped only when the settings file's shape changes incompatibly.</summary>
    public const int CurrentVersion = 1;
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    IgnoreReadOnlyProperties = true, UseStringEnumConverter = true, WriteIndented = true)]
[JsonSerializable(typeof(LauncherSettings))]
public sealed partial class SettingsJsonContext : JsonSerializerContext;
