namespace Albetro.LocalApi.Domain;

public sealed class ProductCategory : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Raised by AlbetroDbContext whenever the category is modified.</summary>
    public int Version { get; set; } = 1;
}

/// <summary>A kitchen station or bar that prepares the products linked to it.</summary>
public sealed class PreparationGroup : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A choice offered with a product, such as size or extras.</summary>
public sealed class ProductOptionGroup : Entity
{
    public Guid BusinessId { get; set; }
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    /// <summary>How many values must and may be picked; the maximum is at least 1.</summary>
    public int MinimumSelection { get; set; }
    public int MaximumSelection { get; set; } = 1;
    public int SortOrder { get; set; }
}

public sealed class ProductOptionValue : Entity
{
    public Guid BusinessId { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Added to the product price when picked, in kuruş; may be negative or zero.</summary>
    public long PriceDeltaKurus { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A stocked ingredient or good, counted in its own unit.</summary>
public sealed class StockItem : Entity
{
    public Guid BusinessId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    /// <summary>Below this quantity the item is reported as low.</summary>
    public decimal? MinQuantity { get; set; }
    public long CostKurus { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
}
