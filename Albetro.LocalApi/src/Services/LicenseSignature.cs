using System.Security.Cryptography;
using System.Text;

namespace Albetro.LocalApi.Services;

/// <summary>Checks that a licence lease payload was signed by Albetro.</summary>
public interface ILicenseSignatureVerifier
{
    bool Verify(string algorithm, string keyId, string payload, string signature);
}

/// <summary>
/// ES256 (ECDSA P-256 with SHA-256, signature as Base64 of r||s) over the UTF-8 bytes of the
/// payload exactly as received. Only keys listed in <see cref="TrustedKeys"/> are accepted; a key
/// id not listed there, another algorithm or a malformed signature is refused.
/// </summary>
public sealed class EcdsaLicenseSignatureVerifier : ILicenseSignatureVerifier
{
    public const string Algorithm = "ES256";

    /// <summary>
    /// Albetro's licence signing public keys (SubjectPublicKeyInfo, Base64) by key id. The code
    /// carries no key, so no lease verifies.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedKeys =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public bool Verify(string algorithm, string keyId, string payload, string signature)
    {
        if (!string.Equals(algorithm, Algorithm, StringComparison.Ordinal)
            || !TrustedKeys.TryGetValue(keyId, out var publicKey))
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(
                Encoding.UTF8.GetBytes(payload),
                Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }
}
