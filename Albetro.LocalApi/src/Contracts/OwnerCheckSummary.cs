using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Owner-console check detail: the check body with totals, items, payments,
/// the adjustment list, and the table context.
/// </summary>
public sealed record OwnerCheckSummary(
    Guid Id,
    long Number,
    string? PlaceName,
    SalesChannel Channel,
    CheckStatus Status,
    DateTimeOffset? ClosedAt,
    DateTimeOffset? FirstClosedAt,
    long SubtotalKurus,
    long DiscountKurus,
    long GrandTotalKurus,
    long PaidKurus,
    long RefundedKurus,
    IReadOnlyList<OwnerCheckItemSummary> Items,
    IReadOnlyList<OwnerPaymentSummary> Payments,
    IReadOnlyList<OwnerAdjustmentSummary>? Adjustments = null,
    int? GuestCount = null);
