/*
 * Entity for a room reservation holding guest details, arrival and departure dates, a status, an
 * optional room account check, and fields for a booking that came in from a channel.
 */
namespace Albetro.LocalApi.Domain;

public sealed class Reservation : Entity
{
    public Guid BusinessId { get; set; }
    public Guid RoomId { get; set; }
    public Guid CommandId { get; set; }
    public string GuestName { get; set; } = string.Empty;
    public string? GuestPhone { get; set; }
    /// <summary>
    /// A new reservation defaults to one adult and no children.
    /// </summary>
    public int Adults { get; set; } = 1;
    public int Children { get; set; }
    /// <summary>
    /// DateOnly values carry no time of day and no time zone.
    /// </summary>
    public DateOnly ArrivalDate { get; set; }
    public DateOnly DepartureDate { get; set; }
    public ReservationStatus Status { get; set; }
    public string? Note { get; set; }
    public Guid? RoomAccountCheckId { get; set; }
    public DateTimeOffset? CheckedInAt { get; set; }
    public DateTimeOffset? CheckedOutAt { get; set; }
    public long? SpecialNightlyPriceKurus { get; set; }
    public bool NightChargesActive { get; set; }
    public string? ChannelName { get; set; }
    public string? ChannelBookingId { get; set; }
    public int? ChannelRevision { get; set; }
    public bool ChannelPrepaid { get; set; }
    public string? GuestEmail { get; set; }
    public int Version { get; set; } = 1;
}
