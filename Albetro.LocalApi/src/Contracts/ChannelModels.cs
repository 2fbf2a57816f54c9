namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Channel-manager map row: which PMS room type maps to which
/// channel's code.
/// </summary>
public sealed record ChannelRoomTypeMapItem(
    Guid RoomTypeId,
    string RoomTypeName,
    string? ChannelRoomTypeCode);

/// <summary>
/// Every mapped room type, one item each, as shown on the channel-manager screen.
/// </summary>
public sealed record ChannelRoomTypeMapResponse(
    IReadOnlyList<ChannelRoomTypeMapItem> Items);

/// <summary>
/// One date-row of what the PMS will push to the channel for one
/// room type.
/// </summary>
public sealed record ChannelAvailabilityRow(
    Guid RoomTypeId,
    string RoomTypeName,
    string? ChannelRoomTypeCode,
    DateOnly Date,
    int TotalRooms,
    int Available,
    long? PriceKurus);

/// <summary>
/// Dates covered by a push preview; Rows holds one entry per room type and date.
/// </summary>
public sealed record ChannelAvailabilityResponse(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ChannelAvailabilityRow> Rows);

/// <summary>
/// Sync health for the channel-manager screen, including the
/// current pause state.
/// </summary>
public sealed record ChannelStatusResponse(
    int MappedRoomTypes,
    int OpenIssueCount,
    DateTimeOffset? LastPushAt,
    int LastPushRows,
    DateTimeOffset? LastFullPushAt,
    DateTimeOffset? PausedUntil,
    string? PauseReason,
    DateTimeOffset? LastApplyAt);
