/*
 * Takes an order for an open check, checks it against the current menu, options and stock, and
 * stores it as one unit of work with its kitchen tickets and print jobs. SubmitOrderAsync
 * validates the request, replays an earlier result by command id, then prices the lines, updates
 * the check, deducts recipe stock and calls QueueKitchenOrderAsync. QueueKitchenOrderAsync only
 * adds tickets, print jobs and destination rows to the context; the single save happens back in
 * SubmitOrderAsync. StockShortageAsync is a read-only check that runs before anything is added.
 * SubmitOrderResponseAsync builds the reply from stored rows, for both first calls and replays.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    /// <summary>
    /// Adds one order to a check: the lines are priced from the current menu and the chosen
    /// options, the check totals and version move, recipe stock is used up, and every line that
    /// needs preparation gets a kitchen ticket for each of its preparation groups, printed on the
    /// groups' confirmed printers. A repeated command answers with the order it first created.
    /// </summary>
    internal static async Task<IResult> SubmitOrderAsync(
        Guid businessId,
        Guid checkId,
        SubmitOrderRequest request,
        HttpContext context,
        AlbetroDbContext db,
        UnroutedProductNotices unroutedNotices,
        CancellationToken cancellationToken)
    {
        // Validation runs before any database access; a non-empty error map ends the request as a
        // validation problem.
        var errors = ValidateOrder(request);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // The replay lookup is by command id alone, not limited to this business or check, so the
        // id is matched against every stored order.
        var replayed = await db.Orders.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (replayed is not null)
        {
            // A replay passes no warning or notice, because those are only worked out on the first
            // call; the same command id on a different check is a conflict instead.
            return replayed.CheckId == checkId
                ? Results.Ok(await SubmitOrderResponseAsync(replayed, null, null, db, cancellationToken))
                : Results.Conflict(new { error = "commandId başka bir adisyonun siparişinde kullanılmış." });
        }

        // The check is loaded with tracking because its totals and Version are changed and saved
        // below; a check of another business is answered as not found.
        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        // The body carries the current version, so a client can refresh and send again.
        if (check.Version != request.ExpectedCheckVersion || check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
            return Results.Conflict(new { error = CheckConflictMessage.For(check), code = AdjustmentEndpoints.CheckChangedError, currentVersion = check.Version });

        // Duplicate ids are removed so each product is fetched once. A product of another business
        // is not loaded, so it counts as unknown.
        var productIds = request.Items.Select(x => x.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var unorderable = products.Values.Where(x => !x.IsActive || !x.IsAvailable).ToList();
        var unknownCount = productIds.Count(x => !products.ContainsKey(x));
        // Every inactive, unavailable and unknown product is reported in one message, rather than
        // stopping at the first.
        if (unorderable.Count > 0 || unknownCount > 0)
        {
            return Results.Conflict(new
            {
                error = UnorderableProductsMessage(unorderable.Select(x => (x.Name, x.IsActive, x.IsAvailable)).ToList(), unknownCount)
            });
        }

        // Option groups for all requested products, and their values, are read in two queries and
        // keyed by id so each line can be checked from memory.
        var optionGroups = await db.ProductOptionGroups.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var optionGroupIds = optionGroups.Keys.ToList();
        var optionValues = await db.ProductOptionValues.AsNoTracking()
            .Where(x => optionGroupIds.Contains(x.GroupId))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var selections = new List<IReadOnlyList<SelectedOptionSnapshot>>(request.Items.Count);
        foreach (var line in request.Items)
        {
            var product = products[line.ProductId];
            // A null option list means no options, and a repeated id counts as one pick.
            var chosen = (line.SelectedOptionIds ?? []).Distinct().ToList();
            // An id that no longer exists, or that belongs to another product's group, means the
            // cart is stale, so the whole order is refused.
            if (chosen.Any(id => !optionValues.TryGetValue(id, out var value) || optionGroups[value.GroupId].ProductId != product.Id))
                return Results.Conflict(new { error = $"Sipariş gönderilmedi: {product.Name} seçenekleri değişti; ürünü sepetten çıkarıp yeniden seçin." });

            foreach (var group in optionGroups.Values.Where(x => x.ProductId == product.Id))
            {
                // Worked example: a required group with minimum 0 and maximum 2 needs 1 to 2
                // picks, so no pick fails. An optional group with minimum 2 and maximum 3 passes
                // with no pick but fails with one.
                var count = chosen.Count(id => optionValues[id].GroupId == group.Id);
                // An optional group may be left empty; once something is picked, the limits hold.
                if ((count > 0 || group.IsRequired) && (count < Math.Max(group.MinimumSelection, group.IsRequired ? 1 : 0) || count > group.MaximumSelection))
                {
                    return Results.ValidationProblem(new Dictionary<string, string[]>
                    {
                        [nameof(request.Items)] = [$"{product.Name}: {group.Name} için {Math.Max(group.MinimumSelection, group.IsRequired ? 1 : 0)}-{group.MaximumSelection} seçim yapılmalıdır."]
                    });
                }
            }

            // The snapshot keeps the group name, value name and price delta as they are now,
            // sorted by group order then value order. It is later serialized into the line, so
            // later menu edits do not change it.
            selections.Add(chosen
                .Select(id => optionValues[id])
                .OrderBy(x => optionGroups[x.GroupId].SortOrder).ThenBy(x => x.SortOrder)
                .Select(x => new SelectedOptionSnapshot(x.Id, optionGroups[x.GroupId].Name, x.Name, x.PriceDeltaKurus))
                .ToList());
        }

        // The stock check runs before the order is added, so a shortage returns with nothing added
        // to the context.
        if (await StockShortageAsync(businessId, products.Values, request.Items.Select(x => (x.ProductId, x.Quantity)), db, cancellationToken) is { } shortage)
            return Results.Conflict(new { error = shortage });

        var now = DateTimeOffset.UtcNow;
        // SequenceNumber is one more than the highest on this check, or 1 for its first order; for
        // example, orders 1 and 2 lead to 3.
        var order = new SalesOrder
        {
            BusinessId = businessId,
            CheckId = check.Id,
            CommandId = request.CommandId,
            SequenceNumber = (await db.Orders.Where(x => x.CheckId == check.Id).MaxAsync(x => (int?)x.SequenceNumber, cancellationToken) ?? 0) + 1,
            Status = OrderStatus.Submitted,
            SubmittedAt = now
        };
        db.Orders.Add(order);
        var lines = new List<OrderItem>(request.Items.Count);
        // An index loop is used because selections lines up by position with request.Items.
        for (var index = 0; index < request.Items.Count; index++)
        {
            var line = request.Items[index];
            var product = products[line.ProductId];
            var item = new OrderItem
            {
                BusinessId = businessId,
                OrderId = order.Id,
                ProductId = product.Id,
                ProductNameSnapshot = product.Name,
                SelectedOptionsJson = JsonSerializer.Serialize(selections[index], ReceiptSerialization.Options),
                // Option extras are added to the menu price; a discount option never takes the
                // unit price below zero.
                UnitPriceKurus = Math.Max(0, product.PriceKurus + selections[index].Sum(x => x.PriceDeltaKurus)),
                Quantity = line.Quantity,
                TaxRateBasisPoints = product.TaxRateBasisPoints,
                IsAccommodation = product.IsAccommodation,
                AccommodationTaxRateBasisPoints = product.AccommodationTaxRateBasisPoints,
                Note = NormalizeOptional(line.Note, 500)
            };
            // The line total is set after the item is filled in, since the shared helper reads its
            // price, quantity and tax fields.
            item.LineTotalKurus = AdjustmentEndpoints.CalculateLineTotal(item);
            db.OrderItems.Add(item);
            lines.Add(item);
        }

        check.SubtotalKurus = checked(check.SubtotalKurus + lines.Sum(x => x.LineTotalKurus));
        check.GrandTotalKurus = check.SubtotalKurus - check.DiscountKurus;
        // Clients must send this new version as ExpectedCheckVersion on their next change.
        check.Version++;
        // The returned names of stock items that went negative become the warning, which is only
        // sent after a successful save.
        var stockWarnings = await ApplyRecipeStockDeductionsAsync(db, businessId, order.Id, lines, cancellationToken);
        var placeName = await CheckPlaceNameAsync(check.Channel, check.CustomerName, check.ServicePointId, db, cancellationToken, check.RoomId);
        // A caller may add a note for the kitchen slip (for example "Karekod siparişi") through
        // HttpContext.Items.
        if (context.Items.TryGetValue(KitchenPlaceNoteKey, out var placeNote) && placeNote is string { Length: > 0 } note)
            placeName = $"{placeName} • {note}";
        // Tickets and print jobs are only added here; they are saved together with the order and
        // check below.
        var kitchen = await QueueKitchenOrderAsync(db, businessId, check, order, lines, products, placeName, cancellationToken);
        // The audit entry carries the command id and the print job ids chosen for this order.
        AddAudit(db, businessId, request.CommandId, "order.submitted", "SalesOrder", order.Id, new
        {
            checkId = check.Id,
            check.Number,
            order.SequenceNumber,
            Items = lines.Select(x => new { x.Id, x.ProductId, x.ProductNameSnapshot, x.Quantity, x.UnitPriceKurus, x.LineTotalKurus }).ToArray(),
            PrintJobIds = kitchen.Dispatches.Select(x => x.PrintJobId).ToArray()
        });
        try
        {
            // One save covers the order, items, check totals, stock changes, tickets, print jobs
            // and audit entry.
            await StockRowLock.SaveChangesAsync(db, cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Clearing the tracker drops everything added in this attempt. The check is then
            // re-read without tracking so the conflict reports its current version, and the client
            // can retry with that version.
            db.ChangeTracker.Clear();
            var current = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
            return Results.Conflict(new { error = CheckConflictMessage.For(current), code = AdjustmentEndpoints.CheckChangedError, currentVersion = current.Version });
        }

        // Each product without a preparation route is named once, not on every order.
        var unrouted = unroutedNotices.ConsumeNew(businessId, kitchen.UnroutedProductIds);
        // Names come from the products already loaded, since unrouted ids are a subset of them.
        var notice = unrouted.Count == 0
            ? null
            : string.Join(", ", unrouted.Select(x => products[x].Name)) + " hiçbir hazırlık grubuna bağlı değil; mutfağa gitmedi. Ürün ayarlarından bir hazırlık grubu seçin.";
        var warning = stockWarnings.Count == 0 ? null : "Stok eksiye düştü: " + string.Join(", ", stockWarnings);
        // Passing the order into the shared builder makes a first answer take the same shape as a
        // replay.
        return Results.Ok(await SubmitOrderResponseAsync(order, warning, notice, db, cancellationToken));
    }

    /// <summary>
    /// Builds the answer from what is stored, so a replay reports the same tickets and print jobs
    /// as the first call.
    /// </summary>
    private static async Task<SubmitOrderResponse> SubmitOrderResponseAsync(
        SalesOrder order,
        string? warning,
        string? notice,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // On a replay, the version and total read here are the check's current values, not those
        // at first submission.
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == order.CheckId, cancellationToken);
        // Kitchen jobs are listed in creation order; the inner join keeps only jobs whose printer
        // row exists.
        var jobs = await db.PrintJobs.AsNoTracking()
            .Where(x => x.SalesOrderId == order.Id && x.Type == PrintJobType.KitchenOrder)
            .OrderBy(x => x.CreatedAt)
            .Join(db.Printers.AsNoTracking(), x => x.PrinterId, x => x.Id, (job, printer) => new { job, printer.WindowsName })
            .ToListAsync(cancellationToken);
        // Group names are recovered by splitting the stored OutputGroupName on " + ". A missing
        // payload or name gives an empty list.
        var dispatches = jobs.Select(x => new PrintDispatchResponse(
                x.job.Id,
                x.job.PrinterId,
                x.WindowsName,
                x.job.Status,
                (JsonSerializer.Deserialize<ReceiptPayload>(x.job.PayloadJson, ReceiptSerialization.Options)?.OutputGroupName ?? string.Empty)
                    .Split(" + ", StringSplitOptions.RemoveEmptyEntries)))
            .ToList();
        // This is true when any ticket exists, even if no printer received a slip.
        var reachedPreparation = await db.PreparationTickets.AsNoTracking().AnyAsync(x => x.OrderId == order.Id, cancellationToken);
        // The first dispatch's job id and status are also returned as single fields next to the
        // full list.
        return new SubmitOrderResponse(
            order.Id,
            order.SequenceNumber,
            check.Id,
            check.Version,
            check.GrandTotalKurus,
            dispatches.FirstOrDefault()?.PrintJobId,
            dispatches.FirstOrDefault()?.Status,
            warning,
            dispatches,
            reachedPreparation,
            notice);
    }

    /// <summary>
    /// Print jobs queued for one order, and the products that have no active preparation group.
    /// </summary>
    internal sealed record KitchenRouting(IReadOnlyList<PrintDispatchResponse> Dispatches, IReadOnlyList<Guid> UnroutedProductIds);

    /// <summary>
    /// Lines of products that skip preparation stay off the kitchen. Every other line gets a ticket
    /// per active preparation group of its product, and one kitchen slip goes to each confirmed
    /// printer of those groups, carrying all of its lines once and the group names as "A + B".
    /// Products with no active group are returned as unrouted. Nothing is saved here.
    /// </summary>
    internal static async Task<KitchenRouting> QueueKitchenOrderAsync(
        AlbetroDbContext db,
        Guid businessId,
        SalesCheck check,
        SalesOrder order,
        IReadOnlyList<OrderItem> lines,
        IReadOnlyDictionary<Guid, Product> products,
        string placeName,
        CancellationToken cancellationToken)
    {
        // Lines with no product id are left out together with products that skip preparation, so
        // neither can be reported as unrouted.
        var prepared = lines.Where(x => x.ProductId is { } id && !products[id].SkipsPreparation).ToList();
        var productIds = prepared.Select(x => x.ProductId!.Value).Distinct().ToList();
        // Links are joined to active groups only, so a link to an inactive group counts as no
        // route.
        var links = await db.ProductPreparationGroups.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .Join(db.PreparationGroups.AsNoTracking().Where(x => x.IsActive), x => x.PreparationGroupId, x => x.Id,
                (link, group) => new { link.ProductId, Group = group })
            .ToListAsync(cancellationToken);
        var groupsByProduct = links.ToLookup(x => x.ProductId, x => x.Group);
        var unrouted = productIds.Where(x => !groupsByProduct[x].Any()).ToList();

        var now = DateTimeOffset.UtcNow;
        // A line whose product has two groups goes into both buckets and so gets a ticket item in
        // each group.
        var itemsByGroup = new Dictionary<Guid, (PreparationGroup Group, List<OrderItem> Items)>();
        foreach (var item in prepared)
        {
            foreach (var group in groupsByProduct[item.ProductId!.Value])
            {
                if (!itemsByGroup.TryGetValue(group.Id, out var entry))
                {
                    entry = (group, []);
                    itemsByGroup[group.Id] = entry;
                }
                entry.Items.Add(item);
            }
        }

        // One ticket is made per group, with an item for each of the group's lines.
        foreach (var (group, items) in itemsByGroup.Values)
        {
            var ticket = new PreparationTicket
            {
                BusinessId = businessId,
                OrderId = order.Id,
                PreparationGroupId = group.Id,
                Status = PreparationTicketStatus.Submitted,
                SubmittedAt = now
            };
            db.PreparationTickets.Add(ticket);
            db.PreparationTicketItems.AddRange(items.Select(item => new PreparationTicketItem
            {
                BusinessId = businessId,
                PreparationTicketId = ticket.Id,
                OrderItemId = item.Id
            }));
        }

        var groupIds = itemsByGroup.Keys.ToList();
        // Only active, confirmed assignments to active printers count as routes.
        var routes = await db.PreparationGroupPrinters.AsNoTracking()
            .Where(x => groupIds.Contains(x.PreparationGroupId) && x.IsActive && x.Status == PrinterAssignmentStatus.Confirmed)
            .Join(db.Printers.AsNoTracking().Where(x => x.IsActive), x => x.PrinterId, x => x.Id,
                (route, printer) => new { route.PreparationGroupId, Printer = printer })
            .ToListAsync(cancellationToken);
        // With no routes, the tickets stay queued but no slip is printed.
        if (routes.Count == 0) return new KitchenRouting([], unrouted);

        // Each line's position in the order is used to print the lines of every slip in request
        // order.
        var position = lines.Select((item, index) => (item.Id, index)).ToDictionary(x => x.Id, x => x.index);
        var businessName = await db.Businesses.AsNoTracking().Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);
        var dispatches = new List<PrintDispatchResponse>();
        // Worked example: Grill and Salad both print to printer P, and a burger belongs to both. P
        // gets one job, the burger printed once, and the title "Grill + Salad".
        foreach (var printerRoutes in routes.GroupBy(x => x.Printer.Id))
        {
            var printer = printerRoutes.First().Printer;
            var groups = printerRoutes.Select(x => itemsByGroup[x.PreparationGroupId].Group).OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToList();
            var items = groups.SelectMany(x => itemsByGroup[x.Id].Items).Distinct().OrderBy(x => position[x.Id]).ToList();
            // Each kitchen line carries its price, quantity, note and option summary; the numeric
            // slip fields are passed as zero.
            var payload = new ReceiptPayload(
                PrintJobType.KitchenOrder,
                businessName,
                placeName,
                check.Number,
                order.SequenceNumber,
                now,
                items.Select(x => new ReceiptItem(x.ProductNameSnapshot, x.Quantity, x.UnitPriceKurus, x.LineTotalKurus, x.Note, 0m, 0m, OptionSummary(x.SelectedOptionsJson))).ToArray(),
                0,
                OutputGroupName: string.Join(" + ", groups.Select(x => x.Name)));
            // Each job gets its own new idempotency key.
            var job = new PrintJob
            {
                BusinessId = businessId,
                PrinterId = printer.Id,
                SalesOrderId = order.Id,
                Type = PrintJobType.KitchenOrder,
                Status = PrintJobStatus.Queued,
                IdempotencyKey = Guid.CreateVersion7(),
                PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
            };
            db.PrintJobs.Add(job);
            // A destination row is written for each group and line even when the line appears once
            // on the slip, so every group that routed it to this printer is recorded.
            foreach (var group in groups)
                db.OrderItemPrintDestinations.AddRange(itemsByGroup[group.Id].Items.Select(item => new OrderItemPrintDestination
                {
                    BusinessId = businessId,
                    OrderItemId = item.Id,
                    PreparationGroupId = group.Id,
                    PrinterId = printer.Id
                }));
            // The dispatch lists group names in the same order as the printed title.
            dispatches.Add(new PrintDispatchResponse(job.Id, printer.Id, printer.WindowsName, job.Status, groups.Select(x => x.Name).ToArray()));
        }

        return new KitchenRouting(dispatches, unrouted);
    }

    private static async Task<string?> StockShortageAsync(
        Guid businessId,
        IEnumerable<Product> products,
        IEnumerable<(Guid ProductId, decimal Quantity)> items,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only products marked to block when out of stock are checked; any other product is never
        // refused here.
        var blocked = products.Where(x => x.BlockWhenOutOfStock).ToDictionary(x => x.Id);
        if (blocked.Count == 0) return null;

        // With no settings row the result is false, so nothing is blocked.
        var enabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.InventoryEnabled && x.RecipeEnabled)
            .SingleOrDefaultAsync(cancellationToken);
        if (!enabled) return null;

        var blockedIds = blocked.Keys.ToList();
        // Recipe lines with zero or negative quantity never make a product short.
        var lines = await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId && blockedIds.Contains(x.ProductId) && x.Quantity > 0)
            .ToListAsync(cancellationToken);
        if (lines.Count == 0) return null;

        var stockIds = lines.Select(x => x.StockItemId).Distinct().ToList();
        // Deleted stock items are not loaded, and recipe lines that point at them are skipped
        // below.
        var stock = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && stockIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        // Quantities are summed per product; two lines of one product with 2 and 3 count as 5.
        var quantities = items
            .Where(x => blocked.ContainsKey(x.ProductId))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        var required = new Dictionary<Guid, decimal>();
        foreach (var line in lines)
        {
            if (!stock.ContainsKey(line.StockItemId)) continue;
            if (!quantities.TryGetValue(line.ProductId, out var qty)) continue;
            // The need is summed per stock item across all products. Example: 0.2 flour × 5 plus
            // 0.5 × 2 needs 2.0.
            required[line.StockItemId] = required.GetValueOrDefault(line.StockItemId) + line.Quantity * qty;
        }

        // Only a need strictly above stock is short; for example, 2.0 against 1.5 is short, while
        // 1.5 against 1.5 is enough.
        var shortIds = required.Where(x => x.Value > stock[x.Key].Quantity).Select(x => x.Key).ToHashSet();
        if (shortIds.Count == 0) return null;

        // Only products in this order that use a short item are named, each once, in
        // current-culture order.
        var shortProductNames = lines
            .Where(x => shortIds.Contains(x.StockItemId) && quantities.ContainsKey(x.ProductId))
            .Select(x => blocked[x.ProductId].Name)
            .Distinct().Order(StringComparer.CurrentCulture);
        var shortStockNames = shortIds.Select(x => stock[x].Name).Order(StringComparer.CurrentCulture);
        return $"Sipariş gönderilmedi: {string.Join(", ", shortProductNames)} için stok yetmiyor " +
               $"({string.Join(", ", shortStockNames)}). Bu ürünler stok bitince satılmıyor; sepetten " +
               "çıkarıp ya da azaltıp yeniden gönderin.";
    }
}
