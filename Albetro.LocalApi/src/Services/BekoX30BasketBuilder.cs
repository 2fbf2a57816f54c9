/*
 * Builds the JSON basket a Beko X30 TR device receives for one check, working from the check's
 * order lines, payments and totals. Build first checks the inputs against each other: the id must
 * be a UUID, there must be at least one line, the grand total must be positive, the discount must
 * stay within the subtotal, payments must sum to the grand total, and line totals must sum to the
 * subtotal. It then turns each line into an item with a fiscal section matched by tax rate and
 * turns each payment into a device type code. Finally it serializes a tree of private records.
 * Every rejection throws BekoX30Exception with outcomeUnknown false.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

public static class BekoX30BasketBuilder
{
    /// <summary>
    /// Null properties are left out of the JSON, so adjust, customerInfo, infoReceiptInfo and
    /// isWayBill appear only when Build fills them.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Build(
        string basketId,
        long checkNumber,
        IReadOnlyList<BekoX30OrderLine> orderLines,
        IReadOnlyList<BekoX30PaymentLine> paymentLines,
        long subtotalKurus,
        long discountKurus,
        long grandTotalKurus,
        IReadOnlyList<BekoX30Section> fiscalSections,
        BekoX30InfoReceipt? infoReceipt = null)
    {
        // The parsed Guid is discarded and the caller's string is sent unchanged as basketID.
        if (!Guid.TryParse(basketId, out _))
            throw new BekoX30Exception("Beko sepet kimliği UUID olmalıdır.", outcomeUnknown: false);
        if (orderLines.Count == 0)
            throw new BekoX30Exception("Boş adisyon Beko X30 TR'ye gönderilemez.", outcomeUnknown: false);
        if (grandTotalKurus <= 0)
            throw new BekoX30Exception("Adisyon toplamı sıfırdan büyük olmalıdır.", outcomeUnknown: false);
        // Zero and a discount equal to the whole subtotal are both accepted, e.g. subtotal 5000
        // with discount 5000.
        if (discountKurus < 0 || discountKurus > subtotalKurus)
            throw new BekoX30Exception("Adisyon indirimi mali fişle uyumlu değil.", outcomeUnknown: false);
        // The check is exact in kuruş, e.g. cash 1500 plus card 2500 passes only when the grand
        // total is 4000.
        var paymentTotal = paymentLines.Sum(line => line.AmountKurus);
        if (paymentTotal != grandTotalKurus)
            throw new BekoX30Exception("Beko X30 TR'ye gönderilen ödeme planı adisyon toplamına eşit olmalıdır.", outcomeUnknown: false);

        var linesSubtotal = orderLines.Sum(line => line.LineTotalKurus);
        if (linesSubtotal != subtotalKurus)
            throw new BekoX30Exception("Adisyon ürün toplamı mali sepetle eşleşmiyor.", outcomeUnknown: false);

        var items = orderLines.Select(line =>
        {
            // The section's TaxPercent is compared directly with the line's basis points, so
            // sections must use the same scale, and the first match wins if several share a rate.
            // For 1000 basis points the message shows %10.
            var section = fiscalSections.FirstOrDefault(candidate => candidate.TaxPercent == line.TaxRateBasisPoints)
                ?? throw new BekoX30Exception(
                    $"Beko X30 TR'de %{(decimal)line.TaxRateBasisPoints / 100:0.##} KDV için mali kısım bulunamadı.",
                    outcomeUnknown: false);
            // Quantity is sent in thousandths, so 1.5 becomes 1500. A value of 0.0005 truncates to
            // 0 and is rejected. A value of 1.2345 becomes 1234, which maps back to 1.234, so it
            // is rejected for lost precision.
            var quantityThousandths = (int)(line.Quantity * 1000m);
            if (quantityThousandths <= 0 || quantityThousandths / 1000m != line.Quantity)
                throw new BekoX30Exception(line.Name + " miktarı Beko X30 TR'nin desteklediği hassasiyete uygun değil.", outcomeUnknown: false);
            // Each item carries the unit price rather than the line total, and the device works
            // the total out from price and quantity. The tax rate goes out as basis points.
            return new BasketItem(
                Barcode: string.Empty,
                Name: Clip(line.Name, 80),
                PluNo: 0,
                Price: ToInt(line.UnitPriceKurus, "Ürün fiyatı"),
                SectionNo: section.SectionNo,
                TaxPercent: line.TaxRateBasisPoints,
                Type: 0,
                Unit: "Adet",
                VatId: 0,
                Limit: 0,
                Quantity: quantityThousandths,
                PaymentType: 0);
        }).ToArray();

        // Arguments run in order, so PaymentType throws for any method other than cash, card or
        // bank transfer before the payment record is built.
        var payments = paymentLines.Select(line => new BasketPayment(
            PaymentDescription(line.Method),
            ToInt(line.AmountKurus, "Ödeme tutarı"),
            PaymentType(line.Method))).ToArray();

        // Without an info receipt, documentType is 0 and the three info receipt fields stay null,
        // so they are omitted.
        var document = new BasketDocument(
            BasketId: basketId,
            CreateInvoice: true,
            DocumentType: infoReceipt?.DocumentType ?? 0,
            IsVoid: false,
            Items: items,
            PaymentItems: payments,
            Adjust: discountKurus > 0 ? new BasketAdjustment("İndirim", 0, 0, ToInt(discountKurus, "İndirim tutarı")) : null,
            Note: $"Albetro Adisyon #{checkNumber}",
            CustomerInfo: infoReceipt is null ? null : new BasketCustomer(infoReceipt.TaxId),
            InfoReceiptInfo: infoReceipt is null ? null : new BasketInfoReceipt(infoReceipt.SerialNo),
            IsWayBill: infoReceipt is null ? null : false);
        // Property names come from the JsonPropertyName attributes on the records below, not from
        // the C# names.
        return JsonSerializer.Serialize(document, SerializerOptions);
    }

    private static int PaymentType(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => 1,
        PaymentMethod.Card => 3,
        PaymentMethod.BankTransfer => 18,
        _ => throw new BekoX30Exception($"{method} ödeme şekli Beko X30 TR tarafından desteklenmiyor.", outcomeUnknown: false)
    };

    private static string PaymentDescription(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "NAKİT",
        PaymentMethod.Card => "KREDİ KARTI",
        PaymentMethod.BankTransfer => "PARA TRANSFERİ",
        _ => method.ToString()
    };

    /// <summary>
    /// Amounts from 0 to int.MaxValue inclusive pass. For example, 2,147,483,648 kuruş is rejected,
    /// and the message names the field.
    /// </summary>
    private static int ToInt(long value, string field)
    {
        if (value < 0 || value > int.MaxValue)
            throw new BekoX30Exception($"{field} Beko X30 TR sınırını aşıyor.", outcomeUnknown: false);
        return (int)value;
    }

    /// <summary>
    /// Trimming happens before the length check, so surrounding spaces do not count toward the
    /// limit. The limit counts UTF-16 characters.
    /// </summary>
    private static string Clip(string value, int maximumLength)
    {
        var clean = value.Trim();
        return clean.Length <= maximumLength ? clean : clean[..maximumLength];
    }

    /// <summary>
    /// The record property order sets the key order in the serialized basket, and the trailing
    /// optional fields are the ones dropped when null.
    /// </summary>
    private sealed record BasketDocument(
        [property: JsonPropertyName("basketID")] string BasketId,
        [property: JsonPropertyName("createInvoice")] bool CreateInvoice,
        [property: JsonPropertyName("documentType")] int DocumentType,
        [property: JsonPropertyName("isVoid")] bool IsVoid,
        [property: JsonPropertyName("items")] IReadOnlyList<BasketItem> Items,
        [property: JsonPropertyName("paymentItems")] IReadOnlyList<BasketPayment> PaymentItems,
        [property: JsonPropertyName("adjust")] BasketAdjustment? Adjust,
        [property: JsonPropertyName("note")] string Note,
        [property: JsonPropertyName("customerInfo")] BasketCustomer? CustomerInfo = null,
        [property: JsonPropertyName("infoReceiptInfo")] BasketInfoReceipt? InfoReceiptInfo = null,
        [property: JsonPropertyName("isWayBill")] bool? IsWayBill = null);

    private sealed record BasketCustomer([property: JsonPropertyName("taxID")] string TaxId);

    private sealed record BasketInfoReceipt([property: JsonPropertyName("serialNo")] string SerialNo);

    private sealed record BasketItem(
        [property: JsonPropertyName("barcode")] string Barcode,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("pluNo")] int PluNo,
        [property: JsonPropertyName("price")] int Price,
        [property: JsonPropertyName("sectionNo")] int SectionNo,
        [property: JsonPropertyName("taxPercent")] int TaxPercent,
        [property: JsonPropertyName("type")] int Type,
        [property: JsonPropertyName("unit")] string Unit,
        [property: JsonPropertyName("vatID")] int VatId,
        [property: JsonPropertyName("limit")] int Limit,
        [property: JsonPropertyName("quantity")] int Quantity,
        [property: JsonPropertyName("paymentType")] int PaymentType);

    private sealed record BasketPayment(
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("amount")] int Amount,
        [property: JsonPropertyName("type")] int Type);

    /// <summary>
    /// Build always passes 0 for discountOrSurcharge and type. The discount amount in kuruş goes in
    /// value.
    /// </summary>
    private sealed record BasketAdjustment(
        [property: JsonPropertyName("description")] string Description,
        [property: JsonPropertyName("discountOrSurcharge")] int DiscountOrSurcharge,
        [property: JsonPropertyName("type")] int Type,
        [property: JsonPropertyName("value")] int Value);
}
