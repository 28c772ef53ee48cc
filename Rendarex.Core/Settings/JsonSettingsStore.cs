/*
 * Stores launcher settings as JSON in one file whose path comes from the injected paths object.
 * Load falls back to defaults when the file is missing or unreadable and moves a bad file aside.
 * Save writes to a temporary sibling file first and reports failures as a Result instead of
 * throwing.
 */
using System.Text.Json;
using Rendarex.Core.Results;

namespace Rendarex.Core.Settings;

public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _file;
    public JsonSettingsStore(IRendarexPaths paths) => _file = paths.SettingsFile;
    public LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(_file)) return new LauncherSettings();
            var text = File.ReadAllText(_file);
            // A document that deserializes to null, such as the literal null, also yields
            // defaults, and Normalized runs in both cases.
            return (JsonSerializer.Deserialize<LauncherSettings>(text, SettingsJsonContext.Default.LauncherSettings) ?? new LauncherSettings()).Normalized();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Once the rename succeeds, the next Load finds no file and returns defaults quietly.
            TryQuarantine();
            return new LauncherSettings();
        }
    }
    public Result<bool> Save(LauncherSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            var text = JsonSerializer.Serialize(settings.Normalized(), SettingsJsonContext.Default.LauncherSettings);
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, text);
            // Writing the temporary file first means an interrupted write leaves the previous
            // settings file intact.
            File.Move(tmp, _file, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Access-denied errors map to PermissionDenied, and every other IO failure maps to
            // DependencyUnavailable.
            return Result<bool>.Fail(ex is UnauthorizedAccessException ? ErrorCode.PermissionDenied : ErrorCode.DependencyUnavailable,
                "Settings could not be saved.",
                new[] { new ErrorAction("settings.open-folder", "Open Folder", false), new ErrorAction("logs.view", "View Logs", false) });
        }
    }
    private void TryQuarantine()
    {
        // Rename failures are swallowed so that Load still returns defaults.
        try { if (File.Exists(_file)) File.Move(_file, _file + ".corrupt", true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
