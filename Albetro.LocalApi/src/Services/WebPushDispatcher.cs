using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Turns a ready ticket into one lock-screen notice for every waiter phone of the business and
/// hands the batch to the central, which delivers it to the browsers' push services.
/// </summary>
public sealed class WebPushDispatcher(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentialStore)
{
    /// <summary>
    /// Returns null when nothing was sent: no paired cloud, no subscription, or the ticket is gone.
    /// </summary>
    public async Task<CentralWebPushResponse?> DispatchAsync(WebPushJob job, CancellationToken cancellationToken)
    {
        var paired = await db.CloudConnections.AsNoTracking()
            .AnyAsync(x => x.BusinessId == job.BusinessId && x.IsEnabled, cancellationToken);
        if (!paired) return null;
        var credential = await credentialStore.ReadAsync(job.BusinessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(credential)) return null;

        var subscriptions = await db.WebPushSubscriptions.AsNoTracking()
            .Where(x => x.BusinessId == job.BusinessId)
            .Select(x => new CentralWebPushSubscription(x.Endpoint, x.P256dh, x.Auth))
            .ToListAsync(cancellationToken);
        if (subscriptions.Count == 0) return null;

        var ticket = await db.PreparationTickets.AsNoTracking()
            .Where(x => x.Id == job.TicketId && x.BusinessId == job.BusinessId)
            .Join(db.Orders.AsNoTracking(), t => t.OrderId, o => o.Id, (t, o) => new { t.PreparationGroupId, o.CheckId })
            .Join(db.Checks.AsNoTracking(), x => x.CheckId, c => c.Id,
                (x, c) => new { x.PreparationGroupId, c.Id, c.Number, c.ServicePointId, c.Channel, c.CustomerName })
            .SingleOrDefaultAsync(cancellationToken);
        if (ticket is null) return null;

        var point = ticket.ServicePointId is { } pointId
            ? await db.ServicePoints.AsNoTracking().Where(x => x.Id == pointId).Select(x => x.Name).SingleOrDefaultAsync(cancellationToken)
            : null;
        var group = await db.PreparationGroups.AsNoTracking()
            .Where(x => x.Id == ticket.PreparationGroupId).Select(x => x.Name).SingleOrDefaultAsync(cancellationToken);
        var place = point
            ?? (ticket.Channel == SalesChannel.Takeaway ? "Paket"
                : !string.IsNullOrWhiteSpace(ticket.CustomerName) ? ticket.CustomerName
                : $"Adisyon {ticket.Number}");
        var body = string.IsNullOrWhiteSpace(group) ? $"{place} siparişi hazır." : $"{place}: {group} hazır.";

        return await centralApi.SendWebPushAsync(
            credential,
            new CentralWebPushRequest(subscriptions, "Sipariş hazır", body, $"checks/{ticket.Id}", $"ticket-{job.TicketId}", false),
            cancellationToken);
    }
}
