/*
 * Lists a business's late charges, each carrying the spend lines from its check's orders. After
 * the reception-permission guard passes, it loads the charges and collects their check ids. One
 * joined query then reads order items for those checks. The lines are matched to each charge in
 * memory.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    public static async Task<IResult> LateCharges(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var guard = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        // A non-null Error is the guard's rejection result, and it is returned unchanged so
        // that nothing is queried for a caller who fails the check.
        if (guard.Error is not null)
        {
            return guard.Error;
        }

        var charges = await LateChargesAsync(db, businessId, cancellationToken);
        // These ids drive the Contains filter below, so only orders on a charged check are read.
        var checkIds = charges.Select(x => x.CheckId).ToList();
        // Orders with Cancelled status are excluded. Quantity subtracts voided and comped units,
        // so 5 ordered, 1 voided and 2 comped give 2. LineTotalKurus is passed on as stored, not
        // recomputed from that quantity.
        var items = await db.OrderItems.AsNoTracking()
            .Join(db.Orders.AsNoTracking(), item => item.OrderId, order => order.Id, (item, order) => new { item, order })
            .Where(x => checkIds.Contains(x.order.CheckId) && x.order.Status != SalesOrderStatus.Cancelled)
            .Select(x => new
            {
                x.order.CheckId,
                x.item.ProductNameSnapshot,
                Quantity = x.item.Quantity - x.item.VoidedQuantity - x.item.CompedQuantity,
                x.item.LineTotalKurus,
                x.order.CreatedAt
            })
            .ToListAsync(cancellationToken);

        // Lines are matched to each charge by CheckId, so a check with no non-cancelled orders
        // gets an empty list.
        return Results.Ok(charges.Select(x => new LateChargeResponse(
            x.CheckId,
            x.RoomId,
            x.RoomNumber,
            x.GuestId,
            x.GuestName,
            x.NightNumber,
            x.BusinessDate,
            x.DueKurus,
            x.ChargedKurus,
            x.RemainingKurus,
            items.Where(i => i.CheckId == x.CheckId).Select(i => new RoomGuestSpendLine(i.ProductNameSnapshot, i.Quantity, i.LineTotalKurus, i.CreatedAt)).ToList())).ToList());
    }
}
