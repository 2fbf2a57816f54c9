/*
 * Immutable input for a single stock movement; Reason and ReversesMovementId default to null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record StockMovementRequest(
    Guid CommandId,
    string Type,
    decimal Quantity,
    string? Reason = null,
    Guid? ReversesMovementId = null);
