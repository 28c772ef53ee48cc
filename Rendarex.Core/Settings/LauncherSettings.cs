/*
 * Holds the launcher's user preferences as an immutable record with defaults; Normalized returns a
 * copy whose scale, download count and accent color are forced into valid values.
 */
using System.Text.Json.Serialization;

namespace Rendarex.Core.Settings;

public sealed record LauncherSettings
{
    public int SchemaVersion { get; init; } = LauncherStateSchema.CurrentVersion;
    public ThemeMode Theme { get; init; } = ThemeMode.System;
    public string AccentColor { get; init; } = "#FF6A2C";
    public bool ReducedMotion { get; init; }
    public double UiScale { get; init; } = 1.0;
    public string? LastProfileId { get; init; }
    public int MaxConcurrentDownloads { get; init; } = 6;
    public bool CloseLauncherOnLaunch { get; init; }
    public bool TelemetryEnabled { get; init; }
    public bool OnboardingCompleted { get; init; }
    public string? DataRootOverride { get; init; }

    public LauncherSettings Normalized()
    {
        // A NaN or infinite scale becomes 1 before clamping to 0.85–1.5, so 2.0 becomes 1.5; a
        // download count of 0 becomes 1.
        return this with
        {
            UiScale = Math.Clamp(double.IsFinite(UiScale) ? UiScale : 1, 0.85, 1.5),
            MaxConcurrentDownloads = Math.Clamp(MaxConcurrentDownloads, 1, 16),
            AccentColor = IsHexColor(AccentColor) ? AccentColor.ToUpperInvariant() : "#FF6A2C"
        };
    }

    private static bool IsHexColor(string? value)
    {
        // True only for '#' followed by six hex digits in either case; null fails the length
        // check.
        return value?.Length == 7
            && value[0] == '#'
            && value.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
    }
}
