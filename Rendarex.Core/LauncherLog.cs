namespace Rendarex.Core;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
}

/// <summary>
/// The launcher's log: every call records a <see cref="LogEntry"/>, which the launcher reads back
/// through <see cref="Entries"/> to show them.
/// </summary>
public static class LauncherLog
{
    private static readonly List<LogEntry> Recorded = new();
    private static readonly object Gate = new();

    /// <summary>A copy of the entries recorded so far, oldest first.</summary>
    public static IReadOnlyList<LogEntry> Entries
    {
        get { lock (Gate) return Recorded.ToArray(); }
    }

    public static void Debug(string category, string message) => Write(LogLevel.Debug, category, message);

    public static void Info(string category, string message) => Write(LogLevel.Info, category, message);

    public static void Warn(string category, string message) => Write(LogLevel.Warn, category, message);

    private static void Write(LogLevel level, string category, string message)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, category, message);
        lock (Gate) Recorded.Add(entry);
    }
}
