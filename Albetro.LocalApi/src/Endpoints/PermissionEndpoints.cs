/*
 * Serves two HTTP endpoints for reading and replacing a business's per-role permission matrix.
 * Both endpoints first resolve the session principal for the business in the route and answer 401
 * when none is found. The PUT handler also requires the owner role. It then parses role and
 * permission names into enums, merges back stored sections the client did not edit, stages an
 * audit row of per-role grants and revocations, and saves. Both endpoints answer through
 * ToResponse.
 */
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
        // The guid route constraint means a non-guid businessId segment does not match this route,
        // so neither handler runs.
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
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Oturum gerekli." }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var policy = await permissions.GetPolicyAsync(businessId, cancellationToken);
        return Results.Ok(ToResponse(policy));
    }

    /// <summary>
    /// Replaces the role matrix. Only the owner may change it. A client that does not edit the
    /// approver, housekeeping or e-document permissions (flag false) keeps the stored grants for
    /// them. Unknown role or permission names are refused; Owner and Admin rows are not part of
    /// the matrix and are ignored.
    /// </summary>
    private static async Task<IResult> UpdateAsync(
        Guid businessId,
        UpdateRolePermissionsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        RolePermissionService permissions,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Oturum gerekli." }, statusCode: StatusCodes.Status401Unauthorized);
        }
        // An authenticated non-owner gets 403 rather than 401, and nothing has been parsed or read
        // yet.
        if (principal.Role != UserRole.Owner)
        {
            return Results.Json(new { error = "Rol yetkilerini yalnız işletme sahibi değiştirebilir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        var grants = new Dictionary<UserRole, IEnumerable<Permission>>();
        var errors = new Dictionary<string, string[]>();
        foreach (var (roleName, permissionNames) in request.Grants ?? [])
        {
            // Enum.TryParse also accepts numeric strings, so "99" parses to an undefined value;
            // IsDefined rejects it. Matching ignores case, so "admin" and "Admin" name the same
            // role.
            if (!Enum.TryParse<UserRole>(roleName, ignoreCase: true, out var role) || !Enum.IsDefined(role))
            {
                errors[roleName] = ["Bilinmeyen rol."];
                continue;
            }
            var parsed = new List<Permission>();
            foreach (var permissionName in permissionNames ?? [])
            {
                if (Enum.TryParse<Permission>(permissionName, ignoreCase: true, out var permission) && Enum.IsDefined(permission))
                    parsed.Add(permission);
                else
                    errors[roleName] = [$"Bilinmeyen yetki: {permissionName}"];
            }
            // A later entry that parses to the same role replaces an earlier one. A role with a
            // null or empty list is stored with no permissions.
            grants[role] = parsed;
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // The stored policy is read before saving because it feeds both the merges below and the
        // diff for the audit row.
        var previous = await permissions.GetPolicyAsync(businessId, cancellationToken);
        var next = RolePermissionPolicy.FromGrants(grants);
        if (!request.SeparateApprovals) next = next.WithApproversFrom(previous);
        if (!request.Housekeeping) next = next.WithHousekeepingFrom(previous);
        if (!request.EDocuments) next = next.WithEDocumentsFrom(previous);

        // The diff is taken against the merged policy, so sections copied from the stored policy
        // show no change in the audit.
        var changes = RoleChanges(previous, next);
        if (changes.Length > 0)
        {
            // Staged before the save below, so the policy and its audit row are written together.
            AuditTrail.Add(db, businessId, principal.UserId, "role_permissions.updated",
                nameof(BusinessSettings), businessId, new { Changes = changes });
        }
        await permissions.SavePolicyAsync(businessId, next, cancellationToken);
        // The response reflects the merged, saved policy, not the raw request.
        return Results.Ok(ToResponse(next));
    }

    /// <summary>
    /// For each role except Owner, a permission allowed only in next goes to Granted, and one
    /// allowed only in previous goes to Revoked. Roles with both lists empty are dropped, so
    /// identical policies give an empty array and no audit row.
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

    /// <summary>
    /// One element of the audit payload's Changes list, with role and permission names as strings.
    /// </summary>
    internal sealed record RoleChange(string Role, string[] Granted, string[] Revoked);

    /// <summary>
    /// Unlike RoleChanges, this includes every role, Owner too. Each role maps to the subset of
    /// AllPermissions the policy allows, listed in AllPermissions order.
    /// </summary>
    private static RolePermissionsResponse ToResponse(RolePermissionPolicy policy)
    {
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
