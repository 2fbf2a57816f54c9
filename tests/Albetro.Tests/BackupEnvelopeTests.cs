/*
 * Round-trips files of random bytes through BackupEnvelope's licence-keyed encryption and checks
 * that a wrong key, a flipped bit or a cut file is refused. Each test writes its original, sealed
 * and restored files into one temporary folder, which Dispose deletes. The round trip decrypts
 * with the licence key in lower case and padded with spaces, so decryption must accept that form
 * of the key as the same licence.
 */
using System.Security.Cryptography;
using Albetro.BackupCrypto;

namespace Albetro.Tests;

public sealed class BackupEnvelopeTests : IDisposable
{
    private const string LicenseKey = "VRY-TEST-AAAA-BBBB-CCCC-DDDD";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and the fixed
    /// file names never collide.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("albetro-envelope-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Original(int size)
    {
        var path = Path.Combine(_folder, "original.albetro");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    /// <summary>
    /// With 1024-byte chunks these sizes give an empty file, a short last chunk (2500 = 2 × 1024 +
    /// 452) and an exact multiple (4096 = 4 × 1024).
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(2500)]
    [InlineData(4096)]
    public async Task An_encrypted_backup_decrypts_to_the_original_with_the_same_licence(int size)
    {
        var original = Original(size);
        var sealedPath = Path.Combine(_folder, "backup.vrybak");
        var restored = Path.Combine(_folder, "restored.albetro");

        var info = await BackupEnvelope.EncryptWithLicenseAsync(original, sealedPath, LicenseKey, CancellationToken.None, chunkSizeBytes: 1024);
        var read = await BackupEnvelope.DecryptWithLicenseAsync(sealedPath, restored, " vry-test-aaaa-bbbb-cccc-dddd ", CancellationToken.None);

        Assert.Equal(File.ReadAllBytes(original), File.ReadAllBytes(restored));
        // What decryption reads back from the envelope must equal what encryption reported, so the
        // sealed file carries the original's size and hash.
        Assert.Equal(info, read);
        Assert.Equal(size, read.OriginalSizeBytes);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(original))), read.OriginalSha256);
    }

    [Fact]
    public async Task A_wrong_licence_a_changed_byte_or_a_cut_file_is_refused_and_leaves_nothing()
    {
        var original = Original(3000);
        var sealedPath = Path.Combine(_folder, "backup.vrybak");
        var restored = Path.Combine(_folder, "restored.albetro");
        await BackupEnvelope.EncryptWithLicenseAsync(original, sealedPath, LicenseKey, CancellationToken.None, chunkSizeBytes: 1024);
        var bytes = File.ReadAllBytes(sealedPath);

        await Assert.ThrowsAnyAsync<CryptographicException>(() =>
            BackupEnvelope.DecryptWithLicenseAsync(sealedPath, restored, "VRY-OTHER", CancellationToken.None));

        var changed = (byte[])bytes.Clone();
        // Flips the lowest bit of the byte 40 from the end; decryption must detect the change
        // rather than write altered data.
        changed[^40] ^= 0x01;
        File.WriteAllBytes(sealedPath, changed);
        await Assert.ThrowsAnyAsync<CryptographicException>(() =>
            BackupEnvelope.DecryptWithLicenseAsync(sealedPath, restored, LicenseKey, CancellationToken.None));

        // Cuts 1024 + 20 = 1044 bytes from the end, more than one chunk's worth, so a file missing
        // its tail must be refused.
        File.WriteAllBytes(sealedPath, bytes[..^(1024 + 20)]);
        await Assert.ThrowsAnyAsync<CryptographicException>(() =>
            BackupEnvelope.DecryptWithLicenseAsync(sealedPath, restored, LicenseKey, CancellationToken.None));

        // None of the three refusals may leave the restore target or its .partial working file
        // behind.
        Assert.False(File.Exists(restored));
        Assert.False(File.Exists(restored + ".partial"));
    }
}
