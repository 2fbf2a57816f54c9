using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Security;

/// <summary>
/// One place for the role-permission checks the endpoints make against the business's stored
/// policy (<see cref="RolePermissionService"/>).
/// </summary>
public static class PermissionGate
{
    public static Task<RolePermissionPolicy> GetPolicyAsync(
        AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken) =>
        new RolePermissionService(db).GetPolicyAsync(businessId, cancellationToken);

    /// <summary>
    /// No principal is never allowed. The owner is not part of the configurable matrix and holds
    /// every permission; every other role is allowed what the policy grants it (Admin always).
    /// </summary>
    public static async Task<bool> AllowsAsync(
        AlbetroDbContext db,
        Guid businessId,
        SessionPrincipal? principal,
        Permission permission,
        CancellationToken cancellationToken)
    {
        if (principal is null) return false;
        if (principal.Role == UserRole.Owner) return true;
        var policy = await GetPolicyAsync(db, businessId, cancellationToken);
        return policy.Allows(principal.Role, permission);
    }
}
