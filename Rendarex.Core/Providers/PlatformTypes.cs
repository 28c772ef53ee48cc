using Rendarex.Core.Profiles;

namespace Rendarex.Core.Providers;

/// <summary>One Java installation found on the machine.</summary>
/// <param name="ExecutablePath">Absolute path to <c>java(.exe)</c>.</param>
/// <param name="HomeDirectory">Absolute path to the JDK home, or <c>null</c>.</param>
/// <param name="MajorVersion">e.g. 21, 17, 16. <c>0</c> if unknown.</param>
/// <param name="VersionString">Full version string, or <c>null</c> if unknown.</param>
/// <param name="Vendor">e.g. "Adoptium Temurin", "Microsoft", or <c>null</c>.</param>
/// <param name="Is64Bit">Whether the JDK is 64-bit.</param>
/// <param name="Source">Which search pass produced this.</param>
/// <param name="ManagedComponent">The managed runtime component name, or <c>null</c>.</param>
public sealed record JavaInstallation(
	string ExecutablePath,
	string? HomeDirectory,
	int MajorVersion,
	string? VersionString,
	string? Vendor,
	bool Is64Bit,
	JavaSource Source,
	string? ManagedComponent = null)
{
	/// <summary>A user-friendly label: "Java 21 (21.0.4) — Adoptium Temurin".</summary>
	public string DisplayName => $"Java {MajorVersion} ({VersionString}){(Vendor is null ? "" : " — " + Vendor)}";
}

/// <summary>A mod-loader version.</summary>
/// <param name="Version">The loader version string.</param>
/// <param name="IsStable">Whether it's a stable (non-pre/rc/beta) build.</param>
public sealed record LoaderVersionInfo(string Version, bool IsStable);

/// <summary>A single mod search query.</summary>
/// <param name="Query">Free-text query (mod name, keywords).</param>
/// <param name="MinecraftVersion">Filter by Minecraft version (e.g. "1.21.1"), or <c>null</c>.</param>
/// <param name="Loader">Filter by mod loader, or <c>null</c>.</param>
/// <param name="Category">Filter by category, or <c>null</c>.</param>
/// <param name="Offset">Pagination offset.</param>
/// <param name="Limit">Page size.</param>
public sealed record ModSearchQuery(string Query, string? MinecraftVersion, ModLoader? Loader, ModCategory? Category = null, int Offset = 0, int Limit = 24);
