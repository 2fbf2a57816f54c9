/*
 * Handles stock-item edits, single stock movements, product recipe edits and the stock report for
 * one business. Every query is filtered by business id, so ids from another business behave as
 * missing rows. The movement and recipe writers take an already resolved principal and are
 * idempotent by CommandId. A repeated command returns the current state instead of writing again.
 * Each writer validates and loads rows, mutates tracked entities, and commits once with
 * SaveChangesAsync, so a rejected request leaves nothing half-written. The report combines
 * ProfitabilityAggregates results with the latest movements, actor names and the sale descriptions
 * built by SaleDetailsAsync.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    /// <summary>
    /// Checks authorization first, then validates all fields and returns every error together. Next
    /// it loads the item, runs the name/unit conflict check, and finally overwrites all four
    /// editable fields. A null MinQuantity passes validation and clears the stored threshold.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        Guid businessId,
        Guid itemId,
        UpdateStockItemRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Authorization runs before validation, so a caller without access gets the auth result
        // rather than field errors that would reveal nothing useful.
        var (_, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }

        // Null becomes an empty string so the length check rejects it. Trimming comes first, so "
        // Süt  " is stored and measured as "Süt", three characters.
        var name = request.Name?.Trim() ?? "";
        var unit = request.Unit?.Trim() ?? "";
        var errors = new Dictionary<string, string[]>();
        // The pattern rejects both an empty name and anything longer than 160 characters; a
        // 161-character name fails.
        if (name.Length is 0 or > 160)
        {
            errors["Name"] = ["Malzeme adı 1-160 karakter olmalıdır."];
        }
        if (unit.Length is 0 or > 24)
        {
            errors["Unit"] = ["Birim 1-24 karakter olmalıdır."];
        }
        // Only a present value is range-checked; null means no threshold.
        if (request.MinQuantity is { } min && min < 0)
        {
            errors["MinQuantity"] = ["Eşik negatif olamaz."];
        }
        if (request.CostKurus < 0)
        {
            errors["CostKurus"] = ["Maliyet negatif olamaz."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // Filtering on business id as well as item id makes an item from another business return
        // 404.
        var item = await db.StockItems.FirstOrDefaultAsync(
            x => x.BusinessId == businessId && x.Id == itemId,
            cancellationToken);
        if (item is null)
        {
            return Results.NotFound();
        }
        // Passing itemId as exceptId keeps the item from conflicting with itself. Passing false
        // skips the exact-match query, leaving only the case-insensitive and unit checks.
        var taken = await NameAndUnitTakenAsync(db, businessId, name, unit, itemId, false, cancellationToken);
        if (taken is not null)
        {
            return taken;
        }

        item.Name = name;
        item.Unit = unit;
        item.MinQuantity = request.MinQuantity;
        item.CostKurus = request.CostKurus;
        item.UpdatedAt = DateTimeOffset.UtcNow;
        // One save commits all field changes together.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToResponse(item));
    }

    /// <summary>
    /// Returns null when there is no conflict, otherwise a 422 result. Only active items of the
    /// business are considered. The checks run in a fixed order, and the first hit decides the
    /// message.
    /// </summary>
    private static async Task<IResult?> NameAndUnitTakenAsync(
        AlbetroDbContext db,
        Guid businessId,
        string name,
        string unit,
        Guid? exceptId,
        bool newName,
        CancellationToken cancellationToken)
    {
        // This exact-match query has no exceptId filter, so when newName is true any active item
        // with the same name and unit counts.
        if (newName && await db.StockItems.AnyAsync(
                x => x.BusinessId == businessId && x.IsActive && x.Name == name && x.Unit == unit,
                cancellationToken))
        {
            return Results.UnprocessableEntity(new ApiError("Bu malzeme zaten var."));
        }
        // Names and units of the other active items are pulled into memory, so the following
        // comparisons use .NET string rules rather than database collation.
        var other = await db.StockItems
            .Where(x => x.BusinessId == businessId && x.IsActive && x.Id != exceptId)
            .Select(x => new { x.Name, x.Unit })
            .ToListAsync(cancellationToken);
        // Same unit and a name differing only in case conflict. For example, "süt" in lt blocks
        // "Süt" in lt.
        if (other.Exists(x =>
                x.Unit == unit && string.Compare(x.Name, name, StringComparison.OrdinalIgnoreCase) == 0))
        {
            return Results.UnprocessableEntity(new ApiError("Bu adla kayıtlı başka bir malzeme var."));
        }
        // This check is case-sensitive and catches the same exact name under another unit, such as
        // "Süt" in kg against "Süt" in lt. Same-unit matches were already returned above.
        if (other.Exists(x => x.Name == name && x.Unit != unit))
        {
            return Results.UnprocessableEntity(new ApiError(
                SaleItemEndpoints.DifferentUnitMessage));
        }
        return null;
    }

    /// <summary>
    /// Records one movement and the item's new balance. The CommandId lookup makes a retried
    /// request harmless.
    /// </summary>
    private static async Task<IResult> AddLockedMovementAsync(
        Guid businessId,
        Guid itemId,
        string type,
        StockMovementRequest request,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // The lookup is scoped to the business and the CommandId, not the item, so the item check
        // below is needed.
        var existing = await db.StockMovements.AsNoTracking().FirstOrDefaultAsync(
            x => x.BusinessId == businessId && x.CommandId == request.CommandId,
            cancellationToken);
        if (existing is not null)
        {
            // A CommandId already used for a different item is refused rather than replayed.
            if (existing.StockItemId != itemId)
            {
                return CommandIdTaken();
            }
            var replayedItem = await db.StockItems.AsNoTracking().FirstOrDefaultAsync(
                x => x.BusinessId == businessId && x.Id == itemId,
                cancellationToken);
            // A replay returns the item's current balance, which may differ from the balance right
            // after the original movement.
            return replayedItem is null ? Results.NotFound() : Results.Ok(ToResponse(replayedItem));
        }
        var item = await db.StockItems.FirstOrDefaultAsync(
            x => x.BusinessId == businessId && x.Id == itemId,
            cancellationToken);
        if (item is null)
        {
            return Results.NotFound();
        }
        // Sayım ve düzeltme girilen miktarı bakiye yapar; diğer türler bakiyeye
        // delta ekler.
        var quantity = (type is "adjustment" or "count") ? request.Quantity : item.Quantity + request.Quantity;
        // Only a count is rejected when it equals the balance. With a balance of 5, count 5 is
        // refused, while adjustment 5 is saved as a zero-delta movement.
        if (type == "count" && quantity == item.Quantity)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Quantity"] = ["Sayılan miktar mevcutla aynı; değişiklik yok."],
            });
        }
        // The message depends on the request. With balance 3 and delta -5, the result is -2 and
        // the first message is used. With balance 1 and adjustment -2, 1 + (-2) < 0 and the
        // request is negative, so the first message is used too. A case where the sum is
        // non-negative or the request is positive gets "Yetersiz stok".
        if (quantity < 0)
        {
            var message = item.Quantity + request.Quantity < 0
                && request.Quantity < 0
                    ? "Bu miktar çıktığında bakiye eksiye düşer."
                    : "Yetersiz stok.";
            return QuantityError(message);
        }
        var now = DateTimeOffset.UtcNow;
        // The delta is derived from old and new balances, so it is correct for both modes. Balance
        // 10 with count 7 stores delta -3 and after 7. Web users are recorded by display label,
        // others by user id.
        var movement = new StockMovement
        {
            Id = Guid.CreateVersion7(),
            BusinessId = businessId,
            StockItemId = itemId,
            CommandId = request.CommandId,
            QuantityDelta = quantity - item.Quantity,
            QuantityAfter = quantity,
            MovementType = type,
            Reason = ChangeCause.Clean(request.Reason),
            ActorUserId = principal.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            OccurredAt = now,
        };
        // The balance change and the movement row are saved in the same SaveChangesAsync call, so
        // they commit together.
        item.Quantity = quantity;
        item.UpdatedAt = now;
        db.StockMovements.Add(movement);
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToResponse(item));
    }

    /// <summary>
    /// Satışın ayrıntısı: "Satış (ödendi) · 2 × Çay". Durum <c>ChangeCause</c>'taki
    /// tek tabloyla okunur.
    /// </summary>
    private static async Task<Dictionary<Guid, string>> SaleDetailsAsync(
        Guid businessId,
        Guid stockItemId,
        IReadOnlyList<StockMovement> movements,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Keyed by order id, so when several movements share an order, the one later in the list
        // overwrites earlier text.
        var result = new Dictionary<Guid, string>();
        var orderIds = movements
            .Where(x => x.OrderId is not null)
            .Select(x => x.OrderId!.Value)
            .Distinct()
            .ToList();
        // Returning early avoids three database queries when no movement is linked to an order.
        if (orderIds.Count == 0)
        {
            return result;
        }
        var orders = await db.Orders.AsNoTracking()
            .Where(x => x.BusinessId == businessId && orderIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // The query takes sale lines either for the given stock item or for any of the collected
        // orders. They feed both the status classification and the product name.
        var sales = await db.SaleLines.AsNoTracking()
            .Where(x =>
                x.BusinessId == businessId
                && (x.StockItemId == stockItemId || orderIds.Contains(x.OrderId)))
            .ToListAsync(cancellationToken);
        // Units of every stock item in the business are loaded for the inflow text below.
        var named = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.Id, x.Unit })
            .ToListAsync(cancellationToken);
        var units = named.ToDictionary(x => x.Id, x => x.Unit);
        // Sale lines are grouped per order so Classify receives only that order's lines, or an
        // empty list when there are none.
        var linked = sales.GroupBy(x => x.OrderId)
            .ToDictionary(x => x.Key, x => x.ToList());
        foreach (var movement in movements)
        {
            // Movements without an order, or whose order was not found in this business, get no
            // entry.
            if (movement.OrderId is not { } orderId
                || !orders.TryGetValue(orderId, out var sale))
            {
                continue;
            }
            // The localized "sale" key plus the order and its lines yield the status label used in
            // both texts.
            var status = ChangeCause.Classify(
                ChangeCause.LocalizedKey("sale"),
                sale,
                linked.GetValueOrDefault(orderId) ?? []).Label;
            // Outflows describe the sale. A delta of -1 gives "Satış (status)", while -2 gives
            // "Satış (status) · 2 × product name".
            if (movement.QuantityDelta < 0)
            {
                var quantity = Math.Abs(movement.QuantityDelta);
                result[orderId] = quantity == 1
                    ? $"Satış ({status})"
                    : $"Satış ({status}) · {FormatQuantity(quantity)} × "
                      + $"{QuickSaleEndpoints.SaleName(sales, orderId)}";
            }
            else if (movement.QuantityDelta > 0
                     && (movement.MovementType is "sale_void" or "sale_return" || orders[orderId].Status is 3 or 4))
            {
                // Inflows get text only for void or return movements, or when the order status is
                // 3 or 4. The unit comes from the stockItemId argument, not from the movement's
                // own item.
                result[orderId] = $"{status} · {CafeEndpoints.FormatStockQuantity(movement.QuantityDelta)} "
                    + units.GetValueOrDefault(stockItemId, "");
            }
        }
        return result;
    }

    /// <summary>
    /// Replaces a product's recipe and writes an audit event. That audit event, found by CommandId
    /// and event type, is what makes the call idempotent.
    /// </summary>
    private static async Task<IResult> UpdateLockedRecipeAsync(
        Guid businessId,
        Guid productId,
        UpdateRecipeRequest request,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var existing = await db.AuditEvents.AsNoTracking().FirstOrDefaultAsync(
            x => x.BusinessId == businessId
                && x.CommandId == request.CommandId
                && x.EventType == SaleItemEndpoints.RecipeUpdatedEvent,
            cancellationToken);
        if (existing is not null)
        {
            // The stored entity id and the product id are compared as case-insensitive strings.
            if (!string.Equals(existing.EntityId?.ToString(), productId.ToString(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return CommandIdTaken();
            }
            // A replay returns the recipe as stored now.
            return Results.Ok(await BuildRecipeAsync(db, businessId, productId, cancellationToken));
        }
        var item = await db.CafeItems.FirstOrDefaultAsync(
            x => x.BusinessId == businessId && x.Id == productId,
            cancellationToken);
        if (item is null)
        {
            return Results.NotFound();
        }
        // Only product-kind cafe items may carry a recipe.
        if (item.Kind != CafeItems.KindProduct)
        {
            return Results.UnprocessableEntity(new ApiError("Reçete yalnız stok kalemi satış malzemelerine tanımlanabilir."));
        }

        // The lock is requested for the ids of all product-kind items in the business before any
        // recipe line is checked.
        await StockRowLock.LockAsync(db, db.CafeItems.Where(
                x => x.BusinessId == businessId && x.Kind == CafeItems.KindProduct)
            .Select(x => x.Id), cancellationToken);

        var lines = new List<CafeItemRecipe>();
        var stockNames = new Dictionary<Guid, string>();
        var seen = new HashSet<Guid>();
        // A null Lines list is treated as empty, which clears the recipe at the assignment below.
        foreach (var line in request.Lines ?? [])
        {
            // One bad line rejects the whole request; the return happens before SaveChangesAsync,
            // so nothing is stored.
            if (line.Quantity <= 0)
            {
                return Error("Tüketim miktarı 0'dan büyük olmalıdır.");
            }
            // İki satır aynı malzemeye yazarsa reçete belirsizleşir; yinelenen
            // gönderim görünmez biçimde yok sayılmaz, açıkça reddedilir.
            if (!seen.Add(line.StockItemId))
            {
                return Error("Aynı malzeme reçetede birden fazla kez kullanılamaz.");
            }
            // The option is normalized before matching, so a line resolves only to an active stock
            // item with exactly that option.
            var stockOption = SaleItemOptions.Normalize(line.StockOption);
            var stock = await db.StockItems.FirstOrDefaultAsync(
                x => x.BusinessId == businessId
                    && x.Id == line.StockItemId
                    && x.IsActive
                    && x.Option == stockOption,
                cancellationToken);
            if (stock is null)
            {
                return Error("Reçetedeki malzeme bulunamadı veya kullanılamıyor.");
            }
            lines.Add(CafeItemRecipe.Create(stock.Id, line.Quantity));
            // Boş seçenek "temel" sayılır; şablon takibindeki gibi stok kaleminde de
            // açık metin tutulur. Ekran bu alanı ad diye gösterir.
            stockNames[stock.Id] = SaleItemTemplates.StockNameFor(stock.Name, stockOption);
        }

        // An empty recipe is stored as null rather than as a serialized empty list.
        item.Recipe = lines.Count == 0 ? null : CafeItemRecipe.Serialize(lines);
        item.UpdatedAt = DateTimeOffset.UtcNow;
        // The audit row carries the CommandId that the replay check at the top looks for. It
        // reuses UpdatedAt as its timestamp so both times match.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            CommandId = request.CommandId,
            EventType = SaleItemEndpoints.RecipeUpdatedEvent,
            EntityType = "CafeItem",
            EntityId = item.Id,
            DataJson = SaleItemEndpoints.RecipeAudit(item, lines, stockNames),
            OccurredAt = item.UpdatedAt,
        });
        await db.SaveChangesAsync(cancellationToken);
        // The response is rebuilt from the database after the save instead of from the in-memory
        // lines.
        return Results.Ok(await BuildRecipeAsync(db, businessId, productId, cancellationToken));
    }

    /// <summary>
    /// A missing or non-product item yields an empty line list instead of 404, so a replay for such
    /// an item still returns 200.
    /// </summary>
    private static async Task<RecipeResponse> BuildRecipeAsync(
        AlbetroDbContext db,
        Guid businessId,
        Guid productId,
        CancellationToken cancellationToken)
    {
        var item = await db.CafeItems.AsNoTracking().FirstOrDefaultAsync(
            x => x.BusinessId == businessId && x.Id == productId,
            cancellationToken);
        if (item is null || item.Kind != CafeItems.KindProduct)
        {
            return new RecipeResponse(productId, []);
        }
        // Stock items are fetched without an IsActive filter, so deactivated ingredients still
        // show their names. Ids with no row get empty name and unit.
        var stockIds = CafeItemRecipe.Parse(item.Recipe).Select(x => x.StockItemId).ToList();
        var stock = await db.StockItems.AsNoTracking().Where(
            x => x.BusinessId == businessId && stockIds.Contains(x.Id))
            .Select(x => new { x.Id, x.Name, x.Unit })
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        return new RecipeResponse(
            productId,
            CafeItemRecipe.Parse(item.Recipe).Select(x =>
            {
                var found = stock.GetValueOrDefault(x.StockItemId);
                return new RecipeLineResponse(x.StockItemId, found?.Name ?? "", found?.Unit ?? "", x.Quantity);
            }).ToList());
    }

    /// <summary>
    /// Stok durumu (özet) + her kalemin hareketleri.
    /// </summary>
    private static async Task<IResult> GetStockReportAsync(
        Guid businessId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Tarih aralığı satış ve saatlik raporlarla tutarlı: Başlangıç ve Bitiş
        // birlikte gönderilir.
        var windowed = from is not null || to is not null;
        // Supplying exactly one bound is refused before authorization. With neither bound the
        // report covers all history.
        if (windowed && (from is null || to is null))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Range"] = ["Tarih aralığı için Başlangıç ve Bitiş birlikte gönderilmelidir."],
            });
        }
        var (_, authError) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (authError is not null)
        {
            return authError;
        }

        // hasTotals is true when any daily report has FormingOrders above zero. When it is false,
        // the revenue and cost totals in the response are 0.
        var hasTotals = await db.DailyReports.AnyAsync(
            x => x.BusinessId == businessId && x.FormingOrders > 0,
            cancellationToken);
        // Every sale line of the business is loaded into memory for the per-item cost sums and the
        // formula text.
        var lines = await db.SaleLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .ToListAsync(cancellationToken);
        var stockItems = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.Id, x.Name })
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Per-item cost is the sum of quantity × CostKurus over that item's lines; 3 × 250 plus 2
        // × 250 gives 1250. The keys also form the item set passed to ComputeAsync.
        var costByItem = stockItems.Keys.ToDictionary(
            x => x,
            x => lines.Where(line => line.StockItemId == x).Sum(line => line.Quantity * line.CostKurus));
        var aggregate = await ProfitabilityAggregates.ComputeAsync(
            db,
            businessId,
            from,
            to,
            new HashSet<Guid>(costByItem.Keys),
            cancellationToken);
        var netProfit = aggregate.Profit;
        // With a start date, profit is computed again for everything before it, with an empty item
        // set, to give the previous period. Without a start date it stays null.
        var previousNetProfit = from is { } earlier
            ? (await ProfitabilityAggregates.ComputeAsync(
                db,
                businessId,
                null,
                earlier,
                new HashSet<Guid>(),
                cancellationToken)).Profit
            : (decimal?)null;

        // Only the newest MaxListedMovements movements are used, newest first; the response lists
        // the first 100 of them.
        var movements = await db.StockMovements.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderByDescending(x => x.OccurredAt)
            .Take(MaxListedMovements)
            .ToListAsync(cancellationToken);
        var userIds = movements
            .Where(x => x.ActorUserId is not null)
            .Select(x => x.ActorUserId!.Value)
            .Distinct()
            .ToList();
        // Display names are looked up only for movements with a user id; web-user movements fall
        // back to ActorLabel in the response.
        var names = userIds.Count == 0
            ? []
            : await db.Users.AsNoTracking()
                .Where(x => userIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // These texts fill the last column of each movement row. When an order has no entry there,
        // the row falls back to labels from ChangeCause, or "Satış" when the order itself was not
        // loaded.
        var details = await SaleDetailsAsync(businessId, Guid.Empty, movements, db, cancellationToken);
        var orderIds = movements
            .Where(x => x.OrderId is not null)
            .Select(x => x.OrderId!.Value)
            .Distinct()
            .ToList();
        // The orders are loaded again here because the display text and fallback labels of
        // movement rows need the order objects.
        var orders = await db.Orders.AsNoTracking()
            .Where(x => x.BusinessId == businessId && orderIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Kuruş amounts are divided by 100 and rounded to two places, so 123456 becomes 1234.56.
        // The formula string joins every sale line with " + " and is null when there are none.
        return Results.Ok(new StockChangesResponse(
            lines.Count == 0
                ? null
                : lines.Select(x => $"Net kâr [{x.Quantity} × ({x.PriceKurus} - {x.CostKurus})]")
                    .Aggregate((left, right) => $"{left} + {right}"),
            Math.Round(netProfit / 100m, 2),
            previousNetProfit is null ? null : Math.Round(previousNetProfit.Value / 100m, 2),
            from,
            to,
            new RemainingTrendResponse(aggregate.FormingOrders, hasTotals, aggregate.CompletedOrders),
            aggregate.StockValue,
            aggregate.Items.Select(x =>
            {
                // Items missing from the aggregate's balance maps default to 0.
                var startBalance = aggregate.StartQuantity.GetValueOrDefault(x.StockItemId);
                var endBalance = aggregate.EndQuantity.GetValueOrDefault(x.StockItemId);
                var averageUnitCost = aggregate.AverageCost.GetValueOrDefault(x.StockItemId);
                // Stock value is average cost / 100 × end balance; an average of 250 with 4 left
                // gives 10.00. Rows without movement are dropped, and the rest are ordered by
                // waste, then by name.
                return new ItemTrendResponse(
                    x.StockItemId,
                    stockItems.GetValueOrDefault(x.StockItemId)?.Name ?? "-",
                    x.UnitsSold,
                    x.Revenue,
                    averageUnitCost,
                    x.CostOfGoods,
                    x.Profit,
                    x.LegacyProductCount > 0
                        ? "Çift anlamlı ürünler yalnız diğer ürünler toplamında; her seçenek ayrı satış satırıdır."
                        : null,
                    startBalance,
                    "",
                    x.Receipts,
                    x.Returns,
                    x.MovementWasteCount,
                    endBalance,
                    Math.Round(averageUnitCost / 100m * endBalance, 2),
                    endBalance + x.SaleVoids + x.SaleReturns * -1 + x.MovementWasteCount
                    - x.Receipts - x.Returns - startBalance,
                    Shrinkage(x.UnitsSold, x.SaleReturns),
                    x.Wastes + x.MovementWasteCount,
                    x.OrderWaste,
                    x.SaleVoids,
                    x.SaleReturns,
                    x.Adjustments * -1,
                    x.Adjustments,
                    x.LegacyProductCount > 0
                        ? "Bu ürün ad+fiyat eşleşmesi stoksuz satışlarda indirilmemiş.\n" +
                          "Stok malzemesiyle tutarlı fiyatlı satışlar eski ya da farklı bir "
                        + "stok bağlantısına ulaşamaz; denendi varsayılmaz."
                        : null);
            }).Where(x => x.HasMovement)
                .OrderByDescending(x => x.Waste)
                .ThenBy(x => x.Name)
                .Take(MaxListedMovements)
                .ToList(),
            aggregate.Items.Sum(x => x.Adjustments),
            aggregate.Items.Sum(x => x.SaleVoids + x.SaleReturns + x.MovementWasteCount),
            aggregate.Items.Sum(x => x.SaleReturns),
            aggregate.Items.Sum(x => x.Receipts),
            aggregate.Items.Sum(x => x.OrderWaste + x.Wastes + x.MovementWasteCount),
            hasTotals ? aggregate.Items.Sum(x => x.Revenue) : 0,
            hasTotals ? aggregate.Items.Sum(x => x.CostOfGoods) : 0,
            movements.Take(100).Select(x =>
                new StockMovementResponse(
                    x.Id,
                    x.StockItemId,
                    x.QuantityDelta,
                    x.QuantityAfter,
                    x.ExplicitMovementKind ?? x.MovementType,
                    ChangeCause.DisplayText(
                        x.ExplicitMovementKind ?? x.MovementType,
                        x.Reason,
                        x.OrderId is { } linkedOrder ? orders.GetValueOrDefault(linkedOrder) : null,
                        x.OrderId is { } detailOrder && details.ContainsKey(detailOrder)
                            ? x.ExplicitMovementKind is null
                                ? new[] { orders[detailOrder] }
                                : Array.Empty<CafeSale>()
                            : x.ExplicitMovementKind is null
                                ? new[]
                                {
                                    x.OrderId is { } previousOrder
                                    && orders.TryGetValue(previousOrder, out var legacySale)
                                        ? legacySale
                                        : null!,
                                }.Where(x => x is not null).Cast<CafeSale>()
                                : Array.Empty<CafeSale>()),
                    x.ActorUserId is { } userId
                    && names.TryGetValue(userId, out var name)
                        ? name
                        : x.ActorLabel,
                    x.OccurredAt,
                    x.OrderId is { } orderId
                        ? details.GetValueOrDefault(orderId) is { Length: > 0 } found
                            ? found
                            : orders.TryGetValue(orderId, out var saleProgress)
                                ? ChangeCause.StockDeferredFromDiscarded(saleProgress)
                                ? "Teslimden emanet ayrıldı"
                                : ChangeCause.StockRetainedAfterDiscard(
                                    x.ExplicitMovementKind ?? x.MovementType,
                                    saleProgress)
                                ? "Değişim"
                                : ChangeCause.StockEffectLabel(
                                    x.ExplicitMovementKind ?? x.MovementType,
                                    saleProgress)
                                : "Satış"
                        : null))
                .ToList(),
            names.Count == 0
                ? null
                : "Satış senkronu elimizde yoksa kim sattı bilgisi yoktur. " +
                  "O malzeme için satış yapıldı varsayılmaz."));
    }

    /// <summary>
    /// Returns as a percentage of net sold, rounded to one decimal. Sold 10 and returned 2 gives 2
    /// / 8 × 100 = 25.0. When sold equals returned the result is 0 instead of a division by zero.
    /// </summary>
    private static decimal? Shrinkage(decimal sold, decimal returned)
    {
        var denominator = sold - returned;
        return denominator == 0 ? 0 : Math.Round(returned / denominator * 100, 1);
    }
}
