namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Reports only whether a cash shift is currently open, nothing about its totals.
/// </summary>
public sealed record CashShiftStatusResponse(bool IsOpen);

/// <summary>
/// Refusal of a second open shift on the same register, naming the shift that is already open.
/// </summary>
public sealed record CashShiftOpenConflictResponse(string Error, Guid OpenShiftId);
