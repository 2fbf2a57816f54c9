using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Auth;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using static Albetro.LocalApi.Endpoints.DashboardEndpoints;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    public static RouteGroupBuilder MapStockEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/stock-report", async (HttpContext context, Guid businessId, DateTimeOffset? from, DateTimeOffset? to, AppDbContext db, IAuthService auth, CancellationToken cancellationToken) =>
        {
            var (currentSession, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
            if (authError is not null) return authError;

            // A missing end defaults to now and a missing start to 30 days before the end, so a
            // request with neither covers the last 30 days.
            var toValue = QueryTime.Utc(to) ?? DateTimeOffset.UtcNow;
            var fromValue = QueryTime.Utc(from) ?? toValue.AddDays(-30);

            // Tüm SUM'ları DB'de topla; istemciye her hareketi çekip bellekte
            // dolaşmak geçmiş arttıkça yavaşlardı
            var movements = await db.StockMovements.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.OccurredAt >= fromValue && x.OccurredAt <= toValue)
                .GroupBy(x => x.StockItemId)
                .Select(x => new
                {
                    StockItemId = x.Key,
                    SaleNet = x.Sum(m => m.MovementType == "sale" || m.MovementType == "void_restore" ? m.QuantityDelta : 0),
                    Waste = x.Sum(m => m.MovementType == "waste" ? m.QuantityDelta : 0),
                    Purchase = x.Sum(m => m.MovementType == "purchase" ? m.QuantityDelta : 0),
                    Adjusted = x.Sum(m => m.MovementType == "count" && m.Reason != OpeningBalanceReason || m.MovementType == "adjustment" ? m.QuantityDelta : 0)
                })
                .ToDictionaryAsync(x => x.StockItemId, cancellationToken);

            // Dönem başı stok = mevcut stok − [dönem başı, şimdi] deltaları
            // (açılış bakiyesi sayımları hariç)
            var sinceFrom = await db.StockMovements.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.OccurredAt >= fromValue && !(x.MovementType == "count" && x.Reason == OpeningBalanceReason))
                .GroupBy(x => x.StockItemId)
                .Select(x => new { StockItemId = x.Key, Delta = x.Sum(m => m.QuantityDelta) })
                .ToDictionaryAsync(x => x.StockItemId, x => x.Delta, cancellationToken);

            // Dönem sonu stok = mevcut stok − (dönem sonu, şimdi] deltaları
            var afterTo = await db.StockMovements.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.OccurredAt > toValue)
                .GroupBy(x => x.StockItemId)
                .Select(x => new { StockItemId = x.Key, Delta = x.Sum(m => m.QuantityDelta) })
                .ToDictionaryAsync(x => x.StockItemId, x => x.Delta, cancellationToken);

            // Deleted items are left out, so their movements never reach the report or its totals.
            var items = await db.StockItems.AsNoTracking().Where(x => x.BusinessId == businessId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync(cancellationToken);
            long stockValue = 0;
            long wasteNet = 0;
            var lowStockCount = 0;
            var response = new List<StockReportItemResponse>(items.Count);

            foreach (var item in items)
            {
                // An item with no movement in the period has no entry, so its sale, waste,
                // purchase and adjustment figures fall back to zero.
                movements.TryGetValue(item.Id, out var m);
                // Sale deltas are summed together with void_restore and negated, so the figure is
                // the net quantity sold as a positive number.
                var saleNet = m is null ? decimal.Zero : -m.SaleNet;
                var waste = m is null ? decimal.Zero : -m.Waste;
                var purchase = m is null ? decimal.Zero : m.Purchase;
                // Net sold quantity is valued at unit cost in kuruş, with halves rounded away from
                // zero. For example, 2.5 × 1999 = 4997.5 becomes 4998.
                var itemValue = (long)decimal.Round(saleNet * item.CostKurus, 0, MidpointRounding.AwayFromZero);
                var itemWasteValue = (long)decimal.Round(waste * item.CostKurus, 0, MidpointRounding.AwayFromZero);
                // Only low items add to the low-stock total, and every item's values add to the
                // period totals.
                var low = IsLow(item);
                if (low) lowStockCount += 1;
                stockValue += itemValue;
                wasteNet += itemWasteValue;
                // Opening stock undoes every delta since the start. For example, a quantity of 10
                // with −4 since then gives 14 at the start.
                var atOpen = item.Quantity - sinceFrom.GetValueOrDefault(item.Id);
                // Closing stock undoes only the deltas after the end, so movements inside the
                // period stay counted.
                var atClose = item.Quantity - afterTo.GetValueOrDefault(item.Id);
                response.Add(new StockReportItemResponse(item.Id, item.Name, item.Unit, item.Quantity, item.MinQuantity, low, saleNet, waste, purchase, itemValue, itemWasteValue, m?.Adjusted ?? decimal.Zero,
                    atOpen, atClose, item.IsActive));
            }

            return Results.Ok(new StockReportResponse(fromValue, toValue, response, stockValue, wasteNet, lowStockCount));
        });

        return api;
    }
}
