/*
 * Declares two immutable records: one holds a shift's cash amounts as long integers, and the other
 * identifies a register.
 */
namespace Albetro.LocalApi.Services;

/// <summary>
/// CashReversalsKurus defaults to 0, so a caller can give only the first six amounts.
/// </summary>
public sealed record CashShiftTotals(
    long CashSalesKurus,
    long CashRefundsKurus,
    long CashTipsKurus,
    long CashInKurus,
    long CashOutKurus,
    long ExpectedCashKurus,
    long CashReversalsKurus = 0
);

/// <summary>
/// RegisterId and RegisterName are always set.
/// </summary>
public sealed record CashRegisterScope(
    string RegisterId,
    string RegisterName,
    string DeviceMode,
    bool IsShared
);
