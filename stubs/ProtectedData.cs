// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled off Windows only.
// It seals with AES-GCM under a random per-user key kept in the user's home (~/.pcoff-protect.key),
// mixed with the caller's entropy, so a wrong entropy or a changed file throws as DPAPI does.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static byte[] Key(byte[]? entropy)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pcoff-protect.key");
        if (!File.Exists(path))
        {
            var fresh = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, fresh);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return HMACSHA256.HashData(File.ReadAllBytes(path), entropy ?? []);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var sealed_ = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Encrypt(nonce, userData, sealed_.AsSpan(NonceSize + TagSize), sealed_.AsSpan(NonceSize, TagSize));
        nonce.CopyTo(sealed_, 0);
        return sealed_;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }
}
