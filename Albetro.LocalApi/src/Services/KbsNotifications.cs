/*
 * Queues, sends and tracks per-guest KBS notifications for businesses whose KBS connection is
 * enabled. The enqueue methods only add or change rows in the DbContext and leave the save to the
 * caller. SendDueAsync takes a batch of due Pending rows for each enabled connection the transport
 * supports, sends each one through SendOneAsync and stores each outcome with RecordAsync in its
 * own transaction. A guest's rows go strictly in creation order: a row is sent only once every
 * earlier unfinished row for that guest is finished. Unavailable results are retried later with
 * backoff, while Rejected results become Failed and are audited; the read methods summarise these
 * rows per guest and per reservation.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

public static class KbsNotifications
{
    /// <summary>
    /// SendDueAsync handles at most this many due rows per business in one run; the rest wait for a
    /// later run.
    /// </summary>
    public const int BatchSize = 50;
    /// <summary>
    /// Length limits that Clip applies to LastError, RemoteReference and RegisteredName before they
    /// are stored.
    /// </summary>
    const int MaxErrorLength = 500;
    const int MaxReferenceLength = 100;
    const int MaxRegisteredNameLength = 121;

    /// <summary>
    /// These messages become LastError on postponed rows, or the message of a failed connection
    /// test, so a person reading the status sees them.
    /// </summary>
    internal const string PasswordMissingMessage = "Kimlik bildirimi şifresi bu bilgisayarda kayıtlı değil; işletmenin web uygulamasında Odalar > Kimlik bildirimi'nden şifreyi yeniden yazın.";
    internal const string UnreachableMessage = "Kolluğun servisine ulaşılamadı; bağlantı gelince yeniden denenecek.";
    internal const string TestUnreachableMessage = "Kolluğun servisine ulaşılamadı; işletmedeki ana bilgisayarın internet bağlantısını denetleyip yeniden deneyin.";

    static readonly System.Globalization.CultureInfo Turkish = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// True when any connection row of the business is enabled. Of the enqueue methods, only
    /// EnqueueCheckInAsync checks this before adding rows.
    /// </summary>
    public static Task<bool> EnabledAsync(AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken)
    {
        return db.KbsConnections.AsNoTracking().AnyAsync(x => x.BusinessId == businessId && x.Enabled, cancellationToken);
    }

    /// <summary>
    /// The Key of the returned record is what a sent CheckIn stores as RecordKey, and its
    /// Fingerprint is compared later to detect identity edits; a null result means there is no
    /// record to send.
    /// </summary>
    public static KbsRecord? Describe(KbsSystem system, ReservationGuest guest)
    {
        return JandarmaKbs.Describe(guest);
    }

    public static async Task<KbsSendResult> TestAsync(
        IKbsTransport transport,
        KbsCredentials credentials,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        // A cancellation that did not come from the caller's token, such as a transport timeout,
        // becomes Unavailable. The caller's own cancellation still propagates. Other errors are
        // logged by exception type name only, so the exception message never reaches the log.
        try
        {
            return await transport.TestAsync(credentials, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return KbsSendResult.Unavailable(TestUnreachableMessage);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger?.LogWarning("Kimlik bildirimi bağlantısı denenemedi ({Error}).", error.GetType().Name);
            return KbsSendResult.Unavailable(TestUnreachableMessage);
        }
    }

    /// <summary>
    /// When guests is null, the reservation's guests are loaded from the database. Only guests
    /// whose identity is complete get a CheckIn row, and the rows are added in SortOrder order;
    /// nothing is queued when the business has no enabled connection.
    /// </summary>
    public static async Task EnqueueCheckInAsync(
        AlbetroDbContext db,
        Reservation reservation,
        IEnumerable<ReservationGuest>? guests,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (!await EnabledAsync(db, reservation.BusinessId, cancellationToken)) return;

        guests ??= await db.ReservationGuests.AsNoTracking()
            .Where(x => x.ReservationId == reservation.Id).ToListAsync(cancellationToken);
        foreach (var guest in guests.Where(GuestIdentity.IsComplete).OrderBy(x => x.SortOrder))
            Add(db, reservation.BusinessId, reservation.Id, guest.Id, KbsNotificationKind.CheckIn, now);
    }

    /// <summary>
    /// A CheckOut is queued only when the guest already has a CheckIn row of any status, so a guest
    /// who was never announced gets no departure notice.
    /// </summary>
    public static async Task EnqueueDepartureAsync(
        AlbetroDbContext db,
        Reservation reservation,
        Guid guestId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var opened = await db.KbsNotifications.AnyAsync(
            x => x.ReservationGuestId == guestId && x.Kind == KbsNotificationKind.CheckIn, cancellationToken);
        if (opened) Add(db, reservation.BusinessId, reservation.Id, guestId, KbsNotificationKind.CheckOut, now);
    }

    /// <summary>
    /// Each guest that has a CheckIn row and has not departed gets one CheckOut row.
    /// </summary>
    public static async Task EnqueueCheckOutAsync(
        AlbetroDbContext db,
        Reservation reservation,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var ids = await CheckedInGuestsAsync(db, reservation.Id, cancellationToken);
        foreach (var id in ids) Add(db, reservation.BusinessId, reservation.Id, id, KbsNotificationKind.CheckOut, now);
    }

    /// <summary>
    /// Each guest still checked in gets an Update, unless EnqueueUpdateAsync finds an unfinished
    /// row for that guest.
    /// </summary>
    public static async Task EnqueueRoomChangeAsync(
        AlbetroDbContext db,
        Reservation reservation,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var ids = await CheckedInGuestsAsync(db, reservation.Id, cancellationToken);
        foreach (var id in ids) await EnqueueUpdateAsync(db, reservation, id, now, cancellationToken);
    }

    /// <summary>
    /// Added guests go through the normal check-in path. For each changed guest, Failed rows are
    /// requeued. A departed guest stops there. Otherwise the current record is compared with the
    /// open record, and a mismatch queues a Cancel plus a new CheckIn. For example, if a surname is
    /// edited after a CheckIn was sent with fingerprint F1, Describe now yields F2 and Correct
    /// runs; a guest whose record is now null also differs.
    /// </summary>
    public static async Task GuestsChangedAsync(
        AlbetroDbContext db,
        Reservation reservation,
        IReadOnlyCollection<ReservationGuest> added,
        IReadOnlyCollection<ReservationGuest> changed,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (added.Count > 0)
            await EnqueueCheckInAsync(db, reservation, added, now, cancellationToken);
        if (changed.Count == 0) return;

        var ids = changed.Select(x => x.Id).ToList();
        // These rows are tracked on purpose, so the caller's save persists both the Requeue
        // changes and the Update rows that Correct removes.
        var notifications = await db.KbsNotifications.Where(x => ids.Contains(x.ReservationGuestId))
            .ToListAsync(cancellationToken);
        // SingleOrDefaultAsync throws when there is more than one row, so this expects at most one
        // connection per business; Jandarma is used when there is none.
        var system = await db.KbsConnections.AsNoTracking().Where(x => x.BusinessId == reservation.BusinessId)
            .Select(x => (KbsSystem?)x.System).SingleOrDefaultAsync(cancellationToken) ?? KbsSystem.Jandarma;
        foreach (var guest in changed)
        {
            var own = notifications.Where(x => x.ReservationGuestId == guest.Id).ToList();
            foreach (var failed in own.Where(x => x.Status == KbsNotificationStatus.Failed)) Requeue(failed, now);
            if (guest.DepartedAt is not null) continue;

            var open = OpenRecord(own);
            if (open is null || Describe(system, guest)?.Fingerprint == open.RecordFingerprint) continue;
            Correct(db, reservation.BusinessId, reservation.Id, guest.Id, own, now);
        }
    }

    /// <summary>
    /// Sent and Resolved are final. Pending and Failed still need work and keep a guest's lane
    /// blocked in SendDueAsync.
    /// </summary>
    internal static bool Done(KbsNotificationStatus status)
    {
        return status is KbsNotificationStatus.Sent or KbsNotificationStatus.Resolved;
    }

    /// <summary>
    /// Returns each distinct guest id that has at least one Sent or Resolved row.
    /// </summary>
    public static Task<List<Guid>> NotifiedGuestsAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> guestIds,
        CancellationToken cancellationToken)
    {
        return db.KbsNotifications.AsNoTracking()
            .Where(x => guestIds.Contains(x.ReservationGuestId)
                && (x.Status == KbsNotificationStatus.Sent || x.Status == KbsNotificationStatus.Resolved))
            .Select(x => x.ReservationGuestId).Distinct().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Takes PostgreSQL row locks on every guest of the reservation, in Id order so that concurrent
    /// lockers queue instead of deadlocking. FOR NO KEY UPDATE still lets foreign-key checks from
    /// inserted notification rows proceed. The locks last only as long as the caller's open
    /// transaction.
    /// </summary>
    internal static Task LockReservationGuestsAsync(AlbetroDbContext db, Guid reservationId, CancellationToken cancellationToken)
    {
        return db.Database.ExecuteSqlAsync($"""
SELECT "Id" FROM albetro.reservation_guests
WHERE "ReservationId" = {reservationId} ORDER BY "Id" FOR NO KEY UPDATE
""", cancellationToken);
    }

    /// <summary>
    /// Resetting Attempts restarts the backoff at one minute, and the row becomes due at once.
    /// </summary>
    internal static void Requeue(KbsNotification notification, DateTimeOffset now)
    {
        notification.Status = KbsNotificationStatus.Pending;
        notification.Attempts = 0;
        notification.NextAttemptAt = now;
        notification.LastError = null;
        notification.UpdatedAt = now;
    }

    /// <summary>
    /// The value of attempts selects a delay: 1 gives 1 minute, 2 gives 2, 3 gives 5, 4 gives 10,
    /// and any other value, including 0 or a negative number, gives 30 minutes.
    /// </summary>
    internal static TimeSpan RetryDelay(int attempts)
    {
        return TimeSpan.FromMinutes(attempts switch { 1 => 1, 2 => 2, 3 => 5, 4 => 10, _ => 30 });
    }

    /// <summary>
    /// Returns the number of rows accepted as Sent across all businesses in this run.
    /// </summary>
    public static async Task<int> SendDueAsync(
        AlbetroDbContext db,
        IKbsTransport transport,
        IKbsPasswordStore passwords,
        DateTimeOffset now,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        var connections = await db.KbsConnections.AsNoTracking().Where(x => x.Enabled)
            .ToListAsync(cancellationToken);
        var sent = 0;
        foreach (var connection in connections.Where(x => transport.Supports(x.System)))
        {
            var batch = await db.KbsNotifications.AsNoTracking()
                .Where(x => x.BusinessId == connection.BusinessId && x.Status == KbsNotificationStatus.Pending
                    && x.NextAttemptAt <= now)
                .OrderBy(x => x.CreatedAt)
                .Take(BatchSize).ToListAsync(cancellationToken);
            // The database query orders by CreatedAt only. Sorting again by CreatedAt and then Id
            // gives rows created in the same instant a fixed order, which must match the lane
            // order built below.
            var due = batch.OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).ToList();
            if (due.Count == 0) continue;

            // Without a stored password, the whole due batch of this business is postponed with
            // the password-missing message and nothing is sent.
            var password = await passwords.ReadAsync(connection.BusinessId, cancellationToken);
            if (string.IsNullOrEmpty(password))
            {
                await PostponeAsync(db, due, PasswordMissingMessage, now, cancellationToken);
                continue;
            }
            var credentials = new KbsCredentials(connection.System, connection.FacilityCode, connection.UserName, password);

            // Lanes hold every unfinished row of the batch's guests, including Failed rows and
            // Pending rows that are not yet due, even those outside the batch. For example, a
            // guest with a Failed CheckIn from 10:00 and a due CheckOut from 11:00 has the CheckIn
            // at the head of the lane, so the CheckOut waits.
            var guestIds = due.Select(x => x.ReservationGuestId).Distinct().ToList();
            var unfinished = await db.KbsNotifications.AsNoTracking()
                .Where(x => guestIds.Contains(x.ReservationGuestId)
                    && x.Status != KbsNotificationStatus.Sent && x.Status != KbsNotificationStatus.Resolved)
                .Select(x => new { x.Id, x.ReservationGuestId, x.CreatedAt })
                .ToListAsync(cancellationToken);
            var lanes = unfinished.GroupBy(x => x.ReservationGuestId)
                .ToDictionary(x => x.Key, x => new Queue<Guid>(x.OrderBy(y => y.CreatedAt).ThenBy(y => y.Id).Select(y => y.Id)));

            for (var index = 0; index < due.Count; index++)
            {
                var notification = due[index];
                // A row goes out only when it heads its guest's lane. A lane that is missing or
                // empty means the row became final after the batch was read.
                if (!lanes.TryGetValue(notification.ReservationGuestId, out var lane) || lane.Count == 0 || lane.Peek() != notification.Id) continue;

                var (result, record) = await SendOneAsync(db, transport, credentials, notification,
                    logger, cancellationToken);
                await RecordAsync(db, connection.System, notification, result, record, now, logger, cancellationToken);
                if (result.Outcome == KbsSendOutcome.Sent)
                {
                    // Dequeuing lets the next row of the same guest go out later in this same
                    // loop.
                    lane.Dequeue();
                    sent++;
                    continue;
                }
                // After a Rejected or Unavailable result, the guest's later rows are held back for
                // this run.
                lane.Clear();
                // The service counts as unreachable for this business, so every remaining row of
                // the batch is postponed with the same message and the loop moves to the next
                // business. Rows before index were already handled.
                if (result.Outcome == KbsSendOutcome.Unavailable)
                {
                    await PostponeAsync(db, due.Skip(index + 1).ToList(),
                        result.Message ?? UnreachableMessage, now, cancellationToken);
                    break;
                }
            }
        }
        return sent;
    }

    /// <summary>
    /// Builds one KbsGuestNotice and calls the transport. A CheckIn with an incomplete or purged
    /// identity, or with no record, is Rejected without any call, and the message depends on
    /// whether IdentityPurgedAt is set. Other kinds carry the key of the open record, falling back
    /// to the key of the guest's current record.
    /// </summary>
    static async Task<(KbsSendResult Result, KbsRecord? Record)> SendOneAsync(
        AlbetroDbContext db,
        IKbsTransport transport,
        KbsCredentials credentials,
        KbsNotification notification,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        var guest = await db.ReservationGuests.AsNoTracking()
            .SingleAsync(x => x.Id == notification.ReservationGuestId, cancellationToken);
        var own = await db.KbsNotifications.AsNoTracking()
            .Where(x => x.ReservationGuestId == guest.Id)
            .ToListAsync(cancellationToken);
        var record = Describe(credentials.System, guest);
        string? recordKey = null;
        if (notification.Kind == KbsNotificationKind.CheckIn)
        {
            if (!GuestIdentity.IsComplete(guest) || record is null)
                return (KbsSendResult.Rejected(guest.IdentityPurgedAt is null
                    ? "Kişinin kimliği eksik; konaklayanları düzenleyip kimliği tamamlayın."
                    : "Kimlik ayrıntıları saklama süresi dolduğu için silindi."), null);
        }
        else recordKey = OpenRecord(own)?.RecordKey ?? record?.Key;

        var reservation = await db.Reservations.AsNoTracking()
            .SingleAsync(x => x.Id == notification.ReservationId, cancellationToken);
        var roomNumber = await db.Rooms.AsNoTracking()
            .Where(x => x.Id == reservation.RoomId).Select(x => x.Number).SingleAsync(cancellationToken);
        // Arrival is the CreatedAt of the guest's earliest CheckIn row. When the guest has none,
        // it is this row's own CreatedAt.
        var arrival = own.Where(x => x.Kind == KbsNotificationKind.CheckIn).Min(x => (DateTimeOffset?)x.CreatedAt)
            ?? notification.CreatedAt;
        // Only CheckOut and Cancel carry an exit time. A CheckOut prefers the guest's departure,
        // then the reservation's check-out, then the row's creation time.
        var exitedAt = notification.Kind switch
        {
            KbsNotificationKind.CheckOut => guest.DepartedAt ?? reservation.CheckedOutAt ?? notification.CreatedAt,
            KbsNotificationKind.Cancel => notification.CreatedAt,
            _ => (DateTimeOffset?)null
        };
        var notice = new KbsGuestNotice(notification.Id, notification.Kind, guest, roomNumber, arrival,
            exitedAt, recordKey);
        try
        {
            var result = await transport.SendAsync(credentials, notice, cancellationToken);
            // The record is passed back only for CheckIn, because only a sent CheckIn stores a key
            // and fingerprint.
            return (result, notification.Kind == KbsNotificationKind.CheckIn ? record : null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (KbsSendResult.Unavailable(UnreachableMessage), null);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger?.LogWarning("Kimlik bildirimi gönderilemedi ({Error}); yeniden denenecek. Bildirim: {NotificationId}",
                error.GetType().Name, notification.Id);
            return (KbsSendResult.Unavailable(UnreachableMessage), null);
        }
    }

    /// <summary>
    /// The execution strategy may rerun the whole block, so the change tracker is cleared first and
    /// each run starts from fresh rows. Locking the guest row serialises this write with
    /// LockReservationGuestsAsync callers. When the row was deleted meanwhile, nothing is saved; if
    /// that row was a sent CheckIn, a warning is logged because the remote record is left open.
    /// </summary>
    static async Task RecordAsync(
        AlbetroDbContext db,
        KbsSystem system,
        KbsNotification sent,
        KbsSendResult result,
        KbsRecord? record,
        DateTimeOffset now,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            db.ChangeTracker.Clear();
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            await db.Database.ExecuteSqlAsync($"""
SELECT "Id" FROM albetro.reservation_guests WHERE "Id" = {sent.ReservationGuestId} FOR NO KEY UPDATE
""", cancellationToken);
            var own = await db.KbsNotifications.Where(x => x.ReservationGuestId == sent.ReservationGuestId)
                .ToListAsync(cancellationToken);
            var notification = own.SingleOrDefault(x => x.Id == sent.Id);
            if (notification is null)
            {
                if (result.Outcome == KbsSendOutcome.Sent && sent.Kind == KbsNotificationKind.CheckIn)
                    logger?.LogWarning(
                        "Kolluğa girişi giden kişi bu arada listeden çıkarıldı; kollukta açık kaydı kaldı. Bildirim: {NotificationId}",
                        sent.Id);
                return;
            }

            Apply(db, notification, result, now);
            if (result.Outcome == KbsSendOutcome.Sent)
            {
                if (notification.Kind == KbsNotificationKind.CheckIn && record is not null)
                {
                    notification.RecordKey = record.Key;
                    notification.RecordFingerprint = record.Fingerprint;
                    var guest = await db.ReservationGuests.AsNoTracking()
                        .SingleOrDefaultAsync(x => x.Id == notification.ReservationGuestId, cancellationToken);
                    // RegisteredName is kept only when the name returned by the service differs
                    // from the guest's name under NameKey; matching names store null.
                    notification.RegisteredName = guest is not null
                        && result.RegisteredName is { } registered && !SameName(registered, guest.FirstName, guest.LastName)
                        ? Clip(registered, MaxRegisteredNameLength) : null;
                    // The guest may have been edited while the send was in flight. When the
                    // current record no longer matches what was sent, Correct queues a Cancel and
                    // a new CheckIn.
                    if (guest is not null && Describe(system, guest)?.Fingerprint != record.Fingerprint)
                        Correct(db, notification.BusinessId, notification.ReservationId, guest.Id, own, now);
                }
                else if (notification.Kind is KbsNotificationKind.CheckOut or KbsNotificationKind.Cancel)
                {
                    // A sent CheckOut or Cancel closes the remote record, so keys are cleared on
                    // all of the guest's rows and OpenRecord then finds none.
                    foreach (var opened in own.Where(x => x.RecordKey is not null))
                    {
                        opened.RecordKey = null;
                        opened.RecordFingerprint = null;
                        opened.UpdatedAt = now;
                    }
                }
            }
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        });
    }

    /// <summary>
    /// Sent and Rejected both count an attempt and record the outcome. A rejection becomes Failed
    /// and writes a kbs.notification_failed audit entry. Every other outcome goes to Postpone,
    /// which leaves the status unchanged and only moves NextAttemptAt.
    /// </summary>
    static void Apply(AlbetroDbContext db, KbsNotification notification, KbsSendResult result, DateTimeOffset now)
    {
        switch (result.Outcome)
        {
            case KbsSendOutcome.Sent:
                notification.Attempts++;
                notification.Status = KbsNotificationStatus.Sent;
                notification.SentAt = now;
                notification.LastError = null;
                notification.RemoteReference = Clip(result.Reference, MaxReferenceLength);
                notification.UpdatedAt = now;
                break;
            case KbsSendOutcome.Rejected:
                notification.Attempts++;
                notification.Status = KbsNotificationStatus.Failed;
                notification.LastError = Clip(result.Message, MaxErrorLength) ?? "Kolluk bildirimi kabul etmedi.";
                notification.UpdatedAt = now;
                CafeEndpoints.AddAudit(db, notification.BusinessId, Guid.CreateVersion7(), "kbs.notification_failed",
                    "KbsNotification", notification.Id,
                    new { notification.ReservationId, Kind = notification.Kind.ToString(), notification.LastError });
                break;
            default:
                Postpone(notification, result.Message ?? UnreachableMessage, now);
                break;
        }
    }

    /// <summary>
    /// The change tracker is cleared and only rows that are still Pending are reloaded and changed,
    /// so rows that another writer finished meanwhile are not overwritten. The changes are saved at
    /// once.
    /// </summary>
    static async Task PostponeAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<KbsNotification> notifications,
        string message,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        if (notifications.Count == 0) return;
        var ids = notifications.Select(x => x.Id).ToList();
        db.ChangeTracker.Clear();
        var current = await db.KbsNotifications.Where(x => ids.Contains(x.Id) && x.Status == KbsNotificationStatus.Pending)
            .ToListAsync(cancellationToken);
        foreach (var notification in current) Postpone(notification, message, now);
        await db.SaveChangesAsync(cancellationToken);
    }

    static void Postpone(KbsNotification notification, string message, DateTimeOffset now)
    {
        // Attempts is incremented before the delay is chosen, so the first postponement waits 1
        // minute. For example, going from 2 to 3 attempts schedules the row 5 minutes after now.
        notification.Attempts++;
        notification.LastError = Clip(message, MaxErrorLength);
        notification.NextAttemptAt = now + RetryDelay(notification.Attempts);
        notification.UpdatedAt = now;
    }

    /// <summary>
    /// Keyed by guest id, and only for guests that have rows. A guest's current row is its earliest
    /// unfinished row, or its latest row when all are final. LastError is hidden once that row is
    /// final. The registered name is reported only for a guest present in guests whose current name
    /// differs from the name the service registered.
    /// </summary>
    public static async Task<Dictionary<Guid, KbsGuestStatusResponse>> GuestStatusesAsync(
        AlbetroDbContext db,
        Guid reservationId,
        IReadOnlyCollection<ReservationGuest> guests,
        CancellationToken cancellationToken)
    {
        var guestsById = guests.ToDictionary(x => x.Id);
        var notifications = await db.KbsNotifications.AsNoTracking()
            .Where(x => x.ReservationId == reservationId)
            .ToListAsync(cancellationToken);
        return notifications.GroupBy(x => x.ReservationGuestId).ToDictionary(x => x.Key, x =>
        {
            var own = x.OrderBy(y => y.CreatedAt).ThenBy(y => y.Id).ToList();
            var current = own.FirstOrDefault(y => !Done(y.Status)) ?? own[^1];
            var linked = own.LastOrDefault(y => y.Kind == KbsNotificationKind.CheckIn && y.Status == KbsNotificationStatus.Sent);
            var linkedName = linked?.RegisteredName;
            if (linkedName is not null
                && (!guestsById.TryGetValue(x.Key, out var guest) || SameName(linkedName, guest.FirstName, guest.LastName)))
                linkedName = null;
            return new KbsGuestStatusResponse(current.Id, current.Kind.ToString(), current.Status.ToString(),
                Done(current.Status) ? null : current.LastError, current.SentAt, linkedName);
        });
    }

    public static Task<int> FailedCountAsync(AlbetroDbContext db, Guid businessId, CancellationToken cancellationToken)
    {
        return db.KbsNotifications.AsNoTracking()
            .CountAsync(x => x.BusinessId == businessId && x.Status == KbsNotificationStatus.Failed, cancellationToken);
    }

    /// <summary>
    /// Counts are grouped in the database. Reservations without any rows are absent from the result
    /// rather than mapped to zeros.
    /// </summary>
    public static async Task<Dictionary<Guid, (int Pending, int Failed, int Done)>> CountsAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> reservationIds,
        CancellationToken cancellationToken)
    {
        var rows = await db.KbsNotifications.AsNoTracking()
            .Where(x => reservationIds.Contains(x.ReservationId))
            .GroupBy(x => new { x.ReservationId, x.Status })
            .Select(x => new { x.Key.ReservationId, x.Key.Status, Count = x.Count() })
            .ToListAsync(cancellationToken);
        return rows.GroupBy(x => x.ReservationId).ToDictionary(x => x.Key,
            x => (x.Where(y => y.Status == KbsNotificationStatus.Pending).Sum(y => y.Count),
                  x.Where(y => y.Status == KbsNotificationStatus.Failed).Sum(y => y.Count),
                  x.Where(y => Done(y.Status)).Sum(y => y.Count)));
    }

    /// <summary>
    /// Only adds the row to the context; Status, Attempts and Id are left to the entity. The new
    /// row is due immediately.
    /// </summary>
    static void Add(AlbetroDbContext db, Guid businessId, Guid reservationId, Guid guestId,
        KbsNotificationKind kind, DateTimeOffset now)
    {
        db.KbsNotifications.Add(new KbsNotification
        {
            BusinessId = businessId, ReservationId = reservationId, ReservationGuestId = guestId,
            Kind = kind, NextAttemptAt = now, CreatedAt = now, UpdatedAt = now
        });
    }

    /// <summary>
    /// When an unfinished Cancel already exists, a correction is already under way and nothing is
    /// added. Otherwise, unfinished Update rows are dropped as superseded, and a Cancel and a fresh
    /// CheckIn are added with the same timestamp.
    /// </summary>
    static void Correct(AlbetroDbContext db, Guid businessId, Guid reservationId, Guid guestId,
        IReadOnlyCollection<KbsNotification> own, DateTimeOffset now)
    {
        var active = own.Where(x => !Done(x.Status)).ToList();
        if (active.Any(x => x.Kind == KbsNotificationKind.Cancel)) return;
        db.KbsNotifications.RemoveRange(active.Where(x => x.Kind == KbsNotificationKind.Update));
        Add(db, businessId, reservationId, guestId, KbsNotificationKind.Cancel, now);
        Add(db, businessId, reservationId, guestId, KbsNotificationKind.CheckIn, now);
    }

    /// <summary>
    /// Returns the latest sent CheckIn that still holds a key, or null once a sent CheckOut or
    /// Cancel has cleared the keys.
    /// </summary>
    static KbsNotification? OpenRecord(IEnumerable<KbsNotification> own)
    {
        return own.Where(x => x.Kind == KbsNotificationKind.CheckIn && x.Status == KbsNotificationStatus.Sent
            && x.RecordKey is not null)
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .LastOrDefault();
    }

    static async Task EnqueueUpdateAsync(
        AlbetroDbContext db,
        Reservation reservation,
        Guid guestId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Any unfinished row already in the guest's lane skips the Update, so Updates never pile
        // up behind a blocked row.
        var pending = await db.KbsNotifications.AnyAsync(
            x => x.ReservationGuestId == guestId && x.Status != KbsNotificationStatus.Sent
                && x.Status != KbsNotificationStatus.Resolved, cancellationToken);
        if (!pending) Add(db, reservation.BusinessId, reservation.Id, guestId, KbsNotificationKind.Update, now);
    }

    static Task<List<Guid>> CheckedInGuestsAsync(AlbetroDbContext db, Guid reservationId, CancellationToken cancellationToken)
    {
        // Guests of the reservation that have a CheckIn row of any status and no departure time.
        return db.KbsNotifications.AsNoTracking()
            .Where(x => x.ReservationId == reservationId && x.Kind == KbsNotificationKind.CheckIn
                && db.ReservationGuests.Any(guest => guest.Id == x.ReservationGuestId && guest.DepartedAt == null))
            .Select(x => x.ReservationGuestId).Distinct().ToListAsync(cancellationToken);
    }

    static string? Clip(string? value, int length)
    {
        var text = value?.Trim();
        // Trims the value, turns null or blank input into null, and cuts longer text to the limit.
        // For example, "  abc  " with length 2 becomes "ab".
        return string.IsNullOrEmpty(text) ? null : text.Length <= length ? text : text[..length];
    }

    internal static bool SameName(string registered, string firstName, string lastName)
    {
        // The first and last names are joined with a space and compared by NameKey, so case,
        // accents and punctuation are ignored.
        return NameKey(registered) == NameKey(firstName + " " + lastName);
    }

    static string NameKey(string name)
    {
        var text = new StringBuilder(name.Length);
        // Upper-cases with Turkish rules, decomposes, drops combining marks and keeps letters.
        // Each run of other characters becomes one space, never at the start. For example, "ayşe
        // yılmaz-öz" becomes "AYSE YILMAZ OZ".
        foreach (var character in name.ToUpper(Turkish).Normalize(NormalizationForm.FormD))
            if (char.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                if (char.IsLetter(character)) text.Append(character);
                else if (text.Length > 0 && text[^1] != ' ') text.Append(' ');
            }
        // Removes the single space left by trailing punctuation or spaces.
        return text.ToString().TrimEnd();
    }
}
