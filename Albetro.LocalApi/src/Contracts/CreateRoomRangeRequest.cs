/*
 * Requests rooms numbered from FirstNumber to LastNumber in one block, with capacity defaulting to
 * two.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record CreateRoomRangeRequest(
    Guid CommandId,
    Guid BlockId,
    int FirstNumber,
    int LastNumber,
    string? RoomType = null,
    int Capacity = 2,
    Guid? RoomTypeId = null);
