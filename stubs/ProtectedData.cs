// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on Windows.
// The net10.0 build compiles this file instead: the same two calls, sealed with AES-GCM under a random
// per-user key kept in a file that only this user can read.

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private static readonly Lazy<byte[]> Key = new(LoadKey);

    private static byte[] LoadKey()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                                            Environment.SpecialFolderOption.Create), "NorviRia");
        string file = Path.Combine(dir, "dpapi.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(dir);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        using (var fs = new FileStream(file, new FileStreamOptions
               { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            fs.Write(key);
        return key;
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] blob = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, 12));
        using var aes = new AesGcm(Key.Value, 16);
        aes.Encrypt(blob.AsSpan(0, 12), userData, blob.AsSpan(28), blob.AsSpan(12, 16), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not a protected blob.");
        byte[] plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key.Value, 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }
}
