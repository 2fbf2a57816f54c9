/*
 * Declares immutable positional records for rate-period commands, the accommodation-rate listing
 * and moving a check to a room; commands carry a command id, and those touching existing data
 * carry expected versions.
 */
using System.ComponentModel.DataAnnotations;

namespace Albetro.LocalApi.Contracts;

public sealed record CreateRatePeriodRequest(Guid CommandId, string Name, DateOnly StartDate, DateOnly EndDate, IReadOnlyList<RatePeriodPriceRequest> Prices);
public sealed record UpdateRatePeriodRequest(Guid CommandId, int ExpectedVersion, string Name, DateOnly StartDate, DateOnly EndDate, IReadOnlyList<RatePeriodPriceRequest> Prices);
public sealed record DeleteRatePeriodRequest(Guid CommandId, int ExpectedVersion);

public sealed record AccommodationRatesResponse(NightChargeSettingsResponse Settings, IReadOnlyList<RoomTypeResponse> RoomTypes, IReadOnlyList<RatePeriodResponse> Periods);
/// <summary>
/// Holds separate expected versions for the source check and the target check.
/// </summary>
public sealed record MoveToRoomRequest(Guid CommandId, int ExpectedSourceVersion, Guid TargetCheckId, int ExpectedTargetVersion);
public sealed record MoveToRoomResponse(Guid SourceCheckId, int SourceVersion, CheckResponse RoomAccount);
