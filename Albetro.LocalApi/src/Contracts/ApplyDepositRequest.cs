/*
 * Records describing a reservation that is open for a deposit, and the request that applies a
 * deposit to it.
 */
using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record OpenDepositResponse(
    Guid ReservationId, string GuestName, string RoomNumber,
    DateOnly ArrivalDate, DateOnly DepartureDate,
    ReservationStatus Status, int Version, long RemainingKurus);

/// <summary>
/// The Range attribute requires ExpectedCheckVersion to be 1 or more.
/// </summary>
public sealed record ApplyDepositRequest(
    [Required] Guid CommandId,
    [Range(1, int.MaxValue)] int ExpectedCheckVersion);
