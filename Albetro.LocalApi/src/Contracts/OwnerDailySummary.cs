namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Owner-facing daily summary read model.
/// </summary>
/// <param name="SchemaVersion">Contract version.</param>
/// <param name="Day">Business day the summary covers.</param>
/// <param name="TimeZone">Time zone name that defines the day boundaries.</param>
/// <param name="From">Start of the covered window.</param>
/// <param name="To">End of the covered window.</param>
/// <param name="GeneratedAt">When this snapshot was assembled.</param>
/// <param name="BusinessName">Business display name for the report heading.</param>
/// <param name="Sales">Sales report over the window.</param>
/// <param name="OpenChecks">Current open-check exposure.</param>
/// <param name="Shifts">Shifts covered by the summary.</param>
/// <param name="Checks">Checks covered by the summary.</param>
public sealed record OwnerDailySummary(
    int SchemaVersion,
    DateOnly Day,
    string TimeZone,
    DateTimeOffset From,
    DateTimeOffset To,
    DateTimeOffset GeneratedAt,
    string BusinessName,
    SalesReportResponse Sales,
    OwnerOpenChecksSummary OpenChecks,
    IReadOnlyList<OwnerShiftSummary> Shifts,
    IReadOnlyList<OwnerCheckSummary> Checks);

/// <summary>Current open-check exposure.</summary>
/// <param name="Count">Number of open checks.</param>
/// <param name="TotalKurus">Sum of open check totals in kuruş.</param>
/// <param name="BalanceKurus">Sum of outstanding open check balances in kuruş.</param>
public sealed record OwnerOpenChecksSummary(int Count, long TotalKurus, long BalanceKurus);
