/*
 * Immutable record shapes for sales report responses: per-product totals, tax totals broken down
 * by rate, and a previous-period summary, with every money amount held as a whole-number long in
 * Kurus.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// CostKurus and ProfitKurus default to 0 when a caller omits them.
/// </summary>
public sealed record ProductSalesReportResponse(
    Guid? ProductId,
    string ProductName,
    string CategoryName,
    decimal Quantity,
    long NetKurus,
    long CostKurus = 0,
    long ProfitKurus = 0);

/// <summary>
/// RateBasisPoints counts hundredths of a percent, so 1000 stands for 10%.
/// </summary>
public sealed record TaxRateReportResponse(
    int RateBasisPoints,
    long BaseKurus,
    long TaxKurus);

public sealed record TaxSummaryReportResponse(
    long BaseKurus,
    long VatKurus,
    long AccommodationTaxKurus,
    long GrossKurus,
    IReadOnlyList<TaxRateReportResponse> VatRates,
    IReadOnlyList<TaxRateReportResponse> AccommodationTaxRates);

public sealed record PreviousPeriodReportResponse(
    DateTimeOffset From,
    DateTimeOffset To,
    int ClosedCheckCount,
    long NetSalesKurus,
    long AverageCheckKurus);
