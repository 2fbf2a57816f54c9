/*
 * Builds and parses the GMP-3 frames exchanged with the EFT-POS. Pairing and simple commands use
 * plain TLV bodies. Payment frames are encrypted and HMAC-checked. Payment builders write TLV
 * groups through Gmp3TlvWriter and then append a validation group holding an HMAC over the bytes
 * written so far. They then encrypt the whole body with the security context and wrap it in a
 * Gmp3Frame addressed by terminal serial. Parsers reverse this: decrypt, parse, rebuild the TLV
 * without the validation group and check the HMAC before any field is read.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Albetro.LocalApi.Services.Gmp3.Models;

namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>GMP-3 ödeme cevabından çözülen işlem sonucu.</summary>
public sealed record Gmp3PaymentResult
{
    /// <summary>İşlem onaylandı mı. Hem sunucu kabul kodu onayı, hem EFT-POS sonuç bayrağı
    /// onayı ("Sonuç halledildi") sayılır.</summary>
    public required bool Approved { get; init; }
    /// <summary>
    /// ParsePaymentResponse sets this to "??" when the response has no server code, so approval
    /// then depends only on the result flag.
    /// </summary>
    public required string ServerResponseCode { get; init; }
    public string? EmvResponseCode { get; init; }
    public string? ResultMessage { get; init; }
    public string? AuthCode { get; init; }
    public string? Stan { get; init; }
    public string? BatchNo { get; init; }
    public string? MaskedPan { get; init; }
    public int SequenceNo { get; init; }
    public long AmountKurus { get; init; }

    /// <summary>
    /// Builds a short readable line. Approval text adds the auth code and STAN only when present,
    /// and rejection text adds the result message only when present. For example, code "05" with
    /// message "X" gives "RET (kod 05: X)".
    /// </summary>
    public string Summary =>
        Approved
            ? $"ONAY (kod {ServerResponseCode}{(AuthCode is null ? "" : ", auth " + AuthCode)}{(Stan is null ? "" : ", STAN " + Stan)})"
            : $"RET (kod {ServerResponseCode}{(ResultMessage is null ? "" : ": " + ResultMessage)})";
}

public static class Gmp3Messages
{
    // ---------- Eşleme ----------

    public static Gmp3Frame BuildInitRequest(string terminalSerial, string brand, string model, string version, byte[] dhPublic, byte[] random)
    {
        // Pairing fields go unencrypted inside a single pairing group, and the caller supplies the
        // DH public value and random bytes.
        var w = new Gmp3TlvWriter();
        w.Group(Gmp3Protocol.Tag.PairingGroup, t =>
        {
            t.Field(Gmp3Protocol.Tag.Brand, Ascii(brand));
            t.Field(Gmp3Protocol.Tag.Model, Ascii(model));
            t.Field(Gmp3Protocol.Tag.Serial, Ascii(version));
            t.Field(Gmp3Protocol.Tag.RandomIv, random);
            t.Field(Gmp3Protocol.Tag.DhPublic, dhPublic);
        });
        return new Gmp3Frame(Gmp3Frame.SerialFromText(terminalSerial), Gmp3Protocol.MessageType.InitRequest, w.ToArray());
    }

    public static Gmp3Frame BuildKeyExchangeResponse(string terminalSerial, byte[] messageType, byte[] dhPublic, byte[] random)
    {
        // The message type is passed in rather than fixed, so the same DH-public and random body
        // can go out under whichever response type the caller needs.
        var w = new Gmp3TlvWriter();
        w.Group(Gmp3Protocol.Tag.PairingGroup, t =>
        {
            t.Field(Gmp3Protocol.Tag.DhPublic, dhPublic);
            t.Field(Gmp3Protocol.Tag.RandomIv, random);
        });
        return new Gmp3Frame(Gmp3Frame.SerialFromText(terminalSerial), messageType, w.ToArray());
    }

    /// <summary>ECHO, BANK-SELECT ve KEYREQUEST gibi içeriksiz istekler için.</summary>
    public static Gmp3Frame BuildSimpleFrame(string terminalSerial, byte[] messageType) =>
        new Gmp3Frame(Gmp3Frame.SerialFromText(terminalSerial), messageType, Array.Empty<byte>());

    public static (byte[] dhPublic, byte[] random) ReadPairingKeyMaterial(Gmp3Frame frame)
    {
        // Pairing frames are not encrypted, so the body is parsed directly. A missing DH value or
        // random field throws InvalidDataException instead of returning partial key material.
        var tlv = Gmp3TlvReader.Parse(frame.Body);
        var dh = Gmp3TlvReader.Find(tlv, Gmp3Protocol.Tag.DhPublic)?.Value
                 ?? throw new InvalidDataException("Eşleşme mesajında DH açık değeri yok.");
        var random = Gmp3TlvReader.Find(tlv, Gmp3Protocol.Tag.RandomIv)?.Value
                     ?? throw new InvalidDataException("Eşleşme mesajında rastsal sayı yok.");
        return (dh, random);
    }

    // ---------- Ödeme isteği ----------

    public static Gmp3Frame BuildPaymentRequest(string terminalSerial, Gmp3PaymentRequest request, Gmp3SecurityContext security)
    {
        var w = new Gmp3TlvWriter();
        // The transaction group carries the sequence number plus the local date and time taken
        // from request.LocalTime.
        WriteTransactionGroup(w, request.SequenceNo, request.LocalTime);
        w.Group(Gmp3Protocol.Tag.BankingGroup, banking =>
        {
            // Merchant and terminal IDs are left out entirely when null or empty, so no
            // zero-length field is written for them.
            if (!string.IsNullOrEmpty(request.MerchantId))
                banking.Field(Gmp3Protocol.Tag.MerchantId, Ascii(request.MerchantId));
            if (!string.IsNullOrEmpty(request.TerminalId))
                banking.Field(Gmp3Protocol.Tag.TerminalId, Ascii(request.TerminalId));
            // Transaction type, installment count and decimal places are each written as one byte.
            // The currency is written as two big-endian bytes and the amount as six big-endian
            // bytes.
            banking.Field(Gmp3Protocol.Tag.TxnType, [request.TxnType]);
            banking.Field(Gmp3Protocol.Tag.Installment, [request.Installment]);
            banking.Field(Gmp3Protocol.Tag.CurrencyCode, UInt16Be(request.CurrencyCode));
            banking.Field(Gmp3Protocol.Tag.DecimalPlaces, [request.DecimalPlaces]);
            banking.Field(Gmp3Protocol.Tag.TotalAmount, Amount6(request.AmountKurus));
        });
        // The HMAC has to be appended after every other group and before encryption. It covers
        // exactly the bytes written so far, which is what StripValidationGroup rebuilds on the
        // receiving side.
        AppendHmacGroup(w, security);
        return Financial(terminalSerial, Gmp3Protocol.MessageType.PaymentRequest, w.ToArray(), security);
    }

    public static (int sequenceNo, long amount, int currencyCode) ParsePaymentRequest(Gmp3Frame frame, Gmp3SecurityContext security)
    {
        var tlv = ReadFinancialTlv(frame, security);
        var currencyField = Gmp3TlvReader.Find(tlv, Gmp3Protocol.Tag.CurrencyCode);
        // The currency is taken only when the field is exactly two bytes. Any other length, or an
        // absent field, returns 949.
        var currency = currencyField is { Value.Length: 2 } ? BinaryPrimitives.ReadUInt16BigEndian(currencyField.Value) : (ushort)949;
        return (FindSeq(tlv), FindAmount(tlv), currency);
    }

    // ---------- Cevap ----------

    public static Gmp3PaymentResult ParsePaymentResponse(Gmp3Frame frame, Gmp3SecurityContext security)
    {
        var tlv = ReadFinancialTlv(frame, security);
        var server = FindText(tlv, Gmp3Protocol.Tag.ServerResponseCode) ?? "??";
        var emv = FindText(tlv, Gmp3Protocol.Tag.EmvResponseCode);
        var flags = Gmp3TlvReader.Find(tlv, Gmp3Protocol.Tag.ResultFlags);
        // Approval comes from either the server code or the first result-flag byte, as decided in
        // IsApproved.
        var approved = IsApproved(server, flags?.Value);
        return new Gmp3PaymentResult
        {
            Approved = approved,
            ServerResponseCode = server,
            EmvResponseCode = emv,
            ResultMessage = FindText(tlv, Gmp3Protocol.Tag.ResultMessage),
            AuthCode = FindText(tlv, Gmp3Protocol.Tag.AuthCode),
            Stan = FindText(tlv, Gmp3Protocol.Tag.Stan),
            BatchNo = FindText(tlv, Gmp3Protocol.Tag.BatchNo),
            MaskedPan = FindText(tlv, Gmp3Protocol.Tag.MaskedPan),
            SequenceNo = FindSeq(tlv),
            AmountKurus = FindAmount(tlv),
        };
    }

    /// <summary>Ödeme cevabı çerçevesini HMAC'lı ve şifreli olarak üretir.</summary>
    public static Gmp3Frame BuildPaymentResponse(
        string terminalSerial, int sequenceNo, long amountKurus, bool approve,
        string serverResponseCode, string? resultMessage, string? authCode, string? stan, string? batchNo, string? maskedPan,
        Gmp3SecurityContext security)
    {
        var w = new Gmp3TlvWriter();
        w.Group(Gmp3Protocol.Tag.TransactionGroup, tx =>
        {
            // Unlike the request, the response's transaction group carries only the sequence
            // number, with no date or time.
            tx.Field(Gmp3Protocol.Tag.SequenceNo, UInt24Be(sequenceNo));
        });
        w.Group(Gmp3Protocol.Tag.BankingGroup, banking =>
        {
            banking.Field(Gmp3Protocol.Tag.ServerResponseCode, Ascii(serverResponseCode));
            // The EMV code and result flags both follow approve: true gives "00" and [1, 0], false
            // gives "05" and [0, 0]. As a result, IsApproved on the reading side sees flag 1
            // exactly when approve was true.
            banking.Field(Gmp3Protocol.Tag.EmvResponseCode, Ascii(approve ? "00" : "05"));
            banking.Field(Gmp3Protocol.Tag.ResultFlags, [(byte)(approve ? 1 : 0), 0]);
            banking.Field(Gmp3Protocol.Tag.TotalAmount, Amount6(amountKurus));
            // Optional text fields are written only when non-null, so an empty string still
            // produces a zero-length field.
            if (resultMessage is not null) banking.Field(Gmp3Protocol.Tag.ResultMessage, Ascii(resultMessage));
            if (authCode is not null) banking.Field(Gmp3Protocol.Tag.AuthCode, Ascii(authCode));
            if (stan is not null) banking.Field(Gmp3Protocol.Tag.Stan, Ascii(stan));
            if (batchNo is not null) banking.Field(Gmp3Protocol.Tag.BatchNo, Ascii(batchNo));
            if (maskedPan is not null) banking.Field(Gmp3Protocol.Tag.MaskedPan, Ascii(maskedPan));
        });
        AppendHmacGroup(w, security);
        return Financial(terminalSerial, Gmp3Protocol.MessageType.PaymentResponse, w.ToArray(), security);
    }

    // ---------- Yardımcılar ----------

    private static Gmp3Frame Financial(string terminalSerial, byte[] messageType, byte[] plaintextTlv, Gmp3SecurityContext security)
    {
        // The entire plaintext, validation group included, is encrypted as one body.
        var cipher = security.EncryptWithIv(plaintextTlv);
        return new Gmp3Frame(Gmp3Frame.SerialFromText(terminalSerial), messageType, cipher);
    }

    private static IReadOnlyList<Gmp3TlvNode> ReadFinancialTlv(Gmp3Frame frame, Gmp3SecurityContext security)
    {
        // The steps run in this order because the HMAC is computed over plaintext: decrypt, parse,
        // find the HMAC, rebuild without the validation group, then verify. A missing HMAC or a
        // mismatch throws InvalidDataException, so callers never get unverified fields.
        var plain = security.DecryptWithIv(frame.Body);
        var tlv = Gmp3TlvReader.Parse(plain);
        // HMAC, "Doğrulama" grubunun (0xDF6F) içindeki 0xDFEF0F alanıdır.
        var hmacNode = Gmp3TlvReader.Find(tlv, Gmp3Protocol.Tag.Hmac)
                       ?? throw new InvalidDataException("GMP-3 finansal mesajda HMAC alanı yok.");
        var stripped = StripValidationGroup(plain);
        if (!security.VerifyHmac(stripped, hmacNode.Value))
            throw new InvalidDataException("GMP-3 finansal mesaj HMAC doğrulaması başarısız.");
        return tlv;
    }

    private static void AppendHmacGroup(Gmp3TlvWriter writer, Gmp3SecurityContext security)
    {
        // This snapshot is everything written before the validation group, and it is exactly what
        // the HMAC covers.
        var body = writer.ToArray();
        var hmac = security.ComputeHmac(body);
        writer.Group(Gmp3Protocol.Tag.ValidationGroup, v => v.Field(Gmp3Protocol.Tag.Hmac, hmac));
    }

    /// <summary>HMAC, doğrulama grubu (0xDF6F) eklenmeden önceki TLV üzerinden hesaplanır. Bu yüzden
    /// o grup dışarıda bırakılıp kalan düğümler yeniden yazılır.</summary>
    private static byte[] StripValidationGroup(byte[] plaintext)
    {
        // Only top-level nodes carrying the validation-group tag are dropped. Every other node is
        // re-encoded, so verification depends on the writer reproducing the sender's bytes
        // exactly.
        var nodes = Gmp3TlvReader.Parse(plaintext);
        var w = new Gmp3TlvWriter();
        foreach (var n in nodes)
        {
            if (n.TagEquals(Gmp3Protocol.Tag.ValidationGroup)) continue;
            RewriteNode(w, n);
        }
        return w.ToArray();
    }

    private static void RewriteNode(Gmp3TlvWriter writer, Gmp3TlvNode node)
    {
        // A node with children is rewritten as a group, recursing into each child. Any node
        // without children is written back as a field with its raw value.
        if (node.Children.Count > 0)
        {
            writer.Group(node.Tag, inner =>
            {
                foreach (var child in node.Children) RewriteNode(inner, child);
            });
            return;
        }
        writer.Field(node.Tag, node.Value);
    }

    private static void WriteTransactionGroup(Gmp3TlvWriter writer, int sequenceNo, DateTimeOffset ts)
    {
        writer.Group(Gmp3Protocol.Tag.TransactionGroup, tx =>
        {
            tx.Field(Gmp3Protocol.Tag.SequenceNo, UInt24Be(sequenceNo));
            // The date is three bytes: two-digit year from Year % 100, then month and day. The
            // time is hour, minute and second. All of them come from the offset's own clock
            // fields, not from a UTC conversion.
            tx.Field(Gmp3Protocol.Tag.LocalDate, [(byte)(ts.Year % 100), (byte)ts.Month, (byte)ts.Day]);
            tx.Field(Gmp3Protocol.Tag.LocalTime, [(byte)ts.Hour, (byte)ts.Minute, (byte)ts.Second]);
        });
    }

    private static bool IsApproved(string serverCode, byte[]? flags)
    {
        // Either form of the all-zero server code approves outright. For example, server "05" with
        // flags [1, 0] still counts as approved, while "05" with flags absent or empty does not.
        if (serverCode is "00" or "0000") return true;
        // Sunucu kodu onay değilse, sonuç bayrağının (0xDFEE24) ilk baytı 1 ise işlem onaylı sayılır.
        return flags is { Length: >= 1 } && flags[0] == 1;
    }

    private static string? FindText(IReadOnlyList<Gmp3TlvNode> nodes, byte[] tag)
    {
        // Returns null when the tag is absent. A non-empty, all-printable value (0x20 to 0x7E)
        // decodes as ASCII; anything else becomes uppercase hex. For example, bytes 01 AB give
        // "01AB", and an empty value gives an empty string.
        var n = Gmp3TlvReader.Find(nodes, tag);
        if (n is null) return null;
        // Metin alanların tamamı basılabilir ASCII; değilse elimizde onaltılık gösterim var.
        return IsPrintable(n.Value) ? Encoding.ASCII.GetString(n.Value) : Convert.ToHexString(n.Value);
    }

    private static int FindSeq(IReadOnlyList<Gmp3TlvNode> nodes)
    {
        var n = Gmp3TlvReader.Find(nodes, Gmp3Protocol.Tag.SequenceNo);
        // Only a value of exactly three bytes is read, big-endian; for example, 00 01 02 gives
        // 258. Any other length, or a missing field, gives 0.
        return n is { Value.Length: 3 } ? (n.Value[0] << 16) | (n.Value[1] << 8) | n.Value[2] : 0;
    }

    private static long FindAmount(IReadOnlyList<Gmp3TlvNode> nodes)
    {
        var n = Gmp3TlvReader.Find(nodes, Gmp3Protocol.Tag.TotalAmount);
        if (n is null) return 0;
        // A value of any length is folded big-endian. For example, the six bytes 00 00 00 00 30 39
        // give 12345, and a missing field or empty value gives 0.
        long value = 0;
        foreach (var b in n.Value) value = (value << 8) | b;
        return value;
    }

    private static bool IsPrintable(byte[] value) =>
        value.Length > 0 && Array.TrueForAll(value, b => b >= 0x20 && b < 0x7F);

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private static byte[] UInt16Be(int value)
    {
        var b = new byte[2];
        // The cast keeps only the low 16 bits of value.
        BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value);
        return b;
    }

    /// <summary>
    /// Keeps the low 24 bits in big-endian order and drops higher bits; for example, 0x010203
    /// becomes 01 02 03.
    /// </summary>
    private static byte[] UInt24Be(int value) => [(byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF)];

    private static byte[] Amount6(long kurus)
    {
        var b = new byte[6];
        // Fills from the last byte backwards, so the amount comes out big-endian and any bits
        // above 48 are dropped. For example, 150000 (0x0249F0) becomes 00 00 00 02 49 F0.
        for (var i = 5; i >= 0; i--) { b[i] = (byte)(kurus & 0xFF); kurus >>= 8; }
        return b;
    }
}
