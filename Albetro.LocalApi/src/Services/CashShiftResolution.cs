/*
 * Carries a resolved cash shift and principal, or an error status and message.
 */
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Services;

public sealed record CashShiftResolution(
  CashShift? Shift,
  SessionPrincipal? Principal,
  int? ErrorStatus,
  string? ErrorMessage) {
  public bool IsAllowed => ErrorStatus is null;
}
