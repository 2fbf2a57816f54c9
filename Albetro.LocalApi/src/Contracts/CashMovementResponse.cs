/*
 * Response shape for one recorded cash movement, its amount held as a whole-number long.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record CashMovementResponse(
    Guid Id,
    CashMovementType Type,
    long AmountKurus,
    string Reason,
    string CreatedBy,
    DateTimeOffset OccurredAt);
