/*
 * Immutable record shapes for room type and rate period requests and responses, carrying nightly
 * prices as whole-number long values.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RoomTypeResponse(Guid Id, string Name, long? NightlyPriceKurus, int SortOrder, bool IsActive, int Version, int RoomCount);

/// <summary>
/// SortOrder defaults to 0 when a caller omits it.
/// </summary>
public sealed record CreateRoomTypeRequest(Guid CommandId, string Name, long? NightlyPriceKurus, int SortOrder = 0);

/// <summary>
/// ExpectedVersion pairs with the Version field returned in RoomTypeResponse.
/// </summary>
public sealed record UpdateRoomTypeRequest(Guid CommandId, int ExpectedVersion, string Name, long? NightlyPriceKurus, int SortOrder, bool IsActive);

public sealed record RatePeriodPriceRequest(Guid RoomTypeId, long NightlyPriceKurus);

public sealed record RatePeriodPriceResponse(Guid RoomTypeId, long NightlyPriceKurus);

/// <summary>
/// Each Prices entry ties one room type to its nightly price.
/// </summary>
public sealed record RatePeriodResponse(Guid Id, string Name, DateOnly StartDate, DateOnly EndDate, int Version, IReadOnlyList<RatePeriodPriceResponse> Prices);
