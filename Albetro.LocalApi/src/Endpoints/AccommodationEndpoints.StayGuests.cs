/*
 * Serves the reception and management endpoints for the people staying under a reservation, and
 * builds the stay view of an e-document request. Every handler first passes GuardAsync with a
 * permission and returns its failure unchanged. SetGuestsAsync is the main write path. It
 * validates the request, takes the room lock, replays a repeated command id from the audit log,
 * and checks the version, status and head count. It then pairs incoming guests with existing rows
 * through MatchGuests, replaces them, notifies the authority for a stay in progress, bumps the
 * version and saves once. StayFactsAsync supplies room numbers and closed-check totals to
 * StayRequestResponse.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Builds the 409 returned when a stay's invoice request blocks an edit. When the request is
    /// Issued, the message quotes the invoice number and upper-cases the first letter of action
    /// with Turkish, so action must be non-empty on that path. Any other status gets the queued
    /// wording with action appended as given.
    /// </summary>
    private static IResult StayRequestLocked(EDocumentRequest request, string action) =>
        Microsoft.AspNetCore.Http.Results.Conflict(new
        {
            message = request.Status is EDocumentRequestStatus.Issued
                ? $"Bu konaklamanın faturası kesildi: {request.Number}. {char.ToUpper(action[0], Turkish)}{action[1..]}."
                : "Bu konaklamanın faturası merkezde sırada; " + action + ".",
            code = "e_document_request_locked",
        });

    private static async Task<StayEDocumentRequestResponse> StayRequestResponseAsync(
        EDocumentRequest request,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // SingleAsync throws if the reservation behind the request no longer exists; no business
        // filter is applied here.
        var reservation = await db.Reservations.AsNoTracking()
            .SingleAsync(x => x.Id == request.ReservationId, cancellationToken);
        // Reuses the batch lookup with a one-element list, so one stay and many stays share the
        // same room and total rules.
        var (rooms, totals) = await StayFactsAsync([reservation], db, cancellationToken);
        return StayRequestResponse(request, reservation, rooms, totals, withBuyer: true);
    }

    /// <summary>
    /// The two queries run one after the other, left to right, because each awaits before the next
    /// starts, which keeps the single DbContext from running operations concurrently. A reservation
    /// with no closed checks is simply absent from Totals.
    /// </summary>
    private static async Task<(Dictionary<Guid, string> Rooms, Dictionary<Guid, long> Totals)> StayFactsAsync(
        IReadOnlyCollection<Reservation> reservations,
        AlbetroDbContext db,
        CancellationToken cancellationToken) =>
        (
            await db.Rooms.AsNoTracking()
                .Where(x => reservations.Select(r => r.RoomId).Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Number, cancellationToken),
            // The stay's total is what its closed checks came to, the amount an invoice covers.
            await db.Checks.AsNoTracking()
                .Where(x => x.ReservationId != null && reservations.Select(r => r.Id).Contains(x.ReservationId.Value)
                    && x.Status == CheckStatus.Closed)
                .GroupBy(x => x.ReservationId!.Value)
                .Select(group => new { ReservationId = group.Key, Total = group.Sum(x => x.GrandTotalKurus) })
                .ToDictionaryAsync(x => x.ReservationId, x => x.Total, cancellationToken));

    /// <summary>
    /// Flattens a request and its reservation into the response. A missing room becomes an empty
    /// string, and a missing total becomes 0. The buyer counts as a company when the masked tax id
    /// has CompanyTaxIdLength characters. NextAttemptAt is exposed only while the request is
    /// Waiting or Queued, and buyer details only when withBuyer is true.
    /// </summary>
    private static StayEDocumentRequestResponse StayRequestResponse(
        EDocumentRequest request,
        Reservation reservation,
        IReadOnlyDictionary<Guid, string> rooms,
        IReadOnlyDictionary<Guid, long> totals,
        bool withBuyer) => new(
            request.Id,
            reservation.Id,
            rooms.GetValueOrDefault(reservation.RoomId) ?? string.Empty,
            reservation.GuestName,
            reservation.Status,
            reservation.ArrivalDate,
            reservation.DepartureDate,
            reservation.CheckedOutAt,
            totals.GetValueOrDefault(reservation.Id),
            request.Status,
            EDocumentEndpoints.BuyerDisplayName(request),
            request.BuyerMaskedTaxId,
            request.BuyerMaskedTaxId.Length == CompanyTaxIdLength,
            request.BuyerIsEInvoiceUser,
            request.Kind,
            request.Number,
            request.Message,
            request.Attempts,
            request.Status is EDocumentRequestStatus.Waiting or EDocumentRequestStatus.Queued ? request.NextAttemptAt : null,
            request.RequestedBy,
            request.CreatedAt,
            request.IssuedAt,
            withBuyer ? EDocumentEndpoints.BuyerDetails(request) : null);

    private static async Task<IResult> GetGuestsAsync(
        Guid businessId,
        Guid reservationId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (failure, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (failure is not null)
            return failure;

        // Filtering on BusinessId as well as the id makes another business's reservation answer
        // 404, not its guests.
        var reservation = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null)
            return Microsoft.AspNetCore.Http.Results.NotFound();

        return Microsoft.AspNetCore.Http.Results.Ok(await GuestsResponseAsync(reservation, db, cancellationToken));
    }

    private static async Task<IResult> SetGuestsAsync(
        Guid businessId,
        Guid reservationId,
        UpdateReservationGuestsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (failure, session) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (failure is not null)
            return failure;

        // All field errors are gathered into one dictionary, so a single ValidationProblem reports
        // every problem at once.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
            errors["commandId"] = ["commandId zorunludur."];
        if (request.ExpectedVersion < 1)
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        // The business's own date is passed in so Normalize can judge dates against it; Normalize
        // may also return null, which is treated as a validation failure even if it recorded no
        // error.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var guests = GuestIdentity.Normalize(request.Guests, today, errors);
        if (errors.Count > 0 || guests is null)
            return Microsoft.AspNetCore.Http.Results.ValidationProblem(errors);

        // A rooms-only snapshot resolves the room; the room guard then re-reads the reservation
        // under the locks, so a merge or a move between these reads is caught.
        var reservation = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null)
            return Microsoft.AspNetCore.Http.Results.NotFound();

        // The lock is keyed on the room read from the snapshot above; the body re-reads the
        // reservation, so the checks below see the state held under the lock.
        return await LockedAsync(db, [reservation.RoomId], cancellationToken, async () =>
        {
            // A command id already audited as guests_updated is answered with the reservation's
            // current guests instead of being applied twice, so a client retry is idempotent.
            var replay = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.guests_updated", cancellationToken);
            if (replay is { } replayId)
            {
                var replayed = await db.Reservations.AsNoTracking().SingleAsync(x => x.Id == replayId, cancellationToken);
                return Microsoft.AspNetCore.Http.Results.Ok(await GuestsResponseAsync(replayed, db, cancellationToken));
            }

            var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            // Optimistic concurrency: a stale ExpectedVersion returns the current reservation
            // through Changed, without touching guests.
            if (reservation.Version != request.ExpectedVersion)
                return Changed("Rezervasyon", await ToResponseAsync(reservation.Id, db, cancellationToken));
            if (reservation.Status is not (ReservationStatus.Reserved or ReservationStatus.CheckedIn))
                return Microsoft.AspNetCore.Http.Results.Conflict(new
                {
                    message = "Kapanmış rezervasyonun konaklayanları değiştirilemez.",
                });
            // Fewer guests than adults plus children is allowed as partial capture, but not more.
            // For example, 2 adults and 1 child give 3, so a list of 4 is refused.
            var expected = reservation.Adults + reservation.Children;
            if (guests.Count > expected)
                return Microsoft.AspNetCore.Http.Results.Conflict(new
                {
                    message = $"Konaklayan sayısı rezervasyondaki kişi sayısından ({expected}) fazla olamaz. " +
                              "Önce kişi sayısını değiştirin.",
                });

            var staying = reservation.Status == ReservationStatus.CheckedIn;
            // Guest rows are locked before they are read, so the existing list and the
            // notification state checked below cannot shift during the replacement.
            await KbsNotifications.LockReservationGuestsAsync(db, reservation.Id, cancellationToken);
            var existing = await db.ReservationGuests.Where(x => x.ReservationId == reservation.Id).ToListAsync(cancellationToken);
            var rows = MatchGuests(existing, guests);
            if (staying)
            {
                // An identity already notified to the authority cannot be dropped from the list;
                // adding a person or correcting an identity without changing the count stays open.
                var lost = existing.Except(rows.OfType<ReservationGuest>()).Select(x => x.Id).ToList();
                // Removal is refused only when at least one lost row was already notified; losing
                // rows that were never notified is allowed.
                if (lost.Count > 0 && (await KbsNotifications.NotifiedGuestsAsync(db, lost, cancellationToken)).Count > 0)
                    return Microsoft.AspNetCore.Http.Results.Conflict(new
                    {
                        message = "Kimliği kolluğa bildirilen konaklayan listeden çıkarılamaz; " +
                                  "kişi sayısını değiştirmeden kimliği düzeltebilirsiniz.",
                    });
            }
            // added and changed come back from the replacement and are used only for the
            // notification below.
            var (added, changed) = await ReplaceGuestsAsync(db, reservation, existing, rows, guests, cancellationToken);
            // The authority is told only about a stay in progress, after rows are replaced so the
            // added and changed ids are final.
            if (staying)
                await KbsNotifications.GuestsChangedAsync(db, reservation, added, changed, DateTimeOffset.UtcNow, cancellationToken);

            // The version is bumped on every applied change, so a client holding the old version
            // gets Changed on its next write.
            reservation.Version++;
            // The audit entry is keyed by CommandId, which is what the replay lookup above finds.
            // It records the list size, how many identities are complete and the head count.
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.guests_updated", nameof(Reservation), reservation.Id,
                new { count = guests.Count, complete = guests.Count(GuestIdentity.IsComplete), expected });
            // One save commits the guest rows, any notification, the version and the audit
            // together.
            await db.SaveChangesAsync(cancellationToken);
            return Microsoft.AspNetCore.Http.Results.Ok(await GuestsResponseAsync(reservation, db, cancellationToken));
        });
    }

    /// <summary>
    /// Tells reception whether a guest with this document is staying in a room now: that room's
    /// number, or 204 when nobody holds the document. The reservation being edited is left out.
    /// </summary>
    private static async Task<IResult> CheckGuestDocumentAsync(
        Guid businessId,
        GuestDocumentCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (failure, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (failure is not null)
            return failure;

        // The document is compared in the form Normalize stores it.
        if (GuestIdentity.DocumentKey(request.DocumentType, request.DocumentNumber) is not { } key)
            return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["documentNumber"] = ["Belge türünü ve numarasını yazın."],
            });

        // Only guests not marked departed, on checked-in reservations of this business, count as
        // occupying a room. With several matches, the first room returned is used.
        var roomNumber = await (
                from guest in db.ReservationGuests.AsNoTracking()
                join reservation in db.Reservations.AsNoTracking() on guest.ReservationId equals reservation.Id
                join room in db.Rooms.AsNoTracking() on reservation.RoomId equals room.Id
                where guest.BusinessId == businessId && guest.DocumentType == key.Type && guest.DocumentNumber == key.Number
                    && guest.DepartedAt == null && reservation.Status == ReservationStatus.CheckedIn
                    && reservation.Id != request.ReservationId
                select room.Number)
            .FirstOrDefaultAsync(cancellationToken);
        return roomNumber is null
            ? Microsoft.AspNetCore.Http.Results.NoContent()
            : Microsoft.AspNetCore.Http.Results.Ok(new GuestDocumentCheckResponse(roomNumber));
    }

    private static async Task<IResult> SetGuestIdentityAsync(
        Guid businessId,
        GuestIdentitySettingsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Changing this setting needs Management rather than Reception.
        var (failure, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (failure is not null)
            return failure;

        if (request.CommandId == Guid.Empty)
            return Microsoft.AspNetCore.Http.Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });

        var settings = await db.BusinessSettings.SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        if (settings is null)
        {
            // A business without a settings row gets one created. It is saved below even when
            // Required matches the default and nothing else changes.
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }

        // Switching identity capture off is blocked while identity notification is enabled;
        // switching it on is never blocked here.
        if (!request.Required && await KbsNotifications.EnabledAsync(db, businessId, cancellationToken))
            return Microsoft.AspNetCore.Http.Results.Conflict(new
            {
                message = "Kimlik bildirimi açıkken girişte kimlik kapatılamaz; önce kimlik bildirimini kapatın.",
                code = "kbs_enabled",
            });

        // The audit entry is written only on an actual change, so resending the same value leaves
        // no entry.
        if (settings.GuestIdentityRequired != request.Required)
        {
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "accommodation.guest_identity_updated", nameof(BusinessSettings), settings.Id,
                new { from = settings.GuestIdentityRequired, to = request.Required });
            settings.GuestIdentityRequired = request.Required;
        }
        await db.SaveChangesAsync(cancellationToken);
        // The response also reports GuestIdentity.RetentionDays alongside the stored flag.
        return Microsoft.AspNetCore.Http.Results.Ok(new GuestIdentitySettingsResponse(settings.GuestIdentityRequired, GuestIdentity.RetentionDays));
    }

    /// <summary>
    /// The check-in gate: a conflict carrying the missing-identity error code while fewer identities
    /// are complete than the reservation's head count.
    /// </summary>
    private static IResult? MissingIdentity(Reservation reservation, IReadOnlyCollection<ReservationGuest> guests)
    {
        // With 2 adults and 1 child, expected is 3. Two complete identities give a conflict
        // reading 3 and 2, and three or more give null. A head count of 0 never blocks.
        var expected = reservation.Adults + reservation.Children;
        var complete = guests.Count(GuestIdentity.IsComplete);
        return complete >= expected
            ? null
            : Microsoft.AspNetCore.Http.Results.Conflict(new
            {
                message = $"Konaklayanların kimliği eksik: {expected} kişiden {complete} kişinin kimliği girildi. " +
                          "Girişten önce kimlikleri girin.",
                code = GuestIdentityMissingError,
            });
    }

    /// <summary>
    /// Whether check-in requires the guests' identity capture (business setting; off when unset).
    /// </summary>
    internal static async Task<bool> GuestIdentityRequiredAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken) =>
        await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.GuestIdentityRequired)
            .SingleOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Keep row ids stable across edits: prefer the existing guest with the same document number,
    /// then fill in order, so a kolluk notification of an occupant stays attached to the right row.
    /// </summary>
    internal static List<ReservationGuest> MatchGuests(IReadOnlyCollection<ReservationGuest> existing, IReadOnlyList<ReservationGuest> guests)
    {
        // The pool is ordered by SortOrder, so the order fill below hands out leftover rows in
        // their stored order. Rows are removed from the pool as they are taken, so no row is
        // reused twice.
        var pool = existing.OrderBy(x => x.SortOrder).ToList();
        var matched = new ReservationGuest[guests.Count];
        for (var i = 0; i < guests.Count; i++)
        {
            var guest = guests[i];
            // Guests without a document number cannot match by document and wait for the order
            // fill.
            if (guest.DocumentNumber is null)
                continue;
            // A match needs both the type and the number to be equal. A duplicate document in the
            // incoming list finds its row already taken and falls through to the order fill.
            var row = pool.FirstOrDefault(x => x.DocumentType == guest.DocumentType && x.DocumentNumber == guest.DocumentNumber);
            if (row is not null)
            {
                matched[i] = row;
                pool.Remove(row);
            }
        }
        // Leftover rows fill the unmatched slots in order. For example, with existing A (doc X)
        // and B (doc Y) and incoming [Y, no document, Z], Y takes B, the second slot takes A, and
        // Z stays null.
        for (var i = 0; i < guests.Count && pool.Count > 0; i++)
            if (matched[i] is null)
            {
                matched[i] = pool[0];
                pool.RemoveAt(0);
            }
        // The list is as long as guests. Null entries mark guests that get no existing row, and
        // existing rows left in the pool are not returned.
        return matched.ToList();
    }
}
