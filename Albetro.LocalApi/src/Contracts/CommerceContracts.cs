/*
 * Immutable positional records describing local API payloads: a product option replacement nested
 * as groups of option values, a catalog of categories and products, and area create and update
 * commands.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record ReplaceProductOptionsRequest(
    Guid CommandId,
    IReadOnlyList<ReplaceProductOptionGroupRequest> Groups);

public sealed record ReplaceProductOptionGroupRequest(
    string Name,
    bool IsRequired,
    int MinimumSelection,
    int MaximumSelection,
    IReadOnlyList<ReplaceProductOptionValueRequest> Options);

public sealed record ReplaceProductOptionValueRequest(
    string Name,
    long PriceDeltaKurus);

/// <summary>
/// Revision and QuickNotes default to null, so callers may omit them.
/// </summary>
public sealed record CatalogResponse(
    IReadOnlyList<CategoryResponse> Categories,
    IReadOnlyList<ProductResponse> Products,
    string? Revision = null,
    IReadOnlyList<string>? QuickNotes = null);

public sealed record CreateAreaRequest(
    Guid CommandId,
    string Name,
    int SortOrder = 0);

public sealed record UpdateAreaRequest(
    Guid CommandId,
    string Name,
    int SortOrder,
    bool IsActive);
