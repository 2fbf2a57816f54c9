using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Takes a bill's e-invoice/e-archive to the Albetro cloud and keeps it
/// until the integrator has signed it.
///
/// <para>The request is saved first and sent afterwards: on the caller's own
/// request, then by the background loop, and again once the integrator answers
/// or when the merchant comes back online. The cloud is not part of the
/// sale, so failing to reach it loses nothing.</para>
///
/// <para><see cref="CentralApiException.StatusCode"/> is <c>null</c> both when the
/// call went out and nothing came back and when it never left this machine. Those
/// are the offline cases.</para>
/// </summary>
public sealed partial class EDocumentRequestService(
    AlbetroDbContext db,
    ICentralApiClient central,
    ITerminalCredentialStore credentials,
    EDocumentSendGate gate,
    ILogger<EDocumentRequestService> logger)
{
    internal const int BatchSize = 10;

    /// <summary>The merchant is not on the internet; waits until it comes back.</summary>
    public const string OfflineMessage =
        "İnternet yok ya da Albetro merkezine ulaşılamadı; bağlantı gelince fatura kendiliğinden gönderilecek.";

    /// <summary>The check is not closed yet; the request waits for it to close.</summary>
    public const string NotClosedMessage =
        "Adisyon kapanınca fatura kesilecek.";

    internal const string NotPairedMessage =
        "Server Albetro merkezine bağlı değil; fatura bağlantı kurulunca gönderilecek.";

    internal const string CredentialRejectedMessage =
        "Server'ın Albetro merkezi kimliği kabul edilmedi; fatura bekliyor (Ayarlar > Bulut bağlantısını denetleyin).";

    internal const string OldCentralMessage =
        "Albetro merkezi kasadan faturayı henüz desteklemiyor; merkez güncellenince gönderilecek.";

    internal const string MergedMessage =
        "Adisyon başka bir adisyonla birleştirildi; faturayı kaldırıp birleşen adisyondan isteyin.";

    internal const string CancelledMessage =
        "Adisyon iptal edildi; fatura kesilmez.";

    internal const string QueuedMessage =
        "Entegratöre ulaşılamadı; fatura merkezde sırada, kendiliğinden gönderilecek.";

    /// <summary>
    /// The departure hasn't happened yet. The stay invoice goes out at check-out,
    /// so the request waits for the reservation to move.
    /// </summary>
    public const string NotEndedMessage =
        "Çıkış yapılınca fatura kesilecek.";

    /// <summary>
    /// There is still money in the deposit case. The invoice must mirror the
    /// guest's receipt, and the deposit half of it only exists once every
    /// leftover is settled — refunded or kept by the business.
    /// </summary>
    public const string LeftoverDepositMessage =
        "Artan kapora iade edilince ya da işletmede bırakılınca fatura kesilecek.";

    internal const string StayOpenMessage =
        "Konaklamanın açık hesabı var; hesap kasada kapanınca fatura kesilecek.";

    internal const string NothingToInvoiceMessage =
        "Rezervasyonda faturalanacak tutar yok; fatura kesilmez.";

    public const string OldCentralStayMessage =
        "Albetro merkezi konaklama faturasını henüz desteklemiyor; merkez güncellenince gönderilecek.";

    public const string SlowCentralMessage =
        "Merkez henüz yanıt vermedi; fatura birazdan yeniden gönderilecek.";

    /// <summary>
    /// How long a known e-document status is trusted before the cloud is asked
    /// again.
    /// </summary>
    public static readonly TimeSpan StatusRefreshInterval = TimeSpan.FromMinutes(2);

    internal static readonly TimeSpan QueuedPollInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan OldCentralRetry = TimeSpan.FromHours(1);

    /// <summary>
    /// How long the buyer's details are kept for a request that was never issued.
    /// </summary>
    internal static readonly TimeSpan BuyerRetention = TimeSpan.FromDays(30);

    internal static readonly TimeSpan StayWaitInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan CancellationCheckInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan OfflineProbeInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Backoff between attempts, growing with each one and capped at an hour.
    /// </summary>
    internal static TimeSpan RetryDelay(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(2),
        3 => TimeSpan.FromMinutes(5),
        4 => TimeSpan.FromMinutes(15),
        _ => TimeSpan.FromMinutes(60)
    };

    /// <summary>
    /// Asks the cloud whether the business may issue e-documents at all, and
    /// answers from storage while the last answer is younger than
    /// <paramref name="maxAge"/>.
    /// </summary>
    public async Task<CloudConnection?> RefreshStatusAsync(
        Guid businessId, DateTimeOffset now, TimeSpan maxAge, CancellationToken cancellationToken)
    {
        var connection = await db.CloudConnections
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.IsEnabled, cancellationToken);
        if (connection is null)
        {
            return null;
        }

        // Zero maxAge always asks again; a connection never checked has no timestamp and is always
        // asked.
        if (connection.EDocumentsCheckedAt is { } checkedAt && now - checkedAt < maxAge)
        {
            return connection;
        }

        var secret = await credentials.ReadAsync(businessId, cancellationToken);
        // Without a paired secret the stored status is returned as is, and its check time is left
        // untouched.
        if (string.IsNullOrWhiteSpace(secret))
        {
            return connection;
        }

        // Callers are concurrent, so only one of them gets to ask the cloud
        // within maxAge; the others answer from what is stored.
        if (!gate.TryStartStatusCheck(businessId, now, maxAge))
        {
            return connection;
        }

        // A 404 is remembered as disabled rather than kept as last known, and unlike success it
        // does not release offline waits.
        CentralEDocumentStatusResponse status;
        try
        {
            status = await central.GetEDocumentStatusAsync(secret, cancellationToken);
            Remember(connection, status.Ready, status.Ready ? null : status.Message ?? "e-Belge kapalı.", now);
            await ResumeOfflineWaitsAsync(businessId, now, cancellationToken);
        }
        catch (CentralApiException exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // An older cloud does not have the route at all.
            Remember(connection, false, "e-Belge kapalı.", now);
        }
        catch (CentralApiException exception)
        {
            // Keep what was last known.
            logger.LogInformation("e-Belge durumu merkezden alınamadı ({Reason}); son bilinen kullanılıyor.",
                CentralApiException.Describe(exception));
            return connection;
        }

        await db.SaveChangesAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Once the cloud answers again, requests that were waiting for the
    /// connection become due at once.
    /// </summary>
    private async Task ResumeOfflineWaitsAsync(Guid businessId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Matched on the exact offline message, so a request postponed with any other message
        // keeps its backoff; only those still in the future are brought forward to now.
        var waiting = await db.EDocumentRequests
            .Where(x => x.BusinessId == businessId
                && x.Status == EDocumentRequestStatus.Waiting
                && x.Message == OfflineMessage
                && x.NextAttemptAt > now)
            .ToListAsync(cancellationToken);
        foreach (var request in waiting)
        {
            // Saved by the caller's SaveChangesAsync together with the refreshed status, not on
            // its own.
            request.NextAttemptAt = now;
        }
    }

    /// <summary>The editor validates the buyer's tax number against the live record.</summary>
    public async Task<CentralEDocumentTaxpayerResponse> LookupTaxpayerAsync(
        Guid businessId, string taxId, CancellationToken cancellationToken)
    {
        var secret = await credentials.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new CentralApiException(NotPairedMessage);
        }

        return await central.LookupEDocumentTaxpayerAsync(secret, taxId, cancellationToken);
    }

    /// <summary>
    /// Sends one request if it is ready — and is a no-op otherwise, which is what
    /// lets the background loop fire-and-forget the same id the caller is already
    /// awaiting.
    /// <para>
    /// When the cloud cannot be reached the request waits and the merchant
    /// hears about it from its message, not from a thrown exception.
    /// </para>
    /// </summary>
    public async Task<EDocumentRequest?> SendAsync(
        Guid requestId, DateTimeOffset now, bool retryQueued, CancellationToken cancellationToken)
    {
        // Per-request lock: the caller and the background loop may send the same id at once, and
        // without it both could submit and count the attempt twice.
        var requestGate = gate.For(requestId);
        await requestGate.WaitAsync(cancellationToken);
        try
        {
            var request = await db.EDocumentRequests.SingleOrDefaultAsync(x => x.Id == requestId, cancellationToken);
            if (request is null)
            {
                return null;
            }

            switch (request.Status)
            {
                case EDocumentRequestStatus.Waiting:
                    await SubmitAsync(request, now, cancellationToken);
                    break;

                case EDocumentRequestStatus.Queued:
                    // Not waiting for the backoff to elapse — the merchant
                    // pressed the button because they want an answer now.
                    await PollAsync(request, now, retryQueued, cancellationToken);
                    break;

                default:
                    // Issued or rejected — nothing left to do either way.
                    return request;
            }

            // Saved inside the lock, so the next holder of the same id reads the outcome of this
            // one.
            await db.SaveChangesAsync(cancellationToken);
            return request;
        }
        finally
        {
            requestGate.Release();
        }
    }

    /// <summary>
    /// Everything waiting that is due for another try: waiting requests whose
    /// check or stay has ended, and requests queued at the integrator.
    ///
    /// <para>
    /// Requests waiting for the connection are brought forward as soon as the
    /// cloud answers again; everything else goes by <c>NextAttemptAt</c>.
    /// Returns how many requests left the waiting state.
    /// </para>
    /// </summary>
    public async Task<int> SendDueAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var businesses = await db.CloudConnections
            .AsNoTracking()
            .Where(x => x.IsEnabled)
            .Select(x => x.BusinessId)
            .ToListAsync(cancellationToken);

        foreach (var businessId in businesses)
        {
            // Probe more often while something waits on the connection.
            var offline = await db.EDocumentRequests.AsNoTracking().AnyAsync(x =>
                x.BusinessId == businessId
                && x.Status == EDocumentRequestStatus.Waiting
                && x.Message == OfflineMessage
                && x.NextAttemptAt > now, cancellationToken);

            await RefreshStatusAsync(businessId, now,
                offline ? OfflineProbeInterval : StatusRefreshInterval,
                cancellationToken);

            // Before the requests are read, because the decision that drains them
            // has to see what was already cancelled.
            await SyncCancellationsAsync(businessId, now, cancellationToken);
        }

        // Cancelled and merged checks are picked up too, so SubmitAsync can reject them instead of
        // leaving them waiting forever; queued requests are polled whatever the check's state.
        var dueChecks = await db.EDocumentRequests.AsNoTracking()
            .Join(db.Checks.AsNoTracking(),
                request => request.CheckId,
                check => (Guid?)check.Id,
                (request, check) => new { request, check })
            .Where(row => row.request.NextAttemptAt <= now
                && ((row.request.Status == EDocumentRequestStatus.Waiting
                        && (row.check.Status == CheckStatus.Closed
                            || row.check.Status == CheckStatus.Merged
                            || row.check.Status == CheckStatus.Cancelled))
                    || row.request.Status == EDocumentRequestStatus.Queued))
            .OrderBy(row => row.request.NextAttemptAt)
            .Select(row => new { row.request.Id, row.request.NextAttemptAt })
            .Take(BatchSize)
            .ToListAsync(cancellationToken);

        // Cancelled and no-show stays are let through so StayReadyAsync can settle them: they are
        // not Reserved or CheckedIn, and end rejected when nothing closed has a positive total.
        var dueStays = await db.EDocumentRequests.AsNoTracking()
            .Join(db.Reservations.AsNoTracking(),
                request => request.ReservationId,
                reservation => (Guid?)reservation.Id,
                (request, reservation) => new { request, reservation })
            .Where(row => row.request.NextAttemptAt <= now
                && ((row.request.Status == EDocumentRequestStatus.Waiting
                        && (row.reservation.Status == ReservationStatus.CheckedOut
                            || row.reservation.Status == ReservationStatus.Cancelled
                            || row.reservation.Status == ReservationStatus.NoShow))
                    || row.request.Status == EDocumentRequestStatus.Queued))
            .OrderBy(row => row.request.NextAttemptAt)
            .Select(row => new { row.request.Id, row.request.NextAttemptAt })
            .Take(BatchSize)
            .ToListAsync(cancellationToken);

        // Each query takes its own batch, so up to twice the batch size is merged here and trimmed
        // back to the earliest due across both kinds; a request with both ids could appear in both
        // lists.
        var candidates = dueChecks.Concat(dueStays).OrderBy(row => row.NextAttemptAt)
            .Take(BatchSize)
            .Select(row => row.Id)
            .ToList();

        var resumed = 0;
        foreach (var id in candidates)
        {
            // Read untracked before sending so the comparison sees the stored status, not the
            // entity SendAsync is about to change in the same context.
            var before = await db.EDocumentRequests.AsNoTracking()
                .Where(x => x.Id == id).Select(x => x.Status).SingleAsync(cancellationToken);
            var current = await SendAsync(id, now, false, cancellationToken);
            // Only a move out of waiting counts: Waiting to Queued, Issued or Rejected does, and
            // Queued to Queued or back to Waiting does not.
            if (current?.Status is { } after &&
                before != after &&
                after != EDocumentRequestStatus.Waiting)
            {
                resumed++;
            }
        }

        // The buyer's details of a bill that never got its invoice are kept
        // only for the retention period.
        await PurgeBuyersAsync(now, cancellationToken);

        return resumed;
    }

    private async Task PurgeBuyersAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var cutoff = now - BuyerRetention;
        // Cancelled and no-show stays have no check-out time, so they are aged by departure date,
        // taken as a UTC calendar day.
        var cutoffDay = DateOnly.FromDateTime(cutoff.UtcDateTime);

        var expired = await db.EDocumentRequests
            .Where(request =>
                request.BuyerTaxId != null
                && request.Status != EDocumentRequestStatus.Issued
                && request.CreatedAt < cutoff
                && (request.ReservationId == null
                    || db.Reservations.Any(reservation => reservation.Id == request.ReservationId
                        && ((reservation.Status == ReservationStatus.CheckedOut
                                && reservation.CheckedOutAt < cutoff)
                            || ((reservation.Status == ReservationStatus.Cancelled
                                    || reservation.Status == ReservationStatus.NoShow)
                                && reservation.DepartureDate < cutoffDay)))))
            .OrderBy(request => request.CreatedAt)
            .Take(100)
            .ToListAsync(cancellationToken);

        if (expired.Count == 0)
        {
            return;
        }

        foreach (var request in expired)
        {
            ForgetBuyerDetails(request);
            // Already rejected requests keep their own message; anything else is rejected so it is
            // never sent without a buyer.
            if (request.Status != EDocumentRequestStatus.Rejected)
            {
                Reject(request, "Fatura 30 gün içinde kesilemedi; alıcının bilgileri silindi.", now);
            }

            request.UpdatedAt = now;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Everything that identifies who the invoice was for, and nothing else.
    /// What was sold, what was paid, who served it and where it was sent are all
    /// the business's own — keeping them is what lets a cancelled bill still be
    /// reconciled a year later.
    /// </summary>
    internal static void ForgetBuyerDetails(EDocumentRequest request)
    {
        request.BuyerTaxId = null;
        request.BuyerTaxOffice = null;
        request.BuyerAddressLine = null;
        request.BuyerDistrict = null;
        request.BuyerCity = null;
        request.BuyerEmail = null;
    }

    /// <summary>
    /// Takes over a document the cloud issued for this request: the buyer's name
    /// and masked tax number are kept, the rest of the buyer's details forgotten.
    /// </summary>
    private static void Replace(EDocumentRequest request, CentralEDocumentReplacementResponse replacement)
    {
        request.Status = EDocumentRequestStatus.Issued;
        request.CentralDocumentId = replacement.Id;
        request.Kind = Clip(replacement.Kind, 16);
        request.Number = Clip(replacement.Number, 16);
        request.IssuedAt = replacement.IssuedAt;

        // Only with both a name and a masked number are the cloud's buyer fields taken; otherwise
        // the stored name stays.
        if (!string.IsNullOrWhiteSpace(replacement.BuyerName) &&
            !string.IsNullOrWhiteSpace(replacement.BuyerMaskedTaxId))
        {
            request.BuyerName = Clip(replacement.BuyerName, 200);
            request.BuyerFamilyName = replacement.BuyerFamilyName is null ? null : Clip(replacement.BuyerFamilyName, 100);
            request.BuyerMaskedTaxId = Clip(replacement.BuyerMaskedTaxId, 11);
            // An e-invoice means the buyer is a registered user; a ten-digit masked number with
            // another kind means not; anything else is unknown.
            request.BuyerIsEInvoiceUser = replacement.Kind == "EInvoice" ? true
                : request.BuyerMaskedTaxId.Length == 10 ? false : null;
        }

        // Runs after the masked number is taken, and clears only the full tax number and contact
        // fields.
        ForgetBuyerDetails(request);
    }

    private static string Clip(string value, int length) => value.Length <= length ? value : value[..length];

    internal static async Task<JsonElement> CheckJsonAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var check = await CafeEndpoints.BuildCheckResponseAsync(checkId, db, cancellationToken);
        return JsonSerializer.SerializeToElement(check, EDocumentJson.Options);
    }

    internal static async Task<JsonElement> StayJsonAsync(Guid reservationId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var reservation = await db.Reservations.AsNoTracking()
            .SingleAsync(x => x.Id == reservationId, cancellationToken);
        var roomNumber = await db.Rooms.AsNoTracking()
            .Where(x => x.Id == reservation.RoomId).Select(x => x.Number)
            .SingleAsync(cancellationToken);

        // The stay's checks, in the order the guest sees them.
        var ids = await db.Checks.AsNoTracking()
            .Where(x => x.ReservationId == reservationId)
            .OrderBy(x => x.Number)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        var checks = await CafeEndpoints.BuildCheckResponsesAsync(ids, db, cancellationToken);

        var stay = new CentralEDocumentStay(
            reservation.Id, reservation.Status, roomNumber, reservation.GuestName,
            reservation.ArrivalDate, reservation.DepartureDate, reservation.CheckedOutAt,
            checks.ToList());

        return JsonSerializer.SerializeToElement(stay, EDocumentJson.Options);
    }

    /// <summary>
    /// Sends a waiting request once its check or stay is ready. Attempts are
    /// counted whether or not they worked — they drive the backoff.
    /// </summary>
    private async Task SubmitAsync(EDocumentRequest request, DateTimeOffset now, CancellationToken cancellationToken)
    {
        if (request.ReservationId is { } reservationId)
        {
            // A stay, not a table: it goes only once the guest has left and
            // the stay's bills are settled.
            if (!await StayReadyAsync(request, reservationId, now, cancellationToken))
            {
                return;
            }
        }
        else
        {
            var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == request.CheckId, cancellationToken);
            switch (check.Status)
            {
                case CheckStatus.Merged:
                    Reject(request, MergedMessage, now);
                    return;
                case CheckStatus.Cancelled:
                    Reject(request, CancelledMessage, now);
                    return;
                default:
                    if (check.Status != CheckStatus.Closed)
                    {
                        // Still open; the sender takes it once the check closes.
                        request.Message = NotClosedMessage;
                        request.UpdatedAt = now;
                        return;
                    }
                    break;
            }
        }

        // Checked after readiness, so a closed bill whose buyer was purged is rejected instead of
        // waiting.
        if (request.BuyerTaxId is null)
        {
            // The details were deliberately taken off and the merchant has to
            // ask again. Sending a bill with no buyer on it is the one thing
            // this never does.
            Reject(request,
                "Alıcının bilgileri silinmiş; faturayı kaldırıp yeniden isteyin.", now);
            return;
        }

        var secret = await credentials.ReadAsync(request.BusinessId, cancellationToken);
        if (string.IsNullOrWhiteSpace(secret))
        {
            // Not counted as an attempt: without a secret nothing was sent, and the delay comes
            // from the attempts so far.
            Postpone(request, NotPairedMessage, now);
            return;
        }

        // Counted before the call, so RetryDelay in Postpone sees this attempt: after the third
        // failed attempt the next try is five minutes away.
        request.Attempts++;

        CentralEDocumentResponse document;
        try
        {
            JsonElement? checkSnapshot;
            if (request.CheckId is { } checkId)
            {
                checkSnapshot = await CheckJsonAsync(checkId, db, cancellationToken);
            }
            else
            {
                checkSnapshot = null;
            }

            var buyer = new CentralEDocumentBuyer(
                request.BuyerTaxId, request.BuyerName, request.BuyerFamilyName,
                request.BuyerTaxOffice, request.BuyerAddressLine,
                request.BuyerDistrict ?? string.Empty, request.BuyerCity ?? string.Empty,
                request.BuyerEmail);

            var reservationSnapshot = request.ReservationId is { } stayId
                ? await StayJsonAsync(stayId, db, cancellationToken)
                : (JsonElement?)null;

            document = await central.IssueEDocumentAsync(
                secret,
                new CentralEDocumentIssueRequest(request.SubmissionId, checkSnapshot, buyer, request.RequestedBy, reservationSnapshot),
                cancellationToken);
        }
        catch (CentralApiException exception)
        {
            Classify(request, exception, now);
            // The status and the cause go to the log; the merchant reads the
            // request's message.
            logger.LogInformation(
                "Fatura gönderilemedi ({Source} {SourceId}): {Reason}; durum {Status}.",
                request.ReservationId is null ? "adisyon" : "konaklama",
                request.CheckId ?? request.ReservationId,
                CentralApiException.Describe(exception),
                request.Status);
            return;
        }

        Apply(request, document, now);
    }

    /// <summary>
    /// A stay is invoiced once the guest has left, no check of the stay is
    /// still open, no deposit is left over, and there is something to invoice.
    /// </summary>
    private async Task<bool> StayReadyAsync(
        EDocumentRequest request, Guid reservationId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var status = await db.Reservations.AsNoTracking()
            .Where(x => x.Id == reservationId)
            .Select(x => x.Status)
            .SingleAsync(cancellationToken);
        // Only the reservation's status is read here; a stay with no check-out yet just changes
        // its message and keeps its current next attempt time.
        if (status is ReservationStatus.Reserved or ReservationStatus.CheckedIn)
        {
            // Not checked out yet.
            Wait(request, NotEndedMessage, now, null);
            return false;
        }

        var checks = await db.Checks.AsNoTracking()
            .Where(x => x.ReservationId == reservationId)
            .Select(x => new { x.Status, x.GrandTotalKurus })
            .ToListAsync(cancellationToken);

        if (checks.Any(x => CafeEndpoints.ActiveCheckStatuses.Contains(x.Status)))
        {
            // A check of the stay is still open.
            Wait(request, StayOpenMessage, now, StayWaitInterval);
            return false;
        }

        var deposits = await RoomDeposits.TotalsAsync(reservationId, db, cancellationToken);
        // A leftover deposit blocks only while above zero; zero or less lets the stay go on.
        if (deposits.RemainingKurus > 0)
        {
            Wait(request, LeftoverDepositMessage, now, StayWaitInterval);
            return false;
        }

        // No closed check with a positive total: there is nothing to invoice.
        if (!checks.Any(x => x.Status == CheckStatus.Closed && x.GrandTotalKurus > 0))
        {
            Reject(request, NothingToInvoiceMessage, now);
            return false;
        }

        return true;
    }

    private static void Wait(EDocumentRequest request, string message, DateTimeOffset now, TimeSpan? next)
    {
        // UpdatedAt moves only when the message changes, so the five-minute rechecks of a waiting
        // stay leave it alone.
        if (request.Message != message)
        {
            request.Message = message;
            request.UpdatedAt = now;
        }

        if (next is { } delay)
        {
            request.NextAttemptAt = now + delay;
        }
    }

    /// <summary>
    /// Asks the cloud about a request queued at the integrator, or has it retried.
    /// A document the cloud no longer knows is submitted again under a new
    /// submission id.
    /// </summary>
    private async Task PollAsync(EDocumentRequest request, DateTimeOffset now, bool retry, CancellationToken cancellationToken)
    {
        var secret = await credentials.ReadAsync(request.BusinessId, cancellationToken);
        // Without a secret or a document id the request stays queued and is asked again in a
        // minute, with no backoff.
        if (string.IsNullOrWhiteSpace(secret) || request.CentralDocumentId is not { } documentId)
        {
            request.NextAttemptAt = now + QueuedPollInterval;
            return;
        }

        try
        {
            var document = retry
                ? await central.RetryEDocumentAsync(secret, documentId, cancellationToken)
                : await central.GetEDocumentAsync(secret, documentId, cancellationToken);
            Apply(request, document, now);
        }
        catch (CentralApiException exception) when (exception.ErrorCode == "e_document_not_found")
        {
            // A fresh submission id, so the cloud treats the resend as new rather than matching
            // the document it lost; Postpone then uses the backoff from the attempts so far.
            request.Status = EDocumentRequestStatus.Waiting;
            request.SubmissionId = Guid.CreateVersion7();
            request.CentralDocumentId = null;
            request.Kind = null;
            Postpone(request, OfflineMessage, now);
        }
        catch (CentralApiException exception)
        {
            request.NextAttemptAt = now + QueuedPollInterval;
            logger.LogInformation("Merkezdeki fatura sorulamadı ({Reason}); bir dakika sonra yeniden sorulacak.",
                CentralApiException.Describe(exception));
        }
    }

    internal static void Apply(EDocumentRequest request, CentralEDocumentResponse document, DateTimeOffset now)
    {
        request.CentralDocumentId = document.Id;
        request.Kind = document.Kind;
        request.UpdatedAt = now;

        // A non-empty number is what makes a document issued, whatever its reported status.
        if (document.Number is { Length: > 0 } number)
        {
            request.Status = EDocumentRequestStatus.Issued;
            request.Number = number;
            // Issue time is local now, not the cloud's; Replace takes the cloud's time instead.
            request.IssuedAt = now;
            request.Message = null;
            ForgetBuyerDetails(request);
            return;
        }

        if (document.Status == "Failed")
        {
            Reject(request, document.LastError ?? "Entegratör faturayı reddetti.", now);
            return;
        }

        request.Status = EDocumentRequestStatus.Queued;
        // The integrator's last error is shown while queued, but the poll still runs every minute.
        request.Message = document.LastError ?? QueuedMessage;
        request.NextAttemptAt = now + QueuedPollInterval;
    }

    /// <summary>
    /// Decides whether a refusal from the cloud is worth another try or has
    /// definitively failed.
    /// </summary>
    internal static void Classify(EDocumentRequest request, CentralApiException exception, DateTimeOffset now)
    {
        switch (exception.StatusCode)
        {
            // Unreachable or timed out.
            case null:
                Postpone(request, OfflineMessage, now);
                return;

            // The cloud refused the request outright; an older cloud does not
            // know stay invoices yet.
            case System.Net.HttpStatusCode.BadRequest:
                // Only stay requests with this code wait an hour for the cloud to update; the same
                // code on a check is rejected.
                if (request.ReservationId is not null && exception.ErrorCode == "invalid_e_document")
                {
                    Postpone(request, OldCentralStayMessage, now, OldCentralRetry);
                    return;
                }

                Reject(request, exception.Message, now);
                return;

            // The server's credentials were not accepted; needs the merchant
            // (Ayarlar > Bulut bağlantısı).
            case System.Net.HttpStatusCode.Unauthorized:
            case System.Net.HttpStatusCode.Forbidden:
                Postpone(request, CredentialRejectedMessage, now);
                return;

            // No such route: an older cloud that cannot issue from the till yet.
            case System.Net.HttpStatusCode.NotFound when exception.ErrorCode is null:
                Postpone(request, OldCentralMessage, now, OldCentralRetry);
                return;

            // A check can be invoiced exactly once, so a retry whose original
            // worked — the answer was lost on the way back — lands here.
            case System.Net.HttpStatusCode.Conflict
                when exception.ErrorCode == "check_already_invoiced":
                Reject(request, exception.Message, now);
                return;

            // The invoice itself was refused; asking again changes nothing.
            case System.Net.HttpStatusCode.UnprocessableEntity
                when exception.ErrorCode != "e_document_credentials":
                Reject(request, exception.Message, now);
                return;

            // Everything else waits for the next attempt with the cloud's message.
            default:
                Postpone(request, exception.Message, now);
                return;
        }
    }

    private static void Postpone(EDocumentRequest request, string message, DateTimeOffset now, TimeSpan? delay = null)
    {
        request.Status = EDocumentRequestStatus.Waiting;
        request.Message = message;
        // Without an explicit delay the backoff comes from the attempts: at two attempts the next
        // try is two minutes later.
        request.NextAttemptAt = now + (delay ?? RetryDelay(request.Attempts));
        request.UpdatedAt = now;
    }

    private static void Reject(EDocumentRequest request, string message, DateTimeOffset now)
    {
        request.Status = EDocumentRequestStatus.Rejected;
        request.Message = message;
        request.UpdatedAt = now;
    }

    private static void Remember(CloudConnection connection, bool ready, string? message, DateTimeOffset now)
    {
        connection.EDocumentsReady = ready;
        // Messages over 300 characters are cut to the first 300 before they are stored.
        connection.EDocumentsMessage = message?.Length > 300 ? message[..300] : message;
        connection.EDocumentsCheckedAt = now;
        connection.UpdatedAt = now;
    }
}
