/*
 * Declares immutable request and response records for setup work: a catalog import reported row by
 * row, bulk creation of service points under one named area, and a command that completes setup.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Each row carries its own list of error messages, kept apart from the totals in the enclosing
/// import response.
/// </summary>
public sealed record CatalogImportRowResponse(
    int RowNumber,
    string Category,
    string Product,
    long PriceKurus,
    int TaxRateBasisPoints,
    bool IsAccommodation,
    int AccommodationTaxRateBasisPoints,
    string PreparationGroup,
    string State,
    IReadOnlyList<string> Errors);

public sealed record CatalogImportResponse(
    bool Applied,
    int TotalRows,
    int ValidRows,
    int ErrorRows,
    int CreatedCategories,
    int CreatedProducts,
    int UpdatedProducts,
    IReadOnlyList<CatalogImportRowResponse> Rows);

/// <summary>
/// Capacity is an optional positional parameter, so a caller that leaves it out gets 1.
/// </summary>
public sealed record BulkServicePointRequest(
    Guid CommandId,
    string AreaName,
    string NamePrefix,
    string CodePrefix,
    int StartNumber,
    int Count,
    int Capacity = 1);

public sealed record BulkServicePointResponse(
    Guid AreaId,
    string AreaName,
    int CreatedCount,
    IReadOnlyList<ServicePointResponse> ServicePoints);

public sealed record CompleteSetupRequest(Guid CommandId);
