/*
 * Request record with a command ID and a product's fields. Every parameter after IsActive is
 * optional: IsAvailable defaults to true, the nullable flags default to null, and the remaining
 * values default to false or zero.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record UpdateProductRequest(
    Guid CommandId,
    Guid CategoryId,
    string Name,
    long PriceKurus,
    int TaxRateBasisPoints,
    string? KitchenRoutingKey,
    bool IsActive,
    bool IsAvailable = true,
    IReadOnlyList<Guid>? PreparationGroupIds = null,
    bool IsAccommodation = false,
    int AccommodationTaxRateBasisPoints = 0,
    long CostKurus = 0,
    bool? SkipsPreparation = null,
    string? Description = null,
    bool? BlockWhenOutOfStock = null,
    bool? SoldOutToday = null);
