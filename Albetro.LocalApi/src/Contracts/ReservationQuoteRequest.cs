/*
 * Immutable quote request for a room and date range; reservation id and special price default to
 * null.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ReservationQuoteRequest(
    Guid RoomId,
    DateOnly ArrivalDate,
    DateOnly DepartureDate,
    Guid? ReservationId = null,
    long? SpecialNightlyPriceKurus = null);
