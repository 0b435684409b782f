/*
 * Creates and checks tokens made of a millisecond Unix timestamp, a separator, and the upper-case
 * hex HMAC-SHA256 of that timestamp under a fixed shared key. Verify accepts a token only if its
 * timestamp lies between five seconds ahead of and sixty seconds behind the clock, and its MAC
 * matches.
 */
using System.Security.Cryptography;
using System.Text;
using Messages;

namespace Automation;

/// <summary>
/// A timestamp token signed with HMAC-SHA256, handed over through an environment variable.
/// It is accepted for up to a minute after creation.
/// </summary>
public static class LaunchToken
{
    public const string LaunchPassVariable = "DRATAVEL_LAUNCH_PASS";

    public static string Create()
    {
        string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        return ts + Strings.FullStop + Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(ts)));
    }

    public static bool Verify(string? token) {
        if (string.IsNullOrEmpty(token)) return false;
        var parts = token.Split('.');
        if (parts is not [var ts, var mac]) return false;
        if (!long.TryParse(ts, out var t)) return false;
        var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - t;
        if (age < -5_000 || age > 60_000) return false;
        try
        {
            // FromHexString throws on odd-length or non-hex text, which is caught below; the
            // fixed-time comparison takes the same time however many leading bytes match.
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(mac), HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(ts)));
        }
        catch (FormatException) { return false; }
    }

    private static readonly byte[] Key = Encoding.UTF8.GetBytes(Strings.LaunchSecretUtf8);
}
