/*
 * Lays out where launcher data lives. Every path is combined from one root, which is made absolute
 * once in the constructor.
 */
namespace Rendarex.Core;

/// <summary>Where the launcher keeps its data.</summary>
public interface IRendarexPaths
{
    string Root { get; }
    string AccountsFile { get; }
    string SettingsFile { get; }
    string Profiles { get; }
    string ProfileDirectory(string id);
    string Cache { get; }
    string Runtimes { get; }
}

/// <summary>The data layout under a root folder that the caller chooses.</summary>
public sealed class RendarexPaths : IRendarexPaths
{
    /// <summary>
    /// A relative root resolves against the working directory at construction, e.g. "data" started
    /// in /home/u gives Root /home/u/data and AccountsFile /home/u/data/accounts.json.
    /// </summary>
    public RendarexPaths(string root) => Root = Path.GetFullPath(root);

    public string Root { get; }
    public string AccountsFile => Path.Combine(Root, "accounts.json");
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string Profiles => Path.Combine(Root, "profiles");
    public string ProfileDirectory(string id) => Path.Combine(Profiles, id);
    public string Cache => Path.Combine(Root, "cache");
    public string Runtimes => Path.Combine(Root, "runtimes");
}
