using Rendarex.Core.Downloads;

namespace Rendarex.Core.Providers;

/// <summary>Where a Java installation came from. Detection sorts by this value, managed runtimes first.</summary>
public enum JavaSource
{
    ManagedRuntime,
    Detected,
    Configured,
}

public enum ModCategory
{
    Adventure,
    Decoration,
    Library,
    Magic,
    Optimization,
    Technology,
    Utility,
}

public enum ModDependencyType
{
    Required,
    Optional,
    Incompatible,
    Embedded,
}

/// <summary>Finds, checks, installs and chooses the Java that runs the game.</summary>
public interface IJavaProvider
{
    /// <summary>The Java installations on this machine, managed first, newest major first; cached until <paramref name="refresh"/>.</summary>
    Task<IReadOnlyList<JavaInstallation>> DetectAsync(bool refresh = false, CancellationToken ct = default);

    /// <summary>Inspects a Java executable that the user chose.</summary>
    Task<Result<JavaInstallation>> VerifyAsync(string javaExecutable, CancellationToken ct = default);

    /// <summary>Downloads and installs a runtime component.</summary>
    Task<Result<JavaInstallation>> AcquireAsync(string component,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default);

    /// <summary>Chooses the Java that runs a game needing <paramref name="requiredMajor"/>.</summary>
    Task<Result<JavaInstallation>> ResolveAsync(int requiredMajor, string component,
        string? overridePath, bool allowDownload, IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default);
}
