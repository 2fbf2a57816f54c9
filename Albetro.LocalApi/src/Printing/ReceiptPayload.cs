/*
 * Immutable description of one receipt or print job, where every amount field named with Kurus
 * holds a whole-number long.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

/// <summary>
/// Only the first seven values are required. Every amount defaults to zero, and the optional texts
/// and the Payments and ListLines lists default to null, so readers must handle null as well as
/// empty.
/// </summary>
public sealed record ReceiptPayload(
    PrintJobType Type,
    string BusinessName,
    string ServicePointName,
    long CheckNumber,
    int? OrderSequenceNumber,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ReceiptItem> Items,
    long GrandTotalKurus = 0,
    bool IsReprint = false,
    string? ReprintReason = null,
    string? OutputGroupName = null,
    IReadOnlyList<ReceiptPaymentLine>? Payments = null,
    long ChangeKurus = 0,
    long SubtotalKurus = 0,
    long DiscountKurus = 0,
    long TipKurus = 0,
    long RefundKurus = 0,
    string? TestInstruction = null,
    string? Footer = null,
    bool IsSample = false,
    string? ListTitle = null,
    IReadOnlyList<string>? ListLines = null,
    bool IsRefund = false,
    long DepositAvailableKurus = 0,
    long AmountDueKurus = 0);
