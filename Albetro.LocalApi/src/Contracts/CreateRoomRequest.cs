/*
 * Requests one room in a block. Its number is a string, capacity defaults to two, and the type
 * fields are optional.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record CreateRoomRequest(
    Guid CommandId,
    Guid BlockId,
    string Number,
    string? Name = null,
    string? RoomType = null,
    int Capacity = 2,
    int SortOrder = 0,
    Guid? RoomTypeId = null);
