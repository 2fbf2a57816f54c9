/*
 * Immutable record for one kitchen ticket line, keyed by its order item.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record KitchenTicketItemResponse(
    Guid OrderItemId,
    string Name,
    decimal Quantity,
    string? OptionSummary,
    string? Note);
