/*
 * Defines a binary relay message: a 4-byte big-endian header length, then a UTF-8 JSON header,
 * then a raw body. Encode writes that layout and Decode reads it back, checking the header length
 * and requiring a non-empty Type. RelayHeader holds the request, response and subscription fields,
 * and null fields are left out of the JSON. RelayTopic names the topic strings.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Albetro.Relay;

public sealed class RelayProtocolException(string message) : Exception(message);

public sealed record RelayFrame(RelayHeader Header, ReadOnlyMemory<byte> Body)
{
    public const int MaxHeaderBytes = 64 * 1024;
    public const int MaxRequestBodyBytes = 1024 * 1024;
    public const int MaxResponseBodyBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Whole-message limit is the header limit plus the 4-byte length prefix plus the body limit:
    /// 65536 + 4 + 1048576 = 1114116 bytes.
    /// </summary>
    public const int MaxRequestMessageBytes = MaxHeaderBytes + 4 + MaxRequestBodyBytes;
    /// <summary>
    /// Same sum with the larger body limit: 65536 + 4 + 8388608 = 8454148 bytes.
    /// </summary>
    public const int MaxResponseMessageBytes = MaxHeaderBytes + 4 + MaxResponseBodyBytes;
    public const int Unbounded = int.MaxValue;
    public const int LargeReplicationBodyBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so RelayHeader.Type is
    /// written and read as "type".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public RelayFrame(RelayHeader header)
        : this(header, ReadOnlyMemory<byte>.Empty) { }

    public byte[] Encode()
    {
        var header = JsonSerializer.SerializeToUtf8Bytes(Header, JsonOptions);
        // Checked before the message buffer is allocated, so an oversized header never gets a
        // buffer.
        if (header.Length > MaxHeaderBytes)
            throw new RelayProtocolException("İleti başlığı çok büyük.");
        // Example: a 10-byte header and a 5-byte body give a 19-byte array, with the header at
        // offset 4 and the body at offset 14.
        var message = new byte[4 + header.Length + Body.Length];
        BinaryPrimitives.WriteInt32BigEndian(message, header.Length);
        header.CopyTo(message, 4);
        Body.Span.CopyTo(message.AsSpan(4 + header.Length));
        return message;
    }

    public static RelayFrame Decode(ReadOnlyMemory<byte> message)
    {
        if (message.Length < 4)
            throw new RelayProtocolException("İleti eksik.");
        var headerLength = BinaryPrimitives.ReadInt32BigEndian(message.Span);
        // A length of zero, a negative length (first byte 0x80 or above), a length over 64 KiB or
        // a length past the end of the message is rejected. A header that fills the rest of the
        // message leaves an empty body.
        if (headerLength is <= 0 or > MaxHeaderBytes || headerLength > message.Length - 4)
            throw new RelayProtocolException("İleti başlığının uzunluğu geçersiz.");
        RelayHeader? header;
        try
        {
            header = JsonSerializer.Deserialize<RelayHeader>(message.Span.Slice(4, headerLength), JsonOptions);
        }
        catch (JsonException)
        {
            throw new RelayProtocolException("İleti başlığı okunamadı.");
        }
        // JSON "null" deserializes to null, and a header with no type keeps the default "", so
        // both are rejected here.
        if (header is null || string.IsNullOrEmpty(header.Type))
            throw new RelayProtocolException("İleti türü yok.");
        // Slicing ReadOnlyMemory does not copy, so the body shares the caller's buffer.
        return new RelayFrame(header, message[(4 + headerLength)..]);
    }

    /// <summary>
    /// Builds a response frame whose JSON body has only the "error" and "message" fields. The
    /// Content-Type lookup ignores case.
    /// </summary>
    public static RelayFrame ErrorResponse(
        string? id,
        int status,
        string error,
        string message
    ) => new(
        new RelayHeader
        {
            Type = "response",
            Id = id,
            Status = status,
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Content-Type"] = "application/json; charset=utf-8",
            },
        },
        JsonSerializer.SerializeToUtf8Bytes(new { error, message }, JsonOptions)
    );
}

public sealed record RelayHeader
{
    public string Type { get; init; } = "";
    public string? Id { get; init; }
    public string? Method { get; init; }
    public string? Path { get; init; }
    public string? Query { get; init; }
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
    public string? ClientIp { get; init; }
    public int? TimeoutMs { get; init; }
    public int? Status { get; init; }
    public string? ServerVersion { get; init; }
    public IReadOnlyList<string>? Capabilities { get; init; }
    public string? Topic { get; init; }
    public RelayWebUser? WebUser { get; init; }
    public Guid? LocalBusinessId { get; init; }
    public bool? Replication { get; init; }
    public RelayRoomGuest? RoomGuest { get; init; }
}

public sealed record RelayRoomGuest(
    string RoomCode,
    Guid? ReservationId = null,
    Guid? GuestId = null
);

public sealed record RelayWebUser(
    string Email,
    string Role,
    string? Name = null,
    string? Surface = null
);

public static class RelayTopic
{
    public const string MenuChanges = "menu-changes";
    public const string CloudActive = "cloud-active";
    public const string CloudStandby = "cloud-standby";
    public const string Checks = "checks";
    public const string Kitchen = "kitchen";
    public const string Stock = "stock";
    public const string Catalog = "catalog";
    public const string Settings = "settings";
    public const string Accommodation = "accommodation";
    public const string Server = "server";

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive. The set holds six topics and leaves out
    /// menu-changes, cloud-active, cloud-standby and server.
    /// </summary>
    public static IReadOnlySet<string> ChangeTopics { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Checks,
            Kitchen,
            Stock,
            Catalog,
            Settings,
            Accommodation,
        };
}
