/*
 * Request data for creating a room block: a command id, a name and a sort order that defaults to
 * zero.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record CreateRoomBlockRequest(Guid CommandId, string Name, int SortOrder = 0);
