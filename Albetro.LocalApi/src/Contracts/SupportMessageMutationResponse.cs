/*
 * Immutable result pairing a created flag with a support request's details.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record SupportMessageMutationResponse(
    bool Created,
    SupportRequestDetail SupportRequest);
