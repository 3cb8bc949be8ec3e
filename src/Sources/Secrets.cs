using System.Security.Cryptography;
using System.Text;

namespace NorviRia.Sources;
/// <summary>
/// Protects stored credentials with Windows DPAPI. The ciphertext is tied to the current Windows
/// user profile, so the database is useless if it is lifted off the machine, and it needs no
/// master password to be typed at every launch.
/// </summary>
internal static class Secrets
{
    private const string Prefix = "dpapi:";
    /// <summary>
    /// Changing these bytes makes every previously stored blob fail to decrypt, so Unprotect would
    /// return null for them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorviRia.credentials.v1");

    public static string? Protect(string? plain)
    {
        // Null and empty are stored without the prefix.
        if (string.IsNullOrEmpty(plain)) return plain;
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    /// <summary>Returns null when the blob cannot be decrypted (missing, DPAPI error, foreign profile).</summary>
    public static string? Unprotect(string? stored)
    {
        // Values without the prefix are returned as stored, so unprefixed plain text and the empty
        // string from Protect read back unchanged.
        if (stored == null || !stored.StartsWith(Prefix, StringComparison.Ordinal)) return stored;
        try
        {
            var cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            Log.Warn("Could not decrypt a stored credential: " + e.Message);
            return null;
        }
    }
}
