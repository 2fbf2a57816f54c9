/*
 * Immutable response records that carry a cash shift's totals and movements, and figures for
 * reports per payment method and per day, with every money amount held as a long integer.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// CountedCashKurus and DifferenceKurus are nullable. CashReversalsKurus and AmountsHidden become 0
/// and false when a caller leaves them out.
/// </summary>
public sealed record CashShiftResponse(
    Guid Id,
    CashShiftStatus Status,
    string? RegisterId,
    string? RegisterName,
    string? DeviceMode,
    string? OpenedBy,
    string? ClosedBy,
    long OpeningCashKurus,
    long CashSalesKurus,
    long CashRefundsKurus,
    long CashTipsKurus,
    long CashInKurus,
    long CashOutKurus,
    long ExpectedCashKurus,
    long? CountedCashKurus,
    long? DifferenceKurus,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    string? ClosingNote,
    IReadOnlyList<CashMovementResponse> Movements,
    long CashReversalsKurus = 0,
    bool AmountsHidden = false);

/// <summary>
/// ReversalKurus and Reception default to 0 and false.
/// </summary>
public sealed record PaymentMethodReportResponse(
    PaymentMethod Method,
    long GrossKurus,
    long RefundKurus,
    long NetKurus,
    long ReversalKurus = 0,
    bool Reception = false);

/// <summary>
/// ReversalKurus defaults to 0 when it is not passed.
/// </summary>
public sealed record DailySalesReportResponse(
    DateOnly Date,
    int CheckCount,
    long GrossKurus,
    long RefundKurus,
    long NetKurus,
    long ReversalKurus = 0);
