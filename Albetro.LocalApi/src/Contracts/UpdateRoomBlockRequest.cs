/*
 * Carries an expected version together with the block's new name, sort order and active flag.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record UpdateRoomBlockRequest(Guid CommandId, int ExpectedVersion, string Name, int SortOrder, bool IsActive);
