/*
 * Holds the GMP-3 constants shared by the framing and message code. These are the control bytes,
 * physical-layer limits, an XOR checksum, the three-byte message-type codes with a lookup that
 * names them, and the TLV tags used to build and read message bodies. Group tags are two bytes and
 * field tags three, and Gmp3Messages nests fields inside groups using them. The byte arrays are
 * single shared static instances, so callers must treat them as read-only.
 */
namespace Albetro.LocalApi.Services.Gmp3;

/// <summary>
/// GMP-3 protokol sabitleri: kontrol baytları, fiziksel katman ayarları, mesaj tipleri ve TLV etiketleri.
/// </summary>
public static class Gmp3Protocol
{
    public const byte Stx = 0x02;
    public const byte Etx = 0x03;
    public const byte Ack = 0x06;
    public const byte Nak = 0x15;

    /// <summary>
    /// Sets the physical-layer limits: a timeout in milliseconds (3000 is three seconds), a retry
    /// count and a maximum packet size.
    /// </summary>
    public const int PhysicalTimeoutMs = 3000;
    public const int PhysicalRetryCount = 3;
    public const int MaxPacketSize = 8192;

    /// <summary>Verilen baytların XOR ile hesaplanan LRC'si.</summary>
    public static byte Lrc(ReadOnlySpan<byte> data)
    {
        // XORs every byte starting from zero. An empty span gives 0, and 01 02 04 gives 07. Byte
        // order does not change the result.
        byte acc = 0;
        foreach (var b in data) acc ^= b;
        return acc;
    }

    public const int TerminalSerialLength = 12;

    public static class MessageType
    {
        /// <summary>
        /// Each request and its response share the first and last bytes and differ only in the
        /// middle byte: 0x8A for requests and 0x8E for responses.
        /// </summary>
        public static readonly byte[] InitRequest = [0xFF, 0x8A, 0x60];
        public static readonly byte[] InitResponse = [0xFF, 0x8E, 0x60];
        public static readonly byte[] KeyReqRequest = [0xFF, 0x8A, 0x62];
        public static readonly byte[] KeyReqResponse = [0xFF, 0x8E, 0x62];
        public static readonly byte[] CloseRequest = [0xFF, 0x8A, 0x63];
        public static readonly byte[] CloseResponse = [0xFF, 0x8E, 0x63];
        public static readonly byte[] EchoRequest = [0xFF, 0x8A, 0x64];
        public static readonly byte[] EchoResponse = [0xFF, 0x8E, 0x64];
        public static readonly byte[] BankSelectRequest = [0xFF, 0x8A, 0x71];
        public static readonly byte[] BankSelectResponse = [0xFF, 0x8E, 0x71];
        public static readonly byte[] PaymentRequest = [0xFF, 0x8A, 0x72];
        public static readonly byte[] PaymentResponse = [0xFF, 0x8E, 0x72];
        public static readonly byte[] VoidRequest = [0xFF, 0x8A, 0x77];
        public static readonly byte[] VoidResponse = [0xFF, 0x8E, 0x77];
        public static readonly byte[] RefundRequest = [0xFF, 0x8A, 0x78];
        public static readonly byte[] RefundResponse = [0xFF, 0x8E, 0x78];

        public static string Describe(ReadOnlySpan<byte> type)
        {
            if (type.Length != 3) return "?";
            // Packs the three bytes big-endian into one integer so they can be matched against
            // constants. Any other length returns "?", and an unknown code is shown as six hex
            // digits; for example, FF 8A 99 gives "0xFF8A99".
            var key = (type[0] << 16) | (type[1] << 8) | type[2];
            return key switch
            {
                0xFF8A60 => "INIT", 0xFF8E60 => "INIT-RESP",
                0xFF8A62 => "KEYREQ", 0xFF8E62 => "KEYREQ-RESP",
                0xFF8A63 => "CLOSE", 0xFF8E63 => "CLOSE-RESP",
                0xFF8A64 => "ECHO", 0xFF8E64 => "ECHO-RESP",
                0xFF8A71 => "BANK-SELECT", 0xFF8E71 => "BANK-SELECT-RESP",
                0xFF8A72 => "PAYMENT", 0xFF8E72 => "PAYMENT-RESP",
                0xFF8A77 => "VOID", 0xFF8E77 => "VOID-RESP",
                0xFF8A78 => "REFUND", 0xFF8E78 => "REFUND-RESP",
                _ => $"0x{key:X6}",
            };
        }
    }

    /// <summary>EFT-POS'un kullandığı GMP-3 TLV etiketleri.</summary>
    public static class Tag
    {
        // Gruplar
        public static readonly byte[] TransactionGroup = [0xDF, 0x02];
        public static readonly byte[] PairingGroup = [0xDF, 0x41];
        public static readonly byte[] BankingGroup = [0xDF, 0x6E];
        /// <summary>
        /// StripValidationGroup drops a top-level node by matching it against this tag before the
        /// HMAC is checked, so the HMAC field must stay inside this group.
        /// </summary>
        public static readonly byte[] ValidationGroup = [0xDF, 0x6F];

        // Yönetim ve işlem alanları
        public static readonly byte[] SequenceNo = [0xDF, 0x82, 0x08];
        public static readonly byte[] LocalDate = [0xDF, 0x82, 0x09];
        public static readonly byte[] LocalTime = [0xDF, 0x82, 0x0A];
        public static readonly byte[] ResponseCode = [0xDF, 0x82, 0x0D];

        // Eşleme alanları
        public static readonly byte[] Brand = [0xDF, 0xC1, 0x07];
        public static readonly byte[] Model = [0xDF, 0xC1, 0x08];
        public static readonly byte[] Serial = [0xDF, 0xC1, 0x09];
        public static readonly byte[] RandomIv = [0xDF, 0xC1, 0x0D];
        public static readonly byte[] DhPublic = [0xDF, 0xC1, 0x20];

        // Finansal alanlar
        public static readonly byte[] AcquirerId = [0xDF, 0xEE, 0x06];
        public static readonly byte[] IssuerId = [0xDF, 0xEE, 0x07];
        public static readonly byte[] MerchantId = [0xDF, 0xEE, 0x08];
        public static readonly byte[] TerminalId = [0xDF, 0xEE, 0x09];
        public static readonly byte[] TxnType = [0xDF, 0xEE, 0x02];
        public static readonly byte[] TxnSubType = [0xDF, 0xEE, 0x03];
        public static readonly byte[] Installment = [0xDF, 0xEE, 0x13];
        public static readonly byte[] CurrencyCode = [0xDF, 0xEE, 0x0C];
        public static readonly byte[] DecimalPlaces = [0xDF, 0xEE, 0x0D];
        public static readonly byte[] TotalAmount = [0xDF, 0xEE, 0x0E];
        /// <summary>
        /// IsApproved reads only ServerResponseCode and the first byte of ResultFlags.
        /// BuildPaymentResponse writes ResultFlags as two bytes.
        /// </summary>
        public static readonly byte[] ServerResponseCode = [0xDF, 0xEE, 0x26];
        public static readonly byte[] EmvResponseCode = [0xDF, 0xEE, 0x27];
        public static readonly byte[] ResultFlags = [0xDF, 0xEE, 0x24];
        public static readonly byte[] ResultMessage = [0xDF, 0xEE, 0x28];
        public static readonly byte[] Stan = [0xDF, 0xEE, 0x0B];
        public static readonly byte[] BatchNo = [0xDF, 0xEE, 0x0A];
        public static readonly byte[] AuthCode = [0xDF, 0xEE, 0x30];
        public static readonly byte[] MaskedPan = [0xDF, 0xEE, 0x31];
        public static readonly byte[] Hmac = [0xDF, 0xEF, 0x0F];
        public static readonly byte[] KeyControl = [0xDF, 0xEF, 0x0E];
        public static readonly byte[] ErrorCode = [0xDF, 0xEF, 0x06];
    }
}
