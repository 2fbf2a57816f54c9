/*
 * Immutable record shapes for owner reports, covering adjustments, check lines, payments, and
 * replies about stored or sent daily summaries; money is held as whole long Kurus values.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Quantity, amount and both roles are nullable, so one adjustment may carry only some of them.
/// </summary>
public sealed record OwnerAdjustmentSummary(
    string Kind,
    DateTimeOffset At,
    string ItemName,
    decimal? Quantity,
    long? AmountKurus,
    UserRole? ActorRole,
    UserRole? ApproverRole,
    string? StandardReason);

public sealed record OwnerCheckItemSummary(
    string Name,
    string? OptionSummary,
    decimal Quantity,
    decimal VoidedQuantity,
    decimal CompedQuantity,
    long UnitPriceKurus,
    long LineTotalKurus);

public sealed record OwnerPaymentSummary(
    PaymentMethod Method,
    string Kind,
    PaymentStatus Status,
    long AmountKurus,
    long TipKurus,
    bool IsReversed,
    DateTimeOffset? CompletedAt);

public sealed record CentralOwnerSummaryResponse(
    DateOnly Day,
    DateTimeOffset GeneratedAt,
    bool Stored);

/// <summary>
/// Sent days are listed individually, while unchanged days are reported only as a count.
/// </summary>
public sealed record OwnerSummarySendResponse(
    IReadOnlyList<DateOnly> SentDays,
    int UnchangedDayCount);
