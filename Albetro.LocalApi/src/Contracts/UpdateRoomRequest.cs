/*
 * Immutable record of new values for one room; only RoomTypeId is optional, defaulting to null.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record UpdateRoomRequest(
    Guid CommandId,
    int ExpectedVersion,
    Guid BlockId,
    string Number,
    string Name,
    string RoomType,
    int Capacity,
    int SortOrder,
    bool IsActive,
    Guid? RoomTypeId = null);
