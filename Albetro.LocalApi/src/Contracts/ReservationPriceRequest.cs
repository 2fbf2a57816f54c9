/*
 * Immutable price request: command id, expected version and an optional special nightly price.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ReservationPriceRequest(
    Guid CommandId,
    int ExpectedVersion,
    long? SpecialNightlyPriceKurus);
