/*
 * Entity for one booking revision received from a channel, keeping its raw payload, a reason and a
 * status, plus the reservation, time and user that resolved it once these are filled in.
 */
namespace Albetro.LocalApi.Domain;

public sealed class ChannelBookingIssue : Entity
{
    public Guid BusinessId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public string BookingId { get; set; } = string.Empty;
    public int Revision { get; set; }
    public ChannelBookingKind Kind { get; set; }
    public string GuestName { get; set; } = string.Empty;
    public DateOnly? ArrivalDate { get; set; }
    public DateOnly? DepartureDate { get; set; }
    public string? ChannelRoomTypeCode { get; set; }
    public Guid? RoomTypeId { get; set; }
    /// <summary>
    /// Starts as an empty JSON object, so a new row never holds an empty string as its payload.
    /// </summary>
    public string PayloadJson { get; set; } = "{}";
    public ChannelIssueReason Reason { get; set; }
    public ChannelIssueStatus Status { get; set; }
    public Guid? ReservationId { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public Guid? ResolvedByUserId { get; set; }
}
