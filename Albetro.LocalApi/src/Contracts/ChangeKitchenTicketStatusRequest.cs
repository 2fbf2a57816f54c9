/*
 * Request record carrying a target ticket status with a command id and expected version.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record ChangeKitchenTicketStatusRequest(
    Guid CommandId,
    int ExpectedVersion,
    PreparationTicketStatus Status);
