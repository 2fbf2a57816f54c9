/*
 * Relays terminal patch manifests and packages for a known product slug. GetManifestAsync serves
 * the manifest JSON from memory while it is fresh. Otherwise it loads the manifest from an HTTP or
 * local source, checks its schema and saves a disk copy, and it falls back to that copy when the
 * source cannot be reached. GetPackagePathAsync checks the request and picks the matching release
 * from that manifest. It has the release's signature fields verified, then returns a cached
 * package or downloads, size-checks and hashes a new one before moving it into place and pruning
 * old version folders. Two semaphores separately serialize manifest refreshes and package work,
 * and ResolveSource decides from configuration whether both read over HTTP or from a directory.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace Albetro.LocalApi.Services;

/// <summary>
/// İnternetsiz POS Kasa (pos-terminal) paketlerini yerel API
/// üzerinden yayınlar. Kasa terminal paketini doğrudan alamadığı için yerel API kasa
/// manifestini servis eder ve doğrulanmış paketi yerel önbellekten sunar.
/// Paket sunulmadan önce sunucu manifestindeki sürüm+profil+paket eşleşmesi ve imza
/// doğrulanır; indirilen dosya boyut ve SHA-256 bütünlüğü ile denetlenir.
/// </summary>
public sealed class TerminalUpdateRelay(
    Microsoft.Extensions.Configuration.IConfiguration configuration,
    IHttpClientFactory httpClientFactory,
    ILogger<TerminalUpdateRelay> logger,
    UpdateSignatureVerifier signatureVerifier
)
{
    /// <summary>
    /// TargetProfile must equal a release's TargetProfile, and the version fills {0}; for example
    /// "terminalpatch" with "1.2.3" expects "Albetro-Terminal-Patch-1.2.3.exe".
    /// </summary>
    private sealed record TerminalProduct(string TargetProfile, string PackageNameFormat);

    /// <summary>
    /// Slugs match case-insensitively, but the slug string as passed is still used in cache paths
    /// and source URLs.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TerminalProduct> Products =
        new Dictionary<string, TerminalProduct>(StringComparer.OrdinalIgnoreCase)
        {
            ["posterminalpatch"] = new(
                "PosTerminal",
                "Albetro-POS-Terminal-Patch-{0}.exe"
            ),
            ["terminalpatch"] = new("Terminal", "Albetro-Terminal-Patch-{0}.exe"),
        };

    /// <summary>
    /// Web defaults bind camelCase JSON properties such as schemaVersion and sizeBytes without case
    /// sensitivity.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A manifest with any other schemaVersion is rejected before it is cached in memory or written
    /// to disk.
    /// </summary>
    private const int SupportedManifestSchema = 1;

    /// <summary>
    /// The cache root is TerminalCacheDirectory, else "terminal" under DataDirectory, else
    /// CommonApplicationData/Albetro/Updates/terminal; slug and version folders sit beneath it.
    /// </summary>
    private readonly string _cacheDirectory = configuration["Update:TerminalCacheDirectory"]
        ?? Path.Combine(
            configuration["Update:DataDirectory"]
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Albetro",
                    "Updates"
                ),
            "terminal"
        );
    /// <summary>
    /// Missing, non-numeric, zero or negative settings fall back to 5 minutes.
    /// </summary>
    private readonly TimeSpan _manifestCacheDuration = TimeSpan.FromMinutes(
        int.TryParse(configuration["Update:TerminalManifestCacheMinutes"], out var manifestMinutes)
        && manifestMinutes > 0
            ? manifestMinutes
            : 5
    );
    /// <summary>
    /// GetPackagePathAsync finishes its GetManifestAsync call before waiting on _packageGate, so
    /// the two gates are never held together.
    /// </summary>
    private readonly SemaphoreSlim _manifestGate = new(1, 1);
    private readonly SemaphoreSlim _packageGate = new(1, 1);
    /// <summary>
    /// A plain Dictionary, read and written only while _manifestGate is held.
    /// </summary>
    private readonly Dictionary<string, CachedManifest> _manifests = new(
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// ResolveSource sets exactly one of the two: Uri for HTTP sources, Path for directory sources.
    /// </summary>
    private sealed record ResolvedSource(Uri? Uri, string? Path);

    /// <summary>
    /// FetchedAt is the request time even when the JSON came from the disk fallback, so a fallback
    /// copy is also reused for the full cache duration.
    /// </summary>
    private sealed record CachedManifest(string Json, DateTimeOffset FetchedAt);

    private sealed record RelayManifest(
        int SchemaVersion,
        IReadOnlyList<RelayRelease> Releases
    );

    /// <summary>
    /// Constructor defaults apply when a release omits these properties, so an entry without
    /// packageType or targetProfile counts as a PosTerminal patch.
    /// </summary>
    private sealed record RelayRelease(
        string Version,
        string Channel,
        string Package,
        string Sha256,
        long SizeBytes,
        string PackageType = "Patch",
        string TargetProfile = "PosTerminal",
        RelaySignature? Signature = null
    );

    private sealed record RelaySignature(
        string? Algorithm,
        string? KeyId,
        string? Value
    );

    /// <summary>
    /// Lookup is case-insensitive, like every other use of Products.
    /// </summary>
    public static bool IsKnownSlug(string slug) => Products.ContainsKey(slug);

    public async Task<string> GetManifestAsync(string slug, CancellationToken cancellationToken)
    {
        if (!Products.ContainsKey(slug))
        {
            throw new FileNotFoundException("Bilinmeyen kasa ürünü.", slug);
        }

        // Waiting here serializes concurrent requests, so one refresh fills the cache and later
        // waiters usually take the memory hit.
        await _manifestGate.WaitAsync(cancellationToken);
        try
        {
            var now = DateTimeOffset.UtcNow;
            // With the 5 minute default, a manifest stored 4 minutes ago is returned unchanged;
            // one stored 6 minutes ago is fetched again.
            if (_manifests.TryGetValue(slug, out var memory)
                && now - memory.FetchedAt < _manifestCacheDuration)
            {
                return memory.Json;
            }

            var diskPath = Path.Combine(_cacheDirectory, slug, "update-manifest.json");
            string json;
            try
            {
                // The manifest is validated before the disk copy is overwritten, so a malformed or
                // wrong-schema manifest throws and leaves the last good copy intact.
                json = await FetchManifestAsync(slug, cancellationToken);
                ValidateManifest(json);
                Directory.CreateDirectory(Path.GetDirectoryName(diskPath)!);
                await File.WriteAllTextAsync(diskPath, json, cancellationToken);
            }
            catch (Exception exception) when (
                exception is HttpRequestException
                or TaskCanceledException
                or IOException
            )
            {
                if (!File.Exists(diskPath))
                {
                    throw new TerminalUpdateUnavailableException(
                        "Sunucu güncelleme kaynağına ulaşamadı; internet bağlantısını denetleyin.",
                        exception
                    );
                }

                logger.LogWarning(
                    exception,
                    "Kasa güncelleme manifesti alınamadı; diskteki kopya kullanılıyor ({Slug}).",
                    slug
                );
                // The disk copy is not revalidated here; it was only written after passing
                // ValidateManifest.
                json = await File.ReadAllTextAsync(diskPath, cancellationToken);
            }

            _manifests[slug] = new CachedManifest(json, now);
            return json;
        }
        finally
        {
            _manifestGate.Release();
        }
    }

    public async Task<string> GetPackagePathAsync(
        string slug,
        string version,
        string fileName,
        CancellationToken cancellationToken
    )
    {
        // The cheap input checks run first, so a malformed request is rejected before any network
        // or disk access.
        if (!Products.TryGetValue(slug, out var product))
        {
            throw new FileNotFoundException("Bilinmeyen kasa ürünü.", slug);
        }

        if (!IsValidVersion(version))
        {
            throw new FileNotFoundException("Geçersiz sürüm.", version);
        }

        // The file name must match exactly, case included, which also limits the requested path to
        // the expected package name.
        var expectedFileName = string.Format(product.PackageNameFormat, version);
        if (!string.Equals(fileName, expectedFileName, StringComparison.Ordinal))
        {
            throw new FileNotFoundException("Geçersiz paket adı.", fileName);
        }

        var manifestJson = await GetManifestAsync(slug, cancellationToken);
        var release = SelectRelease(manifestJson, product, version)
            ?? throw new FileNotFoundException("Bu sürüm kasa manifestinde yok.", version);
        // The selected release's version, package, hash, size, profile and signature fields go to
        // the verifier before any cached or downloaded file is served.
        signatureVerifier.Verify(
            release.Version,
            release.Package,
            release.Sha256,
            release.SizeBytes,
            release.TargetProfile,
            release.Signature?.Algorithm,
            release.Signature?.KeyId,
            release.Signature?.Value
        );

        // The layout is cache root/slug/version/package name, the same version folders that
        // PruneOldVersions scans.
        var target = Path.Combine(_cacheDirectory, slug, version, expectedFileName);
        await _packageGate.WaitAsync(cancellationToken);
        try
        {
            // The size is compared first, so a file of the wrong length is never hashed; both
            // checks must pass for the cached file to be reused.
            if (File.Exists(target)
                && new FileInfo(target).Length == release.SizeBytes
                && string.Equals(
                    await HashAsync(target, cancellationToken),
                    release.Sha256,
                    StringComparison.OrdinalIgnoreCase
                ))
            {
                return target;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Downloads land in a sibling temporary file, and a leftover from an earlier attempt
            // is removed first.
            var temporary = target + ".download";
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }

            try
            {
                await DownloadAsync(slug, release.Package, temporary, cancellationToken);
                var actualSize = new FileInfo(temporary).Length;
                if (actualSize != release.SizeBytes)
                {
                    throw new InvalidDataException(
                        "Kasa paketinin boyutu doğrulanamadı."
                    );
                }

                var hash = await HashAsync(temporary, cancellationToken);
                // The comparison ignores case because HashAsync returns uppercase hex while the
                // manifest may list lowercase.
                if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "Kasa paketinin SHA-256 doğrulaması başarısız."
                    );
                }

                // File.Move without overwrite throws when the destination exists, so a stale or
                // corrupt target is deleted first.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(temporary, target);
            }
            catch (Exception exception) when (
                exception is HttpRequestException
                or TaskCanceledException
                or IOException
            )
            {
                throw new TerminalUpdateUnavailableException(
                    "Sunucu kasa güncelleme paketini indiremedi; internet bağlantısını denetleyin.",
                    exception
                );
            }
            finally
            {
                // This runs on success and failure alike; after a successful move the temporary
                // file no longer exists.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }

            // Pruning runs only after a fresh download, never when a cached package is reused.
            PruneOldVersions(slug, version);
            return target;
        }
        finally
        {
            _packageGate.Release();
        }
    }

    private async Task<string> FetchManifestAsync(string slug, CancellationToken cancellationToken)
    {
        var source = ResolveSource($"{slug}/update-manifest.json");
        if (source.Uri is not null)
        {
            var client = httpClientFactory.CreateClient("AlbetroUpdates");
            using var response = await client.GetAsync(source.Uri, cancellationToken);
            // A non-success status throws HttpRequestException, which GetManifestAsync treats as
            // an unreachable source.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        if (!File.Exists(source.Path))
        {
            throw new FileNotFoundException(
                "Kasa güncelleme manifesti bulunamadı.",
                source.Path
            );
        }
        return await File.ReadAllTextAsync(source.Path!, cancellationToken);
    }

    private async Task DownloadAsync(
        string slug,
        string package,
        string targetPath,
        CancellationToken cancellationToken
    )
    {
        var source = ResolveSource($"{slug}/{package}");
        if (source.Uri is not null)
        {
            var client = httpClientFactory.CreateClient("AlbetroUpdates");
            // ResponseHeadersRead streams the body to disk instead of buffering the whole package
            // in memory.
            using var response = await client.GetAsync(
                source.Uri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken
            );
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = File.Create(targetPath);
            await stream.CopyToAsync(output, cancellationToken);
            return;
        }

        if (!File.Exists(source.Path))
        {
            throw new FileNotFoundException("Kasa güncelleme paketi bulunamadı.", source.Path);
        }

        await using var input = File.OpenRead(source.Path!);
        await using var destination = File.Create(targetPath);
        await input.CopyToAsync(destination, cancellationToken);
    }

    /// <summary>
    /// Precedence: TerminalBaseUrl, then a base derived from ManifestSource, then the built-in
    /// HTTPS host.
    /// </summary>
    private ResolvedSource ResolveSource(string relativePath)
    {
        var baseValue = configuration["Update:TerminalBaseUrl"]?.Trim();
        if (string.IsNullOrWhiteSpace(baseValue))
        {
            var manifestSource = configuration["Update:ManifestSource"]?.Trim();
            if (!string.IsNullOrWhiteSpace(manifestSource)
                && Uri.TryCreate(manifestSource, UriKind.Absolute, out var manifestUri)
                && manifestUri.Scheme is "https" or "http")
            {
                baseValue = manifestUri.GetLeftPart(UriPartial.Authority);
            }
            else if (!string.IsNullOrWhiteSpace(manifestSource))
            {
                baseValue = Path.GetDirectoryName(
                    Path.GetDirectoryName(Path.GetFullPath(manifestSource))
                );
            }
        }

        baseValue = string.IsNullOrWhiteSpace(baseValue)
            ? "https://updates.albetro.com"
            : baseValue;
        if (Uri.TryCreate(baseValue, UriKind.Absolute, out var baseUri)
            && baseUri.Scheme is "https" or "http")
        {
            if (!baseUri.AbsoluteUri.EndsWith('/'))
            {
                baseUri = new Uri(baseUri.AbsoluteUri + "/");
            }
            return new ResolvedSource(new Uri(baseUri, relativePath), null);
        }

        // Any value that is not an HTTP or HTTPS URL is treated as a directory, with the URL-style
        // separators converted.
        return new ResolvedSource(
            null,
            Path.GetFullPath(
                Path.Combine(baseValue, relativePath.Replace('/', Path.DirectorySeparatorChar))
            )
        );
    }

    /// <summary>
    /// Only the schema is checked here; release entries are filtered per request by SelectRelease.
    /// </summary>
    private static void ValidateManifest(string json)
    {
        var manifest = JsonSerializer.Deserialize<RelayManifest>(json, JsonOptions)
            ?? throw new InvalidDataException("Kasa güncelleme manifesti çözümlenemedi.");
        if (manifest.SchemaVersion != SupportedManifestSchema)
        {
            throw new InvalidDataException(
                $"Desteklenmeyen kasa manifesti: {manifest.SchemaVersion}."
            );
        }
    }

    /// <summary>
    /// The first release with the exact version, matching profile, "Patch" type, a positive size
    /// and a 64-character hex SHA-256 wins; Channel is not considered.
    /// </summary>
    private static RelayRelease? SelectRelease(
        string json,
        TerminalProduct product,
        string version
    )
    {
        var manifest = JsonSerializer.Deserialize<RelayManifest>(json, JsonOptions);
        return (manifest?.Releases ?? [])
            .FirstOrDefault(release =>
                string.Equals(release.Version, version, StringComparison.Ordinal)
                && string.Equals(release.TargetProfile, product.TargetProfile, StringComparison.Ordinal)
                && string.Equals(release.PackageType, "Patch", StringComparison.Ordinal)
                && release.SizeBytes > 0
                && release.Sha256.Length == 64
                && release.Sha256.All(Uri.IsHexDigit));
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(
            stream,
            cancellationToken
        );
        // Convert.ToHexString yields 64 uppercase hex characters for the 32-byte digest.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// "1.10.0" passes, while "1.2", "1.2.3-beta" and "1234567.0.0" fail; the six-digit limit keeps
    /// each part within int range for Version.
    /// </summary>
    private static bool IsValidVersion(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Split('.', StringSplitOptions.None) is { Length: 3 } parts
        && parts.All(part => part.Length is > 0 and <= 6 && part.All(char.IsAsciiDigit));

    private static Version ParseVersion(string value)
    {
        // Folders reaching here have passed IsValidVersion, so the fallback is not expected to
        // apply; parsing gives numeric order, putting 1.10.0 above 1.9.0.
        return Version.TryParse(value, out var version) ? version : new Version(0, 0, 0);
    }

    /// <summary>
    /// Keeps the two highest version folders plus keepVersion; for 1.0.0 to 1.3.0 with keepVersion
    /// 1.0.0, only 1.1.0 is deleted.
    /// </summary>
    private void PruneOldVersions(string slug, string keepVersion)
    {
        try
        {
            var slugRoot = Path.Combine(_cacheDirectory, slug);
            var versions = Directory.GetDirectories(slugRoot)
                .Where(path => IsValidVersion(Path.GetFileName(path)))
                .OrderByDescending(path => ParseVersion(Path.GetFileName(path)))
                .ToArray();
            foreach (var path in versions.Skip(2))
            {
                if (!string.Equals(
                    Path.GetFileName(path),
                    keepVersion,
                    StringComparison.Ordinal))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(
                exception,
                "Eski kasa paketleri temizlenemedi ({Slug}).",
                slug
            );
        }
    }
}
