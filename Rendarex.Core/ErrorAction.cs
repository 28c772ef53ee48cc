/*
 * Value record naming an action with an identifier and display label; IsPrimary defaults to false.
 */
namespace Rendarex.Core;

public readonly record struct ErrorAction(string Id, string Label, bool IsPrimary = false);
