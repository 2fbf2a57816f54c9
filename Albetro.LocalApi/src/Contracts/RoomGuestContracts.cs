/*
 * Immutable records for a room guest's login by document number and the state returned to them:
 * business and room details, which services are enabled, the cleaning request and the orders.
 */
using System;
using System.Collections.Generic;

namespace Albetro.LocalApi.Contracts;

public sealed record RoomGuestLoginRequest(string DocumentNumber);

public sealed record RoomGuestLoginResponse(
    Guid ReservationId,
    RoomGuestStateResponse State,
    Guid? GuestId = null);

/// <summary>
/// Cleaning may be null, but Orders is a non-nullable read-only list.
/// </summary>
public sealed record RoomGuestStateResponse(
    string BusinessName,
    string RoomNumber,
    string? RoomName,
    bool CleaningEnabled,
    bool OrdersEnabled,
    RoomGuestCleaningResponse? Cleaning,
    IReadOnlyList<RoomGuestOrderResponse> Orders,
    string? GuestName = null);

public sealed record RoomGuestCleaningResponse(
    string Status,
    DateTimeOffset RequestedAt,
    string? Note,
    DateTimeOffset? ClosedAt);
