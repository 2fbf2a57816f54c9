using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// One billable check line for the Beko basket: the quantity still charged and its total in
/// kuruş; the tax rate is in basis points (1000 = %10).
/// </summary>
public sealed record BekoX30OrderLine(
    string Name,
    long UnitPriceKurus,
    decimal Quantity,
    long LineTotalKurus,
    int TaxRateBasisPoints);

/// <summary>One line of the basket's payment plan.</summary>
public sealed record BekoX30PaymentLine(PaymentMethod Method, long AmountKurus);

/// <summary>
/// Asks the device for an information receipt (bilgi fişi) for a buyer with a tax id: an
/// e-Fatura receipt when the buyer is an e-invoice user, an e-Arşiv receipt otherwise.
/// </summary>
public sealed record BekoX30InfoReceipt(bool BuyerIsEInvoiceUser, string TaxId, string SerialNo)
{
    public const int EInvoiceDocumentType = 1;
    public const int EArchiveDocumentType = 2;

    public int DocumentType => BuyerIsEInvoiceUser ? EInvoiceDocumentType : EArchiveDocumentType;
}
