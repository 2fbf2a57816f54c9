/*
 * Holds the database and support administrator passwords as files in one directory, each encrypted
 * through MachineDpapi with a fixed entropy hashed from a constant label. Read returns null both
 * when a file is missing and when it cannot be read or decrypted. ServerHandoffInbox treats that
 * null like an empty store.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace Albetro.LocalApi.Services;

/// <summary>Service-owned encrypted credentials for the resident process.</summary>
internal sealed class ServerSecretStore(string directory)
{
    internal const string DatabaseFileName = "database.bin";
    internal const string SupportAdminFileName = "support-admin.bin";
    internal static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("Albetro.ServerService.v1"));
    public string? ReadDatabasePassword() => Read(DatabaseFileName);
    public void SaveDatabasePassword(string password) => Save(DatabaseFileName, password);

    public string? ReadSupportAdminPassword() => Read(SupportAdminFileName);
    public void SaveSupportAdminPassword(string password) => Save(SupportAdminFileName, password);

    private string? Read(string fileName)
    {
        var path = Path.Combine(directory, fileName);
        if (!File.Exists(path)) return null;
        byte[] bytes;
        try { bytes = MachineDpapi.Unprotect(File.ReadAllBytes(path), Entropy); }
        catch (Exception ex) when (ex is CryptographicException or Win32Exception or IOException)
        { return null; }
        // The decrypted bytes are zeroed even if decoding throws, so only the returned string
        // keeps the plaintext.
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private void Save(string fileName, string value)
    {
        var secret = Encoding.UTF8.GetBytes(value);
        byte[] encrypted;
        try { encrypted = MachineDpapi.Protect(secret, Entropy); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        var target = Path.Combine(directory, fileName);
        var temporary = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temporary, encrypted);
            // The ciphertext goes to a uniquely named temporary file first, so the target is only
            // replaced once the full ciphertext is on disk.
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when the write or the move failed; after a successful
            // move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
