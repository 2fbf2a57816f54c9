using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Owner-console shift row: the operational fields plus name-resolved
/// operators. Operator IDs are deliberately not exposed.
/// </summary>
public sealed record OwnerShiftSummary(
    Guid Id,
    CashShiftStatus Status,
    string RegisterName,
    string OpenedBy,
    string ClosedBy,
    DateTimeOffset OpenedAt,
    DateTimeOffset? ClosedAt,
    long OpeningCashKurus,
    long CashSalesKurus,
    long CashRefundsKurus,
    long CashReversalsKurus,
    long CashTipsKurus,
    long CashInKurus,
    long CashOutKurus,
    long ExpectedCashKurus,
    long? CountedCashKurus,
    long? DifferenceKurus);
