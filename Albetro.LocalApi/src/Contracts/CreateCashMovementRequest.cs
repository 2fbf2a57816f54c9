/*
 * Request to record one cash movement with its type, amount and reason.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record CreateCashMovementRequest(
    Guid CommandId,
    CashMovementType Type,
    long AmountKurus,
    string Reason);
