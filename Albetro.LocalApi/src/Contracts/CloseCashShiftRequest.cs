/*
 * Request to close a cash shift with the counted cash and an optional note.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CloseCashShiftRequest(
    Guid CommandId,
    long CountedCashKurus,
    string? Note = null);
