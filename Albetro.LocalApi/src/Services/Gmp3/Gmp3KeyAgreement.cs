using System;
using System.Security.Cryptography;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>
/// P-256 üzerinde ECDH: ephemeral anahtar çifti ve istemci rastgele değeri üretir, ortak sırrı türetir.
/// </summary>
public sealed class Gmp3KeyAgreement : IDisposable
{
    private readonly ECDiffieHellman _ecdh;

    /// <summary>İstemci tarafı ephemeral P256 genel anahtarı (SubjectPublicKeyInfo DER).</summary>
    public byte[] PublicKey { get; }

    /// <summary>İstemci rastgele değeri IR (32 byte).</summary>
    public byte[] Random { get; }

    public Gmp3KeyAgreement()
    {
        // A new key pair is created for each instance. Dispose after the shared secret is derived.
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        PublicKey = _ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        // This is IR. It must be given to Gmp3SecurityContext.Derive as clientRandom, in the first
        // salt position.
        Random = RandomNumberGenerator.GetBytes(32);
    }

    /// <summary>Karşı tarafın genel anahtarıyla (SubjectPublicKeyInfo DER) ortak anahtar malzemesi.</summary>
    public byte[] DeriveSharedSecret(byte[] peerPublicKey)
    {
        using var peer = ECDiffieHellman.Create();
        // The peer key must be SubjectPublicKeyInfo DER. Malformed input throws a
        // CryptographicException here.
        peer.ImportSubjectPublicKeyInfo(peerPublicKey, out _);
        // DeriveKeyMaterial hashes the raw ECDH result, so both peers must use .NET's default
        // derivation to agree.
        return _ecdh.DeriveKeyMaterial(peer.PublicKey);
    }

    public void Dispose() => _ecdh.Dispose();
}
