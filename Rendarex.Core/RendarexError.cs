/*
 * Immutable error record holding a code, cause, optional detail, suggested actions and a retry
 * flag; From builds one with no detail and IsRetryable false.
 */
using System.Collections.Generic;

namespace Rendarex.Core;

public sealed record RendarexError
{
    public required ErrorCode Code { get; init; }
    public required string Cause { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// Defaults to an empty list when no actions are set.
    /// </summary>
    public IReadOnlyList<ErrorAction> Actions { get; init; } = [];
    public bool IsRetryable { get; init; }

    public static RendarexError From(ErrorCode code, string cause, params ErrorAction[] actions)
    {
        return new RendarexError { Code = code, Cause = cause, Actions = actions };
    }

    /// <summary>
    /// Shows only code and cause, leaving out Detail and Actions.
    /// </summary>
    public override string ToString() => $"{Code}: {Cause}";
}
