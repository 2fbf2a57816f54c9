/*
 * Immutable records carry catalog data: a product with its nested option groups, and a request
 * that sends an image as base64 text with its content type.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Parameters after AccommodationTaxRateBasisPoints have defaults, so callers may omit them; a rate
/// of 1800 basis points means 18 percent.
/// </summary>
public sealed record ProductResponse(
    Guid Id,
    Guid CategoryId,
    string Name,
    long PriceKurus,
    long CostKurus,
    int TaxRateBasisPoints,
    string? KitchenRoutingKey,
    bool IsActive,
    bool IsAvailable,
    IReadOnlyList<ProductOptionGroupResponse> OptionGroups,
    IReadOnlyList<Guid> PreparationGroupIds,
    bool IsAccommodation,
    int AccommodationTaxRateBasisPoints,
    bool HasImage = false,
    DateTimeOffset? ImageUpdatedAt = null,
    int? AvailablePortions = null,
    bool HasRecipe = false,
    bool SkipsPreparation = false,
    int Version = 0,
    bool BlockWhenOutOfStock = false,
    int SortOrder = 0,
    DateTimeOffset? SoldOutUntil = null);

public sealed record SetProductImageRequest(string ContentType, string DataBase64);

/// <summary>
/// Selection limits are passed through exactly as given.
/// </summary>
public sealed record ProductOptionGroupResponse(
    Guid Id,
    string Name,
    bool IsRequired,
    int MinimumSelection,
    int MaximumSelection,
    int SortOrder,
    IReadOnlyList<ProductOptionValueResponse> Options);
