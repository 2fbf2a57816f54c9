/*
 * Finds a free room of the channel's room type for a stay, or null if none is free. Candidates
 * come in block and room sort order, with the preferred room tried first and rooms held by overdue
 * checked-in reservations tried last.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Npgsql;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    private async static Task<Room?> FreeRoomOfTypeAsync(ChannelContext context, DateOnly arrival, DateOnly departure, Guid? exceptReservationId, Guid? preferredRoomId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Only active rooms in active blocks of this business and room type are candidates, and
        // this ordering sets the default pick.
        var rooms = await db.Rooms
            .AsNoTracking()
            .Join(db.RoomBlocks.AsNoTracking(), room => room.BlockId, block => block.Id, (room, block) => new { room, block })
            .Where(x => x.room.BusinessId == context.BusinessId
                && x.room.IsActive
                && x.block.IsActive
                && x.room.RoomTypeId == context.RoomTypeId)
            .OrderBy(x => x.block.SortOrder)
            .ThenBy(x => x.room.SortOrder)
            .ThenBy(x => x.room.Number)
            .Select(x => x.room)
            .ToListAsync(cancellationToken);

        var today = await TodayAsync(context.BusinessId, db, cancellationToken);
        // Lists rooms whose checked-in reservation has a departure date before the business's
        // today.
        var overdue = await db.Reservations
            .AsNoTracking()
            .Where(x => x.BusinessId == context.BusinessId
                && x.Status == ReservationStatus.CheckedIn
                && x.DepartureDate < today)
            .Select(x => x.RoomId)
            .ToListAsync(cancellationToken);

        // The sort is stable, so each group keeps the block and room order. A null preferredRoomId
        // favours no room.
        foreach (var room in rooms.OrderBy(x => x.Id == preferredRoomId ? 0 : 1).ThenBy(x => overdue.Contains(x.Id) ? 1 : 0))
        {
            // The first room for which OverlapAsync returns null is chosen.
            if (await OverlapAsync(room, arrival, departure, exceptReservationId, db, cancellationToken) is null)
            {
                return room;
            }
        }

        return null;
    }
}
