/*
 * Immutable per-item row of a stock report; when omitted, AdjustedQuantity is zero,
 * OpeningQuantity and ClosingQuantity are null, and IsActive is true.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record StockReportItemResponse(
    Guid StockItemId,
    string Name,
    string Unit,
    decimal CurrentQuantity,
    decimal? MinQuantity,
    bool IsLow,
    decimal ConsumedQuantity,
    decimal WastedQuantity,
    decimal PurchasedQuantity,
    long ConsumedCostKurus,
    long WastedCostKurus,
    decimal AdjustedQuantity = 0m,
    decimal? OpeningQuantity = null,
    decimal? ClosingQuantity = null,
    bool IsActive = true);
