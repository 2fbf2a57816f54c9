using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// A check's change history read back from the audit trail: voids, comps, uncomps, discounts,
/// refunds and payment reversals, oldest first.
/// </summary>
public static class RefundAndAdjustmentEndpoints
{
    private static readonly (string EventType, string Kind)[] Kinds =
    [
        ("order_item.voided", "Void"),
        ("order_item.comped", "Comp"),
        ("order_item.uncomped", "Uncomp"),
        ("check.discount_applied", "Discount"),
        ("payment.refunded", "Refund"),
        ("payment.reversed", "Reversal"),
    ];

    /// <summary>
    /// With orderItemId set, only that item's entries are returned. A check of another business
    /// answers 404.
    /// </summary>
    internal static async Task<IResult> GetRefundAdjustmentsAsync(
        Guid businessId,
        Guid checkId,
        Guid? orderItemId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        if (!await db.Checks.AsNoTracking().AnyAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken))
            return Results.NotFound();

        // The discount names the check as its entity; every other kind carries the check id in its
        // data (a jsonb column), so the containment filter narrows the rows and the parsed id decides.
        var types = Kinds.Select(x => x.EventType).ToArray();
        var checkData = JsonSerializer.Serialize(new { checkId });
        var pascalCheckData = JsonSerializer.Serialize(new { CheckId = checkId });
        var events = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId && types.Contains(x.EventType)
                && (x.EntityId == checkId || EF.Functions.JsonContains(x.DataJson, checkData) || EF.Functions.JsonContains(x.DataJson, pascalCheckData)))
            .OrderBy(x => x.OccurredAt)
            .ToListAsync(cancellationToken);
        events = events
            .Where(x => x.EventType == "check.discount_applied" ? x.EntityId == checkId : AuditEndpoints.ReadContextIds(x.DataJson).CheckId == checkId)
            .Where(x => orderItemId is null || (x.EventType.StartsWith("order_item.") && x.EntityId == orderItemId))
            .ToList();

        var itemIds = events.Where(x => x.EventType.StartsWith("order_item.") && x.EntityId is not null)
            .Select(x => x.EntityId!.Value).Distinct().ToList();
        var items = await db.OrderItems.AsNoTracking()
            .Where(x => itemIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        var userIds = events.SelectMany(x => new[] { x.ActorUserId, x.ApproverUserId })
            .Where(x => x is not null).Select(x => x!.Value).Distinct().ToList();
        var users = await db.Users.AsNoTracking()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        return Results.Ok(events.Select(x =>
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(x.DataJson) ? "{}" : x.DataJson);
            var data = document.RootElement;
            var item = x.EntityId is { } entityId && x.EventType.StartsWith("order_item.") ? items.GetValueOrDefault(entityId) : null;
            var quantity = Number(data, "quantity");
            // Voids and comps are valued at the item's unit price, half away from zero; a discount
            // at its new amount; refunds and reversals at the amount taken back.
            long? amount = x.EventType switch
            {
                "check.discount_applied" => (long?)Number(data, "discountKurus"),
                "payment.refunded" or "payment.reversed" => (long?)Number(data, "amountKurus"),
                _ => quantity is { } q && item is not null
                    ? (long)Math.Round(q * item.UnitPriceKurus, MidpointRounding.AwayFromZero)
                    : null,
            };
            var actor = x.ActorUserId is { } actorId ? users.GetValueOrDefault(actorId) : null;
            var approver = x.ApproverUserId is { } approverId ? users.GetValueOrDefault(approverId) : null;
            return new CheckAdjustmentResponse(
                Kinds.First(kind => kind.EventType == x.EventType).Kind,
                x.OccurredAt,
                item?.ProductNameSnapshot ?? "",
                quantity,
                amount,
                actor?.DisplayName ?? x.ActorLabel,
                actor?.Role,
                approver?.DisplayName,
                approver?.Role,
                x.Reason);
        }).ToList());
    }

    /// <summary>
    /// Reads a number property regardless of its letter case; a missing or non-numeric value gives
    /// null.
    /// </summary>
    private static decimal? Number(JsonElement data, string name)
    {
        if (data.ValueKind != JsonValueKind.Object) return null;
        foreach (var property in data.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.Number)
                return property.Value.GetDecimal();
        }
        return null;
    }
}
