/*
 * Response record pairing one category ID with an ordered list of product IDs.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CategoryProductOrderResponse(
    Guid CategoryId,
    IReadOnlyList<Guid> ProductIds);
