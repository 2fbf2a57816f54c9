/*
 * Immutable request holding a command identifier and an optional reason, null when omitted.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CancelCheckRequest(Guid CommandId, string? Reason = null);
