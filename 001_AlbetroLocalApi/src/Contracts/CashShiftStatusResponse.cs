namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Reports only whether a cash shift is currently open, nothing about its totals.
/// </summary>
public sealed record CashShiftStatusResponse(bool IsOpen);
