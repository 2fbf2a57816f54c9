/*
 * Exposes the update workflow for one business: status, preferences, terminal-reported preference
 * changes, checking, preparing, snoozing and starting the installer. Each handler resolves the
 * session principal and passes it through PermissionGate. Status and check need Management; all
 * other routes need SoftwareUpdate. A refusal returns 403 with a message. The work itself is done
 * by UpdateCoordinator, and the handlers turn its exceptions into 409 or validation responses.
 * Audit entries are written only when preferences actually change. Starting an install is ordered:
 * no pending print jobs, then a database backup, then the installer.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static class UpdateEndpoints
{
    public static IEndpointRouteBuilder MapUpdateEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/updates");

        group.MapGet("/status", GetStatusAsync);

        group.MapPut("/preferences", SavePreferencesAsync);

        group.MapPost("/terminal-preferences", RecordTerminalPreferencesAsync);

        group.MapPost("/check", CheckAsync);

        group.MapPost("/prepare", PrepareAsync);

        group.MapPost("/remind-later", SnoozeReminderAsync);

        group.MapPost("/start", StartAsync);

        return routes;
    }

    private static async Task<IResult> GetStatusAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        UpdateCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        var principal = await GetManagerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncelleme bilgilerini görüntüleme yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden);
        }

        return Results.Ok(await coordinator.GetStatusAsync(cancellationToken));
    }

    private static async Task<IResult> SavePreferencesAsync(
        Guid businessId,
        UpdatePreferencesRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        UpdateCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        var principal = await GetOwnerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncelleme ayarlarını yalnızca işletme sahibi değiştirebilir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        try
        {
            // This snapshot is taken before saving so the result can be compared with it; without
            // it the handler could not tell whether anything changed.
            var before = await coordinator.GetStatusAsync(cancellationToken);
            var result = await coordinator.SavePreferencesAsync(
                request.AutomaticChecksEnabled,
                request.Channel,
                cancellationToken);
            // The audit entry is written only when a value differs. Example: saving Stable with
            // checks on while the status already shows Stable and on writes nothing and still
            // returns 200 with the result.
            if (before.AutomaticChecksEnabled != result.AutomaticChecksEnabled
                || before.Channel != result.Channel)
            {
                AuditTrail.Add(
                    db, businessId, principal.UserId,
                    "update.preferences_changed", "UpdatePreferences", businessId,
                    new
                    {
                        automaticChecksEnabled = result.AutomaticChecksEnabled,
                        channel = result.Channel,
                        previousChannel = before.Channel != result.Channel ? before.Channel : null
                    });
                // Saving happens only in the changed branch, so an unchanged request makes no
                // database write here.
                await db.SaveChangesAsync(cancellationToken);
            }

            return Results.Ok(result);
        }
        catch (InvalidDataException error)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Channel"] = [error.Message]
            });
        }
    }

    private static async Task<IResult> RecordTerminalPreferencesAsync(
        Guid businessId,
        TerminalUpdatePreferencesChangedRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await GetOwnerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncelleme ayarlarını değiştirme yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden);
        }
        // Both the new and the previous channel must be in this list. string[] Contains uses
        // ordinal equality, so "stable" is rejected.
        var allowedChannels = new[] { "Stable", "Test" };
        if (!allowedChannels.Contains(request.Channel)
            || !allowedChannels.Contains(request.PreviousChannel))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Channel"] = ["Kanal Stable ya da Test olmalıdır."]
            });
        }
        // When nothing differs the handler returns 204 without an audit entry. This handler only
        // writes the audit entry and never calls the coordinator.
        if (request.AutomaticChecksEnabled == request.PreviousAutomaticChecksEnabled
            && request.Channel == request.PreviousChannel)
        {
            return Results.NoContent();
        }
        AuditTrail.Add(
            db, businessId, principal.UserId,
            "update.preferences_changed", "UpdatePreferences", businessId,
            new
            {
                automaticChecksEnabled = request.AutomaticChecksEnabled,
                channel = request.Channel,
                previousChannel = request.Channel != request.PreviousChannel
                    ? request.PreviousChannel : null,
                terminal = principal.TerminalName
            });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    private static async Task<IResult> CheckAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        UpdateCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        var principal = await GetManagerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncelleme denetimi için yönetici yetkisi gerekir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        // There is no try/catch here, so any exception from CheckAsync propagates out of the
        // handler.
        return Results.Ok(await coordinator.CheckAsync(cancellationToken));
    }

    private static async Task<IResult> PrepareAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        UpdateCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        var principal = await GetOwnerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncelleme paketini yalnızca işletme sahibi hazırlayabilir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        try
        {
            var status = await coordinator.PrepareAsync(cancellationToken);
            return Results.Ok(status);
        }
        catch (Exception error) when (error is InvalidDataException
            or InvalidOperationException
            or FileNotFoundException
            or HttpRequestException)
        {
            return Results.Conflict(new { error = error.Message });
        }
    }

    private static async Task<IResult> StartAsync(
        Guid businessId,
        StartUpdateRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        UpdateCoordinator coordinator,
        PostgresBackupService backupService,
        CancellationToken cancellationToken)
    {
        var principal = await GetOwnerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncellemeyi yalnızca işletme sahibi başlatabilir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        // These four statuses count as pending print work. The query is read-only, so tracking is
        // disabled.
        var activePrintJobs = await db.PrintJobs
            .AsNoTracking()
            .CountAsync(x =>
                x.BusinessId == businessId
                && (x.Status == PrintJobStatus.Queued
                    || x.Status == PrintJobStatus.Processing
                    || x.Status == PrintJobStatus.RetryWait
                    || x.Status == PrintJobStatus.OutcomeUnknown),
                cancellationToken);
        // A single pending job blocks the update with 409 before any backup is taken.
        if (activePrintJobs > 0)
        {
            return Results.Conflict(new { error = "Bekleyen yazdırma işi varsa güncelleme başlamaz." });
        }

        try
        {
            // The backup must succeed before the installer starts. Any exception returns 409
            // without the exception detail, and the installer is not run.
            await backupService.CreateAsync(cancellationToken);
        }
        catch (Exception)
        {
            return Results.Conflict(new
            {
                error = "Güncelleme öncesi veritabanı yedeği alınamadı; kurulum başlatılmadı."
            });
        }

        try
        {
            // The caller's process id is passed to the coordinator. 202 Accepted is returned with
            // the coordinator's result.
            var result = await coordinator.StartInstallerAsync(request.ApplicationProcessId, cancellationToken);
            return Results.Accepted(value: result);
        }
        catch (Exception error) when (error is InvalidDataException
            or InvalidOperationException
            or FileNotFoundException
            or ArgumentException)
        {
            return Results.Conflict(new { error = error.Message });
        }
    }

    private static async Task<IResult> SnoozeReminderAsync(
        Guid businessId,
        SnoozeUpdateReminderRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        UpdateCoordinator coordinator,
        CancellationToken cancellationToken)
    {
        var principal = await GetOwnerAsync(context, businessId, db, auth, cancellationToken);
        if (principal is null)
        {
            return Results.Json(new { error = "Güncelleme hatırlatmasını yalnızca işletme sahibi erteleyebilir." }, statusCode: StatusCodes.Status403Forbidden);
        }

        try
        {
            // The snooze applies to the version named in the request. The coordinator's
            // InvalidOperationException becomes 409 with its message.
            var status = await coordinator.SnoozeReminderAsync(request.Version, cancellationToken);
            return Results.Ok(status);
        }
        catch (InvalidOperationException error)
        {
            return Results.Conflict(new { error = error.Message });
        }
    }

    /// <summary>
    /// Returns the principal only when PermissionGate grants Management for this business;
    /// otherwise it returns null, which callers turn into 403.
    /// </summary>
    private static async Task<SessionPrincipal?> GetManagerAsync(
        HttpContext context,
        Guid businessId,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        return await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken)
            ? principal
            : null;
    }

    /// <summary>
    /// Works the same way as GetManagerAsync but checks SoftwareUpdate. The preference, prepare,
    /// snooze and start routes are gated by this method.
    /// </summary>
    private static async Task<SessionPrincipal?> GetOwnerAsync(
        HttpContext context,
        Guid businessId,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        return await PermissionGate.AllowsAsync(db, businessId, principal, Permission.SoftwareUpdate, cancellationToken)
            ? principal
            : null;
    }
}
