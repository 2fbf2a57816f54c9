using System.Text.Json;

namespace Albetro.LocalApi.Contracts;

/// <summary>The central box's unprocessed channel bookings.</summary>
public sealed record CentralChannelBookingsResponse(
    IReadOnlyList<CentralChannelBooking> Bookings,
    bool? Configured = null);

/// <summary>A raw booking from the central's channel inbox, plus when
/// it arrived there.</summary>
public sealed record CentralChannelBooking(
    Guid Id,
    JsonElement Message,
    DateTimeOffset ReceivedAt);
