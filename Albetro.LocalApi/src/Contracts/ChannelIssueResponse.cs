using System.Text.Json;
using System.Text.Json.Serialization;

using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Shared JSON options for channel payload deserialization.
/// Enums serialized as strings, on top of the web defaults.
/// </summary>
public static class ChannelJson
{
    /// <summary>
    /// Web defaults read property names case-insensitively and use camelCase. The added converter
    /// makes enums such as ChannelIssueStatus read and write as names, not numbers, so renaming an
    /// enum member changes the wire format.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
}

/// <summary>
/// A channel booking that couldn't be applied automatically and is
/// waiting for a user to act on it.
/// </summary>
public sealed record ChannelIssueResponse(
    Guid Id,
    string ChannelName,
    string BookingId,
    int Revision,
    ChannelBookingKind Kind,
    ChannelIssueReason Reason,
    ChannelIssueStatus Status,
    string? Message,
    string? GuestName,
    DateOnly? ArrivalDate,
    DateOnly? DepartureDate,
    string? RoomTypeName,
    Guid? ReservationId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt);
