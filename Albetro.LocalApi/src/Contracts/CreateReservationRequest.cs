/*
 * Request to book a room with the guest's details, party size and stay dates; Note and
 * SpecialNightlyPriceKurus default to null, so callers may leave them out.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CreateReservationRequest(
    Guid CommandId,
    Guid RoomId,
    string GuestName,
    string GuestPhone,
    int Adults,
    int Children,
    DateOnly ArrivalDate,
    DateOnly DepartureDate,
    string? Note = null,
    long? SpecialNightlyPriceKurus = null);
