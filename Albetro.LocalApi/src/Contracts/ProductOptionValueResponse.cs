/*
 * Immutable record for one product option value, its price delta and order.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ProductOptionValueResponse(
    Guid Id,
    string Name,
    long PriceDeltaKurus,
    int SortOrder);
