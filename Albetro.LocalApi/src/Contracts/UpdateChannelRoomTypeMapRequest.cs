namespace Albetro.LocalApi.Contracts;

/// <summary>Maps own room types to the channel's room-type codes.</summary>
public sealed record UpdateChannelRoomTypeMapRequest(
    Guid CommandId,
    IReadOnlyList<ChannelRoomTypeMapEntry> Items);

/// <summary>One room type and its channel room-type code.</summary>
public sealed record ChannelRoomTypeMapEntry(
    Guid RoomTypeId,
    string ChannelRoomTypeCode);
