/*
 * Immutable records describing a menu snapshot (products, their option groups and options), plus
 * two response records: one with a revision, generation time and optional missing image list, one
 * wrapping a list of changes.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The trailing optional parameters can be omitted by callers, but the required ones must be passed
/// in this positional order.
/// </summary>
public sealed record MenuSnapshotProduct(
    Guid Id,
    Guid CategoryId,
    string Name,
    long PriceKurus,
    int TaxRateBasisPoints,
    bool IsActive,
    bool IsAvailable,
    bool HasImage,
    int Version,
    IReadOnlyList<MenuSnapshotOptionGroup> OptionGroups,
    string? Description = null,
    string? ImageSha256 = null,
    bool BlockWhenOutOfStock = false,
    bool HasRecipe = false,
    bool IsStockBlocked = false,
    int SortOrder = 0,
    DateTimeOffset? SoldOutUntil = null
);

public sealed record MenuSnapshotOptionGroup(
    string Name,
    bool IsRequired,
    int MinimumSelection,
    int MaximumSelection,
    IReadOnlyList<MenuSnapshotOption> Options
);

public sealed record MenuSnapshotOption(
    string Name,
    long PriceDeltaKurus
);

/// <summary>
/// MissingImages defaults to null, so callers must tell null apart from an empty list.
/// </summary>
public sealed record CentralMenuSnapshotResponse(
    string Revision,
    DateTimeOffset GeneratedAt,
    bool Stored,
    IReadOnlyList<string>? MissingImages = null
);

public sealed record CentralMenuChangesResponse(
    IReadOnlyList<CentralMenuChange> Changes
);
