/*
 * Describes one preparation ticket with its check, channel, customer, status timestamps and item
 * lists.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// StartedAt, ReadyAt and ServedAt are nullable, and the last three parameters default to null, so
/// callers can omit cancellation and check-closing data.
/// </summary>
public sealed record KitchenTicketResponse(
    Guid Id,
    Guid OrderId,
    Guid PreparationGroupId,
    string PreparationGroupName,
    int Version,
    PreparationTicketStatus Status,
    Guid CheckId,
    long CheckNumber,
    string ServicePointName,
    SalesChannel Channel,
    string? CustomerName,
    int OrderSequenceNumber,
    DateTimeOffset SubmittedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? ReadyAt,
    DateTimeOffset? ServedAt,
    IReadOnlyList<KitchenTicketItemResponse> Items,
    IReadOnlyList<KitchenTicketItemResponse>? CancelledItems = null,
    DateTimeOffset? CancelledAt = null,
    DateTimeOffset? CheckClosedAt = null);
