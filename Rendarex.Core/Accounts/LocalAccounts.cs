using System.Security.Cryptography;
using System.Text;

namespace Rendarex.Core.Accounts;

/// <summary>Offline players: a name, and the UUID the game itself gives that name.</summary>
public static class LocalAccounts
{
    /// <summary>3 to 16 ASCII letters, digits or underscores.</summary>
    public static bool IsValidUsername(string? username)
        => username is { Length: >= 3 and <= 16 } && username.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>
    /// The UUID is the name-based (version 3) UUID of "OfflinePlayer:" + name, and the id comes
    /// from it, so adding the same name twice gives the same entry.
    /// </summary>
    public static (string Id, string Username, string Uuid) Create(string username)
    {
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)((hash[6] & 0x0F) | 0x30);   // version 3
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);   // RFC 4122 variant
        var uuid = new Guid(hash, bigEndian: true);
        return ($"local-{uuid:N}", username, uuid.ToString());
    }
}
