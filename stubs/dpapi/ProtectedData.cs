// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) on machines without it.
// Data is sealed with AES-256-GCM under a random key kept in a file per scope; the folder is the
// ALBETRO_DPAPI_DIRECTORY environment variable, else .albetro-dpapi in the user's home folder.
// The optional entropy is bound as associated data, so a wrong entropy or a changed blob fails
// like DPAPI does, with a CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var blob = new byte[1 + NonceBytes + TagBytes + userData.Length];
        blob[0] = Version;
        nonce.CopyTo(blob, 1);
        using var aes = new AesGcm(Key(scope), TagBytes);
        aes.Encrypt(nonce, userData, blob.AsSpan(1 + NonceBytes + TagBytes), blob.AsSpan(1 + NonceBytes, TagBytes), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < 1 + NonceBytes + TagBytes || encryptedData[0] != Version)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - 1 - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(scope), TagBytes);
        aes.Decrypt(
            encryptedData.AsSpan(1, NonceBytes),
            encryptedData.AsSpan(1 + NonceBytes + TagBytes),
            encryptedData.AsSpan(1 + NonceBytes, TagBytes),
            plain,
            optionalEntropy);
        return plain;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var directory = Environment.GetEnvironmentVariable("ALBETRO_DPAPI_DIRECTORY") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".albetro-dpapi");
        var path = Path.Combine(directory, scope == DataProtectionScope.LocalMachine ? "machine.key" : "user.key");
        lock (KeyGate)
        {
            if (File.Exists(path))
                return File.ReadAllBytes(path);
            Directory.CreateDirectory(directory);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
