/*
 * Reports the result of an approval check: approved only when both acting session and approving
 * user are present.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Security;

public sealed record ApprovalOutcome(SessionPrincipal? Actor, AppUser? Approver, int? ErrorStatus, string? ErrorMessage)
{
    public bool IsApproved => Actor is not null && Approver is not null;
}
