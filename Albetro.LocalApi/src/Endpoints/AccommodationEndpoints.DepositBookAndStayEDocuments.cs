/*
 * Serves a stay's deposit book and the invoice (e-document) request tied to each reservation.
 * Deposit helpers replay an already-seen deposit command, build the deposit book response, commit
 * changes already tracked in the context, and look up open cash shifts. The e-document handlers
 * each pass EDocumentGuardAsync first. They then read, create, correct, delete or send the single
 * request row keyed by reservation and business. Set checks the command id, the buyer, the
 * reservation and whether the stay is billable before it writes the row and its audit entry in one
 * save. Send runs the request service under a time limit; if the limit expires while the row is
 * still Waiting, the row is marked due again at once.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Returns null when no deposit row carries this commandId, so the caller should go on and
    /// process the command. If the id was used for another reservation, the result is a 409.
    /// Otherwise it returns the current deposit book as 200 and writes nothing, so a repeated
    /// command gets an answer without a second entry.
    /// </summary>
    static async Task<IResult?> DepositReplayAsync(
        Guid commandId, Guid reservationId, SessionPrincipal principal, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var command = await db.ReservationDeposits.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == commandId, cancellationToken);
        if (command is null)
        {
            return null;
        }

        if (command.ReservationId != reservationId)
        {
            return Results.Conflict(new { error = "commandId başka bir işlem için kullanılmış." });
        }

        // Kayıt zaten var: mevcut durumu bildirmek idempotent.
        var reservation = await db.Reservations.AsNoTracking()
            .SingleAsync(x => x.Id == reservationId, cancellationToken);
        return Results.Ok(await DepositsResponseAsync(reservation, principal, db, cancellationToken));
    }

    /// <summary>
    /// The stay's deposit book: the totals, whether this user may refund, and every entry with who
    /// wrote it and the register its cash went through.
    /// </summary>
    static async Task<ReservationDepositsResponse> DepositsResponseAsync(
        Reservation reservation, SessionPrincipal principal, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var totals = await RoomDeposits.TotalsAsync(reservation.Id, db, cancellationToken);
        var entries = await db.ReservationDeposits.AsNoTracking()
            .Where(x => x.ReservationId == reservation.Id)
            .OrderBy(x => x.OccurredAt)
            .ToListAsync(cancellationToken);
        // User ids are deduplicated so every author's display name comes from one query; an author
        // with no matching user row gets an empty string below.
        var userIds = entries.Select(x => x.CreatedByUserId).Distinct().ToList();
        var users = await db.Users.AsNoTracking()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // Only entries that went through a cash shift feed the register lookup; entries without a
        // shift get a null register name in the response.
        var shiftIds = entries.Where(x => x.CashShiftId != null).Select(x => x.CashShiftId!.Value).Distinct().ToList();
        var registers = await db.CashShifts.AsNoTracking()
            .Where(x => shiftIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.RegisterName, cancellationToken);
        // A refund needs the Refunds permission on top of Reception, as SettleDepositAsync checks.
        var canRefund = await PermissionGate.AllowsAsync(db, reservation.BusinessId, principal, Permission.Refunds, cancellationToken);
        return new ReservationDepositsResponse(
            reservation.Id,
            reservation.Version,
            reservation.Status,
            totals.ReceivedKurus,
            totals.AppliedToStayKurus,
            totals.RefundedKurus,
            totals.KeptKurus,
            totals.RemainingKurus,
            canRefund,
            entries.Select(x => new ReservationDepositEntryResponse(
                x.Id,
                x.Type,
                x.AmountKurus,
                x.Method,
                x.Note,
                users.GetValueOrDefault(x.CreatedByUserId) ?? string.Empty,
                x.OccurredAt,
                x.CashShiftId is { } shiftId ? registers.GetValueOrDefault(shiftId) : null)).ToList());
    }

    /// <summary>
    /// Commits whatever the context already tracks, then returns the fresh deposit book. On a
    /// concurrency conflict, the reservation is re-read from the database and the current book goes
    /// to Changed instead of a 200.
    /// </summary>
    static async Task<IResult> SaveDepositAsync(
        Reservation reservation, SessionPrincipal principal, AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Drops the failed pending changes and all tracked entities, so nothing from the
            // rejected save is retried by a later SaveChanges on this context.
            db.ChangeTracker.Clear();
            var current = await db.Reservations.AsNoTracking()
                .SingleAsync(x => x.Id == reservation.Id, cancellationToken);
            return Changed("Rezervasyon", await DepositsResponseAsync(current, principal, db, cancellationToken));
        }

        return Results.Ok(await DepositsResponseAsync(reservation, principal, db, cancellationToken));
    }

    /// <summary>
    /// Returns a tracked shift only when it belongs to this business and is Open; a missing, closed
    /// or foreign shift all give null.
    /// </summary>
    static async Task<CashShift?> OpenShiftAsync(Guid businessId, Guid shiftId, AlbetroDbContext db, CancellationToken cancellationToken)
        => await db.CashShifts.SingleOrDefaultAsync(
            x => x.Id == shiftId && x.BusinessId == businessId && x.Status == CashShiftStatus.Open, cancellationToken);

    /// <summary>
    /// The machine-readable code lets a client tell this case apart from other 409s and ask for
    /// another register.
    /// </summary>
    static IResult ShiftNotOpen() => Results.Conflict(new
    {
        error = "Seçilen kasanın vardiyası açık değil; listeden açık bir kasa seçin.",
        code = "cash_shift_not_open"
    });

    static IResult Forbidden(string message) => Results.Json(new { error = message }, statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// The reason is capped at 500 characters; a 520-character result keeps only its first 500.
    /// </summary>
    static string MovementReason(string kind, Room room, Reservation reservation)
    {
        var reason = $"{kind} • Oda {room.Number} • {reservation.GuestName}";
        return reason.Length <= 500 ? reason : reason[..500];
    }
    /// <summary>
    /// Whitespace-only or null notes become null, and others are trimmed, so "  late arrival " is
    /// stored as "late arrival".
    /// </summary>
    static string? Clean(string? note) => string.IsNullOrWhiteSpace(note) ? null : note.Trim();

    /// <summary>
    /// The guid constraint means a reservationId that is not a GUID matches none of these routes.
    /// </summary>
    static void MapEDocumentEndpoints(RouteGroupBuilder group)
    {
        group.MapGet("/e-document-requests", ListStayEDocumentRequestsAsync);
        group.MapGet("/reservations/{reservationId:guid}/e-document-request", GetStayEDocumentRequestAsync);
        group.MapPut("/reservations/{reservationId:guid}/e-document-request", SetStayEDocumentRequestAsync);
        group.MapDelete("/reservations/{reservationId:guid}/e-document-request", RemoveStayEDocumentRequestAsync);
        group.MapPost("/reservations/{reservationId:guid}/e-document-request/send", SendStayEDocumentRequestAsync);
    }

    /// <summary>
    /// Filtering by businessId as well as reservationId makes a reservation of another business
    /// look like no request at all.
    /// </summary>
    static async Task<IResult> GetStayEDocumentRequestAsync(
        Guid businessId, Guid reservationId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (blocked, _) = await EDocumentGuardAsync(businessId, context, db, auth, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var entity = await db.EDocumentRequests.AsNoTracking()
            .SingleOrDefaultAsync(x => x.ReservationId == reservationId && x.BusinessId == businessId, cancellationToken);
        return entity is null ? StayRequestNotFound() : Results.Ok(await StayRequestResponseAsync(entity, db, cancellationToken));
    }

    static async Task<IResult> SetStayEDocumentRequestAsync(
        Guid businessId, Guid reservationId, SetEDocumentRequestRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (blocked, principal) = await EDocumentGuardAsync(businessId, context, db, auth, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }
        if (request.CommandId == Guid.Empty)
        {
            return EDocumentEndpoints.Invalid("commandId", "commandId zorunludur.");
        }

        // Read yields either a buyer or a field name and message; a null buyer means the input was
        // rejected.
        var (buyer, field, message) = EDocumentBuyerRules.Read(request.Buyer);
        if (buyer is null)
        {
            return EDocumentEndpoints.Invalid(field!, message!);
        }

        var reservation = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null)
        {
            return Results.NotFound(new { error = "Rezervasyon bulunamadı." });
        }

        var now = DateTimeOffset.UtcNow;
        // Billability is checked before the request row is touched, so an unbillable stay leaves
        // any existing request unchanged.
        var unbillable = await StayUnbillableAsync(reservation, now, db, cancellationToken);
        if (unbillable is not null)
        {
            return Results.Conflict(new { error = unbillable, code = "reservation_not_billable" });
        }

        // This lookup is tracked and keyed only by reservation, so an existing row is updated in
        // place rather than duplicated.
        var existing = await db.EDocumentRequests.SingleOrDefaultAsync(x => x.ReservationId == reservationId, cancellationToken);
        if (existing?.Status is EDocumentRequestStatus.Queued or EDocumentRequestStatus.Issued)
        {
            return StayRequestLocked(existing, "değiştirilemez");
        }

        // Overwriting a live request is audited as a correction; reusing a cancelled row or
        // creating a new one is audited as a fresh request.
        var corrected = existing is not null && existing.Status is not EDocumentRequestStatus.Cancelled;
        var entity = existing ?? new EDocumentRequest { BusinessId = businessId, ReservationId = reservationId };
        EDocumentEndpoints.Fill(entity, buyer, request.BuyerIsEInvoiceUser, principal, now);
        // Stays not yet checked out get a note that the invoice follows check-out; for other
        // statuses the note is cleared.
        entity.Message = reservation.Status is ReservationStatus.Reserved or ReservationStatus.CheckedIn
            ? "Çıkış yapılınca fatura kesilecek."
            : null;
        // Only new rows need Add; changes to a tracked existing row are picked up by SaveChanges.
        if (existing is null)
        {
            db.EDocumentRequests.Add(entity);
        }

        // The unknown-person tax ID is never added to the saved buyer list, even when SaveBuyer is set.
        if (request.SaveBuyer && buyer.TaxId != EDocumentTaxIds.UnknownPerson)
        {
            // Kaydedilemezse talep yazılmadan çıkılsın.
            if (await EDocumentEndpoints.SaveToListAsync(businessId, buyer, now, db, cancellationToken) is { } saveFailed)
            {
                return saveFailed;
            }
        }

        // The audit entry is staged in the same context, so it is committed together with the
        // request by the single SaveChanges below.
        AuditTrail.Add(
            db, businessId, principal.UserId,
            corrected ? "e_document.request_corrected" : "e_document.requested",
            "EDocumentRequest", entity.Id,
            new { reservationId, guestName = reservation.GuestName, entityType = buyer.IsCompany ? "Şirket" : "Kişi" });
        try
        {
            // The filter catches failures only for newly added rows; a DbUpdateException while
            // updating an existing row propagates.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException) when (existing is null)
        {
            // Aynı konaklama için iki istek aynı anda gelebilir;
            // ikincisine 500 yerine net bir çakışma dönülsün.
            return Results.Conflict(new
            {
                error = "Bu konaklama için başka bir ekrandan fatura istendi; rezervasyonu yenileyin.",
                code = "e_document_request_conflict"
            });
        }
        return Results.Ok(await StayRequestResponseAsync(entity, db, cancellationToken));
    }

    /// <summary>
    /// A missing request returns 204 like a successful delete, so repeating the call is harmless.
    /// Queued or issued requests are refused.
    /// </summary>
    static async Task<IResult> RemoveStayEDocumentRequestAsync(
        Guid businessId, Guid reservationId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (blocked, principal) = await EDocumentGuardAsync(businessId, context, db, auth, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }

        var entity = await db.EDocumentRequests.SingleOrDefaultAsync(x => x.ReservationId == reservationId && x.BusinessId == businessId, cancellationToken);
        if (entity is null)
        {
            return Results.NoContent();
        }
        if (entity.Status is EDocumentRequestStatus.Queued or EDocumentRequestStatus.Issued)
        {
            return StayRequestLocked(entity, "kaldırılamaz");
        }

        db.EDocumentRequests.Remove(entity);
        // The previous status is captured before the save, and the audit entry commits together
        // with the removal.
        AuditTrail.Add(db, businessId, principal.UserId, "e_document.request_removed", "EDocumentRequest", entity.Id,
            new { reservationId, previousStatus = entity.Status.ToString() });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    static async Task<IResult> SendStayEDocumentRequestAsync(
        Guid businessId, Guid reservationId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, EDocumentRequestService service,
        CancellationToken cancellationToken)
    {
        var (blocked, principal) = await EDocumentGuardAsync(businessId, context, db, auth, cancellationToken);
        if (blocked is not null)
        {
            return blocked;
        }
        var id = await db.EDocumentRequests.AsNoTracking()
            .Where(x => x.ReservationId == reservationId && x.BusinessId == businessId).Select(x => (Guid?)x.Id)
            .SingleOrDefaultAsync(cancellationToken);
        if (id is null)
        {
            return StayRequestNotFound();
        }
        // The linked source cancels when either the client aborts or EDocumentSendWait elapses,
        // whichever comes first.
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wait.CancelAfter(EDocumentSendWait);
        try
        {
            await service.SendAsync(id.Value, DateTimeOffset.UtcNow, retryQueued: true, wait.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Clearing the tracker makes the next query read the row as it now stands in the
            // database rather than a tracked copy.
            db.ChangeTracker.Clear();
            var pending = await db.EDocumentRequests.SingleAsync(x => x.Id == id.Value, cancellationToken);
            // The row is nudged only if the send left it Waiting. A status the send managed to
            // write, such as Issued, is kept.
            if (pending.Status == EDocumentRequestStatus.Waiting)
            {
                pending.Message = "Merkez henüz yanıt vermedi; fatura birazdan yeniden gönderilecek.";
                // Setting the next attempt to now makes the request due for another try straight
                // away.
                pending.NextAttemptAt = DateTimeOffset.UtcNow;
                pending.UpdatedAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync(cancellationToken);
            }
        }
        // The response reflects whatever status the row holds now, whether the send finished or
        // timed out.
        var entity = await db.EDocumentRequests.AsNoTracking().SingleAsync(x => x.Id == id.Value, cancellationToken);
        return Results.Ok(await StayRequestResponseAsync(entity, db, cancellationToken));
    }

    /// <summary>
    /// Returns null when an invoice may be issued, otherwise the refusal message. Reserved and
    /// CheckedIn stays are always billable. A CheckedOut stay is billable until StayIssueWindow has
    /// passed since CheckedOutAt, and one with no CheckedOutAt is billable. Any other status
    /// depends on closed checks with a positive grand total.
    /// </summary>
    static async Task<string?> StayUnbillableAsync(
        Reservation reservation, DateTimeOffset now, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        switch (reservation.Status)
        {
            case ReservationStatus.Reserved:
            case ReservationStatus.CheckedIn:
                return null;
            case ReservationStatus.CheckedOut:
                return reservation.CheckedOutAt is { } leftAt && now - leftAt > StayIssueWindow
                    ? "Konaklama bittikten sonra 7 günden fazla geçti; fatura kesilemez."
                    : null;
        }
        // With no such check, the stay is billable only while deposit money remains with the
        // business. For example, RemainingKurus of 0 gives the "nothing to bill" message.
        var keptCloseTimes = await db.Checks.AsNoTracking()
            .Where(x => x.ReservationId == reservation.Id && x.Status == CheckStatus.Closed && x.GrandTotalKurus > 0)
            .Select(x => x.ClosedAt).ToListAsync(cancellationToken);
        if (keptCloseTimes.Count == 0)
        {
            var totals = await RoomDeposits.TotalsAsync(reservation.Id, db, cancellationToken);
            return totals.RemainingKurus > 0
                ? null
                : "Bu rezervasyonda faturalanacak tutar yok: fatura yalnız işletmede kalan kapora için kesilir.";
        }
        // The window is measured from the most recent close time. Max ignores null ClosedAt values
        // and gives null if all are null, in which case the stay counts as billable.
        var lastKept = keptCloseTimes.Max();
        return lastKept is { } keptAt && now - keptAt > StayIssueWindow
            ? "Kapora işletmede kaldıktan sonra 7 günden fazla geçti; fatura kesilemez."
            : null;
    }

    /// <summary>
    /// Requires the Reception permission through GuardAsync and then the EDocuments permission;
    /// failing the second gives a 403 with its own message. The principal is returned even when
    /// blocked, but callers use it only after checking BlockedBy.
    /// </summary>
    static async Task<(IResult? BlockedBy, SessionPrincipal Principal)> EDocumentGuardAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (blocked, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (blocked is not null)
        {
            return (blocked, principal);
        }
        return await PermissionGate.AllowsAsync(db, businessId, principal, Permission.EDocuments, cancellationToken)
            ? (null, principal)
            : (Results.Json(new { error = "Fatura kesme yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden), principal);
    }

    /// <summary>
    /// The code field lets clients tell a missing request apart from a missing reservation, which
    /// returns a 404 without a code.
    /// </summary>
    static IResult StayRequestNotFound() => Results.NotFound(new
    {
        error = "Bu konaklama için fatura istenmemiş.",
        code = "e_document_request_not_found"
    });
}
