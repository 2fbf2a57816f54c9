/*
 * Immutable request and response records for room QR codes: room lookups, QR feature switches,
 * commands carrying a CommandId, and guest requests listed and closed per room.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record RoomQrRoomResponse(
    Guid RoomId,
    string Number,
    string? Name,
    Guid BlockId,
    string BlockName,
    string? Code);

public sealed record SetRoomQrSettingsRequest(
    Guid CommandId,
    bool Enabled,
    bool CleaningEnabled,
    bool OrdersEnabled);

public sealed record RoomQrCommandRequest(Guid CommandId);

public sealed record RoomGuestRequestsResponse(IReadOnlyList<RoomGuestRequestResponse> Requests);

/// <summary>
/// Its three order fields are nullable, so a guest request can carry no order details at all.
/// </summary>
public sealed record RoomGuestRequestResponse(
    Guid Id,
    string Kind,
    Guid RoomId,
    string RoomNumber,
    string? Note,
    DateTimeOffset CreatedAt,
    int? OrderNumber,
    long? OrderTotalKurus,
    int? OrderLineCount);

public sealed record CloseRoomGuestRequest(Guid CommandId);
