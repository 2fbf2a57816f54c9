/*
 * Entity for a sellable product, plus a link row that ties one product to one preparation group.
 */
namespace Albetro.LocalApi.Domain;

public sealed class Product : Entity
{
    public Guid BusinessId { get; set; }
    public Guid CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public long PriceKurus { get; set; }
    public long CostKurus { get; set; }
    /// <summary>
    /// Tax rates are in basis points, so 1800 means 18%.
    /// </summary>
    public int TaxRateBasisPoints { get; set; }
    public bool IsAccommodation { get; set; }
    public int AccommodationTaxRateBasisPoints { get; set; }
    public string? KitchenRoutingKey { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsAvailable { get; set; } = true;
    /// <summary>
    /// Nullable and separate from IsAvailable, and this class does not tie the two together.
    /// </summary>
    public DateTimeOffset? SoldOutUntil { get; set; }
    public int SortOrder { get; set; }
    public bool SkipsPreparation { get; set; }
    public bool BlockWhenOutOfStock { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The image bytes are stored on the row itself, with the content type and update time beside
    /// them.
    /// </summary>
    public byte[]? ImageBytes { get; set; }
    public string? ImageContentType { get; set; }
    public DateTimeOffset? ImageUpdatedAt { get; set; }
    public int Version { get; set; } = 1;
}

public sealed class ProductPreparationGroup : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ProductId { get; set; }
    public Guid PreparationGroupId { get; set; }
}
