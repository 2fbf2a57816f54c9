using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Security;

/// <summary>Whose audit events a reader sees.</summary>
public static class AuditPersonScope
{
    /// <summary>
    /// A reader with the Management permission sees the requested person, or everyone when none is
    /// asked for (null). Any other reader sees only their own events, whatever was asked.
    /// </summary>
    public static async Task<Guid?> ResolveAsync(
        AlbetroDbContext db, Guid businessId, SessionPrincipal principal, Guid? requestedUserId, CancellationToken cancellationToken) =>
        await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken)
            ? requestedUserId
            : principal.UserId;
}
