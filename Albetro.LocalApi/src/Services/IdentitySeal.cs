using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Seals guest identity details at rest on a cloud image: the document number and the parents'
/// names and birth place of <see cref="ReservationGuest"/> are stored encrypted with the image's
/// identity key, and are plain again for the code reading them through EF and for the peer that
/// receives them through replication.
/// </summary>
/// <remarks>
/// Sealing is deterministic (the nonce is derived from the value), so equal values give equal
/// sealed text and equality lookups such as a document-number match still work in SQL. A value
/// without the seal prefix is read as it is, so rows written before sealing stay readable.
/// </remarks>
public sealed class IdentitySeal
{
    private const string Table = "reservation_guests";
    private const string Prefix = "seal1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly string[] Columns =
    [
        nameof(ReservationGuest.DocumentNumber),
        nameof(ReservationGuest.FatherName),
        nameof(ReservationGuest.MotherName),
        nameof(ReservationGuest.BirthPlace),
    ];

    /// <summary>
    /// Sealed text is longer than the plain limits of these columns, so they are widened to text
    /// before the image reads or writes any row. The EF model keeps its lengths, so migrations see
    /// no change.
    /// </summary>
    public static readonly string ColumnsSql =
        $"ALTER TABLE albetro.{Table} "
        + string.Join(", ", Columns.Select(column => $"ALTER COLUMN \"{column}\" TYPE text"))
        + ";";

    private readonly byte[] _encryptionKey;
    private readonly byte[] _nonceKey;

    private IdentitySeal(byte[] key)
    {
        _encryptionKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, info: "albetro-identity-seal-encryption"u8.ToArray());
        _nonceKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, info: "albetro-identity-seal-nonce"u8.ToArray());
    }

    /// <summary>Reads the image's identity key: at least 32 bytes, written as Base64.</summary>
    public static IdentitySeal FromFile(string path)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException($"Kimlik anahtarı dosyası bulunamadı: {path}");
        byte[] key;
        try
        {
            key = Convert.FromBase64String(File.ReadAllText(path).Trim());
        }
        catch (FormatException)
        {
            throw new InvalidOperationException($"Kimlik anahtarı dosyası okunamadı: {path}");
        }
        if (key.Length < 32)
            throw new InvalidOperationException($"Kimlik anahtarı en az 32 bayt olmalıdır: {path}");
        return new IdentitySeal(key);
    }

    /// <summary>Runs last in OnModelCreating: the identity columns convert through the seal.</summary>
    public void ApplyTo(ModelBuilder modelBuilder)
    {
        var converter = new ValueConverter<string, string>(value => Seal(value), value => Unseal(value));
        var guest = modelBuilder.Entity<ReservationGuest>();
        foreach (var column in Columns)
            guest.Property(column).HasConversion(converter);
    }

    /// <summary>Seals the identity columns of incoming guest rows before they are applied.</summary>
    public IReadOnlyList<ReplicationChange> SealRows(IReadOnlyList<ReplicationChange> changes) =>
        Rewrite(changes, Seal);

    /// <summary>Opens the identity columns of outgoing guest rows before they leave the image.</summary>
    public IReadOnlyList<ReplicationChange> UnsealRows(IReadOnlyList<ReplicationChange> changes) =>
        Rewrite(changes, Unseal);

    private static IReadOnlyList<ReplicationChange> Rewrite(
        IReadOnlyList<ReplicationChange> changes, Func<string, string> convert)
    {
        if (!changes.Any(change => change.Table == Table && change.Data is not null))
            return changes;
        var result = new List<ReplicationChange>(changes.Count);
        foreach (var change in changes)
        {
            if (change.Table != Table || change.Data is not { ValueKind: JsonValueKind.Object } data)
            {
                result.Add(change);
                continue;
            }
            var row = JsonNode.Parse(data.GetRawText())!.AsObject();
            foreach (var column in Columns)
            {
                if (row[column] is JsonValue value && value.TryGetValue<string>(out var text))
                    row[column] = convert(text);
            }
            result.Add(change with { Data = JsonSerializer.SerializeToElement(row) });
        }
        return result;
    }

    private string Seal(string value)
    {
        if (value.StartsWith(Prefix, StringComparison.Ordinal))
            return value;
        var plain = Encoding.UTF8.GetBytes(value);
        var output = new byte[NonceSize + plain.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        HMACSHA256.HashData(_nonceKey, plain).AsSpan(0, NonceSize).CopyTo(nonce);
        using var aes = new AesGcm(_encryptionKey, TagSize);
        aes.Encrypt(nonce, plain, output.AsSpan(NonceSize, plain.Length), output.AsSpan(NonceSize + plain.Length));
        return Prefix + Convert.ToBase64String(output);
    }

    private string Unseal(string value)
    {
        if (!value.StartsWith(Prefix, StringComparison.Ordinal))
            return value;
        var sealedBytes = Convert.FromBase64String(value[Prefix.Length..]);
        var length = sealedBytes.Length - NonceSize - TagSize;
        var plain = new byte[length];
        using var aes = new AesGcm(_encryptionKey, TagSize);
        aes.Decrypt(sealedBytes.AsSpan(0, NonceSize), sealedBytes.AsSpan(NonceSize, length),
            sealedBytes.AsSpan(NonceSize + length), plain);
        return Encoding.UTF8.GetString(plain);
    }
}

/// <summary>
/// A sealed context has its own model: the seal's converters must not leak into a context built
/// without one, nor be missing from one built with one.
/// </summary>
public static class IdentitySealOptions
{
    public static DbContextOptionsBuilder UseIdentitySeal(DbContextOptionsBuilder options) =>
        options.ReplaceService<IModelCacheKeyFactory, SealedModelCacheKeyFactory>();

    internal sealed class SealedModelCacheKeyFactory : IModelCacheKeyFactory
    {
        public object Create(DbContext context, bool designTime) =>
            (context.GetType(), (context as AlbetroDbContext)?.Seal is not null, designTime);
    }
}
