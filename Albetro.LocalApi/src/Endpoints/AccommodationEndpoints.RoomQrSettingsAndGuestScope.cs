/*
 * Serves a business's room QR settings and works out which room, and optionally which checked-in
 * stay, a guest request belongs to. The settings reader loads four QR flags and the active rooms,
 * sorted for display. The scope resolver checks the relayed guest identity against the business,
 * then the settings, the room code and, when asked, the reservation. It returns either an error
 * result or a scope, not both.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    public static async Task<RoomQrSettingsResponse> GetRoomQrSettingsAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // SingleAsync throws if the business has no settings row, whereas the scope resolver
        // treats a missing row as QR closed.
        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.RoomQrEnabled, x.RoomQrCleaningEnabled, x.RoomQrOrdersEnabled, x.GuestIdentityRequired })
            .SingleAsync(cancellationToken);

        var rooms = await ActiveRoomsAsync(businessId, null, db, cancellationToken);
        // Rooms are ordered by block sort order and block name, then by room sort order and
        // number, so rooms of one block stay together.
        return new RoomQrSettingsResponse(
            settings.RoomQrEnabled,
            settings.RoomQrCleaningEnabled,
            settings.RoomQrOrdersEnabled,
            settings.GuestIdentityRequired,
            rooms.OrderBy(x => x.Block.SortOrder).ThenBy(x => x.Block.Name).ThenBy(x => x.Room.SortOrder).ThenBy(x => x.Room.Number)
                .Select(x => new RoomQrRoomResponse(x.Room.Id, x.Room.Number, x.Room.Name, x.Block.Id, x.Block.Name, x.Room.GuestQrCode))
                .ToList());
    }

    private static async Task<(IResult? Error, RoomGuestScope? Scope)> RoomGuestScopeAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        bool requireStay,
        CancellationToken cancellationToken)
    {
        var identity = RelayRoomGuestIdentity.From(context);
        if (identity is null || identity.BusinessId != businessId)
        {
            // A missing identity, or one issued for another business, gets 404 rather than a
            // QR-closed result.
            return (Results.NotFound(), null);
        }

        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.AccommodationEnabled, x.RoomQrEnabled, x.RoomQrCleaningEnabled, x.RoomQrOrdersEnabled })
            .SingleOrDefaultAsync(cancellationToken);
        // A missing settings row, accommodation turned off or room QR turned off all count as
        // closed.
        if (settings is null || !settings.AccommodationEnabled || !settings.RoomQrEnabled)
        {
            return (RoomQrClosed(), null);
        }

        // Only an active room whose QR code equals the identity's room code matches, and
        // SingleOrDefaultAsync throws if two such rooms exist.
        var room = await db.Rooms.AsNoTracking()
            .SingleOrDefaultAsync(
                x => x.BusinessId == businessId
                    && x.GuestQrCode == identity.RoomCode
                    && x.IsActive,
                cancellationToken);
        if (room is null)
        {
            return (RoomQrClosed(), null);
        }

        Reservation? reservation = null;
        if (requireStay)
        {
            // A guest whose identity carries no reservation id is treated as signed out.
            if (identity.ReservationId is not Guid reservationId)
            {
                return (RoomGuestSignedOut(), null);
            }

            // The stay must belong to this business and this room and have checked-in status; any
            // other status counts as signed out.
            reservation = await db.Reservations.AsNoTracking()
                .SingleOrDefaultAsync(
                    x => x.Id == reservationId
                        && x.BusinessId == businessId
                        && x.RoomId == room.Id
                        && x.Status == ReservationStatus.CheckedIn,
                    cancellationToken);
            if (reservation is null)
            {
                return (RoomGuestSignedOut(), null);
            }
        }

        // When requireStay is false the reservation is still null despite the null-forgiving
        // operator. The label includes the room number.
        return (null, new RoomGuestScope(
            room,
            reservation!,
            settings.RoomQrCleaningEnabled,
            settings.RoomQrOrdersEnabled,
            $"Oda karekodu · Oda {room.Number}",
            identity.GuestId));
    }
}
