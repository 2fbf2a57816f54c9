/*
 * Maps business-scoped HTTP endpoints that pair this local terminal with the central cloud, rotate
 * its credential and trigger an immediate sync, owner-summary send or menu push. Every handler
 * first resolves the caller through SessionAuthService. Pair and rotate require the Owner role;
 * the other handlers go through PermissionGate with Permission.Management. Work is delegated to
 * ICentralApiClient or a sync service. A CentralApiException becomes a JSON error through
 * CentralError, and handlers that catch InvalidOperationException answer 409 with its message.
 * Status, pair, rotate and sync-now answer with BuildStatusAsync, which reads the enabled
 * CloudConnection row, counts unpublished outbox events and probes central reachability.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using System.Text.RegularExpressions;
namespace Albetro.LocalApi.Endpoints;

public static class CloudEndpoints
{
    /// <summary>
    /// Registers the six cloud routes on one group and returns the same builder so calls can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapCloudEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid route constraint means a non-GUID segment matches none of these routes, so
        // every handler receives an already parsed businessId.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/cloud");

        group.MapGet("/status", GetStatusAsync);
        group.MapPost("/pair", PairAsync);
        group.MapPost("/rotate", RotateAsync);
        group.MapPost("/sync-now", SyncNowAsync);
        group.MapPost("/owner-summary-now", OwnerSummaryNowAsync);
        group.MapPost("/menu-sync-now", MenuSyncNowAsync);
        return routes;
    }

    // cloud.manage: GET status (owner + manager).
    private static async Task<IResult> GetStatusAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // Any denial from the gate returns 403 with the default owner-or-manager message.
        if (!await PermissionGate.AllowsAsync(
                db, businessId, principal, Permission.Management, cancellationToken))
            return Forbidden();
        return Results.Ok(await BuildStatusAsync(businessId, db, centralApi, cancellationToken));
    }

    // cloud.manage: POST pair (owner only).
    private static async Task<IResult> PairAsync(
        Guid businessId,
        PairCloudTerminalRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // The null-conditional makes a null principal yield a null role, which is not Owner, so
        // unauthenticated callers also get 403.
        if (principal?.Role != UserRole.Owner)
            return Forbidden("Bulut eşleştirmesini yalnızca işletme sahibi yapabilir.");

        // Validation copes with null fields by substituting empty strings, so the non-null Trim
        // calls below only run after every field has passed.
        var validationErrors = ValidatePairRequest(request);
        if (validationErrors is not null) return Results.ValidationProblem(validationErrors);

        // Applies the same trimming and upper-casing as ValidatePairRequest, so the values sent
        // centrally are exactly the ones validated; " ab12cd34 " becomes "AB12CD34".
        var normalized = new CentralPairTerminalRequest(
            request.BusinessCode.Trim().ToUpperInvariant(),
            NormalizePairingCode(request.PairingCode),
            request.TerminalCode.Trim().ToUpperInvariant(),
            request.DisplayName.Trim());
        var existing = await db.CloudConnections
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // Refuses with 409 only when an enabled row with a terminal code already points at the
        // same business code. A different business code, a disabled row or an empty terminal code
        // lets pairing continue and overwrite the row.
        if (existing is not null && existing.IsEnabled &&
            !string.IsNullOrWhiteSpace(existing.TerminalCode) &&
            string.Equals(existing.BusinessCode, normalized.BusinessCode, StringComparison.OrdinalIgnoreCase))
        {
            return Results.Conflict(new
            {
                code = "already_paired",
                message = $"Bu makine zaten bu işletmeye eşleşmiş ({existing.TerminalCode}). Yeniden eşleştirmek bulut anahtarını bozar; panelden aldığınız kodu \"Anahtarı Yenile\" ile kullanın."
            });
        }

        CentralPairTerminalResponse paired;
        try
        {
            // The central call precedes any local write, so a central failure returns before the
            // credential store or database is touched.
            paired = await centralApi.PairAsync(normalized, cancellationToken);
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }

        // The old credential is captured so the catch block can put it back if the database update
        // fails.
        var previousCredential = await credentialStore.ReadAsync(businessId, cancellationToken);

        // The credential is written before the database row; if anything in the following block
        // throws, the catch restores or deletes it so store and row stay consistent.
        await credentialStore.SaveAsync(businessId, paired.Credential, cancellationToken);
        try
        {
            var connection = await db.CloudConnections
                .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
            if (connection is null)
            {
                connection = new CloudConnection { BusinessId = businessId };
                db.CloudConnections.Add(connection);
            }

            connection.BusinessCode = normalized.BusinessCode;
            connection.CentralBusinessId = paired.BusinessId;
            connection.CentralTerminalId = paired.TerminalId;
            connection.TerminalCode = paired.TerminalCode;
            connection.DisplayName = normalized.DisplayName;
            // The new terminal starts its sequence numbering at zero; clearing TerminalSequence on
            // pending events below lets them be renumbered from that baseline.
            connection.LastAssignedSequence = 0;
            connection.PairedAt = paired.PairedAt;
            connection.LastSyncAttemptAt = null;
            // Pairing time counts as the last successful sync, and the cleared error lets
            // BuildStatusAsync report Pending or Synced instead of Error.
            connection.LastSyncSucceededAt = paired.PairedAt;
            connection.LastSyncError = null;
            connection.IsEnabled = true;

            // Only events with no PublishedAt are loaded; already published history keeps its old
            // sequences.
            var unpublishedEvents = await db.OutboxEvents
                .Where(x => x.BusinessId == businessId && x.PublishedAt == null)
                .ToListAsync(cancellationToken);
            // Keep undelivered operational history and assign fresh sequences
            // from the newly paired terminal's zero baseline.
            foreach (var item in unpublishedEvents)
            {
                item.TerminalSequence = null;
                item.AttemptCount = 0;
            }
            // One SaveChanges commits the connection fields and the outbox resets together.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled request still restores the
            // credential store; rethrowing keeps the original exception for the caller.
            if (previousCredential is null)
                await credentialStore.DeleteAsync(businessId, CancellationToken.None);
            else
                await credentialStore.SaveAsync(businessId, previousCredential, CancellationToken.None);
            throw;
        }

        return Results.Ok(await BuildStatusAsync(businessId, db, centralApi, cancellationToken));
    }

    // cloud.manage: POST rotate (owner only).
    private static async Task<IResult> RotateAsync(
        Guid businessId,
        RotateCloudTerminalRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ICentralApiClient centralApi,
        ITerminalCredentialStore credentialStore,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal?.Role != UserRole.Owner)
            return Forbidden("Terminal anahtarını yalnızca işletme sahibi yenileyebilir.");

        // Normalizing first accepts grouped input: "abcd-efgh-ijkl-mnop" becomes
        // "ABCDEFGHIJKLMNOP", which passes the 16-character base32-alphabet check.
        var pairingCode = NormalizePairingCode(request.PairingCode);
        if (!Regex.IsMatch(pairingCode, "^[A-Z2-7]{16}$"))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["PairingCode"] = ["16 karakterli tek kullanımlık eşleştirme kodunu girin."]
            });
        }

        // Only an enabled connection can be rotated; the business and terminal codes sent
        // centrally come from this stored row, not from the request.
        var connection = await db.CloudConnections
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken);
        if (connection is null)
            return Results.Conflict(new { message = "Önce terminali Albetro buluta eşleştirin." });

        CentralPairTerminalResponse rotated;
        try
        {
            rotated = await centralApi.RotateAsync(
                new CentralRotateTerminalRequest(
                    connection.BusinessCode,
                    pairingCode,
                    connection.TerminalCode),
                cancellationToken);
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }

        // Rotation replaces the credential and the central ids and pairing time, but leaves the
        // terminal code, sequence counter and outbox events as they are.
        await credentialStore.SaveAsync(businessId, rotated.Credential, cancellationToken);
        connection.CentralBusinessId = rotated.BusinessId;
        connection.CentralTerminalId = rotated.TerminalId;
        connection.PairedAt = rotated.PairedAt;
        connection.LastSyncError = null;
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(await BuildStatusAsync(businessId, db, centralApi, cancellationToken));
    }

    // cloud.manage: POST sync-now (owner + manager).
    private static async Task<IResult> SyncNowAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CloudSyncService sync,
        ICentralApiClient centralApi,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (!await PermissionGate.AllowsAsync(
                db, businessId, principal, Permission.Management, cancellationToken))
            return Forbidden();

        try
        {
            // CentralApiException maps to the gateway error and InvalidOperationException to 409
            // with its message; any other exception propagates out of the handler.
            await sync.SyncAsync(businessId, cancellationToken);
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
        catch (InvalidOperationException exception)
        {
            return Results.Conflict(new { message = exception.Message });
        }

        return Results.Ok(await BuildStatusAsync(businessId, db, centralApi, cancellationToken));
    }

    // cloud.manage: POST owner-summary-now (owner + manager; bulut özet gönderimi).
    private static async Task<IResult> OwnerSummaryNowAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        OwnerSummaryService summaries,
        OwnerSummaryState summaryState,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (!await PermissionGate.AllowsAsync(
                db, businessId, principal, Permission.Management, cancellationToken))
            return Forbidden();

        try
        {
            // The worker is woken only after SendAsync returns, and the response is the service
            // result rather than the connection status.
            var result = await summaries.SendAsync(businessId, requestedNow: true, cancellationToken);
            // Yeni paket hazır: arka plan göndericiyi hemen uyandır.
            summaryState.WakeWorker();
            return Results.Ok(result);
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
        catch (InvalidOperationException exception)
        {
            return Results.Conflict(new { message = exception.Message });
        }
    }

    // cloud.manage: POST menu-sync-now (owner + manager; canlı menü envanteri gönderimi).
    // Sıra: önce merkezden bekleyen kalem mesajları uygulanır, sonra menü envanteri
    // gönderilir. Oluşan olaylar hemen gönderilsin diye arka plan gönderici uyandırılır.
    private static async Task<IResult> MenuSyncNowAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        MenuChangeApplier changes,
        MenuSnapshotService snapshots,
        MenuSnapshotState menuState,
        CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (!await PermissionGate.AllowsAsync(
                db, businessId, principal, Permission.Management, cancellationToken))
            return Forbidden();

        try
        {
            // Order matters: pending central item changes are applied first, then a forced
            // snapshot is published and the worker woken, and the revision is read last so it
            // reflects both steps.
            var applied = await changes.ApplyAsync(businessId, cancellationToken);
            await snapshots.PublishAsync(businessId, force: true, cancellationToken);
            menuState.WakeWorker();
            var revision = await CatalogRevision.GetAsync(db, businessId, cancellationToken);
            // The response carries the applied and rejected counts from the change step plus the
            // catalog revision read above.
            return Results.Ok(new MenuSyncResponse(applied.Applied, applied.Rejected, revision));
        }
        catch (CentralApiException exception)
        {
            return CentralError(exception);
        }
        catch (InvalidOperationException exception)
        {
            return Results.Conflict(new { message = exception.Message });
        }
    }

    private static async Task<CloudConnectionResponse> BuildStatusAsync(
        Guid businessId,
        AlbetroDbContext db,
        ICentralApiClient centralApi,
        CancellationToken cancellationToken)
    {
        // Read with AsNoTracking because status is only reported; a disabled row is treated the
        // same as no row.
        var connection = await db.CloudConnections
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken);
        // The backlog is counted before the configuration check, so a NotConfigured status still
        // reports how many events are waiting.
        var pending = await db.OutboxEvents
            .LongCountAsync(
                x => x.BusinessId == businessId && x.PublishedAt == null,
                cancellationToken);
        if (connection is null)
        {
            return new CloudConnectionResponse(
                false, false, "NotConfigured", null, null, null,
                pending, 0, null, null, null, null);
        }

        // Reachability is probed only for a configured connection.
        var reachable = await centralApi.ProbeReadyAsync(cancellationToken);
        // Precedence is Offline, then Error, then Pending, then Synced; for example reachable, no
        // stored error and 3 pending events gives "Pending".
        var state = !reachable ? "Offline" :
            connection.LastSyncError is not null ? "Error" :
            pending > 0 ? "Pending" : "Synced";
        return new CloudConnectionResponse(
            true, reachable, state,
            connection.BusinessCode, connection.TerminalCode, connection.DisplayName,
            pending, connection.LastAssignedSequence, connection.PairedAt,
            connection.LastSyncAttemptAt, connection.LastSyncSucceededAt,
            connection.LastSyncError);
    }

    private static Dictionary<string, string[]>? ValidatePairRequest(
        PairCloudTerminalRequest request)
    {
        // Collects every failing field instead of stopping at the first, and returns null when the
        // dictionary stays empty, which callers test for.
        var errors = new Dictionary<string, string[]>();
        var businessCode = request.BusinessCode?.Trim().ToUpperInvariant() ?? "";
        var pairingCode = NormalizePairingCode(request.PairingCode);
        var terminalCode = request.TerminalCode?.Trim().ToUpperInvariant() ?? "";
        var displayName = request.DisplayName?.Trim() ?? "";

        // After trimming and upper-casing, the business code must be 8 to 16 letters or digits;
        // inner spaces or hyphens fail.
        if (!Regex.IsMatch(businessCode, "^[A-Z0-9]{8,16}$"))
            errors["BusinessCode"] = ["8-16 karakterli işletme kodunu girin."];
        if (!Regex.IsMatch(pairingCode, "^[A-Z2-7]{16}$"))
            errors["PairingCode"] = ["16 karakterli tek kullanımlık eşleştirme kodunu girin."];
        // The terminal code must be 3 to 40 characters with a letter or digit first; "K-1" passes
        // while "-AB" fails.
        if (!Regex.IsMatch(terminalCode, "^[A-Z0-9][A-Z0-9-]{2,39}$"))
        {
            errors["TerminalCode"] = [
                "Terminal kodu en az 3 karakter olmalı; harf, rakam ve tire içerebilir."
            ];
        }
        // The length is checked after trimming, and any control character such as a newline
        // rejects the name.
        if (displayName.Length < 2 || displayName.Length > 120 ||
            displayName.Any(char.IsControl))
        {
            errors["DisplayName"] = ["Terminal adı 2-120 karakter olmalıdır."];
        }

        return errors.Count == 0 ? null : errors;
    }

    /// <summary>
    /// Removes every character that is not a letter or digit and upper-cases the rest, returning ""
    /// for null or whitespace. Non-ASCII letters survive here, but the A-Z2-7 pattern then rejects
    /// them.
    /// </summary>
    private static string NormalizePairingCode(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? ""
            : new string(value.Where(char.IsLetterOrDigit)
                .Select(char.ToUpperInvariant)
                .ToArray());

    /// <summary>
    /// The default message is used by the Management-gated handlers; the owner-only handlers pass
    /// their own text.
    /// </summary>
    private static IResult Forbidden(string message = "Bu işlem için işletme sahibi veya yönetici yetkisi gerekir.") =>
        Results.Json(new { message }, statusCode: StatusCodes.Status403Forbidden);

    // CentralGatewayStatus maps the central status code and message for the client.
    private static IResult CentralError(CentralApiException exception) =>
        Results.Json(
            new
            {
                message = CentralGatewayStatus.Message(exception.StatusCode, exception.Message),
                expectedNextSequence = exception.ExpectedNextSequence
            },
            statusCode: CentralGatewayStatus.From(exception.StatusCode));
}
