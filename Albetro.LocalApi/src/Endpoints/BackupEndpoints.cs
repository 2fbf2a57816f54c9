/*
 * Lists, creates and restores server backups for one business, with each handler first passing
 * through AuthorizeAsync, which resolves the session principal for that business. Listing and
 * creating need the Management permission through PermissionGate. Restoring needs the Owner role
 * and an exact typed confirmation phrase. Creating records an audit entry only after the backup
 * service returns, then saves it. Restore failures are mapped to HTTP results: a missing file
 * becomes 404 and an InvalidOperationException becomes 409.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

/// <summary>Manual server backups. Only <see cref="UserRole.Owner"/> may restore backups.</summary>
public static class BackupEndpoints
{
    public static IEndpointRouteBuilder MapBackupEndpoints(this IEndpointRouteBuilder routes)
    {
        // All three routes share this prefix, so every handler binds businessId from the path, and
        // the guid constraint keeps non-GUID values from matching at all.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/backups");

        group.MapGet("/", ListAsync);
        group.MapPost("/", CreateAsync);
        group.MapPost("/restore", RestoreAsync);

        return routes;
    }

    private static async Task<IResult> ListAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        PostgresBackupService backupService,
        CancellationToken cancellationToken)
    {
        // With ownerOnly false, access is decided by PermissionGate for Management rather than by
        // role.
        var denied = await RequireManagerAsync(businessId, context, db, auth, ownerOnly: false, cancellationToken);
        if (denied is not null)
            return denied;

        var backups = await backupService.ListAsync(cancellationToken);
        return Results.Ok(backups);
    }

    private static async Task<IResult> CreateAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        PostgresBackupService backupService,
        CancellationToken cancellationToken)
    {
        // This calls AuthorizeAsync directly instead of RequireManagerAsync because the
        // principal's UserId is needed for the audit entry.
        var (denied, principal) = await AuthorizeAsync(businessId, context, db, auth, ownerOnly: false, cancellationToken);
        if (denied is not null)
            return denied;

        var backup = await backupService.CreateAsync(cancellationToken);

        // The principal is non-null here, since AuthorizeAsync returns a null Result only together
        // with a principal; the entry is staged and persists only through the SaveChangesAsync
        // below.
        AuditTrail.Add(
            db,
            businessId,
            principal!.UserId,
            "backup.created",
            "Backup",
            null,
            new { backup.Name });
        await db.SaveChangesAsync(cancellationToken);

        // The Location header is built from the backup name returned by the service.
        return Results.Created($"/api/v1/businesses/{businessId}/backups/{backup.Name}", backup);
    }

    private static async Task<IResult> RestoreAsync(
        Guid businessId,
        RestoreBackupRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        PostgresBackupService backupService,
        CancellationToken cancellationToken)
    {
        var denied = await RequireManagerAsync(businessId, context, db, auth, ownerOnly: true, cancellationToken);
        if (denied is not null)
            return denied;

        // Only surrounding whitespace is forgiven; the ordinal comparison demands exact letters
        // and case, and a null Confirmation becomes null and fails.
        if (!string.Equals(request.Confirmation?.Trim(), "GERİ YÜKLE", StringComparison.Ordinal))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Confirmation"] = ["Geri yükleme için “GERİ YÜKLE” yazın."],
            });
        }

        try
        {
            var result = await backupService.RestoreAsync(request.BackupName, cancellationToken);
            return Results.Ok(result);
        }
        catch (FileNotFoundException)
        {
            // Only these two exception types are translated; any other exception from the service
            // propagates to the host.
            return Results.NotFound(new { error = "Yedek dosyası bulunamadı." });
        }
        catch (InvalidOperationException ex)
        {
            return Results.Problem(ex.Message, statusCode: StatusCodes.Status409Conflict);
        }
    }

    /// <summary>
    /// This is a thin wrapper for handlers that need only the denial result and not the principal.
    /// </summary>
    private static async Task<IResult?> RequireManagerAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        bool ownerOnly,
        CancellationToken cancellationToken) =>
        (await AuthorizeAsync(businessId, context, db, auth, ownerOnly, cancellationToken)).Result;

    /// <summary>
    /// A null Result means access is granted; an unauthenticated caller gets 401 with a null
    /// principal, while a forbidden caller gets 403 and still carries the principal.
    /// </summary>
    private static async Task<(IResult? Result, SessionPrincipal? Principal)> AuthorizeAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        bool ownerOnly,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null)
            return (Results.Unauthorized(), null);

        // The owner-only path checks the role directly and never consults PermissionGate.
        var allowed = ownerOnly
            ? principal.Role == UserRole.Owner
            : await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken);

        if (!allowed)
        {
            return (
                Results.Json(
                    new { error = ownerOnly ? "Geri yükleme yalnızca işletme sahibi tarafından yapılabilir." : "Yedekleme için sahip veya yönetici yetkisi gerekir." },
                    statusCode: StatusCodes.Status403Forbidden),
                principal);
        }

        return (null, principal);
    }
}
