/*
 * Reconciles one channel booking message with the business's local reservations, so every outcome
 * is either applied or recorded as a visible issue. ApplyChannelBookingAsync checks and trims the
 * message, resolves the channel room-type mapping, and collects the room ids to lock: every room
 * of the mapped type plus the current room of an existing reservation. Under ChannelLockedAsync,
 * ApplyLockedAsync rereads the reservation, drops repeated revisions, and sends the message to
 * cancel, create or modify. Any case those paths cannot apply goes through ChannelIssueAsync,
 * which stores a ChannelBookingIssue and an audit event. A unique-index clash from a concurrent
 * duplicate is reported as AlreadyApplied.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Kanal rezervasyonu mutabakatı: sorunlar sınıflanmış bir kayda düşer —
    /// rezervasyon her zaman panelde görünür.
    /// </summary>
    internal static async Task<ChannelBookingResult> ApplyChannelBookingAsync(
        Guid businessId, ChannelBookingMessage message, AlbetroDbContext db,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        var channel = message.ChannelName?.Trim() ?? string.Empty;
        var bookingId = message.BookingId?.Trim() ?? string.Empty;
        // Channel name is capped by MaxChannelNameLength and booking id by MaxChannelCodeLength,
        // and revision must not be negative; blank values fail too, because null is trimmed to an
        // empty string first.
        if (channel.Length is 0 or > MaxChannelNameLength || bookingId.Length is 0 or > MaxChannelCodeLength
            || message.Revision < 0)
            throw new ArgumentException("Kanal adı (en çok 64), rezervasyon numarası (en çok 100) ve revizyon zorunludur.");

        // Kilitlenecek odalar önceden toplanır; tüm kilitler baştan tutulur.
        var roomTypeId = await MappedRoomTypeAsync(businessId, message.ChannelRoomTypeCode, db, cancellationToken);
        // With no mapped room type this starts as an empty mutable list, so the existing
        // reservation's room can still be added below.
        var lockIds = roomTypeId is { } typeId
            ? await db.Rooms.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.RoomTypeId == typeId)
                .Select(x => x.Id).ToListAsync(cancellationToken)
            : new List<Guid>();
        // Projecting to Guid? makes a missing reservation come back as null rather than
        // Guid.Empty, so only a real room id is added to the locks.
        var existingId = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.ChannelName == channel && x.ChannelBookingId == bookingId)
            .Select(x => (Guid?)x.RoomId).SingleOrDefaultAsync(cancellationToken);
        // Locking the current room as well covers a modification that moves the booking out of a
        // room whose type no longer matches the mapped one.
        if (existingId is { } currentRoomId) lockIds.Add(currentRoomId);

        try
        {
            // The lock ids are gathered before locking, but the reservation itself is read again
            // inside ApplyLockedAsync, so decisions rest on state seen under the locks.
            return await ChannelLockedAsync(db, lockIds, cancellationToken, () =>
                ApplyLockedAsync(businessId, channel, bookingId, roomTypeId, message, db, now, cancellationToken));
        }
        catch (DbUpdateException exception) when (
            CafeEndpoints.IsUniqueViolationOn(exception, "IX_reservations_Channel")
            || CafeEndpoints.IsUniqueViolationOn(exception, "IX_reservations_CommandId")
            || CafeEndpoints.IsUniqueViolationOn(exception, "IX_audit_events_CommandId_EventType")
            || CafeEndpoints.IsUniqueViolationOn(exception, "IX_channel_booking_issues_Message"))
        {
            // Entities added before the failed save are still tracked; clearing them stops a later
            // SaveChangesAsync on this context from retrying the same inserts.
            db.ChangeTracker.Clear();
            return new ChannelBookingResult(ChannelBookingOutcome.AlreadyApplied, null, null,
                "Bu kanal rezervasyonu zaten işlendi.");
        }
    }

    /// <summary>
    /// Runs with the room locks held; reads the reservation tracked so the chosen path can change
    /// and save it.
    /// </summary>
    private static async Task<ChannelBookingResult> ApplyLockedAsync(
        Guid businessId, string channel, string bookingId, Guid? roomTypeId,
        ChannelBookingMessage message, AlbetroDbContext db, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var reservation = await db.Reservations.SingleOrDefaultAsync(x =>
            x.BusinessId == businessId && x.ChannelName == channel && x.ChannelBookingId == bookingId,
            cancellationToken);

        // Aynı revizyon iki kez gelirse (ağ yeniden denemesi) ikincisi no-op.
        if (reservation?.ChannelRevision >= message.Revision
            || await db.ChannelBookingIssues.AnyAsync(x =>
                x.BusinessId == businessId && x.ChannelName == channel
                && x.BookingId == bookingId && x.Revision == message.Revision
                && x.Kind == message.Kind, cancellationToken))
        {
            // When reservation is null the lifted comparison is false, so only a recorded issue
            // with the same revision and kind ends here. Example: a stored revision of 3 skips
            // incoming revisions 2 and 3, while 4 goes on.
            return new ChannelBookingResult(ChannelBookingOutcome.AlreadyApplied, reservation?.Id, null,
                "Bu revizyon zaten işlendi.");
        }

        var context = new ChannelContext(businessId, channel, bookingId, roomTypeId, message, now);
        // Cancellation is handled before validation, so a cancel message needs no guest name,
        // dates or adult count.
        if (message.Kind == ChannelBookingKind.Cancelled)
            return await CancelChannelBookingAsync(context, reservation, db, cancellationToken);
        // With isNew true, the guest name and both dates are required. A modification may omit
        // them and keep the stored values.
        if (InvalidChannelBooking(message, isNew: reservation is null))
            return await ChannelIssueAsync(context, ChannelIssueReason.InvalidBooking, reservation, db, cancellationToken);
        return reservation is null
            ? await CreateChannelBookingAsync(context, db, cancellationToken)
            : await ModifyChannelBookingAsync(context, reservation, db, cancellationToken);
    }

    private static async Task<ChannelBookingResult> CreateChannelBookingAsync(
        ChannelContext context, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var message = context.Message;
        // A new booking without a mapped room type cannot pick a room, so it becomes an issue with
        // no reservation attached.
        if (context.RoomTypeId is null)
            return await ChannelIssueAsync(context, ChannelIssueReason.UnmappedRoomType, null, db, cancellationToken);
        // The dates cannot be null here: InvalidChannelBooking with isNew true has already
        // rejected messages that lack either one.
        var room = await FreeRoomOfTypeAsync(context, message.ArrivalDate!.Value, message.DepartureDate!.Value,
            exceptReservationId: null, preferredRoomId: null, db, cancellationToken);
        if (room is null)
            return await ChannelIssueAsync(context, ChannelIssueReason.NoRoom, null, db, cancellationToken);

        var reservation = new Reservation
        {
            BusinessId = context.BusinessId,
            RoomId = room.Id,
            CommandId = ChannelGuid($"reservation:{context.BusinessId}:{context.Channel}:{context.BookingId}"),
            ChannelName = context.Channel,
            ChannelBookingId = context.BookingId
        };
        // Besides guest data and dates, this also stores the message revision, which later
        // duplicates are compared against.
        WriteChannelFields(reservation, message);
        db.Reservations.Add(reservation);
        // Nights are synced after the reservation is added. Channel prices then overwrite the
        // synced prices only for dates the message lists.
        var nights = await NightCharges.SyncAsync(db, reservation, room, cancellationToken);
        ApplyChannelPrices(nights, message.Nights);
        // A successful create closes any open issues earlier revisions left for this booking.
        await CloseChannelIssuesAsync(context, db, cancellationToken);
        CafeEndpoints.AddAudit(db, context.BusinessId, ChannelEventGuid(context), "reservation.channel_created",
            "Reservation", reservation.Id, ChannelAuditData(reservation, room));
        // One save writes the reservation, its nights, the closed issues and the audit event
        // together.
        await db.SaveChangesAsync(cancellationToken);
        return new ChannelBookingResult(ChannelBookingOutcome.Created, reservation.Id, null,
            $"{context.Channel} rezervasyonu açıldı: Oda {room.Number}, {reservation.GuestName}.");
    }

    private static async Task<ChannelBookingResult> ModifyChannelBookingAsync(
        ChannelContext context, Reservation reservation, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var message = context.Message;
        // A checked-in guest is not moved or changed by the channel; the change is left as an
        // issue for staff.
        if (reservation.Status == ReservationStatus.CheckedIn)
            return await ChannelIssueAsync(context, ChannelIssueReason.StayingGuestChanged, reservation, db, cancellationToken);
        // Any status other than Reserved or CheckedIn counts as a closed booking that the channel
        // can no longer change.
        if (reservation.Status != ReservationStatus.Reserved)
            return await ChannelIssueAsync(context, ChannelIssueReason.ClosedBooking, reservation, db, cancellationToken);
        if (context.RoomTypeId is null)
            return await ChannelIssueAsync(context, ChannelIssueReason.UnmappedRoomType, reservation, db, cancellationToken);

        // Dates missing from the message keep the stored ones. Example: stored 10–13 and a message
        // with only departure 12 gives 10–12.
        var arrival = message.ArrivalDate ?? reservation.ArrivalDate;
        var departure = message.DepartureDate ?? reservation.DepartureDate;
        // This check is needed because InvalidChannelBooking compares dates only when both come in
        // the message, not when one is taken from the stored reservation.
        if (departure <= arrival)
            return await ChannelIssueAsync(context, ChannelIssueReason.InvalidBooking, reservation, db, cancellationToken);
        // Passes the reservation's own id and current room as exceptReservationId and
        // preferredRoomId.
        var room = await FreeRoomOfTypeAsync(context, arrival, departure, reservation.Id, reservation.RoomId,
            db, cancellationToken);
        if (room is null)
            return await ChannelIssueAsync(context, ChannelIssueReason.NoRoom, reservation, db, cancellationToken);

        // The room may change here if the search returned a different free room.
        reservation.RoomId = room.Id;
        WriteChannelFields(reservation, message);
        // WriteChannelFields sets the dates only when the message has them; these lines store the
        // merged pair checked above.
        reservation.ArrivalDate = arrival;
        reservation.DepartureDate = departure;
        reservation.Version++;
        reservation.UpdatedAt = context.Now;
        var nights = await NightCharges.SyncAsync(db, reservation, room, cancellationToken);
        ApplyChannelPrices(nights, message.Nights);
        await CloseChannelIssuesAsync(context, db, cancellationToken);
        CafeEndpoints.AddAudit(db, context.BusinessId, ChannelEventGuid(context), "reservation.channel_updated",
            "Reservation", reservation.Id, ChannelAuditData(reservation, room));
        await db.SaveChangesAsync(cancellationToken);
        return new ChannelBookingResult(ChannelBookingOutcome.Modified, reservation.Id, null,
            $"{context.Channel} rezervasyonu değişti: Oda {room.Number}, {Range(arrival, departure)}.");
    }

    /// <summary>
    /// Cancels or reports; an unknown booking first tries to close issues left by earlier revisions
    /// that could not be opened.
    /// </summary>
    private static async Task<ChannelBookingResult> CancelChannelBookingAsync(
        ChannelContext context, Reservation? reservation, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        if (reservation is null)
        {
            // İptal, bizde hiç açılamamış bir rezervasyon için geldiyse: açık
            // sorun kaydındaki rezervasyon artık yok demektir — kayıt
            // kapanır ki panelde ölü iş takılı kalmasın.
            var closed = await CloseChannelIssuesAsync(context, db, cancellationToken);
            // Nothing was closed, so there was neither a reservation nor an open issue for this
            // booking; that case is recorded as UnknownBooking at the end of this branch.
            if (closed > 0)
            {
                // The business id is used as the audit entity id because no single issue or
                // reservation is the target here.
                CafeEndpoints.AddAudit(db, context.BusinessId, ChannelEventGuid(context),
                    "channel.issue_cancelled_by_channel", "ChannelBookingIssue", context.BusinessId,
                    new { context.Channel, context.BookingId, context.Message.Revision });
                await db.SaveChangesAsync(cancellationToken);
                return new ChannelBookingResult(ChannelBookingOutcome.Cancelled, null, null,
                    "Kanal, açılamamış rezervasyonu iptal etti; listeden kalktı.");
            }
            return await ChannelIssueAsync(context, ChannelIssueReason.UnknownBooking, null, db, cancellationToken);
        }
        if (reservation.Status == ReservationStatus.CheckedIn)
            return await ChannelIssueAsync(context, ChannelIssueReason.StayingGuestChanged, reservation, db, cancellationToken);
        // Already cancelled locally: only the revision is stored, so older revisions that arrive
        // later are skipped.
        if (reservation.Status == ReservationStatus.Cancelled)
        {
            reservation.ChannelRevision = context.Message.Revision;
            await db.SaveChangesAsync(cancellationToken);
            return new ChannelBookingResult(ChannelBookingOutcome.AlreadyApplied, reservation.Id, null,
                "Rezervasyon zaten iptal.");
        }
        // Checked-out or other closed bookings are not cancelled by the channel; they become an
        // issue.
        if (reservation.Status != ReservationStatus.Reserved)
            return await ChannelIssueAsync(context, ChannelIssueReason.ClosedBooking, reservation, db, cancellationToken);

        reservation.Status = ReservationStatus.Cancelled;
        reservation.ChannelRevision = context.Message.Revision;
        reservation.Version++;
        reservation.UpdatedAt = context.Now;
        // Like create and modify, a cancellation closes the booking's open issues before the
        // single save.
        await CloseChannelIssuesAsync(context, db, cancellationToken);
        CafeEndpoints.AddAudit(db, context.BusinessId, ChannelEventGuid(context),
            "reservation.channel_cancelled", "Reservation", reservation.Id,
            new { reservation.GuestName, reservation.ArrivalDate, reservation.DepartureDate,
                context.Channel, context.BookingId });
        await db.SaveChangesAsync(cancellationToken);
        return new ChannelBookingResult(ChannelBookingOutcome.Cancelled, reservation.Id, null,
            $"{context.Channel} rezervasyonu iptal edildi: {reservation.GuestName}.");
    }

    private static void WriteChannelFields(Reservation reservation, ChannelBookingMessage message)
    {
        // A blank guest name keeps the stored one. A given name is trimmed, its inner whitespace
        // collapsed, then cut to MaxGuestNameLength.
        if (!string.IsNullOrWhiteSpace(message.GuestName))
            reservation.GuestName = TrimTo(CafeEndpoints.CollapseWhitespace(message.GuestName.Trim())!, MaxGuestNameLength);
        // Phone, email and note keep their stored values when the normalized input is null. Adults
        // and Children are always overwritten.
        reservation.GuestPhone = CafeEndpoints.NormalizeOptional(message.GuestPhone, 32) ?? reservation.GuestPhone;
        reservation.GuestEmail = CafeEndpoints.NormalizeOptional(message.GuestEmail, 200) ?? reservation.GuestEmail;
        reservation.Adults = message.Adults;
        reservation.Children = message.Children;
        if (message.ArrivalDate is { } arrivalDate) reservation.ArrivalDate = arrivalDate;
        if (message.DepartureDate is { } departureDate) reservation.DepartureDate = departureDate;
        reservation.Note = CafeEndpoints.NormalizeOptional(message.Note, 500) ?? reservation.Note;
        reservation.ChannelRevision = message.Revision;
        reservation.ChannelPrepaid = message.Prepaid;
    }

    /// <summary>
    /// Cuts without adding any marker. Example: "abcdef" with length 4 gives "abcd"; "abc" comes
    /// back unchanged.
    /// </summary>
    private static string TrimTo(string text, int length) => text.Length <= length ? text : text[..length];

    private static void ApplyChannelPrices(IEnumerable<ReservationNight> nights, IReadOnlyList<ChannelNightPrice>? prices)
    {
        // A null or empty price list leaves every night at the price NightCharges.SyncAsync set.
        if (prices is null || prices.Count == 0) return;
        // If a date appears twice, the last entry wins. Example: the 5th at 1000 then at 1200
        // gives 1200.
        var byDate = prices.GroupBy(x => x.Date).ToDictionary(x => x.Key, x => x.Last().PriceKurus);
        // Nights that already have PostedAt set keep their price; only unposted nights take
        // channel prices.
        foreach (var night in nights.Where(x => x.PostedAt is null))
            if (byDate.TryGetValue(night.NightDate, out var price))
            {
                night.PriceKurus = price;
                night.PriceSource = NightPriceSource.Channel;
            }
    }

    /// <summary>
    /// Also invalid for any message: departure not after arrival when both are given, fewer than
    /// one adult, negative children, or a negative night price.
    /// </summary>
    private static bool InvalidChannelBooking(ChannelBookingMessage message, bool isNew) =>
        (isNew && (string.IsNullOrWhiteSpace(message.GuestName)
            || message.ArrivalDate is null || message.DepartureDate is null))
        || (message.ArrivalDate is { } arrival && message.DepartureDate is { } departure && departure <= arrival)
        || message.Adults < 1 || message.Children < 0
        || message.Nights?.Any(x => x.PriceKurus < 0) == true;

    private static async Task<Guid?> MappedRoomTypeAsync(Guid businessId, string? channelRoomTypeCode,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var code = channelRoomTypeCode?.Trim();
        // A null or blank code returns null, which the create and modify paths treat as an
        // unmapped room type.
        if (string.IsNullOrEmpty(code)) return null;
        return await db.ChannelRoomTypeMaps.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.ChannelRoomTypeCode == code)
            .Select(x => (Guid?)x.RoomTypeId)
            .SingleOrDefaultAsync(cancellationToken);
    }

    private static async Task<ChannelBookingResult> ChannelIssueAsync(
        ChannelContext context, ChannelIssueReason reason, Reservation? reservation,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var message = context.Message;
        // The issue takes the message's cleaned guest name, else the reservation's, else the
        // "(adsız)" placeholder.
        var guestName = !string.IsNullOrWhiteSpace(message.GuestName)
            ? TrimTo(CafeEndpoints.CollapseWhitespace(message.GuestName.Trim())!, MaxGuestNameLength)
            : reservation?.GuestName ?? "(adsız)";
        var issue = new ChannelBookingIssue
        {
            BusinessId = context.BusinessId,
            ChannelName = context.Channel,
            BookingId = context.BookingId,
            Revision = message.Revision,
            Kind = message.Kind,
            Reason = reason,
            GuestName = guestName,
            ArrivalDate = message.ArrivalDate ?? reservation?.ArrivalDate,
            DepartureDate = message.DepartureDate ?? reservation?.DepartureDate,
            ChannelRoomTypeCode = message.ChannelRoomTypeCode?.Trim() is { Length: > 0 } code && code.Length <= MaxChannelCodeLength ? code : null,
            RoomTypeId = context.RoomTypeId,
            ReservationId = reservation?.Id,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(message),
            CreatedAt = context.Now,
            UpdatedAt = context.Now
        };
        db.ChannelBookingIssues.Add(issue);
        CafeEndpoints.AddAudit(db, context.BusinessId, ChannelEventGuid(context), "channel.booking_issue", "ChannelBookingIssue",
            issue.Id, new { context.Channel, context.BookingId, message.Revision, Reason = reason.ToString() });
        // The issue and its audit event are saved before the room-type name is read for the
        // message text.
        await db.SaveChangesAsync(cancellationToken);
        // typeName stays null when the room type is unmapped or no room type row is found.
        var typeName = context.RoomTypeId is { } typeId
            ? await db.RoomTypes.AsNoTracking().Where(x => x.Id == typeId).Select(x => x.Name).SingleOrDefaultAsync(cancellationToken)
            : null;
        return new ChannelBookingResult(ChannelBookingOutcome.Issue, reservation?.Id, issue.Id,
            ChannelIssueMessage(issue, typeName));
    }
}
