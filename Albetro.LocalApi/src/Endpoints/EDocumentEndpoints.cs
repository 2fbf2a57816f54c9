/*
 * Serves the business-scoped HTTP routes for e-invoice and e-archive requests attached to checks,
 * the saved buyer list, the service status and the taxpayer lookup. Every handler except
 * GetStatusAsync first passes GuardAsync (business exists, session principal, EDocuments
 * permission). GetStatusAsync does the first two checks itself and uses the permission only to
 * decide whether request counts are read. Requests are written locally in Waiting state through
 * Fill, while sending, status refresh and lookups go through EDocumentRequestService. Replies are
 * built by Response from the request, its check and a refunded total taken from reversed payments,
 * with reversal-pairing corrections left out.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Cafe e-fatura/e-arşiv istekleri. Server bir e-Belge istemcisi barındırmaz; istek bulut
/// merkezine iletilir.
/// </summary>
public static class EDocumentEndpoints
{
    // Satıştan bu kadar gün geçtiyse fatura istenemez.
    static readonly TimeSpan IssueWindow = TimeSpan.FromDays(7);
    // Kesilen faturalar listede yalnız bu kadar gün görünür; liste zamanla büyümesin.
    static readonly TimeSpan IssuedListWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// Caps both the rows ListBuyersAsync returns and how many buyers a business may store;
    /// SaveToListAsync refuses only a new tax id at this count, while updating an existing buyer
    /// still works.
    /// </summary>
    const int BuyerListLimit = 500;
    /// <summary>
    /// Applied after ordering, so past 200 rows the most recently created requests, and rejected
    /// ones first of all, fall off the list.
    /// </summary>
    const int RequestListLimit = 200;

    // Elimizdeki bilgi bu süreden yeniyse bulut sorulmaz (açılışta sürekli porta vurmayalım).
    static readonly TimeSpan StatusMaxAge = TimeSpan.FromMinutes(2);

    /// <summary>Hızlı mükellef sorgusunun varsayılan süresi; tüm ödemeyi geciktirmesin diye sınırlı.</summary>
    internal const int QuickLookupSecondsDefault = 8;
    /// <summary>
    /// Sent with 503 only when a Quick lookup runs out its own timer while the caller's request is
    /// still alive.
    /// </summary>
    internal const string QuickLookupTimeoutMessage = "Mükellef sorgusu zamanında yanıt vermedi; alıcıyla devam edebilir ya da \"Sorgula\"ya basabilirsiniz, tür fatura kesilirken belirlenir.";
    /// <summary>
    /// Used by SetRequestAsync when reversed payments cover a closed check's whole grand total.
    /// </summary>
    internal const string FullyRefundedMessage = "Adisyonun tamamı iade edildi; fatura kesilmez.";

    /// <summary>
    /// All routes share the businessId segment constrained to guid, so a non-guid id fails route
    /// matching and never reaches a handler. A check has at most one request, so the check-scoped
    /// routes address it without an id of its own.
    /// </summary>
    public static IEndpointRouteBuilder MapEDocumentEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");

        // GET, PUT and DELETE share one check path: PUT creates or rewrites the request, DELETE
        // removes it, and the /send POST asks the service to submit it now.
        group.MapGet("/e-documents/status", GetStatusAsync);
        group.MapPost("/e-documents/taxpayer", LookupTaxpayerAsync);
        group.MapGet("/e-document-requests", ListRequestsAsync);
        group.MapGet("/checks/{checkId:guid}/e-document-request", GetRequestAsync);
        group.MapPut("/checks/{checkId:guid}/e-document-request", SetRequestAsync);
        group.MapDelete("/checks/{checkId:guid}/e-document-request", RemoveRequestAsync);
        group.MapPost("/checks/{checkId:guid}/e-document-request/send", SendRequestAsync);
        group.MapGet("/e-document-buyers", ListBuyersAsync);
        group.MapPost("/e-document-buyers", SaveBuyerAsync);
        group.MapDelete("/e-document-buyers/{buyerId:guid}", RemoveBuyerAsync);
        return routes;
    }

    /// <summary>
    /// Open to any signed-in user of the business. Only the pending and rejected counts need the
    /// EDocuments permission; without it both counts come back as zero.
    /// </summary>
    static async Task<IResult> GetStatusAsync(Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth,
        EDocumentRequestService service, CancellationToken cancellationToken)
    {
        if (!await CafeEndpoints.BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return Results.Unauthorized();
        // Fatura yetkisi olmayan da durumu görür; istek sayıları yalnız yetkiliye okunur.
        var canIssue = await PermissionGate.AllowsAsync(db, businessId, principal, Permission.EDocuments, cancellationToken);

        // StatusMaxAge lets the service reuse state younger than two minutes. A null result is
        // read as having no link to the central service, which gives ready false and the "not
        // connected" message.
        var refreshed = await service.RefreshStatusAsync(businessId, DateTimeOffset.UtcNow, StatusMaxAge, cancellationToken);

        // Bekleyeni ve reddedileni ayrı ayrı sayar.
        var rows = canIssue
            ? await db.EDocumentRequests.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.CheckId != null
                    && (x.Status == EDocumentRequestStatus.Waiting
                        || x.Status == EDocumentRequestStatus.Queued
                        || x.Status == EDocumentRequestStatus.Rejected))
                .GroupBy(x => x.Status)
                .Select(x => new { Status = x.Key, Count = x.Count() })
                .ToListAsync(cancellationToken)
            : [];
        // Message rules: not ready gives the service's own message, or "e-Belge kapalı." when it
        // has none; null status gives the not-connected text; ready gives null. Counts: for rows
        // {Waiting 3, Queued 1, Rejected 2} the reply carries pending 4 and rejected 2.
        return Results.Ok(new EDocumentStatusResponse(
            refreshed?.EDocumentsReady == true,
            refreshed is not null && !refreshed.EDocumentsReady
                ? refreshed.EDocumentsMessage ?? "e-Belge kapalı."
                : refreshed is null ? "Server Albetro merkezine bağlı değil; e-Belge kullanılamaz." : null,
            refreshed?.EDocumentsCheckedAt,
            canIssue,
            rows.Where(x => x.Status != EDocumentRequestStatus.Rejected).Sum(x => x.Count),
            rows.Where(x => x.Status == EDocumentRequestStatus.Rejected).Sum(x => x.Count)));
    }

    /// <summary>
    /// Trims and validates the tax id, answers the unknown-person id locally without calling the
    /// central service, and otherwise asks the service. Failures become 503 with
    /// e_document_lookup_failed so the payment screen can carry on without the result.
    /// </summary>
    static async Task<IResult> LookupTaxpayerAsync(Guid businessId, EDocumentTaxpayerRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, EDocumentRequestService service,
        Microsoft.Extensions.Configuration.IConfiguration configuration, CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        // A null tax id becomes empty here and then fails IsValid, giving a validation problem
        // rather than an exception.
        var taxId = request.TaxId?.Trim() ?? string.Empty;
        if (!EDocumentTaxIds.IsValid(taxId)) return Invalid("taxId", "VKN 10, TCKN 11 haneli ve geçerli olmalı; T.C. kimlik numarasını vermeyen kişi için 11111111111 yazılır.");
        // Bilinmeyen kişi için merkez sorulmaz.
        if (taxId == EDocumentTaxIds.UnknownPerson) return Results.Ok(new EDocumentTaxpayerResponse(taxId, false, null));
        // Hızlı sorgu ödemeyle aynı akışta olduğundan süresi ayrı bir anahtarla sınırlanır.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when the client aborts or, in Quick mode, when its timer runs
        // out.
        try
        {
            // The configured seconds are clamped to 1..45: a value of 0 gives 1 second, 60 gives
            // 45, and a missing key gives 8. Without Quick no timer is set.
            if (request.Quick)
                limit.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(
                    configuration.GetValue("EDocument:QuickLookupSeconds", QuickLookupSecondsDefault),
                    1, 45)));
            // Passing limit.Token means either cause of cancellation stops the lookup.
            var taxpayer = await service.LookupTaxpayerAsync(businessId, taxId, limit.Token);
            return Results.Ok(new EDocumentTaxpayerResponse(taxId, taxpayer.IsEInvoiceUser, taxpayer.Title));
        }
        // İsteğin kendisi iptal edildiyse hata gösterilmez; yalnız süre sınırı aşıldığında yanıt döner.
        catch (OperationCanceledException) when (request.Quick && !cancellationToken.IsCancellationRequested)
        {
            // Reached only through the filter above. A client abort does not match it and
            // propagates as a cancellation.
            return Results.Json(new { error = QuickLookupTimeoutMessage, code = "e_document_lookup_failed" },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (CentralApiException ex)
        {
            // A CentralApiException with no status code is read as no connection and gets the
            // offline advice. With a status code the central message is passed through unchanged.
            var message = ex.StatusCode is null
                ? "Mükellef sorgusu için internet gerekir; alıcıyı yazıp devam edebilirsiniz, tür fatura kesilirken belirlenir."
                : ex.Message;
            return Results.Json(new { error = message, code = "e_document_lookup_failed" },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Lists requests that are not Issued, plus Issued ones from the last seven days. The inner
    /// join with Checks drops requests whose check row cannot be found.
    /// </summary>
    static async Task<IResult> ListRequestsAsync(Guid businessId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        // If now is the 10th at noon, an Issued request is kept only when IssuedAt is after the
        // 3rd at noon. An Issued row with no IssuedAt fails the comparison and is dropped.
        var issuedSince = DateTimeOffset.UtcNow - IssuedListWindow;
        // OrderBy on a bool puts false first, so waiting and queued requests come before rejected
        // ones, and within each group the oldest comes first.
        var rows = await db.EDocumentRequests.AsNoTracking()
            .Where(request => request.BusinessId == businessId
                && request.CheckId != null
                && (request.Status != EDocumentRequestStatus.Issued || request.IssuedAt > issuedSince))
            // Reddedilen istekler bekleyenlerin gerisinde listelenir.
            .Join(db.Checks.AsNoTracking(), request => request.CheckId, check => check.Id,
                (request, check) => new { Request = request, Check = check })
            .OrderBy(x => x.Request.Status == EDocumentRequestStatus.Rejected)
            .ThenBy(x => x.Request.CreatedAt)
            .Take(RequestListLimit)
            .ToListAsync(cancellationToken);
        // İade toplamları adisyon başına tek sorguyla okunur.
        var checkIds = rows.Select(x => x.Check.Id).ToArray();
        // One grouped query covers every listed check. Checks with no reversed payments have no
        // key, and GetValueOrDefault gives them 0.
        var refunded = await db.Payments.AsNoTracking()
            .Where(x => checkIds.Contains(x.CheckId)
                // Kasa degisimindeki duzeltme kaydi gercek bir iade degildir.
                && x.Status == PaymentStatus.Reversed && x.ErrorCode != ReversalPairing.ReversalErrorCode)
            .GroupBy(x => x.CheckId)
            .Select(group => new { group.Key, Total = group.Sum(x => x.AmountKurus) })
            .ToDictionaryAsync(x => x.Key, x => x.Total, cancellationToken);
        // withBuyer is false here, so list rows carry only the display name and masked tax id, not
        // the full buyer details.
        return Results.Ok(rows.Select(x => Response(x.Request, x.Check, false,
                refunded.GetValueOrDefault(x.Check.Id)))
            .ToArray());
    }

    /// <summary>
    /// Returns the single request for the check with full buyer details, or 404 when this business
    /// has none for it.
    /// </summary>
    static async Task<IResult> GetRequestAsync(Guid businessId, Guid checkId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        var row = await db.EDocumentRequests.AsNoTracking()
            .Where(request => request.CheckId == checkId && request.BusinessId == businessId)
            .Join(db.Checks.AsNoTracking(), request => request.CheckId, check => check.Id,
                (request, check) => new { request, check })
            .SingleOrDefaultAsync(cancellationToken);
        return row is null
            ? Results.NotFound(new { error = "Bu adisyon için fatura istenmemiş.", code = "e_document_request_not_found" })
            : Results.Ok(Response(row.request, row.check, true, await RefundedTotalAsync(row.check.Id, db, cancellationToken)));
    }

    /// <summary>
    /// Order: guard, input checks, check lookup, billability, refund cover, lock on the existing
    /// request, fill, optional buyer-list save, audit and a single SaveChanges. Any early return
    /// before SaveChanges leaves nothing persisted.
    /// </summary>
    static async Task<IResult> SetRequestAsync(Guid businessId, Guid checkId, SetEDocumentRequestRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        // An empty commandId is refused as a validation problem before any data is read.
        if (request.CommandId == Guid.Empty) return Invalid("commandId", "commandId zorunludur.");
        // Read gives either a buyer or a field and message pair, which is why the null-forgiving
        // operators below hold.
        var (buyer, field, message) = EDocumentBuyerRules.Read(request.Buyer);
        if (buyer is null) return Invalid(field!, message!);

        var check = await db.Checks
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound(new { error = "Adisyon bulunamadı.", code = "check_not_found" });
        // Unbillable runs first, then the refund rule, which applies only to closed checks with a
        // positive total. A total of 10000 kuruş with 10000 reversed leaves 0 and is refused; a
        // check whose total is 0 is never refused by the refund rule.
        var unbillable = Unbillable(check, DateTimeOffset.UtcNow);
        if (unbillable is not null) return Results.Conflict(new { error = unbillable, code = "check_not_billable" });
        // Tamamen iade edilmiş adisyona fatura istenmez.
        if (check.Status == CheckStatus.Closed && check.GrandTotalKurus > 0
            && check.GrandTotalKurus - await RefundedTotalAsync(check.Id, db, cancellationToken) <= 0)
            return Results.Conflict(new { error = FullyRefundedMessage, code = "check_refunded" });

        var now = DateTimeOffset.UtcNow;
        // Looked up tracked and by CheckId alone, so an existing request is changed in place
        // rather than replaced.
        var existing = await db.EDocumentRequests.SingleOrDefaultAsync(x => x.CheckId == checkId, cancellationToken);
        // Issued and Queued requests are locked; Waiting, Rejected and Cancelled ones may be
        // rewritten.
        if (existing is { Status: EDocumentRequestStatus.Issued or EDocumentRequestStatus.Queued })
            return Results.Conflict(new
            {
                error = existing.Status == EDocumentRequestStatus.Issued
                    ? $"Bu adisyonun faturası kesildi: {existing.Number}. Değiştirilemez."
                    : "Bu adisyonun faturası merkezde sırada; değiştirilemez.",
                code = "e_document_request_locked",
            });

        // Picks the audit action: rewriting a live or rejected request logs a correction, while
        // refilling a Cancelled one logs a fresh request.
        var corrected = existing is not null && existing.Status is not EDocumentRequestStatus.Cancelled;
        // Reuse keeps the row's Id. Fill then resets status, submission id, central results and
        // attempt count either way.
        var entity = existing ?? new EDocumentRequest { BusinessId = businessId, CheckId = checkId };
        Fill(entity, buyer, request.BuyerIsEInvoiceUser, principal!, now);
        // An open check gets a note that the invoice waits for closing; a closed one has its
        // message cleared.
        entity.Message = check.Status == CheckStatus.Closed ? null : "Adisyon kapanınca fatura kesilecek.";
        if (existing is null) db.EDocumentRequests.Add(entity);

        // The unknown-person id is never stored. If the list is full, the Conflict returns before
        // SaveChanges, so the request change is dropped too.
        if (request.SaveBuyer && buyer.TaxId != EDocumentTaxIds.UnknownPerson)
        {
            var listFull = await SaveToListAsync(businessId, buyer, now, db, cancellationToken);
            if (listFull is not null) return listFull;
        }

        // The audit entry records the check number and buyer kind only, not the buyer's name or
        // tax id.
        AuditTrail.Add(db, businessId, principal!.UserId,
            corrected ? "e_document.request_corrected" : "e_document.requested", "EDocumentRequest", entity.Id,
            new { CheckId = checkId, check.Number, Kind = buyer.IsCompany ? "Şirket" : "Kişi" });
        try
        {
            // Request, buyer-list change and audit entry are written together in this one save.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException) when (existing is null)
        {
            // (BusinessId, CheckId) benzersizdir: aynı adisyona başka bir kasa araya girdiyse
            // ham 500 yerine anlaşılır bir çakışma döner.
            return Results.Conflict(new
            {
                error = "Bu adisyon için başka bir kasadan fatura istendi; adisyonu yeniden açın.",
                code = "e_document_request_conflict",
            });
        }
        // Built from the tracked entity just saved, with the refund total read again for the
        // check.
        return Results.Ok(Response(entity, check, true, await RefundedTotalAsync(check.Id, db, cancellationToken)));
    }

    /// <summary>
    /// Deleting is idempotent: no request gives 204. Issued and Queued requests are refused with
    /// the same lock code as SetRequestAsync.
    /// </summary>
    static async Task<IResult> RemoveRequestAsync(Guid businessId, Guid checkId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        var request = await db.EDocumentRequests.SingleOrDefaultAsync(x => x.CheckId == checkId && x.BusinessId == businessId, cancellationToken);
        // İstek yoksa tekrar basınca hata yerine sessizce geç.
        if (request is null) return Results.NoContent();
        // Faturası kesilmiş ya da merkezde sıradaki istek kaldırılamaz.
        if (request.Status is EDocumentRequestStatus.Issued or EDocumentRequestStatus.Queued)
            return Results.Conflict(new
            {
                error = request.Status == EDocumentRequestStatus.Issued
                    ? $"Bu adisyonun faturası kesildi: {request.Number}. Kaldırılamaz."
                    : "Bu adisyonun faturası merkezde sırada; kaldırılamaz.",
                code = "e_document_request_locked",
            });

        // Hangi adisyondan istek kaldırıldığı denetim kaydında okunsun diye numara yazılır.
        var checkNumber = await db.Checks.AsNoTracking()
            .Where(x => x.Id == checkId).Select(x => x.Number).SingleAsync(cancellationToken);
        // The removal and its audit entry are written by the same SaveChanges. The recorded Status
        // is whatever the request held, which here is anything but Issued or Queued.
        db.EDocumentRequests.Remove(request);
        AuditTrail.Add(db, businessId, principal!.UserId, "e_document.request_removed",
            "EDocumentRequest", request.Id, new { CheckId = checkId, CheckNumber = checkNumber, Status = request.Status.ToString() });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Resolves the request id within the business first, then lets the service send it. A null
    /// from the service is reported as not found, the same as a missing request.
    /// </summary>
    static async Task<IResult> SendRequestAsync(Guid businessId, Guid checkId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, EDocumentRequestService service, CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;

        var id = await db.EDocumentRequests.AsNoTracking()
            .Where(x => x.CheckId == checkId && x.BusinessId == businessId)
            .Select(x => (Guid?)x.Id).SingleOrDefaultAsync(cancellationToken);
        if (id is null)
            return Results.NotFound(new { error = "Bu adisyon için fatura istenmemiş.", code = "e_document_request_not_found" });

        // Given the current time, and true as its third argument, so the send is attempted now.
        var request = await service.SendAsync(id.Value, DateTimeOffset.UtcNow, true, cancellationToken);
        if (request is null)
            return Results.NotFound(new { error = "Bu adisyon için fatura istenmemiş.", code = "e_document_request_not_found" });
        // The check is read after sending so the reply pairs the returned request with current
        // check data.
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
        return Results.Ok(Response(request, check, true, await RefundedTotalAsync(check.Id, db, cancellationToken)));
    }

    /// <summary>
    /// Orders by the latest use, falling back to creation time for never-used buyers, with ties
    /// broken by name. The 500 cap matches the storage limit, so a full list is returned whole.
    /// </summary>
    static async Task<IResult> ListBuyersAsync(Guid businessId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        var rows = await db.EDocumentBuyers.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderByDescending(x => x.LastUsedAt ?? x.CreatedAt).ThenBy(x => x.Name)
            .Take(BuyerListLimit)
            .ToListAsync(cancellationToken);
        return Results.Ok(rows.Select(BuyerResponse).ToArray());
    }

    /// <summary>
    /// Adds or updates a saved buyer keyed by tax id within the business. The unknown-person id is
    /// refused because it names nobody in particular.
    /// </summary>
    static async Task<IResult> SaveBuyerAsync(Guid businessId, SaveEDocumentBuyerRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        if (request.CommandId == Guid.Empty) return Invalid("commandId", "commandId zorunludur.");
        var (buyer, field, message) = EDocumentBuyerRules.Read(request.Buyer);
        if (buyer is null) return Invalid(field!, message!);
        if (buyer.TaxId == EDocumentTaxIds.UnknownPerson)
            return Invalid("taxId", "T.C. kimlik numarasını vermeyen kişi listeye yazılmaz.");
        var now = DateTimeOffset.UtcNow;
        // A null result means the row was added or updated and is pending; otherwise it is the
        // list-full Conflict.
        var listFull = await SaveToListAsync(businessId, buyer, now, db, cancellationToken);
        if (listFull is not null) return listFull;
        // Alıcının adı ve numarası denetim kaydına yazılmaz; yalnız türü.
        AuditTrail.Add(db, businessId, principal!.UserId, "e_document.buyer_saved", "EDocumentBuyer", null,
            new { Kind = buyer.IsCompany ? "Şirket" : "Kişi" });
        // The audit entry carries only the buyer kind; the save persists it together with the
        // buyer row.
        await db.SaveChangesAsync(cancellationToken);
        // Read again after saving so the reply shows the stored row, found by the same business
        // and tax id key used for the upsert.
        var saved = await db.EDocumentBuyers.AsNoTracking().SingleAsync(x => x.BusinessId == businessId && x.TaxId == buyer.TaxId, cancellationToken);
        return Results.Ok(BuyerResponse(saved));
    }

    /// <summary>
    /// Idempotent: an unknown id, or one belonging to another business, gives 204 with no change.
    /// </summary>
    static async Task<IResult> RemoveBuyerAsync(Guid businessId, Guid buyerId,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken);
        if (guard is not null) return guard;
        var buyer = await db.EDocumentBuyers.SingleOrDefaultAsync(x => x.Id == buyerId && x.BusinessId == businessId, cancellationToken);
        if (buyer is null) return Results.NoContent();
        // The audit kind is derived from tax id length, 10 digits meaning company, so the number
        // itself is not logged.
        db.EDocumentBuyers.Remove(buyer);
        // Silinenin numarası denetim kaydına yazılmaz; tür uzunluktan çıkar.
        AuditTrail.Add(db, businessId, principal!.UserId, "e_document.buyer_removed", "EDocumentBuyer", buyerId,
            new { Kind = buyer.TaxId.Length == 10 ? "Şirket" : "Kişi" });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Returns a refusal message, or null when a request may be taken. Arms are tried in order, so
    /// Merged and Cancelled win over the room-channel rule. Open checks and closed ones with no
    /// timestamps pass.
    /// </summary>
    internal static string? Unbillable(SalesCheck check, DateTimeOffset now)
    {
        // A closed check is dated by FirstClosedAt when present, else by ClosedAt. With
        // FirstClosedAt on the 1st at 10:00, a reclose on the 8th and now the 9th at 11:00, the
        // gap is 8 days 1 hour and the check is refused. Exactly 7 days still passes because the
        // test is strictly greater.
        return check switch
        {
            { Status: CheckStatus.Merged } => "Adisyon başka bir adisyonla birleştirildi; faturayı birleşen adisyondan isteyin.",
            { Status: CheckStatus.Cancelled } => "İptal edilen adisyona fatura kesilmez.",
            { Channel: SalesChannel.Room } => "Oda hesabının faturası resepsiyonda, konaklamanın faturasıyla kesilir; kasadan istenmez.",
            // İlk kapanış tarihi tutulduysa faturaya esas gün odur.
            { Status: CheckStatus.Closed, FirstClosedAt: { } first } when now - first > IssueWindow
                => "Satıştan 7 günden fazla geçti; fatura kesilemez.",
            { Status: CheckStatus.Closed, FirstClosedAt: null, ClosedAt: { } closedAt } when now - closedAt > IssueWindow
                => "Satıştan 7 günden fazla geçti; fatura kesilemez.",
            _ => null,
        };
    }

    /// <summary>
    /// Sums reversed payments for one check, skipping reversal-pairing correction entries. A check
    /// with no such payments gives 0.
    /// </summary>
    static Task<long> RefundedTotalAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        db.Payments.AsNoTracking()
            // Kasa degisimindeki duzeltme kaydi gercek bir iade degildir.
            .Where(x => x.CheckId == checkId && x.Status == PaymentStatus.Reversed && x.ErrorCode != ReversalPairing.ReversalErrorCode)
            .SumAsync(x => x.AmountKurus, cancellationToken);

    /// <summary>
    /// Puts the request back in a fresh Waiting state whether it is new or reused. Central results
    /// are cleared and a new time-ordered SubmissionId is set, so each fill is a distinct
    /// submission.
    /// </summary>
    internal static void Fill(EDocumentRequest entity, EDocumentBuyerData buyer, bool? isEInvoiceUser,
        SessionPrincipal principal, DateTimeOffset now)
    {
        entity.Status = EDocumentRequestStatus.Waiting;
        entity.SubmissionId = Guid.CreateVersion7();
        entity.BuyerTaxId = buyer.TaxId;
        entity.BuyerName = buyer.Name;
        entity.BuyerFamilyName = buyer.FamilyName;
        entity.BuyerTaxOffice = buyer.TaxOffice;
        entity.BuyerAddressLine = buyer.AddressLine;
        entity.BuyerDistrict = buyer.District;
        entity.BuyerCity = buyer.City;
        entity.BuyerEmail = buyer.Email;
        // Stored alongside the full tax id. Response and Summary show only this masked form and
        // the display name, and Response uses its length to flag a company.
        entity.BuyerMaskedTaxId = EDocumentTaxIds.Mask(buyer.TaxId);
        // The unknown-person id is forced to false; otherwise the caller's value is kept, and null
        // means not yet known.
        entity.BuyerIsEInvoiceUser = buyer.TaxId == EDocumentTaxIds.UnknownPerson ? false : isEInvoiceUser;
        entity.CentralDocumentId = null;
        entity.Kind = null;
        entity.Number = null;
        entity.IssuedAt = null;
        // Zero attempts and NextAttemptAt set to now make the request due at once.
        entity.Attempts = 0;
        entity.NextAttemptAt = now;
        // Long display names are cut to their first 120 characters, so a 130-character name keeps
        // 120.
        entity.RequestedBy = principal.DisplayName.Length > 120 ? principal.DisplayName[..120] : principal.DisplayName;
        entity.RequestedByUserId = principal.UserId;
        entity.UpdatedAt = now;
    }

    /// <summary>
    /// Only stages the change; the caller's SaveChanges persists it. Returns null on success, or a
    /// Conflict when adding a new tax id would pass the limit.
    /// </summary>
    internal static async Task<IResult?> SaveToListAsync(Guid businessId, EDocumentBuyerData buyer, DateTimeOffset now,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var entity = await db.EDocumentBuyers.SingleOrDefaultAsync(x => x.BusinessId == businessId && x.TaxId == buyer.TaxId, cancellationToken);
        if (entity is null)
        {
            // Counted only when adding: at 499 stored buyers a new one is added and makes 500, and
            // at 500 it is refused.
            var count = await db.EDocumentBuyers.CountAsync(x => x.BusinessId == businessId, cancellationToken);
            if (count >= BuyerListLimit)
                return Results.Conflict(new
                {
                    error = $"Alıcı listesi dolu ({BuyerListLimit}); kullanılmayanları silin.",
                    code = "e_document_buyer_list_full",
                });
            entity = new EDocumentBuyer { BusinessId = businessId, TaxId = buyer.TaxId };
            db.EDocumentBuyers.Add(entity);
        }
        // Every field is overwritten, including with nulls, and LastUsedAt moves to now so
        // ListBuyersAsync shows this buyer first.
        entity.Name = buyer.Name;
        entity.FamilyName = buyer.FamilyName;
        entity.TaxOffice = buyer.TaxOffice;
        entity.AddressLine = buyer.AddressLine;
        entity.District = buyer.District;
        entity.City = buyer.City;
        entity.Email = buyer.Email;
        entity.LastUsedAt = now;
        entity.UpdatedAt = now;
        return null;
    }

    /// <summary>
    /// Checks in order: unknown business gives 404, no session gives 401, no EDocuments permission
    /// gives 403. Callers return any guard at once, so a null guard always comes with a non-null
    /// principal, which their principal! uses rely on.
    /// </summary>
    static async Task<(IResult? Guard, SessionPrincipal? Principal)> GuardAsync(Guid businessId, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        if (!await CafeEndpoints.BusinessExistsAsync(businessId, db, cancellationToken)) return (Results.NotFound(), null);
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return (Results.Unauthorized(), null);
        return await PermissionGate.AllowsAsync(db, businessId, principal, Permission.EDocuments, cancellationToken)
            ? (null, principal)
            : (Results.Json(new { error = "Fatura kesme yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden), principal);
    }

    /// <summary>
    /// Builds a 400 validation problem with a single field and message.
    /// </summary>
    internal static IResult Invalid(string field, string message) =>
        Results.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });

    /// <summary>
    /// Null when no buyer tax id is stored; otherwise the full unmasked details, which Response
    /// includes only when withBuyer is set.
    /// </summary>
    internal static EDocumentBuyerInput? BuyerDetails(EDocumentRequest request) =>
        request.BuyerTaxId is null
            ? null
            : new EDocumentBuyerInput(request.BuyerTaxId, request.BuyerName, request.BuyerFamilyName, request.BuyerTaxOffice,
                request.BuyerAddressLine, request.BuyerDistrict, request.BuyerCity, request.BuyerEmail);

    /// <summary>
    /// With a family name the two parts are joined by one space, "Name" and "Family" giving "Name
    /// Family"; without one, as for a company, only the name is shown.
    /// </summary>
    internal static string BuyerDisplayName(EDocumentRequest request) =>
        request.BuyerFamilyName is null ? request.BuyerName : request.BuyerName + " " + request.BuyerFamilyName;

    /// <summary>
    /// Compact status of a request without the check fields or the masked tax id.
    /// </summary>
    internal static CheckEDocumentResponse Summary(EDocumentRequest request) =>
        new(request.Id, request.Status, BuyerDisplayName(request), request.BuyerIsEInvoiceUser, request.Kind, request.Number, request.Message);

    /// <summary>
    /// NextAttemptAt is shown only while the request is Waiting or Queued. refundedKurus defaults
    /// to 0 for callers that pass no total.
    /// </summary>
    internal static EDocumentRequestResponse Response(EDocumentRequest request, SalesCheck check, bool withBuyer, long refundedKurus = 0) =>
        new(request.Id, check.Id, check.Number, check.Status, check.GrandTotalKurus, check.ClosedAt,
            request.Status, BuyerDisplayName(request), request.BuyerMaskedTaxId, request.BuyerMaskedTaxId.Length == 10,
            request.BuyerIsEInvoiceUser, request.Kind, request.Number, request.Message, request.Attempts,
            request.Status is EDocumentRequestStatus.Waiting or EDocumentRequestStatus.Queued ? request.NextAttemptAt : null,
            request.RequestedBy, request.CreatedAt, request.IssuedAt,
            withBuyer ? BuyerDetails(request) : null, refundedKurus);

    /// <summary>
    /// Unlike request replies, the saved-buyer reply carries the full unmasked tax id.
    /// </summary>
    static EDocumentBuyerResponse BuyerResponse(EDocumentBuyer buyer) =>
        new(buyer.Id, buyer.TaxId, buyer.Name, buyer.FamilyName, buyer.TaxOffice, buyer.AddressLine,
            buyer.District, buyer.City, buyer.Email, buyer.LastUsedAt);
}
