namespace Rendarex.Core.Profiles;

/// <summary>The heap range a profile may ask for; <see cref="MinimumMb"/> never exceeds <see cref="MaxSafeMb"/>.</summary>
public readonly record struct MemoryAdvice(int MinimumMb, int MaxSafeMb);

public static class MemoryAdvisor
{
    /// <summary>The machine's physical memory (or the limit this process runs under) in MB; 0 if unknown.</summary>
    public static long DetectSystemMb() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);

    /// <summary>
    /// The game may take what the system can spare: a quarter of the memory, and at least 2 GB,
    /// stays with the system. A modded profile needs 2 GB, a vanilla one 1 GB, but on a small
    /// machine the minimum comes down to the ceiling. Unknown memory (0 or less) counts as 8 GB.
    /// </summary>
    public static MemoryAdvice Advise(long systemMb, bool modded)
    {
        if (systemMb <= 0) systemMb = 8192;
        int max = (int)Math.Clamp(systemMb - Math.Max(2048, systemMb / 4), 512, int.MaxValue);
        int min = Math.Min(modded ? 2048 : 1024, max);
        return new MemoryAdvice(min, max);
    }
}
