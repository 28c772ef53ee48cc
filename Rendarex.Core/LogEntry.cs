/*
 * Immutable log record whose text form is the time to milliseconds, the upper-case level padded to
 * five characters, then category and message.
 */
using System;

namespace Rendarex.Core;

public sealed record LogEntry(
    DateTimeOffset Time,
    LogLevel Level,
    string Category,
    string Message)
{
    public override string ToString() => $"{Time:HH:mm:ss.fff} [{Level.ToString().ToUpperInvariant(),-5}] {Category}: {Message}";
}
