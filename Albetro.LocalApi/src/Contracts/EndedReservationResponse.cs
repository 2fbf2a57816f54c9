/*
 * Immutable record pairing a reservation with its end time, kept deposit and invoice flag.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record EndedReservationResponse(
    ReservationResponse Reservation,
    DateTimeOffset EndedAt,
    long DepositKeptKurus,
    bool InvoiceAllowed);
