using System;
using System.Security.Cryptography;
using Albetro.LocalApi;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>
/// GMP-3 güvenli kanalı: HKDF ile oturum anahtarlarının (KENC / KHMAC) türetilmesi ve
/// AES-256-CBC + HMAC-SHA256 ile mesaj korumaya adanmış yardımcılar. Soket ya da I/O içermez.
/// </summary>
public sealed class Gmp3SecurityContext
{
    private readonly byte[] _kenc;
    private readonly byte[] _khmac;

    /// <summary>INIT→KEYREQ→CLOSE akışı tamamlanmadan finansal işlem yasaktır.</summary>
    public bool IsEstablished { get; }

    private Gmp3SecurityContext(byte[] kenc, byte[] khmac, bool established)
    {
        _kenc = kenc;
        _khmac = khmac;
        IsEstablished = established;
    }

    /// <summary>
    /// The zero keys are placeholders only; every encrypt, decrypt and HMAC call checks
    /// IsEstablished first and throws, so these keys are never used.
    /// </summary>
    public static Gmp3SecurityContext Unestablished() => new(new byte[32], new byte[32], false);

    /// <summary>
    /// İki rastgele değeri ve ECDH ortak sırrını KDF'ye girdi olarak verir:
    /// KENC ve KHMAC, <see cref="HKDF"/> (SHA-256) ile IR || RR tuzu ve iki ayrı info etiketiyle türetilir.
    /// </summary>
    public static Gmp3SecurityContext Derive(byte[] sharedSecret, byte[] clientRandom, byte[] deviceRandom)
    {
        // The salt is IR followed by RR. Both sides must concatenate in the same order, or they
        // derive different keys.
        var combined = new byte[clientRandom.Length + deviceRandom.Length];
        Buffer.BlockCopy(clientRandom, 0, combined, 0, clientRandom.Length);
        Buffer.BlockCopy(deviceRandom, 0, combined, clientRandom.Length, deviceRandom.Length);

        // Both keys come from the same secret and salt. The distinct info labels are what keep
        // KENC and KHMAC independent.
        var kenc = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, combined, "GMP3-KENC"u8.ToArray());
        var khmac = HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, 32, combined, "GMP3-KHMAC"u8.ToArray());
        return new Gmp3SecurityContext(kenc, khmac, true);
    }

    /// <summary>AES-256-CBC şifreleme: çıktı 16 byte rastgele IV + şifreli veri (önek IV).</summary>
    public byte[] EncryptWithIv(ReadOnlySpan<byte> plaintext)
    {
        EnsureEstablished();
        using var aes = Aes.Create();
        aes.Key = _kenc;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        // A fresh random IV is generated for every message. Reusing an IV with the same KENC would
        // let equal plaintext prefixes show up as equal ciphertext blocks.
        var iv = RandomNumberGenerator.GetBytes(16);
        aes.IV = iv;
        byte[] cipher = aes.EncryptCbc(plaintext, iv, PaddingMode.PKCS7);

        // The output is 16 bytes of IV followed by the ciphertext. For example, a 20-byte
        // plaintext pads to 32 bytes, so the result is 48 bytes.
        var result = new byte[16 + cipher.Length];
        Buffer.BlockCopy(iv, 0, result, 0, 16);
        Buffer.BlockCopy(cipher, 0, result, 16, cipher.Length);
        return result;
    }

    /// <summary>16 byte IV + şifreli veri çözülür. Eşleşme yoksa kriptografik istisna atar.</summary>
    public byte[] DecryptWithIv(ReadOnlySpan<byte> ivAndCipher)
    {
        EnsureEstablished();
        // The input must hold at least 16 bytes. A shorter span throws from the range slice before
        // any decryption starts.
        byte[] iv = ivAndCipher[..16].ToArray();
        byte[] cipher = ivAndCipher[16..].ToArray();
        using var aes = Aes.Create();
        aes.Key = _kenc;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        return aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
    }

    /// <summary>HMAC-SHA256 (KHMAC anahtarıyla) — 32 byte.</summary>
    public byte[] ComputeHmac(ReadOnlySpan<byte> data)
    {
        EnsureEstablished();
        return HMACSHA256.HashData(_khmac, data);
    }

    /// <summary>Sabit zamanlı HMAC doğrulaması.</summary>
    public bool VerifyHmac(ReadOnlySpan<byte> data, ReadOnlySpan<byte> expected)
    {
        // This inherits the established check from ComputeHmac, so it throws rather than returning
        // false on an unestablished context.
        byte[] computed = ComputeHmac(data);
        // FixedTimeEquals returns false when the lengths differ, so a truncated tag is rejected.
        return CryptographicOperations.FixedTimeEquals(computed, expected);
    }

    private void EnsureEstablished()
    {
        if (!IsEstablished)
            throw new InvalidOperationException(
                "GMP-3 güvenli kanal kurulmadan finansal işlem yapılamaz (INIT/KEYREQ/CLOSE eşleşmesi gerekli).");
    }
}
