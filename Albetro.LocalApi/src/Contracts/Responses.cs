/*
 * Reports one reservation's deposits: its version and status, totals in integer kurus, and a
 * read-only list of entry records.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record ReservationDepositsResponse(
    Guid ReservationId,
    int ReservationVersion,
    ReservationStatus Status,
    long ReceivedKurus,
    long AppliedKurus,
    long RefundedKurus,
    long KeptKurus,
    long RemainingKurus,
    bool CanRefund,
    IReadOnlyList<ReservationDepositEntryResponse> Entries);

/// <summary>
/// An entry may have no payment method, note or register name, since these fields are nullable.
/// </summary>
public sealed record ReservationDepositEntryResponse(
    Guid Id,
    DepositEntryType Type,
    long AmountKurus,
    PaymentMethod? Method,
    string? Note,
    string CreatedByName,
    DateTimeOffset OccurredAt,
    string? RegisterName);
