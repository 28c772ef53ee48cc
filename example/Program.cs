// The two parts joined as a launcher joins them, each shown once:
//   dotnet run --project example -- [data folder]
using Rendarex.Core;
using Rendarex.Core.Accounts;
using Rendarex.Core.Downloads;
using Rendarex.Core.Profiles;
using Rendarex.Core.Servers;
using Rendarex.Core.Settings;
using Rendarex.Java;

// The data folder is the first argument, or a Rendarex folder under the user's local application
// data.
var paths = new RendarexPaths(args.Length > 0
    ? args[0]
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendarex"));
Console.WriteLine($"Data folder: {paths.Root}");

// The tests expect the first account added to become active, which the next line prints.
var accounts = new JsonAccountStore(paths);
Show("Add player Steve", accounts.AddLocal("Steve"), a => a.Uuid);
Console.WriteLine($"Active account: {accounts.Active?.Username}");

var profiles = new JsonProfileStore(paths);
// The draft's Id is left empty because Create assigns it; the tests show it derived from the name.
var draft = new Profile { Id = "", Name = "Survival", MinecraftVersion = "1.21.1", Loader = ModLoader.NeoForge };
Show("Create profile", profiles.Create(draft), p => $"{p.Id}, {p.MemoryLabel}, {p.LoaderLabel}");
Console.WriteLine($"Profiles: {string.Join(", ", profiles.All.Select(p => p.Id))}");

var servers = new JsonServerStore(paths);
Show("Add server", servers.Add("Hub", "Play.Example.net:25565"), s => s.Address);
Console.WriteLine($"Servers: {string.Join(", ", servers.Servers.Select(s => $"{s.Name} ({s.Address})"))}");

var settingsStore = new JsonSettingsStore(paths);
var settings = settingsStore.Load();
// settings is not reassigned, so the description shows the loaded values; the saved copy differs
// only in OnboardingCompleted.
Show("Save settings", settingsStore.Save(settings with { OnboardingCompleted = true }),
    _ => $"theme {settings.Theme}, up to {settings.MaxConcurrentDownloads} downloads at once");

// JavaManager joins local detection with the runtime catalogue, which downloads through
// DownloadManager under paths; allowDownload lets a missing Java 17 be acquired as the
// java-runtime-gamma component.
var java = new JavaManager(new JavaDetector(paths), new MojangRuntimeCatalog(new DownloadManager(), paths));
foreach (var found in await java.DetectAsync())
    Console.WriteLine($"Java found: {found.DisplayName} at {found.ExecutablePath} [{found.Source}]");
Show("Java 17", await java.ResolveAsync(17, "java-runtime-gamma", null, allowDownload: true),
    j => $"{j.DisplayName} at {j.ExecutablePath} [{j.Source}]");

// Prints either the described value or the error's cause followed by the labels of its suggested
// actions.
static void Show<T>(string what, Result<T> result, Func<T, string> describe) => Console.WriteLine(result.IsSuccess
    ? $"{what}: {describe(result.Value)}"
    : $"{what} failed: {result.Error.Cause} [{string.Join(", ", result.Error.Actions.Select(a => a.Label))}]");
