namespace Rendarex.Core;

public static class SafeName
{
    /// <summary>Characters Windows refuses in a file name; '/' is the only one Linux refuses.</summary>
    private static readonly char[] Refused = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// One path segment that is valid on Windows and Linux: refused and control characters become
    /// '_', surrounding spaces and trailing dots go (Windows drops them), and what is left is
    /// never empty, "." or "..". Example: "My: World." gives "My_ World".
    /// </summary>
    public static string ForPathSegment(string name)
    {
        var chars = name.Select(c => char.IsControl(c) || Refused.Contains(c) ? '_' : c).ToArray();
        var segment = new string(chars).Trim().TrimEnd('.', ' ');
        return segment.Length == 0 ? "Untitled" : segment;
    }
}
