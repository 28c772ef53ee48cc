namespace Rendarex.Core.Profiles;

public static class JvmDefaults
{
    /// <summary>
    /// Removes the heap flags (-Xmx…, -Xms…), since the heap comes from the profile's memory
    /// setting; the other flags stay in their order, one space apart.
    /// </summary>
    public static string StripHeapFlags(string arguments)
        => string.Join(' ', arguments
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(a => !a.StartsWith("-Xmx", StringComparison.Ordinal) && !a.StartsWith("-Xms", StringComparison.Ordinal)));
}
