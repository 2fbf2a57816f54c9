using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class PermissionEndpoints
{
    public static IEndpointRouteBuilder MapPermissionEndpoints(this IEndpointRouteBuilder routes)
    {
        // The businessId route segment only matches a GUID; other values never reach these
        // handlers.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/role-permissions");

        group.MapGet(string.Empty, GetAsync);

        group.MapPut(string.Empty, UpdateAsync);

        return routes;
    }

    private static async Task<IResult> GetAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        RolePermissionService permissions,
        CancellationToken cancellationToken)
    {
        // A null principal means no usable session for this business. Any signed-in principal may
        // read the policy; no permission check is made here.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Oturum gerekli." }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var policy = await permissions.GetPolicyAsync(businessId, cancellationToken);
        return Results.Ok(ToResponse(policy));
    }

    /// <summary>
    /// Lists, per role, the permissions next allows that previous did not (granted) and the reverse
    /// (revoked). Owner is skipped, and roles with no change in either direction are dropped, so
    /// identical policies give an empty array.
    /// </summary>
    internal static RoleChange[] RoleChanges(RolePermissionPolicy previous, RolePermissionPolicy next) =>
        Enum.GetValues<UserRole>()
            .Where(role => role != UserRole.Owner)
            .Select(role => new RoleChange(
                role.ToString(),
                RolePermissionPolicy.AllPermissions
                    .Where(permission => next.Allows(role, permission) && !previous.Allows(role, permission))
                    .Select(permission => permission.ToString())
                    .ToArray(),
                RolePermissionPolicy.AllPermissions
                    .Where(permission => !next.Allows(role, permission) && previous.Allows(role, permission))
                    .Select(permission => permission.ToString())
                    .ToArray()))
            .Where(change => change.Granted.Length > 0 || change.Revoked.Length > 0)
            .ToArray();

    internal sealed record RoleChange(string Role, string[] Granted, string[] Revoked);

    private static RolePermissionsResponse ToResponse(RolePermissionPolicy policy)
    {
        // Every role, Owner included, gets an entry, even when it is allowed nothing and maps to
        // an empty list.
        var roles = new Dictionary<string, IReadOnlyList<string>>();
        foreach (var role in Enum.GetValues<UserRole>())
        {
            roles[role.ToString()] = RolePermissionPolicy.AllPermissions
                .Where(permission => policy.Allows(role, permission))
                .Select(permission => permission.ToString())
                .ToArray();
        }
        return new RolePermissionsResponse(
            RolePermissionPolicy.AllPermissions.Select(permission => permission.ToString()).ToArray(),
            roles);
    }
}
