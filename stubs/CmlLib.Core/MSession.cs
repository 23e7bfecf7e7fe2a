// Stand-in for CmlLib.Core's session type (see MinecraftLauncher.cs).
using System.Security.Cryptography;
using System.Text;

namespace CmlLib.Core.Auth;

public sealed class MSession
{
    private MSession(string username, string uuid, string accessToken)
    {
        Username = username;
        UUID = uuid;
        AccessToken = accessToken;
    }

    public string Username { get; }

    public string UUID { get; }

    public string AccessToken { get; }

    /// <summary>
    /// The offline uuid is the name-based (version 3) uuid of "OfflinePlayer:" and the name, as the
    /// game makes it for offline players; the token is a placeholder.
    /// </summary>
    public static MSession CreateOfflineSession(string username)
    {
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        return new MSession(username, Convert.ToHexString(hash).ToLowerInvariant(), "offline");
    }
}
