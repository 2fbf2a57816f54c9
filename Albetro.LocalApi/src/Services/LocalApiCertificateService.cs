using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The self-made TLS certificate of the local API, kept as "local-api.pfx" in the credential
/// directory. Terminals pin it by its SHA-256 fingerprint; it is made anew only when missing,
/// unreadable or expired.
/// </summary>
public sealed class LocalApiCertificateService(IConfiguration configuration, ILogger<LocalApiCertificateService> logger)
{
    private const string FileName = "local-api.pfx";
    private static readonly object CreationGate = new();

    private readonly string _directory = configuration["Cloud:CredentialDirectory"]
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "Secrets");

    public X509Certificate2 GetOrCreate()
    {
        var path = Path.Combine(_directory, FileName);
        lock (CreationGate)
        {
            if (TryLoad(path) is { } stored) return stored;

            Directory.CreateDirectory(_directory);
            var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temporary, CreateSelfSigned());
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            logger.LogInformation("Yerel API için yeni TLS sertifikası oluşturuldu: {Path}", path);
            return X509CertificateLoader.LoadPkcs12FromFile(path, null);
        }
    }

    /// <summary>SHA-256 of the certificate, as uppercase hex.</summary>
    public static string Fingerprint(X509Certificate2 certificate) =>
        certificate.GetCertHashString(HashAlgorithmName.SHA256);

    private X509Certificate2? TryLoad(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            if (certificate.HasPrivateKey && certificate.NotAfter > DateTime.Now) return certificate;
            certificate.Dispose();
        }
        catch (CryptographicException failure)
        {
            logger.LogWarning("Yerel API sertifikası okunamadı, yenisi oluşturulacak: {Reason}", failure.Message);
        }
        return null;
    }

    private static byte[] CreateSelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(
            "CN=Albetro Local API", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddDnsName(Environment.MachineName);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        using var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
        return certificate.Export(X509ContentType.Pfx);
    }
}
