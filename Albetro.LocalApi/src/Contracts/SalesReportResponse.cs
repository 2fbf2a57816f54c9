namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Amounts suffixed Kurus are integer minor units, so totals add exactly without rounding. Every
/// parameter after VoidedKurus defaults, so callers written before those fields existed still
/// compile and get zero, null or empty. DepositMethods and MissingCostProducts stay null rather
/// than empty when not supplied, so readers must handle null. Previous covers the window of equal
/// length just before From, letting each figure be compared period to period.
/// </summary>
public sealed record SalesReportResponse(
    DateTimeOffset From,
    DateTimeOffset To,
    int ClosedCheckCount,
    long GrossSalesKurus,
    long RefundsKurus,
    long NetSalesKurus,
    long DiscountsKurus,
    long CompedKurus,
    long VoidedKurus,
    long AverageCheckKurus,
    IReadOnlyList<PaymentMethodReportResponse> PaymentMethods,
    IReadOnlyList<DailySalesReportResponse> DailySales,
    IReadOnlyList<ProductSalesReportResponse> TopProducts,
    TaxSummaryReportResponse TaxSummary,
    IReadOnlyList<HourlySalesReportResponse> HourlySales,
    IReadOnlyList<StaffSalesReportResponse> StaffSales,
    // Cost of goods / profit over the window — cost for lines sold
    // against a product with a cost set; profit = net - cost - reversals.
    // Figures below are transparency, not special rules:
    // tips are already inside PaymentMethods; `Previous` is the
    // equal-length window immediately before this one.
    long CostKurus = 0,
    long ProfitKurus = 0,
    long TipsKurus = 0,
    PreviousPeriodReportResponse? Previous = null,
    // Post-close reversals taken out WITHIN this window (stamped
    // ReversedAt) — distinct from RefundsKurus, which is stamped to the
    // sale's own business day (Tarih) and names the day a same-day
    // reversal fell back to.
    long ReversalsKurus = 0,
    // Seat counts and per-guest averages (transparency).
    int GuestCount = 0,
    int GuestCheckCount = 0,
    long AveragePerGuestKurus = 0,
    // Deposits in the window by method — accepted money that is NOT
    // revenue (it was no part of the basket), so the X Raporu figure
    // reconciles to the declaration.
    IReadOnlyList<DepositMethodReportResponse>? DepositMethods = null,
    long DepositsKeptKurus = 0,
    long OpenDepositsKurus = 0,
    // Sold products with no cost in their catalog row (CostKurus null),
    // for the profit-completeness note — empty when everything's costed.
    IReadOnlyList<string>? MissingCostProducts = null);
