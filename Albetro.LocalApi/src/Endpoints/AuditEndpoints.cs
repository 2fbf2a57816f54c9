/*
 * Serves read-only HTTP endpoints over one business's audit log: a paged, filtered listing
 * enriched with user names and check, table and item context, and a per-kind summary of counts and
 * amounts for a time window. Both handlers first authorize the caller for the business with the
 * audit roles, then narrow rows to a person through AuditPersonScope, then query AuditEvents
 * without change tracking. The listing hands its page to ResolveContextsAsync, which maps events
 * to checks through several routes, batching one query per route. The summary reads amounts from
 * each event's JSON payload; for voids and comps it multiplies quantity by the stored item unit
 * price.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Salt okunur denetim erişimi: denetim kayıtlarını bağlamlarıyla listeler ve
/// iptal/ikram/indirim/iade özetini sağlar; yazma yoktur.
/// </summary>
public static class AuditEndpoints
{
    /// <summary>
    /// Exact event types for category "routine"; also joined with MoneyEventTypes when
    /// sensitiveOnly is true and neither types nor a known category is given.
    /// </summary>
    static readonly string[] RoutineEventTypes =
    [
        "order.submitted", "payment.succeeded", "payment.cash_succeeded",
        "check.opened", "check.opened_direct", "check.closed", "setup.completed",
        "preparation_ticket.status_changed", "room.housekeeping_changed"
    ];

    /// <summary>
    /// Exact event types for category "money" and part of the sensitiveOnly set; internal, so other
    /// code in the assembly can read it.
    /// </summary>
    internal static readonly string[] MoneyEventTypes =
    [
        "order_item.voided", "order_item.comped", "order_item.uncomped",
        "check.discount_applied", "payment.refunded", "payment.reversed",
        "check.moved", "check.moved_to_room", "check.merged", "check.unmerged",
        "check.items_split", "check.items_unsplit", "check.cancelled",
        "payment.bank_transfer_confirmed"
    ];

    /// <summary>
    /// Matched with StartsWith rather than equality, so "setup.catalog" also matches any longer
    /// type beginning with it; used only for category "menu".
    /// </summary>
    static readonly string[] MenuEventPrefixes =
        ["product.", "category.", "menu.", "recipe.", "stock.", "setup.catalog"];

    /// <summary>
    /// Prefixes for category "cash", applied the same way as the menu prefixes.
    /// </summary>
    static readonly string[] CashEventPrefixes = ["cash_shift.", "cash_movement.", "payment.fiscal_pos"];

    /// <summary>
    /// Each entry gives a summary label, the event types it counts and whether an amount total is
    /// computed; Move groups two types, and Move and Merge report a count with a null total.
    /// </summary>
    static readonly (string Label, string[] Types, bool Money)[] SummaryKinds =
    [
        ("Void", ["order_item.voided"], true),
        ("Comp", ["order_item.comped"], true),
        ("Discount", ["check.discount_applied"], true),
        ("Refund", ["payment.refunded"], true),
        ("Reversal", ["payment.reversed"], true),
        ("Move", ["check.moved", "check.moved_to_room"], false),
        ("Merge", ["check.merged"], false)
    ];

    /// <summary>
    /// Registers both GET routes under one group whose businessId segment must parse as a Guid;
    /// returns the original builder, not the group, so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapAuditEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/audit-events");

        group.MapGet("", GetAsync);
        group.MapGet("/summary", GetSummaryAsync);

        return routes;
    }

    static async Task<IResult> GetAsync(
        Guid businessId,
        bool? sensitiveOnly,
        int? limit,
        int? skip,
        string? category,
        string? types,
        Guid? userId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // A null principal means the caller is not allowed for this business, and the request ends
        // with 401 before any query runs.
        var principal = await auth.AuthorizeBusinessAsync(context, businessId, SessionAuthService.AuditRoles, cancellationToken);
        if (principal is null) return Results.Unauthorized();

        // Limit defaults to 100 and is clamped to 1..250 (0 becomes 1, 1000 becomes 250); a
        // negative skip becomes 0.
        var take = Math.Clamp(limit ?? 100, 1, 250);
        var skipCount = Math.Max(skip ?? 0, 0);
        // An explicit types list overrides category completely. For example, "check.closed,
        // ,payment.refunded" splits into two trimmed entries. For category menu or cash the list
        // is null here and prefix filters follow; an unknown or missing category gives no type
        // filter unless sensitiveOnly is true.
        var explicitTypes = !string.IsNullOrWhiteSpace(types);
        var typeList = explicitTypes
            ? types!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : category switch
            {
                "money" => MoneyEventTypes,
                "routine" => RoutineEventTypes,
                "menu" or "cash" => null,
                _ => sensitiveOnly == true ? [.. RoutineEventTypes, .. MoneyEventTypes] : null
            };
        // A null person means no person filter; otherwise the query keeps events where that user
        // acted or approved, plus stock count events whose EntityId is that user.
        var person = await AuditPersonScope.ResolveAsync(db, businessId, principal, userId, cancellationToken);

        var query = db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Where(x => person == null
                || x.ActorUserId == person
                || x.ApproverUserId == person
                || ((x.EventType == "stock.lot_counted" || x.EventType == "stock.physical_counted")
                    && x.EntityId == person));
        // A types value made only of commas yields an empty array, so no type filter is applied,
        // and category is still ignored because explicitTypes is true.
        if (typeList is { Length: > 0 }) query = query.Where(x => typeList.Contains(x.EventType));
        if (!explicitTypes && category == "menu")
            query = query.Where(x => MenuEventPrefixes.Any(p => x.EventType.StartsWith(p)));
        if (!explicitTypes && category == "cash")
            query = query.Where(x => CashEventPrefixes.Any(p => x.EventType.StartsWith(p)));
        // From is inclusive and to is exclusive, both compared as UTC.
        if (from.HasValue) query = query.Where(x => x.OccurredAt >= from.Value.UtcDateTime);
        if (to.HasValue) query = query.Where(x => x.OccurredAt < to.Value.UtcDateTime);

        // Sorting must come before Skip/Take so pages are stable from newest to oldest.
        var rows = await query.OrderByDescending(x => x.OccurredAt)
            .Skip(skipCount).Take(take).ToListAsync(cancellationToken);

        // Actor and approver ids from the whole page are gathered for a single name lookup; the
        // query is skipped when there are none.
        var userIds = rows.SelectMany(x => new Guid?[] { x.ActorUserId, x.ApproverUserId })
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();
        var names = userIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Users.AsNoTracking()
                .Where(x => userIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);

        var contexts = await ResolveContextsAsync(businessId, rows, db, cancellationToken);

        // Yields null when the id is absent or the user is not found; the actor then falls back to
        // the stored ActorLabel, while the approver has no fallback.
        string? Name(Guid? id) => id.HasValue && names.TryGetValue(id.Value, out var name) ? name : null;

        var items = rows.Select(x =>
        {
            // An event without resolved context leaves ctx null, so all four context fields in the
            // response are null.
            contexts.TryGetValue(x.Id, out var ctx);
            return new AuditEventResponse(
                x.Id, x.OccurredAt, x.EventType, x.EntityType, x.EntityId, x.Reason,
                x.ActorUserId, Name(x.ActorUserId) ?? x.ActorLabel,
                x.ApproverUserId, Name(x.ApproverUserId), x.DataJson,
                ctx?.CheckNumber, ctx?.ServicePointName, ctx?.ItemName, ctx?.ItemUnitPriceKurus);
        }).ToList();

        return Results.Ok(new AuditEventsResponse(items));
    }

    /// <summary>
    /// Display context for one event; ItemUnitPriceKurus is the item's stored unit price in kuruş.
    /// </summary>
    internal sealed record AuditContext(
        long? CheckNumber, string? ServicePointName, string? ItemName, long? ItemUnitPriceKurus);

    /// <summary>
    /// Maps each event to a check in one priority order: a payload check id, then a SalesCheck
    /// entity, a Payment entity, a SalesOrder entity, a payload order id, and finally a PrintJob
    /// entity. Intermediate ids are resolved in batches (print jobs and items to orders, payments
    /// and orders to checks). Checks then yield numbers, service point labels and the table name in
    /// use when the event happened.
    /// </summary>
    static async Task<Dictionary<Guid, AuditContext>> ResolveContextsAsync(
        Guid businessId, IReadOnlyList<AuditEvent> events, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // refs holds the final event id to check id map; the via dictionaries hold pending
        // intermediate ids keyed by event id.
        var refs = new Dictionary<Guid, Guid>();
        var viaOrder = new Dictionary<Guid, Guid>();
        var viaPayment = new Dictionary<Guid, Guid>();
        var viaPrintJob = new Dictionary<Guid, Guid>();
        var viaItem = new Dictionary<Guid, Guid>();

        // Servis noktası açılış/arşiv kayıtlarında EntityId servis noktasının kendisidir.
        var setupByEvent = new Dictionary<Guid, Guid>();
        foreach (var audit in events)
        {
            // These ids feed the label lookup, and the label found for them later replaces any
            // check-derived name.
            if (audit.EntityType == "ServicePoint" && audit.EntityId is { } spId
                && audit.EventType is "service_point.created" or "service_point.archived")
            {
                setupByEvent[audit.Id] = spId;
            }
            // Payload ids are read first because a direct check id wins over every entity-based
            // route.
            var (checkId, orderId) = ReadContextIds(audit.DataJson);
            if (checkId is { } direct)
            {
                refs[audit.Id] = direct;
            }
            else if (audit.EntityType == "SalesCheck" && audit.EntityId is { } sc)
            {
                refs[audit.Id] = sc;
            }
            else if (audit.EntityType == "Payment" && audit.EntityId is { } payment)
            {
                viaPayment[audit.Id] = payment;
            }
            else if (audit.EntityType == "SalesOrder" && audit.EntityId is { } ownOrder)
            {
                viaOrder[audit.Id] = ownOrder;
            }
            else if (orderId is { } foreign)
            {
                viaOrder[audit.Id] = foreign;
            }
            else if (audit.EntityType == "PrintJob" && audit.EntityId is { } job)
            {
                viaPrintJob[audit.Id] = job;
            }
            // Collected independently of the chain above, because item events also supply the item
            // name and price shown later.
            if (audit.EntityType == "OrderItem" && audit.EntityId is { } item)
            {
                viaItem[audit.Id] = item;
            }
        }

        // Print jobs without a linked order are excluded, so their events stay without a check.
        var printJobIds = viaPrintJob.Values.Distinct().ToList();
        var jobOrders = printJobIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.PrintJobs.AsNoTracking()
                .Where(x => x.BusinessId == businessId && printJobIds.Contains(x.Id) && x.SalesOrderId != null)
                .ToDictionaryAsync(x => x.Id, x => x.SalesOrderId!.Value, cancellationToken);
        foreach (var (auditId, job) in viaPrintJob)
        {
            if (jobOrders.TryGetValue(job, out var order))
            {
                viaOrder[auditId] = order;
            }
        }

        // Kalem olayı: kalem id → sipariş; doğrudan hesap bağlamı olan olay atlanır.
        var itemIds = viaItem.Values.Distinct().ToList();
        // A single lookup returns each item's order together with its name snapshot and unit
        // price, which serve both routing and display.
        var itemOrders = itemIds.Count == 0
            ? new Dictionary<Guid, (Guid OrderId, string Name, long Price)>()
            : await db.OrderItems.AsNoTracking()
                .Where(x => x.BusinessId == businessId && itemIds.Contains(x.Id))
                .Select(x => new { x.Id, x.OrderId, x.ProductNameSnapshot, x.UnitPriceKurus })
                .ToDictionaryAsync(x => x.Id,
                    x => (x.OrderId, Name: x.ProductNameSnapshot, Price: x.UnitPriceKurus), cancellationToken);
        foreach (var (auditId, item) in viaItem)
        {
            if (refs.ContainsKey(auditId)) continue;
            if (itemOrders.TryGetValue(item, out var snapshot))
            {
                // This can replace an order taken from a payload orderId, so for item events the
                // item's own order wins.
                viaOrder[auditId] = snapshot.OrderId;
            }
        }

        // Payment events never reach refs earlier in the chain, so resolving them directly into
        // refs cannot overwrite anything.
        var paymentIds = viaPayment.Values.Distinct().ToList();
        var paymentChecks = paymentIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.Payments.AsNoTracking()
                .Where(x => x.BusinessId == businessId && paymentIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.CheckId, cancellationToken);
        foreach (var (auditId, payment) in viaPayment)
        {
            if (paymentChecks.TryGetValue(payment, out var check))
            {
                refs[auditId] = check;
            }
        }

        // Runs after the print job and item steps because both add entries to viaOrder.
        var orderIds = viaOrder.Values.Distinct().ToList();
        var orderChecks = orderIds.Count == 0
            ? new Dictionary<Guid, Guid>()
            : await db.Orders.AsNoTracking()
                .Where(x => x.BusinessId == businessId && orderIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.CheckId, cancellationToken);
        foreach (var (auditId, order) in viaOrder)
        {
            // Doğrudan çözülmüş hesap bağlamı ezilmez.
            if (refs.ContainsKey(auditId)) continue;
            if (orderChecks.TryGetValue(order, out var check))
            {
                refs[auditId] = check;
            }
        }

        var checkIds = refs.Values.Distinct().ToList();
        var checks = checkIds.Count == 0
            ? new Dictionary<Guid, (long Number, Guid? ServicePointId, SalesChannel Channel, string? CustomerName)>()
            : await db.Checks.AsNoTracking()
                .Where(x => x.BusinessId == businessId && checkIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Number, x.ServicePointId, x.Channel, x.CustomerName })
                .ToDictionaryAsync(x => x.Id, x => (x.Number, x.ServicePointId, x.Channel, x.CustomerName),
                    cancellationToken);

        // Service point ids from checks and from setup events share one label lookup.
        var spIds = checks.Values.Where(x => x.ServicePointId.HasValue)
            .Select(x => x.ServicePointId!.Value)
            .Concat(setupByEvent.Values)
            .Distinct()
            .ToList();
        var labels = await ServicePointLabels.LabelsAsync(spIds, db, cancellationToken);

        // check.moved payload'ı taşımadan önceki masa adını taşır; olaydan
        // sonraki ilk taşıma, olay anındaki masayı verir.
        var moves = checkIds.Count == 0
            ? new List<(Guid CheckId, DateTimeOffset OccurredAt, string? MovedFrom)>()
            : (await db.AuditEvents.AsNoTracking()
                .Where(x => x.BusinessId == businessId
                    && x.EventType == "check.moved"
                    && x.EntityId != null && checkIds.Contains(x.EntityId!.Value))
                .Select(x => new { CheckId = x.EntityId!.Value, x.OccurredAt, x.DataJson })
                .ToListAsync(cancellationToken))
                .Select(x => (x.CheckId, x.OccurredAt, MovedFrom: MovedFromName(x.DataJson)))
                .Where(x => x.MovedFrom is not null)
                .OrderBy(x => x.OccurredAt)
                .ToList();

        // Builds the output per event; events with nothing resolved get no entry at all.
        var contexts = new Dictionary<Guid, AuditContext>();
        foreach (var audit in events)
        {
            long? checkNumber = null;
            string? servicePointName = null;
            // Both lookups must succeed; a check id with no check row in this business gives no
            // number or name.
            if (refs.TryGetValue(audit.Id, out var checkId) && checks.TryGetValue(checkId, out var check))
            {
                checkNumber = check.Number;
                if (check.ServicePointId is { } sp)
                {
                    // Olaydan sonra taşındıysa olay anındaki masa adı; servis
                    // noktası yoksa (Paket/Al-Götür/Hızlı Satış) kanal adı.
                    var move = moves.FirstOrDefault(m => m.CheckId == checkId && m.OccurredAt > audit.OccurredAt);
                    if (move.MovedFrom is not null)
                    {
                        servicePointName = move.MovedFrom;
                    }
                    else
                    {
                        // TryGetValue sets servicePointName to null when the label is missing.
                        labels.TryGetValue(sp, out servicePointName);
                    }
                }
                else
                {
                    servicePointName = DirectCheckName(check.Channel, check.CustomerName);
                }
            }
            if (setupByEvent.TryGetValue(audit.Id, out var setupSp))
            {
                // When the label is missing, this also clears any name taken from the check.
                labels.TryGetValue(setupSp, out servicePointName);
            }

            // Kalem olaylarında kalem adı ve birim fiyatı da gösterilir.
            string? itemName = null;
            long? itemUnitPrice = null;
            // Item name and price are filled even when no check was resolved.
            if (viaItem.TryGetValue(audit.Id, out var auditItem) && itemOrders.TryGetValue(auditItem, out var snapshot))
            {
                itemName = snapshot.Name;
                itemUnitPrice = snapshot.Price;
            }

            if (checkNumber.HasValue || itemName != null || servicePointName != null)
            {
                contexts[audit.Id] = new AuditContext(checkNumber, servicePointName, itemName, itemUnitPrice);
            }
        }
        return contexts;
    }

    /// <summary>
    /// Returns the oldServicePointName string only when the payload is a JSON object holding that
    /// exact, case-sensitive property as a string; blank or malformed JSON gives null, and the move
    /// is then dropped from the list.
    /// </summary>
    static string? MovedFromName(string? dataJson)
    {
        if (string.IsNullOrWhiteSpace(dataJson)) return null;
        try
        {
            using var document = JsonDocument.Parse(dataJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("oldServicePointName", out var name)
                && name.ValueKind == JsonValueKind.String
                    ? name.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Labels checks with no service point by channel, appending the trimmed customer name when
    /// present; other channels give null. It is internal, so other code in the assembly can call
    /// it.
    /// </summary>
    internal static string? DirectCheckName(SalesChannel channel, string? customerName)
        => channel switch
        {
            SalesChannel.Takeaway => string.IsNullOrWhiteSpace(customerName)
                ? "Paket / Al-Götür" : "Paket • " + customerName.Trim(),
            SalesChannel.QuickSale => string.IsNullOrWhiteSpace(customerName)
                ? "Hızlı Satış" : "İsimli Hesap • " + customerName.Trim(),
            SalesChannel.Room => string.IsNullOrWhiteSpace(customerName)
                ? "Oda hesabı" : "Oda hesabı • " + customerName.Trim(),
            _ => null
        };

    static async Task<IResult> GetSummaryAsync(
        Guid businessId,
        Guid? userId,
        DateTimeOffset? from,
        DateTimeOffset? to,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.AuthorizeBusinessAsync(context, businessId, SessionAuthService.AuditRoles, cancellationToken);
        if (principal is null) return Results.Unauthorized();

        // Without from, the window starts at the server's local midnight today; without to, it
        // ends one day after start. For example, from at 09:00 with no to covers 24 hours up to
        // 09:00 the next day.
        var now = DateTimeOffset.Now;
        var start = from ?? now.Date;
        var end = to ?? start.AddDays(1);
        // The distinct union of all kinds' types, so a single query fetches every event the
        // summary counts.
        var summaryTypes = SummaryKinds.SelectMany(x => x.Types).Distinct().ToArray();
        // Unlike the listing, this filter has no stock count clause, so only actor or approver
        // matches count.
        var person = await AuditPersonScope.ResolveAsync(db, businessId, principal, userId, cancellationToken);

        // Only type, entity id and payload are projected, since amounts come from the payload and
        // item prices.
        var events = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Where(x => summaryTypes.Contains(x.EventType))
            .Where(x => x.OccurredAt >= start.UtcDateTime && x.OccurredAt < end.UtcDateTime)
            .Where(x => person == null || x.ActorUserId == person || x.ApproverUserId == person)
            .Select(x => new { x.EventType, x.EntityId, x.DataJson })
            .ToListAsync(cancellationToken);

        // İptal/ikram tutarı, olaydaki adet × kalemin birim fiyatıyla hesaplanır.
        var itemIds = events.Where(x => x.EventType == "order_item.voided"
                || x.EventType == "order_item.comped").Select(x => x.EntityId)
            .Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToArray();
        // Unit prices are read from the items table filtered to this business; an item missing
        // here gives that event no amount.
        var unitPrices = itemIds.Length == 0
            ? new Dictionary<Guid, long>()
            : await db.OrderItems.AsNoTracking()
                .Where(x => x.BusinessId == businessId && itemIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.UnitPriceKurus, cancellationToken);

        // Void and comp amounts are quantity × unit price, rounded away from zero: 1.5 × 1,250
        // kuruş = 1,875, and 0.5 × 333 = 166.5 gives 167. Discounts read DiscountKurus, and every
        // other type reads AmountKurus, with the cast truncating any fraction. A missing value
        // gives null, and the total counts it as 0.
        long? AffectedKurus(string eventType, Guid? entityId, string? dataJson)
        {
            // Invalid JSON makes ParseData return null, so data is null and every DataNumber call
            // returns null.
            using var document = ParseData(dataJson);
            var data = document?.RootElement;
            switch (eventType)
            {
                case "order_item.voided":
                    return DataNumber(data, "Quantity") is { } quantity
                        && entityId is { } item && unitPrices.TryGetValue(item, out var unitPrice)
                            ? (long)Math.Round(quantity * unitPrice, MidpointRounding.AwayFromZero)
                            : null;
                case "order_item.comped":
                    return DataNumber(data, "Quantity") is { } compQuantity
                        && entityId is { } compItem && unitPrices.TryGetValue(compItem, out var compPrice)
                            ? (long)Math.Round(compQuantity * compPrice, MidpointRounding.AwayFromZero)
                            : null;
                case "check.discount_applied":
                    return DataNumber(data, "DiscountKurus") is { } discount ? (long)discount : null;
                default:
                    return DataNumber(data, "AmountKurus") is { } amount ? (long)amount : null;
            }
        }

        // Kinds with no matching events are dropped. Money kinds can still total 0 when no amounts
        // were readable, and other kinds report a null total.
        var items = SummaryKinds.Select(kind =>
        {
            var matched = events.Where(x => kind.Types.Contains(x.EventType)).ToList();
            long? total = kind.Money ? matched.Sum(x => AffectedKurus(x.EventType, x.EntityId, x.DataJson) ?? 0) : null;
            return new AuditSummaryItem(kind.Label, kind.Types, matched.Count, total);
        }).Where(x => x.Count > 0).ToList();

        // The resolved start and end are echoed back, so callers see which defaults were applied.
        return Results.Ok(new AuditSummaryResponse(start, end, items));
    }

    /// <summary>
    /// Scans only top-level properties whose value is a string that parses as a Guid; names match
    /// exactly as camel or Pascal case, and a later matching property overrides an earlier one.
    /// Blank, "{}", non-object or malformed payloads give (null, null).
    /// </summary>
    internal static (Guid? CheckId, Guid? OrderId) ReadContextIds(string? dataJson)
    {
        if (string.IsNullOrWhiteSpace(dataJson) || dataJson == "{}") return (null, null);
        try
        {
            using var document = JsonDocument.Parse(dataJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (null, null);
            Guid? check = null;
            Guid? order = null;
            foreach (var field in root.EnumerateObject())
            {
                if (field.Value.ValueKind != JsonValueKind.String) continue;
                if (!field.Value.TryGetGuid(out var id)) continue;
                if (field.NameEquals("checkId") || field.NameEquals("CheckId")) check = id;
                else if (field.NameEquals("orderId") || field.NameEquals("OrderId")) order = id;
            }
            return (check, order);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Blank input is parsed as an empty object rather than treated as an error; invalid JSON gives
    /// null, and the caller disposes any returned document.
    /// </summary>
    static JsonDocument? ParseData(string? json)
    {
        try
        {
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches the property name case-insensitively and returns the first one that is a JSON number
    /// fitting in decimal; a numeric value stored as a string, such as "5", is ignored.
    /// </summary>
    static decimal? DataNumber(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } data) return null;
        foreach (var field in data.EnumerateObject())
        {
            if (string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)
                && field.Value.ValueKind == JsonValueKind.Number && field.Value.TryGetDecimal(out var value))
            {
                return value;
            }
        }
        return null;
    }
}
