/*
 * Immutable record of one stock movement: its quantity change, the quantity after it, when it
 * occurred, and an optional Detail.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record StockMovementResponse(
    Guid Id,
    Guid StockItemId,
    decimal QuantityDelta,
    decimal QuantityAfter,
    string MovementType,
    string? Reason,
    string? ActorName,
    DateTimeOffset OccurredAt,
    string? Detail = null);
