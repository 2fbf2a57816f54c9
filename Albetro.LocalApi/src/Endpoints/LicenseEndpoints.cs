/*
 * Serves license status and refresh routes scoped to one business. Both handlers first resolve the
 * caller's session principal for that business. Status needs only a principal, while refresh also
 * needs the business's role policy to allow Management. A successful refresh stages an audit entry
 * and saves it before returning the new status, and failures during the refresh are mapped to JSON
 * error responses.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class LicenseEndpoints
{
    public static IEndpointRouteBuilder MapLicenseEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid constraint keeps non-GUID ids from matching these routes, so handlers always
        // receive a parsed businessId.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/license");

        group.MapGet("/status", GetStatusAsync);
        group.MapPost("/refresh", RefreshAsync);

        return routes;
    }

    private static async Task<IResult> GetStatusAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
        {
            return Forbidden();
        }

        var status = await licenses.GetStatusAsync(businessId, cancellationToken);
        return Results.Ok(status);
    }

    private static async Task<IResult> RefreshAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        RolePermissionService permissions,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // The policy is loaded even when principal is null; either a missing principal or a denied
        // role yields the same 403.
        var policy = await permissions.GetPolicyAsync(businessId, cancellationToken);
        if (principal is null || !policy.Allows(principal.Role, Permission.Management))
        {
            return Forbidden();
        }

        try
        {
            var status = await licenses.RefreshAsync(businessId, cancellationToken);
            // The audit entry is only added to the context here and is persisted by the
            // SaveChangesAsync call that follows.
            AuditTrail.Add(
                db, businessId, principal.UserId, "license.refreshed",
                "License", businessId, new { status.State, status.PlanName, status.ExpiresAt });
            await db.SaveChangesAsync(cancellationToken);

            return Results.Ok(status);
        }
        catch (CentralApiException gateway)
        {
            // The upstream status code is translated by CentralGatewayStatus into both the
            // response message and the HTTP status code.
            return Results.Json(
                new { Message = CentralGatewayStatus.Message(gateway.StatusCode, gateway.Message) },
                statusCode: CentralGatewayStatus.From(gateway.StatusCode));
        }
        catch (InvalidOperationException refusal)
        {
            // Any InvalidOperationException thrown in the try block becomes a 409 whose body
            // carries only the exception message.
            return Results.Conflict(new { refusal.Message });
        }
    }

    /// <summary>
    /// Both handlers use this 403 body so that denials look the same.
    /// </summary>
    private static IResult Forbidden()
    {
        return Results.Json(new { Message = "Bu işlem için yetkiniz bulunmuyor." }, statusCode: StatusCodes.Status403Forbidden);
    }
}
