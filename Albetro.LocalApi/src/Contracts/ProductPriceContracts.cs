/*
 * Request and response records for bulk product price updates and for reordering a category's
 * products; both requests carry a CommandId.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record UpdateProductPricesRequest(
    Guid CommandId,
    IReadOnlyList<ProductPriceChangeRequest> Items,
    string? Label = null);

/// <summary>
/// Each change carries both an expected price and a new price for one product.
/// </summary>
public sealed record ProductPriceChangeRequest(
    Guid ProductId,
    long ExpectedPriceKurus,
    long PriceKurus);

public sealed record ProductPriceResult(
    Guid ProductId,
    long PriceKurus);

public sealed record UpdateProductPricesResponse(
    int UpdatedCount,
    IReadOnlyList<ProductPriceResult> Products);

public sealed record ReorderCategoryProductsRequest(
    Guid CommandId,
    IReadOnlyList<Guid> ProductIds);
