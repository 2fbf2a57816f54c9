/*
 * Serves the setup guide's two routes, status and completion. Both handlers resolve the caller and
 * check the Management permission before touching any data. Both answer with BuildStatusAsync,
 * which derives each step from whether matching active rows exist and reads the stored completion
 * time. Completion rebuilds the status first and refuses while any required step is pending; only
 * the menu step is marked required. Otherwise it stamps the business settings row, creating it if
 * absent, adds an audit event, saves both in one call and returns the status read back from the
 * database.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// The getting-started guide of a business: which setup steps are done, and marking the setup as
/// completed. The access middleware keeps these routes for the owner and managers.
/// </summary>
public static class SetupEndpoints
{
    private const string CompletedEvent = "setup.completed";

    public static IEndpointRouteBuilder MapSetupEndpoints(this IEndpointRouteBuilder routes)
    {
        // businessId must parse as a GUID to match; the status is served at the group root and
        // completion at /complete.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/setup");

        group.MapGet(string.Empty, GetStatusAsync);
        group.MapPost("/complete", CompleteAsync);

        return routes;
    }

    private static async Task<IResult> GetStatusAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken))
            return Forbidden();

        return Results.Ok(await BuildStatusAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// Marks the setup as completed once every required step is done. Completing again returns the
    /// stored state unchanged.
    /// </summary>
    private static async Task<IResult> CompleteAsync(
        Guid businessId,
        CompleteSetupRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken))
            return Forbidden();

        var status = await BuildStatusAsync(businessId, db, cancellationToken);
        // Once completed, the steps are no longer checked, so a business whose menu later becomes
        // empty still reads as completed.
        if (status.IsCompleted) return Results.Ok(status);

        // Collects the titles of unfinished required steps; with no active product this is
        // ["Menü"], and the 409 carries the message, the code setup_incomplete and the full
        // status.
        var missing = status.Steps.Where(step => step.Required && step.State != "Done").Select(step => step.Title).ToList();
        if (missing.Count > 0)
            return Results.Conflict(new ErrorResponse(
                "Kurulum tamamlanamaz; önce şu adımları bitirin: " + string.Join(", ", missing) + ".", "setup_incomplete", status));

        // A business may have no settings row yet; SingleOrDefault throws if more than one exists.
        var settings = await db.BusinessSettings.SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }
        // One timestamp feeds the completion time, UpdatedAt and the audit data, so all three
        // match.
        var now = DateTimeOffset.UtcNow;
        settings.SetupCompletedAt = now;
        settings.UpdatedAt = now;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal!.UserId == Guid.Empty ? null : principal.UserId,
            CommandId = request.CommandId,
            EventType = CompletedEvent,
            EntityType = nameof(BusinessSettings),
            EntityId = businessId,
            DataJson = JsonSerializer.Serialize(new { CompletedAt = now })
        });
        // The settings change and the audit event are saved together, so completion is never
        // stored without its audit entry.
        await db.SaveChangesAsync(cancellationToken);

        // Re-read from the database so the response shows the stored completion time.
        return Results.Ok(await BuildStatusAsync(businessId, db, cancellationToken));
    }

    private static async Task<SetupStatusResponse> BuildStatusAsync(
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // A missing settings row and a null SetupCompletedAt both yield null, which counts as not
        // completed.
        var completedAt = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.SetupCompletedAt)
            .SingleOrDefaultAsync(cancellationToken);
        var hasMenu = await db.Products.AsNoTracking().AnyAsync(x => x.BusinessId == businessId && x.IsActive, cancellationToken);
        var hasTables = await db.ServicePoints.AsNoTracking().AnyAsync(x => x.BusinessId == businessId && x.IsActive, cancellationToken);
        var hasPrinter = await db.Printers.AsNoTracking().AnyAsync(x => x.BusinessId == businessId && x.IsActive, cancellationToken);
        // Only active, undeleted users who are neither system admin nor business owner and have no
        // web email count as staff.
        var hasStaff = await db.Users.AsNoTracking().AnyAsync(x => x.BusinessId == businessId && x.IsActive && !x.IsDeleted
            && !x.IsSystemAdmin && !x.IsBusinessOwner && x.WebEmail == null, cancellationToken);

        IReadOnlyList<SetupStepResponse> steps =
        [
            Step("menu", "Menü", hasMenu, true, "En az bir ürün ekleyin."),
            Step("service_points", "Masalar", hasTables, false, "Masa ile çalışıyorsanız salon ve masaları ekleyin."),
            Step("printers", "Yazıcılar", hasPrinter, false, "Fiş ve mutfak yazıcılarını ekleyin."),
            Step("staff", "Personel", hasStaff, false, "Kasiyer ve garsonları PIN ile ekleyin.")
        ];
        return new SetupStatusResponse(completedAt is not null, completedAt, steps);
    }

    private static SetupStepResponse Step(string code, string title, bool done, bool required, string todo) =>
        new(code, title, done ? "Done" : "Pending", done ? "Tamamlandı." : todo, required);

    private static IResult Forbidden() =>
        Results.Json(new ErrorResponse("Bu işlem için yetkiniz bulunmuyor."), statusCode: StatusCodes.Status403Forbidden);
}
