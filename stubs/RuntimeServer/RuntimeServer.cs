// STAND-IN: a small HTTP server on 127.0.0.1 that takes the place of Mojang's Java runtime
// catalogue and file hosts, which these machines cannot reach. It serves the runtime components
// found in a folder (one subfolder a component): the catalogue, each component's manifest and the
// files' bytes, all computed from that folder when they are asked for.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Rendarex.Stubs;

public sealed class RuntimeServer : IDisposable
{
    /// <summary>The folder is not tied to a platform, so each component is listed under every key.</summary>
    private static readonly string[] PlatformKeys =
        ["linux", "linux-i386", "mac-os", "mac-os-arm64", "windows-x64", "windows-x86", "windows-arm64"];

    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public RuntimeServer(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUrl.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUrl { get; }

    /// <summary>The catalogue: platform → component → [{ manifest: { sha1, size, url } }].</summary>
    public Uri CatalogueUrl => new(BaseUrl, "all.json");

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        string[] parts = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/').Split('/', 3);
        byte[]? body = parts switch
        {
            ["all.json"] => Catalogue(),
            [var component, "manifest.json"] when Directory.Exists(ComponentFolder(component)) => Manifest(component),
            [var component, "files", var relative] => FileBytes(component, relative),
            _ => null,
        };
        response.StatusCode = body is null ? 404 : 200;
        if (body is not null) response.OutputStream.Write(body);
    }

    private byte[] Catalogue()
    {
        var components = new JsonObject();
        foreach (string dir in Directory.EnumerateDirectories(_folder).Order(StringComparer.Ordinal))
        {
            string name = Path.GetFileName(dir);
            components[name] = new JsonArray(new JsonObject { ["manifest"] = Reference($"{name}/manifest.json", Manifest(name)) });
        }
        var catalogue = new JsonObject();
        // Every platform key gets the same components here, unlike Mojang's catalogue, which lists
        // per platform only the runtimes built for it and gives each entry availability and
        // version details besides the manifest.
        foreach (string key in PlatformKeys) catalogue[key] = components.DeepClone();
        return Encoding.UTF8.GetBytes(catalogue.ToJsonString());
    }

    /// <summary>Directories, files (SHA-1, size, URL) and symbolic links (their target), parents before children.</summary>
    private byte[] Manifest(string component)
    {
        string root = ComponentFolder(component);
        var files = new JsonObject();
        foreach (var entry in Walk(new DirectoryInfo(root)).OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            string relative = Path.GetRelativePath(root, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');
            // Files offer only a raw download in this stub, whereas Mojang's manifests also offer
            // an lzma-compressed copy for many files.
            files[relative] = entry switch
            {
                { LinkTarget: { } target } => new JsonObject { ["type"] = "link", ["target"] = target },
                DirectoryInfo => new JsonObject { ["type"] = "directory" },
                _ => new JsonObject
                {
                    ["type"] = "file",
                    ["executable"] = !OperatingSystem.IsWindows()
                                     && File.GetUnixFileMode(entry.FullName).HasFlag(UnixFileMode.UserExecute),
                    ["downloads"] = new JsonObject
                    {
                        ["raw"] = Reference($"{component}/files/{relative}", File.ReadAllBytes(entry.FullName)),
                    },
                },
            };
        }
        return Encoding.UTF8.GetBytes(new JsonObject { ["files"] = files }.ToJsonString());
    }

    /// <summary>Every entry below a folder, without following links to other folders.</summary>
    private static IEnumerable<FileSystemInfo> Walk(DirectoryInfo folder)
    {
        foreach (var entry in folder.EnumerateFileSystemInfos())
        {
            yield return entry;
            if (entry is DirectoryInfo sub && sub.LinkTarget is null)
                foreach (var inner in Walk(sub)) yield return inner;
        }
    }

    private byte[]? FileBytes(string component, string relative)
    {
        string root = ComponentFolder(component) + Path.DirectorySeparatorChar;
        string file = Path.GetFullPath(Path.Combine(root, relative));
        return file.StartsWith(root, StringComparison.Ordinal) && File.Exists(file) ? File.ReadAllBytes(file) : null;
    }

    private string ComponentFolder(string component) => Path.GetFullPath(Path.Combine(_folder, component));

    private JsonObject Reference(string path, byte[] bytes) => new()
    {
        ["sha1"] = Convert.ToHexStringLower(SHA1.HashData(bytes)),
        ["size"] = bytes.Length,
        ["url"] = new Uri(BaseUrl, path).ToString(),
    };
}
