/*
 * Exposes business-scoped HTTP endpoints for listing cloud backups, uploading the latest one and
 * downloading one, with the backup work handed to CloudBackupService. Each handler first calls
 * AuthorizeAsync, which answers 401 when no session principal resolves and 403 when the access
 * check fails. Listing and uploading need the Management permission, while downloading needs the
 * Owner role. Upload and download then add an audit entry on the same db context and save it.
 * Service errors become responses: InvalidOperationException gives 409, CentralApiException goes
 * through CentralError, and a missing download gives 404.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class CloudBackupEndpoints
{
    public static IEndpointRouteBuilder MapCloudBackupEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid constraint means a non-GUID businessId or backupId segment does not match these
        // routes, so the handlers never see an unparsable id.
        var g = routes.MapGroup("/api/v1/businesses/{businessId:guid}/cloud-backups");
        g.MapGet("/", ListAsync);
        g.MapPost("/upload-latest", UploadLatestAsync);
        g.MapPost("/{backupId:guid}/download", DownloadAsync);
        return routes;
    }

    static async Task<IResult> ListAsync(Guid businessId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CloudBackupService backups, CancellationToken cancellationToken)
    {
        // Passing false checks the Management permission instead of requiring the Owner role.
        var denied = await RequireAsync(businessId, context, db, auth, false, cancellationToken);
        if (denied is not null) return denied;
        try
        {
            var rows = await backups.ListAsync(businessId, cancellationToken);
            return Results.Ok(rows);
        }
        catch (InvalidOperationException ex)
        {
            return Results.Conflict(new { message = ex.Message });
        }
        catch (CentralApiException ex)
        {
            return CentralError(ex);
        }
    }

    static async Task<IResult> UploadLatestAsync(Guid businessId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CloudBackupService backups, CancellationToken cancellationToken)
    {
        var (denied, principal) = await AuthorizeAsync(businessId, context, db, auth, false, cancellationToken);
        if (denied is not null) return denied;
        try
        {
            // The latest backup is uploaded before the backlog. The response merges the backlog
            // into the first result through a with-expression, but the audit entry describes only
            // the latest upload.
            var result = await backups.UploadLatestAsync(businessId, cancellationToken);
            var backlog = await backups.UploadBacklogAsync(businessId, cancellationToken);
            // The audit entry is added only after both service calls return, so a thrown service
            // error leaves no audit row. Principal is non-null here because AuthorizeAsync returns
            // null for denied only together with a principal.
            AuditTrail.Add(
                db,
                businessId,
                principal!.UserId,
                "backup.uploaded",
                "CloudBackup",
                result.BackupId,
                new { result.SourceBackupName, result.State, result.SizeBytes });
            await db.SaveChangesAsync(cancellationToken);
            return Results.Ok(result with { Backlog = backlog });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Conflict(new { message = ex.Message });
        }
        catch (CentralApiException ex)
        {
            return CentralError(ex);
        }
    }

    static async Task<IResult> DownloadAsync(Guid businessId, Guid backupId, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CloudBackupService backups,
        CancellationToken cancellationToken)
    {
        // Passing true restricts download to the Owner role, and PermissionGate is never
        // consulted.
        var (denied, principal) = await AuthorizeAsync(businessId, context, db, auth, true, cancellationToken);
        if (denied is not null) return denied;
        try
        {
            var result = await backups.DownloadAsync(businessId, backupId, cancellationToken);
            AuditTrail.Add(
                db,
                businessId,
                principal!.UserId,
                "backup.downloaded",
                "CloudBackup",
                result.BackupId,
                new { result.EncryptedFileName, result.SizeBytes });
            await db.SaveChangesAsync(cancellationToken);
            return Results.Ok(result);
        }
        catch (FileNotFoundException)
        {
            return Results.NotFound(new { message = "Merkezi yedek bulunamadı." });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Conflict(new { message = ex.Message });
        }
        catch (CentralApiException ex)
        {
            return CentralError(ex);
        }
    }

    /// <summary>
    /// Wraps AuthorizeAsync and drops the principal, for handlers like ListAsync that write no
    /// audit entry.
    /// </summary>
    static async Task<IResult?> RequireAsync(Guid businessId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, bool ownerOnly, CancellationToken cancellationToken)
    {
        var (denied, _) = await AuthorizeAsync(businessId, context, db, auth, ownerOnly, cancellationToken);
        return denied;
    }

    static async Task<(IResult? Denied, SessionPrincipal? Principal)> AuthorizeAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        bool ownerOnly,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return (Results.Unauthorized(), null);
        // When ownerOnly is true, the conditional skips PermissionGate entirely, so only the role
        // decides.
        var allowed = ownerOnly
            ? principal.Role == UserRole.Owner
            : await PermissionGate.AllowsAsync(
                db,
                businessId,
                principal,
                Permission.Management,
                cancellationToken);
        // A denied result still carries the principal, but callers look only at Denied.
        return allowed
            ? (null, principal)
            : (Results.Json(new { message = "Bulut yedekleme yetkisi yok." }, statusCode: StatusCodes.Status403Forbidden),
                principal);
    }

    /// <summary>
    /// Both the message and the HTTP status are derived from the central API's status code by
    /// CentralGatewayStatus, so the local status can differ from the remote one.
    /// </summary>
    static IResult CentralError(CentralApiException exception) =>
        Results.Json(
            new { message = CentralGatewayStatus.Message(exception.StatusCode, exception.Message) },
            statusCode: CentralGatewayStatus.From(exception.StatusCode));
}
