using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using static Albetro.LocalApi.Endpoints.CashManagementEndpoints;

namespace Albetro.LocalApi.Services;

public sealed partial class OwnerSummaryService
{
    private static readonly string[] AdjustmentEvents = ["order_item.voided", "order_item.comped", "order_item.uncomped"];

    /// <summary>
    /// One business day, local midnight to local midnight: the sales report of the day, the shifts
    /// that ran in it, the checks closed in it with their voids and comps, and, for today only, the
    /// checks still open. Past days therefore keep a stable fingerprint.
    /// </summary>
    private async Task<OwnerDailySummary> BuildAsync(
        Business business, TimeZoneInfo zone, DateOnly day, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var from = LocalMidnightUtc(day, zone);
        var to = LocalMidnightUtc(day.AddDays(1), zone);
        var sales = await BuildSalesReportAsync(db, business.Id, from, to, null, null, true, cancellationToken)
            ?? throw new InvalidOperationException("İşletme bulunamadı.");

        var openChecks = new OwnerOpenChecksSummary(0, 0, 0);
        if (now >= from && now < to)
        {
            var openIds = await db.Checks.AsNoTracking()
                .Where(x => x.BusinessId == business.Id && OpenStatuses.Contains(x.Status))
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
            var open = await CafeEndpoints.BuildCheckResponsesAsync(openIds, db, cancellationToken);
            openChecks = new OwnerOpenChecksSummary(
                open.Count, open.Sum(x => x.GrandTotalKurus), open.Sum(x => x.BalanceKurus));
        }

        // A shift belongs to the day when it was open at any moment of it.
        var shiftRows = await db.CashShifts.AsNoTracking()
            .Where(x => x.BusinessId == business.Id && x.OpenedAt < to && (x.ClosedAt == null || x.ClosedAt >= from))
            .OrderBy(x => x.OpenedAt)
            .ToListAsync(cancellationToken);
        var shifts = new List<OwnerShiftSummary>(shiftRows.Count);
        foreach (var row in shiftRows)
        {
            var shift = await BuildShiftResponseAsync(row, db, cancellationToken);
            shifts.Add(new OwnerShiftSummary(
                shift.Id, shift.Status, shift.RegisterName ?? string.Empty, shift.OpenedBy ?? string.Empty,
                shift.ClosedBy ?? string.Empty, shift.OpenedAt, shift.ClosedAt, shift.OpeningCashKurus,
                shift.CashSalesKurus, shift.CashRefundsKurus, shift.CashReversalsKurus, shift.CashTipsKurus,
                shift.CashInKurus, shift.CashOutKurus, shift.ExpectedCashKurus, shift.CountedCashKurus,
                shift.DifferenceKurus));
        }

        var closedIds = await db.Checks.AsNoTracking()
            .Where(x => x.BusinessId == business.Id && x.ClosedAt >= from && x.ClosedAt < to)
            .OrderBy(x => x.ClosedAt)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        var closed = await CafeEndpoints.BuildCheckResponsesAsync(closedIds, db, cancellationToken);
        var adjustments = await AdjustmentsAsync(business.Id, closedIds, cancellationToken);
        var checks = closed
            .Select(check => ToOwnerCheck(check, adjustments.TryGetValue(check.Id, out var list) ? list : null))
            .ToList();

        return new OwnerDailySummary(
            SchemaVersion, day, business.TimeZone, from, to, now, business.Name,
            sales, openChecks, shifts, checks);
    }

    /// <summary>
    /// The voids, comps and uncomps recorded against the items of the given checks, per check, in
    /// the order they happened. The amount is the quantity at the item's unit price.
    /// </summary>
    private async Task<Dictionary<Guid, List<OwnerAdjustmentSummary>>> AdjustmentsAsync(
        Guid businessId, IReadOnlyCollection<Guid> checkIds, CancellationToken cancellationToken)
    {
        var result = new Dictionary<Guid, List<OwnerAdjustmentSummary>>();
        if (checkIds.Count == 0) return result;

        var items = await db.OrderItems.AsNoTracking()
            .Join(db.Orders.AsNoTracking(), item => item.OrderId, order => order.Id, (item, order) => new { item, order.CheckId })
            .Where(x => checkIds.Contains(x.CheckId))
            .Select(x => new { x.item.Id, x.CheckId, x.item.ProductNameSnapshot, x.item.UnitPriceKurus })
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        if (items.Count == 0) return result;
        var itemIds = items.Keys.ToList();

        var events = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId && AdjustmentEvents.Contains(x.EventType)
                && x.EntityId != null && itemIds.Contains(x.EntityId.Value))
            .OrderBy(x => x.OccurredAt)
            .ToListAsync(cancellationToken);
        var userIds = events.SelectMany(x => new[] { x.ActorUserId, x.ApproverUserId })
            .Where(x => x is not null).Select(x => x!.Value).Distinct().ToList();
        var roles = await db.Users.AsNoTracking()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Role, cancellationToken);

        foreach (var audit in events)
        {
            var item = items[audit.EntityId!.Value];
            decimal? quantity = null;
            try
            {
                using var data = JsonDocument.Parse(audit.DataJson);
                if (data.RootElement.ValueKind == JsonValueKind.Object
                    && data.RootElement.TryGetProperty("quantity", out var value)
                    && value.TryGetDecimal(out var parsed))
                    quantity = parsed;
            }
            catch (JsonException)
            {
                // A record written without readable data still lists the adjustment, without amounts.
            }

            var kind = audit.EventType switch
            {
                "order_item.voided" => "Void",
                "order_item.comped" => "Comp",
                _ => "Uncomp",
            };
            UserRole? actorRole = audit.ActorUserId is { } actor && roles.TryGetValue(actor, out var a) ? a : null;
            UserRole? approverRole = audit.ApproverUserId is { } approver && roles.TryGetValue(approver, out var r) ? r : null;
            if (!result.TryGetValue(item.CheckId, out var list))
                result[item.CheckId] = list = [];
            list.Add(new OwnerAdjustmentSummary(
                kind, audit.OccurredAt, item.ProductNameSnapshot, quantity,
                quantity is { } q ? (long)Math.Round(q * item.UnitPriceKurus, MidpointRounding.AwayFromZero) : null,
                actorRole, approverRole,
                audit.Reason is null ? null : StandardReasons.Categorize(audit.Reason)));
        }

        return result;
    }
}
