/*
 * Immutable record of a room's stay; only AccountBalanceKurus is non-nullable, so it always
 * carries a value.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RoomStayResponse(
    Guid? ReservationId,
    string? GuestName,
    DateOnly? ArrivalDate,
    DateOnly? DepartureDate,
    Guid? AccountCheckId,
    long? AccountNumber,
    int? AccountVersion,
    long AccountBalanceKurus);
