/*
 * Input record for creating a product: category, name and price are required, and the rest have
 * defaults, such as TaxRateBasisPoints 1000, which is 10 percent.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record CreateProductRequest(
    Guid CommandId,
    Guid CategoryId,
    string Name,
    long PriceKurus,
    int TaxRateBasisPoints = 1000,
    string? KitchenRoutingKey = null,
    IReadOnlyList<Guid>? PreparationGroupIds = null,
    bool IsAccommodation = false,
    int AccommodationTaxRateBasisPoints = 0,
    long CostKurus = 0,
    bool SkipsPreparation = false,
    string? Description = null,
    bool BlockWhenOutOfStock = false);
