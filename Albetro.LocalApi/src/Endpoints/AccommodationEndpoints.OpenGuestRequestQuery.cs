/*
 * Lists a business's open room guest requests with their room numbers, oldest first, and attaches
 * a summary of any linked order. GetRoomGuestRequestsAsync loads the requests in one query, then
 * fetches each linked order's sequence number, item total and item count in a second batched
 * query. ToRoomGuestRequestResponse maps each request using the resulting dictionary. Both queries
 * are read-only.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    public static async Task<RoomGuestRequestsResponse> GetRoomGuestRequestsAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // This is an inner join, so a request whose RoomId matches no room is left out of the
        // result.
        var guestRequests = await db.RoomGuestRequests
            .AsNoTracking()
            .Join(
                db.Rooms.AsNoTracking(),
                guestRequest => guestRequest.RoomId,
                room => room.Id,
                (guestRequest, room) => new { guestRequest, room })
            .Where(x => x.guestRequest.BusinessId == businessId && x.guestRequest.Status == RoomGuestRequestStatus.Open)
            .OrderBy(x => x.guestRequest.CreatedAt)
            .Select(x => new { x.guestRequest, x.room.Number })
            .ToListAsync(cancellationToken);

        var orderIds = guestRequests
            .Where(x => x.guestRequest.OrderId is not null)
            .Select(x => x.guestRequest.OrderId!.Value)
            .ToList();

        var orders = new Dictionary<Guid, (int SequenceNumber, long Total, int Lines)>();

        // Skips the second database round trip when no request points at an order.
        if (orderIds.Count > 0)
        {
            var orderRows = await db.Orders
                .AsNoTracking()
                .Where(x => orderIds.Contains(x.Id))
                .Select(x => new
                {
                    x.Id,
                    x.SequenceNumber,
                    Total = db.OrderItems.Where(item => item.OrderId == x.Id).Sum(item => item.LineTotalKurus),
                    Lines = db.OrderItems.Count(item => item.OrderId == x.Id),
                })
                .ToListAsync(cancellationToken);

            foreach (var order in orderRows)
            {
                orders[order.Id] = (order.SequenceNumber, order.Total, order.Lines);
            }
        }

        return new RoomGuestRequestsResponse(guestRequests.Select(x => ToRoomGuestRequestResponse(x.guestRequest, x.Number, orders)).ToList());
    }

    private static RoomGuestRequestResponse ToRoomGuestRequestResponse(
        RoomGuestRequest request,
        string roomNumber,
        IReadOnlyDictionary<Guid, (int SequenceNumber, long Total, int Lines)> orders)
    {
        (int SequenceNumber, long Total, int Lines)? order =
            request.OrderId is { } orderId && orders.TryGetValue(orderId, out var found) ? found : null;
        return new RoomGuestRequestResponse(
            request.Id,
            request.Kind.ToString(),
            request.RoomId,
            roomNumber,
            request.Note,
            request.CreatedAt,
            order?.SequenceNumber,
            order?.Total,
            order?.Lines);
    }
}
