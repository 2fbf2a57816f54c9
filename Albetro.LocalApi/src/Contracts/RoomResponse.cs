/*
 * Immutable record describing a room with its current stay, next reservation, and optional
 * housekeeping and maintenance data.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The last three parameters default to null, so callers may omit them.
/// </summary>
public sealed record RoomResponse(
    Guid Id,
    Guid BlockId,
    string Number,
    string? Name,
    string? RoomType,
    int Capacity,
    int SortOrder,
    bool IsActive,
    int Version,
    string State,
    bool ArrivesToday,
    bool DepartsToday,
    RoomStayResponse? Stay,
    ReservationResponse? NextReservation,
    Guid? RoomTypeId = null,
    RoomHousekeepingResponse? Housekeeping = null,
    RoomMaintenanceResponse? Maintenance = null);
