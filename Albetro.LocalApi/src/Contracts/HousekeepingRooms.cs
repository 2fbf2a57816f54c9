/*
 * Records carrying a day's housekeeping room list, requests to set housekeeping state or to start
 * and end room maintenance, and a room block with its rooms.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record HousekeepingResponse(
    DateOnly Today,
    IReadOnlyList<HousekeepingRoomResponse> Rooms,
    int MaintenanceCount);

/// <summary>
/// Status and DoNotDisturb default to null, so a request may carry either, both or neither.
/// </summary>
public sealed record SetHousekeepingRequest(
    Guid CommandId,
    int ExpectedVersion,
    HousekeepingStatus? Status = null,
    bool? DoNotDisturb = null);

/// <summary>
/// Both dates default to null and may be omitted.
/// </summary>
public sealed record StartRoomMaintenanceRequest(
    Guid CommandId,
    string Reason,
    DateOnly? StartDate = null,
    DateOnly? EndDate = null);

public sealed record EndRoomMaintenanceRequest(
    Guid CommandId,
    Guid MaintenanceId);

public sealed record RoomBlockResponse(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive,
    int Version,
    IReadOnlyList<RoomResponse> Rooms);
