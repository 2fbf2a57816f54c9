/*
 * Checks hotel rules both as pure functions and through a running HotelApi. Housekeeping status
 * and priority, nightly price resolution and due-night selection are called directly against a
 * fixed day; night posting and guest identity purging run single worker passes through WithDbAsync
 * with chosen clock values. Deposits, check-in without a lease and channel bookings go through
 * HTTP routes or ChannelBookingService in its own service scope. The KBS transport runs against a
 * recording KbsDesk handler with the fixed credentials, guest and notice helpers at the end of the
 * class.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.Tests;

public sealed class HotelRuleTests
{
    /// <summary>
    /// Day offsets in the pure-rule tests count from this fixed day, so results do not hang on the
    /// clock.
    /// </summary>
    private static readonly DateOnly Today = new(2030, 5, 10);

    /// <summary>
    /// Offsets are days from Today. Rows: maintenance overrides Clean; a maintenance end after the
    /// cleaning makes it Dirty; a stay begun two days ago after yesterday's cleaning makes it
    /// Dirty; do-not-disturb today keeps it Clean; Inspect with a stay starting today stays;
    /// cleaning today after stay and maintenance stays Clean.
    /// </summary>
    [Theory]
    [InlineData(HousekeepingStatus.Clean, 0, null, null, true, null, HousekeepingStatus.Maintenance)]
    [InlineData(HousekeepingStatus.Clean, -3, null, null, false, -1, HousekeepingStatus.Dirty)]
    [InlineData(HousekeepingStatus.Clean, -1, -2, null, false, null, HousekeepingStatus.Dirty)]
    [InlineData(HousekeepingStatus.Clean, -1, -2, 0, false, null, HousekeepingStatus.Clean)]
    [InlineData(HousekeepingStatus.Inspect, -1, 0, null, false, null, HousekeepingStatus.Inspect)]
    [InlineData(HousekeepingStatus.Clean, 0, -2, null, false, -5, HousekeepingStatus.Clean)]
    public void Housekeeping_shows_maintenance_first_then_cleaning_due_after_maintenance_or_a_night_of_stay(
        HousekeepingStatus stored, int changedOn, int? stayStartedOn, int? doNotDisturbOn, bool inMaintenance, int? lastMaintenanceEnd,
        HousekeepingStatus expected)
    {
        // Turns a nullable day offset into a date, keeping null as null.
        DateOnly? Day(int? offset) => offset is { } days ? Today.AddDays(days) : null;
        Assert.Equal(expected, HousekeepingRules.Effective(
            stored, Today.AddDays(changedOn), Today, Day(stayStartedOn), Day(doNotDisturbOn), inMaintenance, Day(lastMaintenanceEnd)));
    }

    [Fact]
    public void Housekeeping_lists_arrivals_first_then_vacant_then_occupied_rooms()
    {
        // The first flag marks an arrival: arrivals rank 0 whatever the second flag is, other
        // rooms rank 1 when it is false and 2 when true.
        Assert.Equal([0, 0, 1, 2], new[] { (true, false), (true, true), (false, false), (false, true) }.Select(x => HousekeepingRules.Priority(x.Item1, x.Item2)));
    }

    [Fact]
    public void A_night_price_is_the_posted_price_then_the_special_then_a_manual_or_channel_price_then_the_plan()
    {
        // Three nights have a plan price of 100,000 and the fourth has none.
        List<(DateOnly, long?)> plan = [(Today, 100000), (Today.AddDays(1), 100000), (Today.AddDays(2), 100000), (Today.AddDays(3), null)];
        // Stored nights: the first is posted at 80,000, the second priced by hand, the third by
        // the channel; the fourth has no stored night.
        var stored = new Dictionary<DateOnly, ReservationNight>
        {
            [Today] = new() { NightDate = Today, PriceKurus = 80000, PriceSource = NightPriceSource.Plan, PostedAt = DateTimeOffset.UtcNow },
            [Today.AddDays(1)] = new() { NightDate = Today.AddDays(1), PriceKurus = 120000, PriceSource = NightPriceSource.ManualNight },
            [Today.AddDays(2)] = new() { NightDate = Today.AddDays(2), PriceKurus = 150000, PriceSource = NightPriceSource.Channel },
        };
        // Without a special price the posted 80,000 stands against the plan's 100,000, hand and
        // channel prices beat the plan, and the unstored night takes the plan's null.
        Assert.Equal(
            [(80000L, NightPriceSource.Plan, true), (120000L, NightPriceSource.ManualNight, false), (150000L, NightPriceSource.Channel, false), ((long?)null, NightPriceSource.Plan, false)],
            NightCharges.Resolve(plan, stored, null).Select(x => (x.PriceKurus, x.Source, x.Posted)));
        // A special of 90,000 replaces every unposted night, including hand, channel and unpriced
        // ones; only the posted night keeps its price.
        Assert.Equal(
            [(80000L, NightPriceSource.Plan), (90000L, NightPriceSource.Special), (90000L, NightPriceSource.Special), (90000L, NightPriceSource.Special)],
            NightCharges.Resolve(plan, stored, 90000).Select(x => (x.PriceKurus, x.Source)));
    }

    [Theory]
    [InlineData(false, new[] { -2, -1 })]
    [InlineData(true, new[] { -2, -1, 0 })]
    public void Due_nights_are_the_unposted_ones_before_today_and_today_once_the_check_out_hour_passed(bool includeToday, int[] expected)
    {
        // Nights run from tomorrow back to three days ago, and only the oldest is already posted.
        var nights = new[] { 1, 0, -1, -2, -3 }.Select(x => new ReservationNight { NightDate = Today.AddDays(x), PostedAt = x == -3 ? DateTimeOffset.UtcNow : null });
        // Results come in ascending date order though the input is descending; tomorrow is never
        // due, the posted night is left out, and today only counts with includeToday.
        Assert.Equal(expected.Select(Today.AddDays), NightCharges.Due(nights, Today, includeToday).Select(x => x.NightDate));
    }

    [Fact]
    public async Task The_night_charge_worker_posts_each_due_night_once_from_the_check_out_hour_on()
    {
        await using var api = await HotelApi.StartAsync();
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        // Check-out hour 11 local; the rates are basis points, so 1000 is 10% and 200 is 2%.
        await api.PutAsync<JsonElement>(api.A("/night-charges"), new { commandId = Guid.NewGuid(), enabled = true, checkOutHour = 11, vatBasisPoints = 1000, accommodationTaxBasisPoints = 200 });
        var stay = await api.CreateReservationAsync(rooms[0], "Mehmet Yılmaz", today, today.AddDays(3));
        var account = (await api.CheckInAsync(HotelJobTests.Id(stay))).GetProperty("roomAccountCheckId").GetGuid();

        // Turkey is UTC+3: 07:00 UTC tomorrow is 10:00 there, before the check-out hour; 09:00 UTC is after it.
        var tomorrow = today.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Runs one worker pass at the given UTC hour of tomorrow and returns how many nights it
        // posted.
        Task<int> PassAsync(int utcHour) => api.WithDbAsync(db => NightCharges.PostDueForAllAsync(db, new DateTimeOffset(tomorrow.AddHours(utcHour), TimeSpan.Zero), CancellationToken.None));
        // 07:00 UTC posts nothing; 09:00 UTC is past the check-out hour and posts today's night;
        // 10:00 UTC finds it already posted.
        int[] posted = [await PassAsync(7), await PassAsync(9), await PassAsync(10)];
        Assert.Equal([0, 1, 0], posted);
        var check = await api.GetAsync<JsonElement>(api.B($"/checks/{account}"));
        Assert.Equal(200000L, check.GetProperty("grandTotalKurus").GetInt64());
        // The reservation reports two posted nights though the passes posted one, so the other was
        // posted outside these passes.
        Assert.Equal(2, (await api.GetReservationAsync(HotelJobTests.Id(stay))).GetProperty("postedNights").GetInt32());
    }

    [Fact]
    public async Task Without_a_lease_check_in_and_walk_in_are_refused()
    {
        // Started without a license, so new sales are blocked.
        await using var api = await HotelApi.StartAsync(licensed: false);
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        var stay = await api.CreateReservationAsync(rooms[0], "Mehmet Yılmaz", today, today.AddDays(1));
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.A($"/reservations/{HotelJobTests.Id(stay)}/check-in"), new { commandId = Guid.NewGuid(), expectedVersion = 1 });
        // Both refusals carry the license_new_sales_blocked code in the body.
        Assert.Equal((HttpStatusCode.Forbidden, true), (status, text.Contains("license_new_sales_blocked")));
        (status, text) = await api.SendAsync(HttpMethod.Post, api.A($"/rooms/{rooms[1]}/walk-in"), new { commandId = Guid.NewGuid(), guestName = "Yürüyen Konuk" });
        Assert.Equal((HttpStatusCode.Forbidden, true), (status, text.Contains("license_new_sales_blocked")));
    }

    [Fact]
    public async Task A_deposit_is_settled_within_what_remains_and_kept_only_once_the_booking_ended()
    {
        // Deposits can still be taken and settled without a license.
        await using var api = await HotelApi.StartAsync(licensed: false);
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        var booking = await api.CreateReservationAsync(rooms[0], "İptal Konuk", today.AddDays(3), today.AddDays(5));
        var deposits = await api.PostAsync<JsonElement>(api.A($"/reservations/{HotelJobTests.Id(booking)}/deposits"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(booking), amountKurus = 50000L, method = "Card",
        });
        var version = deposits.GetProperty("reservationVersion").GetInt32();
        // The local function reads version when it runs, so the reassignments below feed later
        // calls the current reservation version.
        Task<(HttpStatusCode Status, string Text)> SettleAsync(long refund, string? method, long keep, Guid? commandId = null) =>
            api.SendAsync(HttpMethod.Post, api.A($"/reservations/{HotelJobTests.Id(booking)}/deposits/settle"), new
            {
                commandId = commandId ?? Guid.NewGuid(), expectedVersion = version, refundKurus = refund, refundMethod = method, keepKurus = keep,
            });

        // Settling nothing is a bad request, and so is a refund with no refund method.
        Assert.Equal(HttpStatusCode.BadRequest, (await SettleAsync(0, null, 0)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await SettleAsync(10000, null, 0)).Status);
        // Keeping needs an ended booking; while it stands the deposit goes to the room bill.
        Assert.Equal(HttpStatusCode.Conflict, (await SettleAsync(0, null, 10000)).Status);
        // Cancelling ends the booking, after which keeping part of the deposit is allowed.
        version = HotelJobTests.Version(await api.PostAsync<JsonElement>(api.A($"/reservations/{HotelJobTests.Id(booking)}/cancel"), new { commandId = Guid.NewGuid(), expectedVersion = version }));
        // 30,000 refunded plus 30,000 kept is 60,000, more than the 50,000 held, so it conflicts
        // and reports the remainder.
        var (status, text) = await SettleAsync(30000, "Card", 30000);
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("\"remainingKurus\":50000")));

        var command = Guid.NewGuid();
        (status, text) = await SettleAsync(20000, "BankTransfer", 30000, command);
        Assert.Equal(HttpStatusCode.OK, status);
        // The same command again answers with the settled book and writes nothing twice.
        var replay = JsonDocument.Parse((await SettleAsync(20000, "BankTransfer", 30000, command)).Text).RootElement;
        // Three entries, the deposit plus its refund and its kept part, with nothing remaining.
        Assert.Equal((20000L, 30000L, 0L, 3), (replay.GetProperty("refundedKurus").GetInt64(), replay.GetProperty("keptKurus").GetInt64(),
            replay.GetProperty("remainingKurus").GetInt64(), replay.GetProperty("entries").GetArrayLength()));
        version = replay.GetProperty("reservationVersion").GetInt32();
        // With nothing left, even a refund of 1 conflicts.
        Assert.Equal(HttpStatusCode.Conflict, (await SettleAsync(1, "Card", 0)).Status);
        // The cancelled list shows the kept part on the only ended reservation.
        var ended = Assert.Single((await api.GetAsync<JsonElement>(api.A("/reservations/cancelled"))).EnumerateArray());
        Assert.Equal(30000L, ended.GetProperty("depositKeptKurus").GetInt64());
    }

    /// <summary>
    /// The operation follows the notice kind and document type, and a passport with an eleven-digit
    /// number goes through the same operation as a Turkish id. Times are local (three hours ahead)
    /// with seconds dropped, 14:37:52 becoming 17:37:00; the room label is cut to 15 characters,
    /// and a foreign guest gets no ANAADI value.
    /// </summary>
    [Theory]
    [InlineData(KbsNotificationKind.CheckIn, "TurkishId", "12345678950", "TR", null, "MusteriKimlikNoGiris", "KIMLIKNO", "12345678950")]
    [InlineData(KbsNotificationKind.CheckIn, "TurkishId", "12345678950", "TR", null, "MusteriKimlikNoGiris", "ULKKOD", "TURKIYE")]
    [InlineData(KbsNotificationKind.CheckIn, "Passport", "99123456740", "DE", null, "MusteriKimlikNoGiris", "KIMLIKNO", "99123456740")]
    [InlineData(KbsNotificationKind.CheckIn, "Passport", "C01X00T47", "DE", null, "MusteriYabanciGiris", "CINSIYET", "KADIN")]
    [InlineData(KbsNotificationKind.CheckIn, "Passport", "C01X00T47", "DE", null, "MusteriYabanciGiris", "DOGUMTARIHI", "1990-04-02T00:00:00")]
    [InlineData(KbsNotificationKind.CheckIn, "Passport", "C01X00T47", "DE", null, "MusteriYabanciGiris", "ANAADI", null)]
    [InlineData(KbsNotificationKind.CheckOut, "TurkishId", "12345678950", "TR", "K:12345678950", "MusteriKimlikNoCikis", "CKSTIP", "TESISTENCIKIS")]
    [InlineData(KbsNotificationKind.CheckOut, "TurkishId", "12345678950", "TR", "K:12345678950", "MusteriKimlikNoCikis", "CKSTRH", "2030-05-03T12:05:00")]
    [InlineData(KbsNotificationKind.Cancel, "Passport", "C01X00T47", "DE", "Y:C01X00T47", "MusteriYabanciCikis", "CKSTIP", "SEHVEN")]
    [InlineData(KbsNotificationKind.Update, "TurkishId", "12345678950", "TR", "K:12345678950", "MusteriKimlikNoGuncelle", "ODANO", "Kral Dairesi 10")]
    [InlineData(KbsNotificationKind.Update, "Passport", "C01X00T47", "DE", "Y:C01X00T47", "MusteriYabanciGuncelle", "GRSTRH", "2030-05-01T17:37:00")]
    public async Task The_KBS_envelope_carries_the_operation_and_fields_for_the_guest_and_the_notice(
        KbsNotificationKind kind, string documentType, string documentNumber, string nationality, string? recordKey,
        string operation, string field, string? value)
    {
        // The desk is the HTTP handler behind the transport and records each call it receives.
        var desk = new KbsDesk();
        var result = await Transport(desk).SendAsync(Credentials, Notice(kind, Guest(documentType, documentNumber, nationality), recordKey), CancellationToken.None);
        Assert.Equal(KbsSendOutcome.Sent, result.Outcome);
        var call = Assert.Single(desk.Calls);
        // The action header is the quoted service action ending in the operation name.
        Assert.Equal((operation, $"\"http://tempuri.org/ISrvShsYtkTml/{operation}\""), (call.Operation, call.Action));
        // Every call carries the user id, the facility code and the password from Credentials.
        Assert.Equal((TurkishIdOfUser, "12345", "gizli-1"), (call.Field("KullaniciTC"), call.Field("TssKod"), call.Field("Sifre")));
        Assert.Equal(value, call.Field(field));
    }

    /// <summary>
    /// Rows: a foreign guest without a birth date, a country code not on the list, and a check-out
    /// with no record key for an open record.
    /// </summary>
    [Theory]
    [InlineData(KbsNotificationKind.CheckIn, "Passport", "C01X00T47", "DE", null, false, "doğum tarihi")]
    [InlineData(KbsNotificationKind.CheckIn, "Passport", "C01X00T47", "QQ", null, true, "ülke listesinde yok")]
    [InlineData(KbsNotificationKind.CheckOut, "TurkishId", "12345678950", "TR", null, true, "açık kaydı bulunamadı")]
    public async Task A_notice_that_cannot_be_worded_is_rejected_without_a_call(
        KbsNotificationKind kind, string documentType, string documentNumber, string nationality, string? recordKey, bool withBirthDate, string problem)
    {
        var desk = new KbsDesk();
        var guest = Guest(documentType, documentNumber, nationality);
        // Only the first row removes the birth date.
        if (!withBirthDate) guest.BirthDate = null;
        var result = await Transport(desk).SendAsync(Credentials, Notice(kind, guest, recordKey), CancellationToken.None);
        Assert.Equal((KbsSendOutcome.Rejected, true), (result.Outcome, result.Message!.Contains(problem)));
        // A notice that cannot be worded never reaches the service.
        Assert.Empty(desk.Calls);
    }

    /// <summary>
    /// Success is Sent; input errors and unknown records are Rejected; authentication or database
    /// errors, an HTTP 500 and a SOAP fault are Unavailable.
    /// </summary>
    [Theory]
    [InlineData("Basarili", KbsSendOutcome.Sent)]
    [InlineData("GirdiHatasi", KbsSendOutcome.Rejected)]
    [InlineData("KayitBulunamadi", KbsSendOutcome.Rejected)]
    [InlineData("KimlikDogrulamaHatasi", KbsSendOutcome.Unavailable)]
    [InlineData("VTHatasi", KbsSendOutcome.Unavailable)]
    [InlineData("http500", KbsSendOutcome.Unavailable)]
    [InlineData("fault", KbsSendOutcome.Unavailable)]
    public async Task The_KBS_reply_is_read_as_sent_rejected_or_unavailable_and_never_quotes_the_document_number(string reply, KbsSendOutcome outcome)
    {
        // The name the desk returns is passed back only on success.
        var desk = new KbsDesk { RegisteredName = ("MEHMET", "YILMAZ") };
        desk.Replies.Enqueue(reply);
        var result = await Transport(desk).SendAsync(Credentials, Notice(KbsNotificationKind.CheckIn, Guest("TurkishId", "12345678950", "TR"), null), CancellationToken.None);
        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(reply == "Basarili" ? "MEHMET YILMAZ" : null, result.RegisteredName);
        // A null message counts as empty; no outcome's message may repeat the document number.
        Assert.DoesNotContain("12345678950", result.Message ?? "");
    }

    [Fact]
    public async Task Guest_identity_is_erased_a_retention_period_after_check_out_and_not_before()
    {
        await using var api = await HotelApi.StartAsync();
        var (rooms, _) = await api.SetUpRoomsAsync();
        // Two guests are checked in, and only the first checks out below.
        var (left, _) = await api.CheckInGuestAsync(rooms[0], HotelJobTests.TurkishIds[0]);
        var (staying, _) = await api.CheckInGuestAsync(rooms[1], HotelJobTests.TurkishIds[1]);
        var reservation = await api.GetReservationAsync(left);
        await api.PostAsync<JsonElement>(api.A($"/reservations/{left}/check-out"), new { commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(reservation) });

        // The guest identity worker's pass, a day before and a day after the retention period.
        var now = DateTimeOffset.UtcNow;
        // The retention period counts from check-out: one day short purges nothing, one day past
        // purges the guest who left, and a later pass finds none left; the staying guest is never
        // purged.
        Assert.Equal(0, await api.WithDbAsync(db => GuestIdentity.PurgeExpiredAsync(db, now.AddDays(GuestIdentity.RetentionDays - 1), CancellationToken.None)));
        Assert.Equal(1, await api.WithDbAsync(db => GuestIdentity.PurgeExpiredAsync(db, now.AddDays(GuestIdentity.RetentionDays + 1), CancellationToken.None)));
        Assert.Equal(0, await api.WithDbAsync(db => GuestIdentity.PurgeExpiredAsync(db, now.AddDays(GuestIdentity.RetentionDays + 2), CancellationToken.None)));
        var erased = (await api.GetAsync<JsonElement>(api.A($"/reservations/{left}/guests"))).GetProperty("guests")[0];
        // Purging blanks the document number but keeps the first name.
        Assert.Equal((true, "", "Mehmet"), (erased.GetProperty("purged").GetBoolean(), erased.GetProperty("documentNumber").GetString(), erased.GetProperty("firstName").GetString()));
        var kept = (await api.GetAsync<JsonElement>(api.A($"/reservations/{staying}/guests"))).GetProperty("guests")[0];
        Assert.Equal(HotelJobTests.TurkishIds[1], kept.GetProperty("documentNumber").GetString());
    }

    [Fact]
    public async Task Channel_bookings_are_matched_by_channel_booking_and_revision_to_a_free_room_of_the_mapped_type()
    {
        await using var api = await HotelApi.StartAsync(licensed: false);
        var (rooms, standard) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        // Maps channel code STD to the standard room type; no other code is mapped.
        await api.PutAsync<JsonElement>(api.A("/channel/room-types"), new { commandId = Guid.NewGuid(), items = new[] { new { roomTypeId = standard, channelRoomTypeCode = "STD" } } });
        // Each call gets its own service scope; a null arrival means the message gives only a
        // departure, and days are offsets from today.
        async Task<ChannelBookingResult> ApplyAsync(string bookingId, int revision, ChannelBookingKind kind, string code, int? arrival, int departure)
        {
            await using var scope = api.Services.CreateAsyncScope();
            return await scope.ServiceProvider.GetRequiredService<ChannelBookingService>().ApplyAsync(api.BusinessId, new ChannelBookingMessage(
                "Booking.com", bookingId, revision, kind, code, arrival is { } from ? today.AddDays(from) : null, today.AddDays(departure), "Kanal Konuk " + bookingId), CancellationToken.None);
        }

        var created = await ApplyAsync("BK-1", 1, ChannelBookingKind.New, "STD", 10, 12);
        Assert.Equal(ChannelBookingOutcome.Created, created.Outcome);
        // The same booking id and revision again is recognised as already applied.
        Assert.Equal(ChannelBookingOutcome.AlreadyApplied, (await ApplyAsync("BK-1", 1, ChannelBookingKind.New, "STD", 10, 12)).Outcome);
        // A higher revision modifies the same reservation instead of creating one.
        var modified = await ApplyAsync("BK-1", 2, ChannelBookingKind.Modified, "STD", 11, 14);
        Assert.Equal((ChannelBookingOutcome.Modified, created.ReservationId), (modified.Outcome, modified.ReservationId));
        // An older revision arriving after a newer one is also taken as already applied.
        Assert.Equal(ChannelBookingOutcome.AlreadyApplied, (await ApplyAsync("BK-1", 1, ChannelBookingKind.Modified, "STD", 10, 11)).Outcome);
        var moved = await api.GetReservationAsync(created.ReservationId!.Value);
        // The modification kept the first room and moved the dates.
        Assert.Equal((rooms[0], today.AddDays(11), today.AddDays(14)), (moved.GetProperty("roomId").GetGuid(), DateOnly.Parse(moved.GetProperty("arrivalDate").GetString()!), DateOnly.Parse(moved.GetProperty("departureDate").GetString()!)));

        // Unmapped type, a full house and dates that make no stay become issues; a later cancel of an unmapped booking clears its issue.
        Assert.Equal(ChannelBookingOutcome.Issue, (await ApplyAsync("BK-2", 1, ChannelBookingKind.New, "DLX", 10, 12)).Outcome);
        Assert.Equal(ChannelBookingOutcome.Cancelled, (await ApplyAsync("BK-2", 2, ChannelBookingKind.Cancelled, "DLX", 10, 12)).Outcome);
        // Three bookings for the same night fill the free rooms of the mapped type, so BK-6 below
        // finds none.
        foreach (var booking in new[] { "BK-3", "BK-4", "BK-5" })
            Assert.Equal(ChannelBookingOutcome.Created, (await ApplyAsync(booking, 1, ChannelBookingKind.New, "STD", 30, 31)).Outcome);
        // A change that gives only a departure still needs a night after the stored arrival.
        Assert.Equal(ChannelBookingOutcome.Issue, (await ApplyAsync("BK-3", 2, ChannelBookingKind.Modified, "STD", null, 29)).Outcome);
        Assert.Equal(ChannelBookingOutcome.Issue, (await ApplyAsync("BK-6", 1, ChannelBookingKind.New, "STD", 30, 31)).Outcome);
        // Arrival equal to departure makes no night.
        Assert.Equal(ChannelBookingOutcome.Issue, (await ApplyAsync("BK-7", 1, ChannelBookingKind.New, "STD", 40, 40)).Outcome);
        // A cancel for a booking never seen becomes an issue.
        Assert.Equal(ChannelBookingOutcome.Issue, (await ApplyAsync("BK-9", 1, ChannelBookingKind.Cancelled, "STD", 10, 12)).Outcome);
        Assert.Equal(ChannelBookingOutcome.Cancelled, (await ApplyAsync("BK-1", 3, ChannelBookingKind.Cancelled, "STD", 11, 14)).Outcome);

        var issues = await api.GetAsync<JsonElement>(api.A("/channel/issues"));
        // Issues are sorted by booking id before comparing; BK-2 is absent because its cancel
        // cleared its issue.
        Assert.Equal([("BK-3", "InvalidBooking"), ("BK-6", "NoRoom"), ("BK-7", "InvalidBooking"), ("BK-9", "UnknownBooking")],
            issues.EnumerateArray().Select(x => (x.GetProperty("bookingId").GetString(), x.GetProperty("reason").GetString())).OrderBy(x => x.Item1));
        // Only BK-1's reservation is cancelled, since BK-2 never got one.
        Assert.Equal("Cancelled", (await api.GetAsync<JsonElement>(api.A("/reservations/cancelled"))).EnumerateArray().Single().GetProperty("reservation").GetProperty("status").GetString());
    }

    private const string TurkishIdOfUser = "34567891238";

    /// <summary>
    /// System, facility code, user id and password, sent in every call.
    /// </summary>
    private static readonly KbsCredentials Credentials = new(KbsSystem.Jandarma, "12345", TurkishIdOfUser, "gizli-1");

    /// <summary>
    /// Rows swap in the document type, number and nationality; the birth date and gender are fixed.
    /// </summary>
    private static ReservationGuest Guest(string documentType, string documentNumber, string nationality) => new()
    {
        FirstName = "Anna", LastName = "Müller", DocumentType = Enum.Parse<GuestDocumentType>(documentType), DocumentNumber = documentNumber,
        Nationality = nationality, BirthDate = new DateOnly(1990, 4, 2), Gender = GuestGender.Female,
    };

    /// <summary>Entered 1 May 2030 14:37:52 UTC (17:37 in Turkey), left 3 May 09:05 UTC, in a room whose label is longer than the service takes.</summary>
    private static KbsGuestNotice Notice(KbsNotificationKind kind, ReservationGuest guest, string? recordKey) => new(
        Guid.NewGuid(), kind, guest, "Kral Dairesi 1001-A", new DateTimeOffset(2030, 5, 1, 14, 37, 52, TimeSpan.Zero),
        kind is KbsNotificationKind.CheckOut or KbsNotificationKind.Cancel ? new DateTimeOffset(2030, 5, 3, 9, 5, 40, TimeSpan.Zero) : null, recordKey);

    /// <summary>
    /// The transport runs with an empty configuration and a null logger.
    /// </summary>
    private static JandarmaKbsTransport Transport(KbsDesk desk) =>
        new(new DeskClients(desk), new ConfigurationBuilder().Build(), NullLogger<JandarmaKbsTransport>.Instance);

    private sealed class DeskClients(HttpMessageHandler desk) : IHttpClientFactory
    {
        /// <summary>
        /// Every named client shares the desk handler; disposeHandler false keeps the handler
        /// usable after a client is disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(desk, disposeHandler: false);
    }
}
