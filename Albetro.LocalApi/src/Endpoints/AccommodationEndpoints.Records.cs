/*
 * Holds the record types that the accommodation endpoints pass between steps. A housekeeping view
 * turns itself into the housekeeping and maintenance response contracts. The other records only
 * carry values: channel booking input, a guest's room scope, and a late charge row.
 */
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Contracts;
using Microsoft.EntityFrameworkCore;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Carries one channel booking message with its business, channel, booking id and time.
    /// RoomTypeId may be null.
    /// </summary>
    private sealed record ChannelContext(
        Guid BusinessId,
        string Channel,
        string BookingId,
        Guid? RoomTypeId,
        ChannelBookingMessage Message,
        DateTimeOffset Now);

    internal sealed record HousekeepingView(
        HousekeepingStatus Status,
        DateTimeOffset ChangedAt,
        string ChangedBy,
        bool Occupied,
        bool ArrivesToday,
        bool DepartsToday,
        bool DoNotDisturb,
        RoomMaintenance? Maintenance,
        string MaintenanceBy,
        int Version,
        DateTimeOffset? GuestRequestedAt = null,
        string? GuestRequestNote = null)
    {
        /// <summary>
        /// Leaves out the occupancy, arrival, departure and maintenance fields. Maintenance is
        /// returned separately by MaintenanceResponse.
        /// </summary>
        public RoomHousekeepingResponse ToResponse() =>
             new(Status, ChangedAt, ChangedBy, DoNotDisturb, Version, GuestRequestedAt, GuestRequestNote);

        /// <summary>
        /// Active is true once StartDate is on or before today, so a block starting today counts.
        /// EndDate is not compared here.
        /// </summary>
        public RoomMaintenanceResponse? MaintenanceResponse(DateOnly today) => Maintenance is null
            ? null
            : new RoomMaintenanceResponse(
                Maintenance.Id,
                Maintenance.StartDate,
                Maintenance.EndDate,
                Maintenance.Reason,
                Maintenance.StartDate <= today,
                MaintenanceBy);
    }

    /// <summary>
    /// Stay is null only before the guest has signed in, when the scope is resolved without
    /// requiring a stay.
    /// </summary>
    private sealed record RoomGuestScope(
        Room Room,
        Reservation Stay,
        bool CleaningEnabled,
        bool OrdersEnabled,
        string Label,
        Guid? GuestId = null);

    /// <summary>
    /// UnpaidKurus is kept as a whole number. CheckedOutAt is null when no check-out time is set.
    /// </summary>
    internal sealed record LateCharge(
        Guid CheckId,
        long CheckNumber,
        Guid ReservationId,
        string GuestName,
        DateTimeOffset? CheckedOutAt,
        string RoomNumber,
        long UnpaidKurus);
}
