/*
 * Immutable records for tax reporting, holding money as whole kuruş and rates as basis points:
 * sale lines grouped into checks, payments tied to a check by its id, and the result split by VAT
 * and accommodation-tax rate.
 */
namespace Albetro.LocalApi.Services;

public sealed record TaxReportLineInput(
    long GrossKurus,
    int VatRateBasisPoints,
    int AccommodationTaxRateBasisPoints);

public sealed record TaxReportCheckInput(
    Guid CheckId,
    long GrandTotalKurus,
    IReadOnlyList<TaxReportLineInput> Lines);

public sealed record TaxReportPaymentInput(
    Guid CheckId,
    long SignedAmountKurus);

public sealed record TaxRateBreakdown(
    int RateBasisPoints,
    long BaseKurus,
    long TaxKurus);

public sealed record TaxReportBreakdown(
    long BaseKurus,
    long VatKurus,
    long AccommodationTaxKurus,
    long GrossKurus,
    IReadOnlyList<TaxRateBreakdown> VatRates,
    IReadOnlyList<TaxRateBreakdown> AccommodationTaxRates);
