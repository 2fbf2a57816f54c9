/*
 * Defines immutable response records for check adjustments, recalculated check totals and refunds,
 * carrying money as whole long amounts.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record CheckAdjustmentResponse(
    string Kind,
    DateTimeOffset At,
    string ItemName,
    decimal? Quantity,
    long? AmountKurus,
    string? ActorName,
    UserRole? ActorRole,
    string? ApproverName,
    UserRole? ApproverRole,
    string? Reason);


/// <summary>
/// The kitchen print job and preparation flag default to null, so callers without kitchen output
/// can omit them.
/// </summary>
public sealed record AdjustmentResponse(
    Guid CheckId,
    int CheckVersion,
    long SubtotalKurus,
    long DiscountKurus,
    long GrandTotalKurus,
    Guid? KitchenPrintJobId = null,
    bool? PreparationNotified = null);

/// <summary>
/// Method defaults to null when not supplied.
/// </summary>
public sealed record RefundResponse(
    Guid RefundPaymentId,
    Guid CheckId,
    long AmountKurus,
    long TotalRefundedKurus,
    DateTimeOffset CompletedAt,
    PaymentMethod? Method = null);
