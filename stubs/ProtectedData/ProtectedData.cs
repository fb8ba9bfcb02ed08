// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled into Core only
// when it is built off Windows. It encrypts with AES-GCM under a random key that belongs to the
// current user (a file readable by that user alone), so a cache written by one user cannot be read
// by another, and a changed byte fails to decrypt with a CryptographicException, as DPAPI does.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var key = DeriveKey(optionalEntropy);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not a protected blob.");
        var key = DeriveKey(optionalEntropy);
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] DeriveKey(byte[]? entropy) => HMACSHA256.HashData(UserKey(), entropy ?? []);

    /// <summary>
    /// The user's key lives in the user's own profile, created once with owner-only access.
    /// </summary>
    private static byte[] UserKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "dpapi-stand-in");
        var path = Path.Combine(directory, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(directory);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            stream.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another process created the key first; its key is the user's key.
            return File.ReadAllBytes(path);
        }
    }
}
