namespace Rendarex.Core.Servers;

/// <summary>
/// Normalizes what someone actually types or picks from the clipboard: stray whitespace and mixed case.
/// Input that isn't an address is refused.
/// </summary>
public static class ServerAddress
{
    /// <summary>The port everyone means when they don't say otherwise.</summary>
    public const int DefaultPort = 25565;

    /// <summary>
    /// Splits <c>host</c> and <c>port</c> out of whatever was typed. Accepts a bare hostname,
    /// host:port, [v6]:port, or just [v6]. Anything that isn't self-evidently an address fails
    /// rather than being guessed at — a wrong silent parse saves a server nobody can reach.
    /// </summary>
    public static bool TryParse(string? input, out string host, out int port)
    {
        host = "";
        // Kept when no port is given; after a false return, port may hold a failed parse's value
        // and means nothing.
        port = DefaultPort;
        string s = (input ?? "").Trim().ToLowerInvariant();
        if (s.Length == 0 || s.Contains(' ') || s.Contains('/'))
        {
            return false;
        }

        if (s.StartsWith('[')) // [::1]:25565 — the only way to say a v6 address and a port at once
        {
            int close = s.IndexOf(']');
            if (close < 0)
            {
                return false;
            }
            host = s.Substring(1, close - 1);
            string rest = s.Substring(close + 1);
            if (rest.Length == 0)
            {
                return true;
            }
            return rest[0] == ':' && int.TryParse(rest.Substring(1), out port) && port is > 0 and < 65536;
        }

        // host:port only when there is exactly one colon — an unbracketed v6 address is refused
        int split = s.LastIndexOf(':');
        if (split >= 0 && s.IndexOf(':') == split)
        {
            host = s.Substring(0, split);
            return host.Length > 0 && int.TryParse(s.Substring(split + 1), out port) && port is > 0 and < 65536;
        }

        host = s;
        // Reached with no colon or with several; several means an unbracketed v6 address, refused
        // here.
        return host.Length > 0 && !host.Contains(':');
    }

    /// <summary>
    /// The canonical form used for storing and comparing, so "Play.Example.net:25565" and
    /// "play.example.net" don't become two rows. The default port is dropped — it's noise.
    /// </summary>
    public static string Normalize(string? input)
    {
        if (!TryParse(input, out string host, out int port))
        {
            // Unparseable input comes back trimmed but in its original case, so it is kept as
            // typed.
            return (input ?? "").Trim();
        }

        string shown = host.Contains(':') ? "[" + host + "]" : host; // back to bracketed if it was v6
        // E.g. "[::1]:8080" stays as is, while "Play.Example.net:25565" becomes
        // "play.example.net".
        return port == DefaultPort ? shown : $"{shown}:{port}";
    }
}
