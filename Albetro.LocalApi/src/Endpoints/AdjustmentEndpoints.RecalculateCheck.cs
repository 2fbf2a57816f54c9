using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    /// <summary>
    /// Recomputes a check's SubtotalKurus from the items of its non-cancelled orders and sets GrandTotalKurus to
    /// Subtotal - Discount. Nothing is saved here. Returns an error message when the new subtotal would fall below
    /// the check-wide discount, or when the new GrandTotal would fall below what has already been paid; otherwise null.
    /// </summary>
    private static async Task<string?> RecalculateCheckAsync(SalesCheck check, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var survivingItems = await (from item in db.OrderItems
                                    join order in db.Orders on item.OrderId equals order.Id
                                    where order.CheckId == check.Id && order.Status != OrderStatus.Cancelled
                                    select item).ToListAsync(cancellationToken);
        // An empty item list sums to zero, so a check whose orders are all cancelled gets a
        // subtotal of 0.
        check.SubtotalKurus = survivingItems.Sum(x => x.LineTotalKurus);
        // This check runs before GrandTotalKurus is set, so the total is never negative. On this
        // early return, SubtotalKurus has already been changed but GrandTotalKurus keeps its old
        // value.
        if (check.DiscountKurus > check.SubtotalKurus)
        {
            return "Bu işlem ara toplamı adisyon indiriminin (" + Money(check.DiscountKurus) + ") altına düşürür. Önce indirimi düşürün ya da kaldırın.";
        }

        // For example, a subtotal of 12000 and a discount of 2000 give 10000. If 11000 has already
        // been paid, the change is refused below.
        check.GrandTotalKurus = check.SubtotalKurus - check.DiscountKurus;
        var paidTotal = await SucceededPaymentTotalAsync(check.Id, db, cancellationToken);
        return check.GrandTotalKurus < paidTotal
            ? "Bu işlem adisyon toplamını alınan ödemelerin (" + Money(paidTotal) + ") altına düşürür. Önce ödemelerden birini geri alın."
            : null;
    }
}
