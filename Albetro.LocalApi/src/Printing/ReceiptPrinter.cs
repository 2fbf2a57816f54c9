/*
 * Immutable records carrying receipt data for printing: item lines, payment lines, and the Windows
 * job id of a spooled print.
 */
namespace Albetro.LocalApi.Printing;

public sealed record SpoolResult(int WindowsJobId);

/// <summary>
/// Money fields are whole kuruş held as long; comped and voided quantities default to zero.
/// </summary>
public sealed record ReceiptItem(
    string Name,
    decimal Quantity,
    long UnitPriceKurus,
    long LineTotalKurus,
    string? Note,
    decimal CompedQuantity = 0m, // ikram kovası
    decimal VoidedQuantity = 0m, // iptal kovası
    string? Options = null);

public sealed record ReceiptPaymentLine(string Method, long AmountKurus, long TipKurus = 0);
