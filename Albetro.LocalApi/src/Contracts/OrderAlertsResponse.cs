/*
 * Bundles alert settings and server time with tickets and a separate list of delayed ticket ids.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record OrderAlertsResponse(
    bool Enabled,
    int DelayMinutes,
    bool ServeTracking,
    DateTimeOffset ServerTime,
    IReadOnlyList<KitchenTicketResponse> Tickets,
    IReadOnlyList<Guid> DelayedTicketIds);
