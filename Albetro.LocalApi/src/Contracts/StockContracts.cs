namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Cost totals are whole kuruş in a long, so sums stay exact with no decimal rounding; Items covers
/// the From to To period.
/// </summary>
public sealed record StockReportResponse(
    DateTimeOffset From,
    DateTimeOffset To,
    IReadOnlyList<StockReportItemResponse> Items,
    long TotalConsumedCostKurus,
    long TotalWastedCostKurus,
    int LowStockCount);

public sealed record StockAlertsResponse(
    bool Enabled,
    DateTimeOffset ServerTime,
    IReadOnlyList<StockAlertItemResponse> Items);

/// <summary>
/// MinQuantity is null when no minimum is set; the Text fields carry display-ready quantities
/// alongside the raw decimals.
/// </summary>
public sealed record StockAlertItemResponse(
    Guid Id,
    string Name,
    string Unit,
    decimal Quantity,
    decimal? MinQuantity,
    string QuantityText,
    string? MinQuantityText,
    bool IsOut,
    IReadOnlyList<StockAlertProductResponse> Products);

public sealed record StockAlertProductResponse(
    Guid Id,
    string Name,
    bool BlockWhenOutOfStock);

/// <summary>
/// A stock item as listed; IsLow is worked out on the server from Quantity and MinQuantity.
/// </summary>
public sealed record StockItemResponse(
    Guid Id,
    string Name,
    string Unit,
    decimal Quantity,
    decimal? MinQuantity,
    long CostKurus,
    bool IsLow,
    bool IsActive,
    DateTimeOffset UpdatedAt);

/// <summary>
/// A new stock item; a non-zero InitialQuantity is recorded as its opening count. An empty
/// CommandId is replaced by a new one.
/// </summary>
public sealed record CreateStockItemRequest(
    Guid CommandId,
    string? Name,
    string? Unit,
    decimal InitialQuantity,
    decimal? MinQuantity,
    long CostKurus);

/// <summary>
/// Replaces a stock item's fields; a null MinQuantity clears the threshold.
/// </summary>
public sealed record UpdateStockItemRequest(
    string? Name,
    string? Unit,
    decimal? MinQuantity,
    long CostKurus,
    bool IsActive = true);

/// <summary>
/// The items to print on the purchase list ("Alınacaklar"); a line without a quantity prints only
/// the item's stock state.
/// </summary>
public sealed record PrintPurchaseListRequest(Guid CommandId, IReadOnlyList<PurchaseListLineRequest>? Lines);

public sealed record PurchaseListLineRequest(Guid StockItemId, decimal? Quantity);
