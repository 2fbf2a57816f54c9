/*
 * Writes and reads the encrypted backup container, making two passes in each direction. Encryption
 * first streams the source once to get its size and SHA-256 for the header. It then streams the
 * source again through AES-GCM, chunk by chunk, into a ".partial" file that is renamed over the
 * destination only after the last chunk is written. Decryption checks the header and rebuilds the
 * same per-chunk nonces and associated data; it hashes the plain text as it writes and renames its
 * ".partial" file only when the whole source was consumed and the size and hash match. The key
 * derivation, nonce and associated-data helpers must give identical bytes on both sides, or a
 * chunk's tag check fails.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Albetro.BackupCrypto;

/// <summary>
/// The encrypted container of a backup file (.vrybak). Layout: the 8-byte magic, a big-endian
/// 4-byte header length, the JSON header (<see cref="BackupEnvelopeInfo"/> plus the key salt and
/// nonce prefix), then the chunks. Each chunk is its big-endian 4-byte plain length, the AES-256-GCM
/// cipher text and its 16-byte tag; the nonce is the prefix plus the chunk index, and the header
/// bytes and a last-chunk flag are the associated data, so a reordered, cut or altered file fails.
/// The key is derived from the business's licence key with PBKDF2-SHA256.
/// </summary>
public static class BackupEnvelope
{
    /// <summary>
    /// Written into each header, and ReadHeaderAsync requires an exact match, so a file with any
    /// other version is refused.
    /// </summary>
    public const int CurrentFormatVersion = 1;
    /// <summary>
    /// 1 MiB, which is 1,048,576 bytes. The size actually used is stored in the header, so
    /// decryption sizes its buffers from the file, not from this constant.
    /// </summary>
    public const int DefaultChunkSizeBytes = 1024 * 1024;
    public const string EncryptionAlgorithm = "AES-256-GCM/PBKDF2-SHA256";
    /// <summary>
    /// The iteration count is not stored in the header; DeriveKey uses this value for both
    /// directions, so changing it makes every existing backup fail its tag check.
    /// </summary>
    private const int Iterations = 200_000;
    private const int TagBytes = 16;
    /// <summary>
    /// These eight bytes are written first, and ReadHeaderAsync compares them before any JSON is
    /// parsed.
    /// </summary>
    private static readonly byte[] Magic = "ALBBAK01"u8.ToArray();

    /// <summary>
    /// The JSON header, with the salt and nonce prefix as Base64 strings. On decryption the exact
    /// bytes read from the file are reused as associated data, not a re-serialization.
    /// </summary>
    private sealed record Header(BackupEnvelopeInfo Info, string Salt, string NoncePrefix);

    public static async Task<BackupEnvelopeInfo> EncryptWithLicenseAsync(
        string sourcePath,
        string destinationPath,
        string licenseKey,
        CancellationToken cancellationToken,
        int chunkSizeBytes = DefaultChunkSizeBytes)
    {
        string sha256;
        long size;
        // This first pass fills in the size and hash the header needs, because the header is
        // written before any chunk.
        await using (var hashed = File.OpenRead(sourcePath))
        {
            size = hashed.Length;
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(hashed, cancellationToken));
        }
        var salt = RandomNumberGenerator.GetBytes(16);
        // Random per file, so two backups under the same key do not share nonces even though both
        // count chunks from index 0.
        var noncePrefix = RandomNumberGenerator.GetBytes(4);
        var info = new BackupEnvelopeInfo(CurrentFormatVersion, KeyIdFor(licenseKey), size, sha256, chunkSizeBytes);
        var header = JsonSerializer.SerializeToUtf8Bytes(
            new Header(info, Convert.ToBase64String(salt), Convert.ToBase64String(noncePrefix)));
        using var aes = new AesGcm(DeriveKey(licenseKey, salt), TagBytes);

        // Chunks go to a side file; the rename at the end replaces the destination only once the
        // whole envelope is written.
        var partial = destinationPath + ".partial";
        await using (var source = File.OpenRead(sourcePath))
        await using (var target = File.Create(partial))
        {
            await target.WriteAsync(Magic, cancellationToken);
            await target.WriteAsync(BigEndian(header.Length), cancellationToken);
            await target.WriteAsync(header, cancellationToken);
            var plain = new byte[chunkSizeBytes];
            var cipher = new byte[chunkSizeBytes];
            var tag = new byte[TagBytes];
            long index = 0;
            long written = 0;
            do
            {
                // Fills the buffer unless the stream ends first, so every chunk except the last is
                // full. A 2.5 MiB file with 1 MiB chunks gives chunks of 1, 1 and 0.5 MiB, with
                // last set only on the third. An exactly 2 MiB file stops after the second chunk,
                // and an empty file still yields one zero-length chunk, since 0 >= 0.
                var read = await source.ReadAtLeastAsync(plain, chunkSizeBytes, throwOnEndOfStream: false, cancellationToken);
                written += read;
                var last = written >= size;
                // GCM cipher text has the same length as the plain text, so one read count sizes
                // both spans and is also written as the chunk length.
                aes.Encrypt(Nonce(noncePrefix, index), plain.AsSpan(0, read), cipher.AsSpan(0, read), tag, Associated(header, last));
                await target.WriteAsync(BigEndian(read), cancellationToken);
                await target.WriteAsync(cipher.AsMemory(0, read), cancellationToken);
                await target.WriteAsync(tag, cancellationToken);
                index++;
                if (last) break;
            } while (true);
        }
        File.Move(partial, destinationPath, overwrite: true);
        return info;
    }

    /// <summary>
    /// Decrypts an envelope with the licence key it was made with. A wrong key, a changed or cut
    /// file, or a result whose size or SHA-256 differs from the header throws
    /// <see cref="CryptographicException"/>, and nothing is left at the destination.
    /// </summary>
    public static async Task<BackupEnvelopeInfo> DecryptWithLicenseAsync(
        string sourcePath,
        string destinationPath,
        string licenseKey,
        CancellationToken cancellationToken)
    {
        var partial = destinationPath + ".partial";
        try
        {
            await using var source = File.OpenRead(sourcePath);
            var (header, headerBytes) = await ReadHeaderAsync(source, cancellationToken);
            var info = header.Info;
            // Comparing key ids reports a wrong licence key before the costly key derivation and
            // the less specific tag failure.
            if (!string.Equals(info.KeyId, KeyIdFor(licenseKey), StringComparison.Ordinal))
                throw new CryptographicException("Yedek başka bir lisans anahtarıyla şifrelenmiş.");
            var noncePrefix = Convert.FromBase64String(header.NoncePrefix);
            using var aes = new AesGcm(DeriveKey(licenseKey, Convert.FromBase64String(header.Salt)), TagBytes);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var lengthBytes = new byte[4];
            var cipher = new byte[info.ChunkSizeBytes];
            var plain = new byte[info.ChunkSizeBytes];
            var tag = new byte[TagBytes];
            long written = 0;
            long index = 0;
            await using (var target = File.Create(partial))
            {
                while (true)
                {
                    // Each chunk is read as its 4-byte length, then the cipher text, then the tag.
                    await ReadExactlyAsync(source, lengthBytes, cancellationToken);
                    var length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
                    // Bounding the length by the header's chunk size keeps a damaged length from
                    // overrunning the buffers.
                    if (length < 0 || length > info.ChunkSizeBytes)
                        throw new CryptographicException("Yedek parçası bozuk.");
                    await ReadExactlyAsync(source, cipher.AsMemory(0, length), cancellationToken);
                    await ReadExactlyAsync(source, tag, cancellationToken);
                    // Recomputed from the header's size exactly as encryption set it, so a chunk
                    // moved to or from the final position fails its tag. A file cut short instead
                    // hits end of stream on the next read.
                    var last = written + length >= info.OriginalSizeBytes;
                    aes.Decrypt(Nonce(noncePrefix, index), cipher.AsSpan(0, length), tag, plain.AsSpan(0, length), Associated(headerBytes, last));
                    sha.AppendData(plain, 0, length);
                    await target.WriteAsync(plain.AsMemory(0, length), cancellationToken);
                    written += length;
                    index++;
                    if (last) break;
                }
            }
            // Trailing bytes after the final chunk, a total short of the header's size, or a hash
            // mismatch each reject the result before the rename.
            if (source.Position != source.Length
                || written != info.OriginalSizeBytes
                || !string.Equals(Convert.ToHexStringLower(sha.GetHashAndReset()), info.OriginalSha256, StringComparison.OrdinalIgnoreCase))
                throw new CryptographicException("Çözülen yedek özgün dosyayla eşleşmiyor.");
            File.Move(partial, destinationPath, overwrite: true);
            return info;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            File.Delete(partial);
            if (failure is CryptographicException)
                throw;
            // Truncation, broken JSON and bad Base64 are reported as CryptographicException, so
            // callers handle a single type for an unreadable backup.
            if (failure is EndOfStreamException or JsonException or FormatException)
                throw new CryptographicException("Yedek dosyası okunamadı: " + failure.Message);
            throw;
        }
    }

    private static async Task<(Header Header, byte[] Bytes)> ReadHeaderAsync(Stream source, CancellationToken cancellationToken)
    {
        var magic = new byte[Magic.Length];
        await ReadExactlyAsync(source, magic, cancellationToken);
        if (!magic.AsSpan().SequenceEqual(Magic))
            throw new CryptographicException("Dosya bir Albetro yedek zarfı değil.");
        var lengthBytes = new byte[4];
        await ReadExactlyAsync(source, lengthBytes, cancellationToken);
        var length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
        // The header must be 1 to 65,536 bytes long before a buffer is allocated for it.
        if (length is <= 0 or > 64 * 1024)
            throw new CryptographicException("Yedek başlığı geçersiz.");
        var bytes = new byte[length];
        await ReadExactlyAsync(source, bytes, cancellationToken);
        var header = JsonSerializer.Deserialize<Header>(bytes)
            ?? throw new CryptographicException("Yedek başlığı geçersiz.");
        // A positive chunk size is required because it sizes the decryption buffers.
        if (header.Info.FormatVersion != CurrentFormatVersion || header.Info.ChunkSizeBytes <= 0)
            throw new CryptographicException("Yedek biçimi desteklenmiyor.");
        return (header, bytes);
    }

    /// <summary>A stable, non-secret name of the licence key, so a wrong key is told apart early.</summary>
    public static string KeyIdFor(string licenseKey) =>
        "lic-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("albetro-backup-key-id:" + Normalize(licenseKey))))[..16];

    /// <summary>
    /// 32 bytes of PBKDF2 output form the AES-256 key. The salt comes from the header, so the same
    /// licence key yields a different key for each file.
    /// </summary>
    private static byte[] DeriveKey(string licenseKey, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Normalize(licenseKey)), salt, Iterations, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// Trimming and upper-casing make " abc-1 " and "ABC-1" the same key for both KeyIdFor and
    /// DeriveKey.
    /// </summary>
    private static string Normalize(string licenseKey) => licenseKey.Trim().ToUpperInvariant();

    /// <summary>
    /// Builds the 12-byte GCM nonce from the 4-byte file prefix followed by the chunk index as 8
    /// big-endian bytes. Index 2 gives the prefix followed by 00 00 00 00 00 00 00 02.
    /// </summary>
    private static byte[] Nonce(byte[] prefix, long index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), index);
        return nonce;
    }

    /// <summary>
    /// The header bytes followed by one byte: 1 for the final chunk, 0 otherwise.
    /// </summary>
    private static byte[] Associated(byte[] header, bool last) => [.. header, last ? (byte)1 : (byte)0];

    private static byte[] BigEndian(int value)
    {
        var bytes = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Skips the read for an empty buffer, such as the zero-length chunk of an empty file.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream source, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        if (buffer.Length > 0)
            await source.ReadExactlyAsync(buffer, cancellationToken);
    }
}
