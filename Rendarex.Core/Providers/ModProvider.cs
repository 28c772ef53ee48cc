/*
 * Records holding provider-neutral mod data: a summary with derived display and side-support
 * properties, a paged search result, a downloadable file with optional hashes, and a dependency
 * link.
 */
namespace Rendarex.Core.Providers;

/// <summary>Minimum mod metadata shared by every provider.</summary>
public sealed record ModSummary(
    string ProviderId,
    string ProjectId,
    string Slug,
    string Title,
    string Description,
    string Author,
    string? IconUrl,
    long Downloads,
    IReadOnlyList<string> Tags,
    ModCategory Category,
    IReadOnlyList<string> Loaders,
    IReadOnlyList<string> GameVersions,
    DateTimeOffset? Updated,
    string? ClientSide,
    string? ServerSide,
    string? PageUrl)
{
    /// <summary>
    /// Compacts the count to one optional decimal: 1,234,567 gives "1.2M", 12,500 gives "12.5K",
    /// and anything below 1,000 prints unchanged.
    /// </summary>
    public string DownloadsLabel => Downloads switch
    {
        >= 1_000_000 => $"{Downloads / 1_000_000.0:0.#}M",
        >= 1_000 => $"{Downloads / 1_000.0:0.#}K",
        _ => Downloads.ToString(),
    };

    /// <summary>
    /// String comparisons are exact and case-sensitive, so a null or differently cased value yields
    /// false.
    /// </summary>
    public bool IsClientSideOnly => ServerSide == "unsupported"
        && (ClientSide == "required" || ClientSide == "optional");
}

public sealed record ModSearchResult(IReadOnlyList<ModSummary> Hits, int Total, int Offset);

public sealed record ModFile(string Url, string FileName, long Size, string? Sha1, string? Sha512);

public sealed record ModDependency(string? ProjectId, string? VersionId, ModDependencyType Type);
