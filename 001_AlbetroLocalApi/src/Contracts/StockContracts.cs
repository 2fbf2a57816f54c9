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
    string MinQuantityText,
    bool IsOut,
    IReadOnlyList<StockAlertProductResponse> Products);

public sealed record StockAlertProductResponse(
    Guid Id,
    string Name,
    bool BlockWhenOutOfStock);
