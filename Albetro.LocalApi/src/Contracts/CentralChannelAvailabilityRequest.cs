namespace Albetro.LocalApi.Contracts;

/// <summary>Body carrying channel availability rows.</summary>
public sealed record CentralChannelAvailabilityRequest(
    IReadOnlyList<CentralChannelAvailabilityRow> Rows);

/// <summary>One availability row.</summary>
public sealed record CentralChannelAvailabilityRow(
    string ChannelRoomTypeCode,
    DateOnly Date,
    int Available,
    long? PriceKurus);
