using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The void, comp and uncomp events of the audit trail, each reduced to what the per-staff
/// totals need: kind, item, quantity, actor and time.
/// </summary>
internal static class CheckAdjustmentLog
{
    internal sealed record Entry(
        string Kind,
        Guid? ItemId,
        decimal? Quantity,
        Guid? ActorUserId,
        DateTimeOffset At);

    private static readonly (string EventType, string Kind)[] Kinds =
    [
        ("order_item.voided", "Void"),
        ("order_item.comped", "Comp"),
        ("order_item.uncomped", "Uncomp"),
    ];

    /// <summary>The entries recorded in [start, end), oldest first.</summary>
    internal static async Task<List<Entry>> LoadAsync(
        AlbetroDbContext db,
        Guid businessId,
        DateTimeOffset start,
        DateTimeOffset end,
        CancellationToken cancellationToken)
    {
        var types = Kinds.Select(x => x.EventType).ToArray();
        var events = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId && types.Contains(x.EventType)
                && x.OccurredAt >= start && x.OccurredAt < end)
            .OrderBy(x => x.OccurredAt)
            .Select(x => new { x.EventType, x.EntityId, x.ActorUserId, x.OccurredAt, x.DataJson })
            .ToListAsync(cancellationToken);
        return events
            .Select(x => new Entry(
                Kinds.First(kind => kind.EventType == x.EventType).Kind,
                x.EntityId,
                Quantity(x.DataJson),
                x.ActorUserId,
                x.OccurredAt))
            .ToList();
    }

    /// <summary>The "quantity" number of the event data; missing or malformed data gives null.</summary>
    private static decimal? Quantity(string dataJson)
    {
        try
        {
            using var document = JsonDocument.Parse(dataJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("quantity", out var quantity)
                && quantity.ValueKind == JsonValueKind.Number
                    ? quantity.GetDecimal()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
