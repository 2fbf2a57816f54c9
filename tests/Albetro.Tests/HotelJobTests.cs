/*
 * Drives the real local API over HTTP through the hotel jobs: setting up blocks, rooms, types and
 * rates; the reservation lifecycle; stay payments, deposits and late charges; KBS notices; channel
 * sync; and room-guest requests. HotelApi builds on TestApi: it starts a server with a business,
 * optionally signs a lease, optionally listens through Kestrel for the relay, and switches the
 * accommodation module on. KbsDesk and ChannelDesk are message handlers plugged into named HTTP
 * clients, so outgoing SOAP and central calls are answered in-process and recorded. A test queues
 * replies or bookings, runs one pass of the worker, then reads what the handler recorded.
 * Room-guest tests run alone because the relay port is process-wide.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.Relay;

namespace Albetro.Tests;

/// <summary>
/// Each test starts its own server and database. Money is in kuruş, where 100000 is 1,000 ₺.
/// Responses carry "id" and "version", and each write sends back the version it last read.
/// </summary>
public sealed class HotelJobTests
{
    [Fact]
    public async Task J24_hotel_set_up_blocks_rooms_types_rates_and_night_charge_rule()
    {
        // Uses the plain TestApi, not HotelApi, so the accommodation module starts switched off,
        // which the next assertion checks before the module is turned on.
        await using var api = await TestApi.StartAsync();
        var a = api.B("/accommodation");
        Assert.False((await api.GetAsync<JsonElement>(a + "/module")).GetProperty("enabled").GetBoolean());
        Assert.True((await api.PutAsync<JsonElement>(a + "/module", new { enabled = true })).GetProperty("enabled").GetBoolean());

        var blockA = Id(await api.PostAsync<JsonElement>(a + "/blocks", new { commandId = Guid.NewGuid(), name = "A Blok" }));
        // B gets sortOrder 1 and A is later saved with 0, so the overview lists "A Blok Deniz"
        // before "B Blok".
        var blockB = Id(await api.PostAsync<JsonElement>(a + "/blocks", new { commandId = Guid.NewGuid(), name = "B Blok", sortOrder = 1 }));
        // Kept as the whole response because Id(standard) is needed many times. Its 150000 price
        // is raised to 160000 further down, and the rates and the quote show the raised price.
        var standard = await api.PostAsync<JsonElement>(a + "/room-types", new { commandId = Guid.NewGuid(), name = "Standart", nightlyPriceKurus = 150000L });
        var suite = Id(await api.PostAsync<JsonElement>(a + "/room-types", new { commandId = Guid.NewGuid(), name = "Suit", nightlyPriceKurus = 300000L }));
        var room = await api.PostAsync<JsonElement>(a + "/rooms", new { commandId = Guid.NewGuid(), blockId = blockA, number = "101", roomTypeId = Id(standard) });
        // Room 102 takes the suite type and a capacity of 3; the other rooms keep their defaults.
        await api.PostAsync<JsonElement>(a + "/rooms", new { commandId = Guid.NewGuid(), blockId = blockA, number = "102", roomTypeId = suite, capacity = 3 });
        // The range is inclusive at both ends, so 201..204 creates four rooms, returned in number
        // order.
        var range = await api.PostAsync<JsonElement>(a + "/rooms/range", new { commandId = Guid.NewGuid(), blockId = blockB, firstNumber = 201, lastNumber = 204, roomTypeId = Id(standard) });
        Assert.Equal(["201", "202", "203", "204"], range.GetProperty("rooms").EnumerateArray().Select(x => x.GetProperty("number").GetString()));

        // A duplicate room number is refused, alone or inside a range, and the range adds nothing.
        var (status, text) = await api.SendAsync(HttpMethod.Post, a + "/rooms", new { commandId = Guid.NewGuid(), blockId = blockB, number = "101" });
        // Number 101 lives in block A, yet adding it to block B is refused, so room numbers clash
        // across blocks.
        Assert.Equal(HttpStatusCode.Conflict, status);
        (status, text) = await api.SendAsync(HttpMethod.Post, a + "/rooms/range", new { commandId = Guid.NewGuid(), blockId = blockB, firstNumber = 203, lastNumber = 206 });
        // Range 203..206 collides on 203 and 204, which the conflict text names. The range adds
        // nothing at all: the overview later counts 2 rooms in A plus 201..204 in B, which is 6,
        // with no 205 or 206.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("203, 204")));

        // A new block is at version 1. The write carries that version, and a stale one would be
        // refused, as the housekeeping test shows.
        await api.PutAsync<JsonElement>(a + $"/blocks/{blockA}", new { commandId = Guid.NewGuid(), expectedVersion = 1, name = "A Blok Deniz", sortOrder = 0, isActive = true });
        // The rename carries the full room, including the block, number and type it already had,
        // and version 1 from its creation.
        var renamed = await api.PutAsync<JsonElement>(a + $"/rooms/{Id(room)}", new
        {
            commandId = Guid.NewGuid(), expectedVersion = 1, blockId = blockA, number = "101", name = "Deniz", roomType = "", capacity = 2,
            sortOrder = 0, isActive = true, roomTypeId = Id(standard),
        });
        Assert.Equal("Deniz", renamed.GetProperty("name").GetString());
        // After this, the type's own price is 160000. That is the price for any night outside a
        // rate period.
        await api.PutAsync<JsonElement>(a + $"/room-types/{Id(standard)}", new { commandId = Guid.NewGuid(), expectedVersion = 1, name = "Standart", nightlyPriceKurus = 160000L, sortOrder = 0, isActive = true });
        // Summer prices only the standard type at first. The edit further down widens its range
        // and adds a suite price.
        var summer = await api.PostAsync<JsonElement>(a + "/rate-periods", new
        {
            commandId = Guid.NewGuid(), name = "Yaz", startDate = "2030-06-01", endDate = "2030-09-01",
            prices = new[] { new { roomTypeId = Id(standard), nightlyPriceKurus = 250000L } },
        });
        // The feast period is deleted again below, so the rates listing ends with a single period.
        var feast = await api.PostAsync<JsonElement>(a + "/rate-periods", new
        {
            commandId = Guid.NewGuid(), name = "Bayram", startDate = "2030-12-20", endDate = "2030-12-31",
            prices = new[] { new { roomTypeId = suite, nightlyPriceKurus = 450000L } },
        });
        // The edit moves the end to 2030-09-15 and replaces the price list with two entries. The
        // listing checks that name and the count of 2.
        await api.PutAsync<JsonElement>(a + $"/rate-periods/{Id(summer)}", new
        {
            commandId = Guid.NewGuid(), expectedVersion = 1, name = "Yaz Sezonu", startDate = "2030-06-01", endDate = "2030-09-15",
            prices = new[] { new { roomTypeId = Id(standard), nightlyPriceKurus = 260000L }, new { roomTypeId = suite, nightlyPriceKurus = 500000L } },
        });
        // Deleting is a POST to /delete carrying the period's version, like the other versioned
        // writes.
        await api.PostAsync<JsonElement>(a + $"/rate-periods/{Id(feast)}/delete", new { commandId = Guid.NewGuid(), expectedVersion = 1 });
        // Basis points are hundredths of a percent: 1000 is 10% VAT and 200 is a 2% accommodation
        // tax. The checkOutHour of 11 is echoed back in the rates settings.
        await api.PutAsync<JsonElement>(a + "/night-charges", new { commandId = Guid.NewGuid(), enabled = true, checkOutHour = 11, vatBasisPoints = 1000, accommodationTaxBasisPoints = 200 });

        var rates = await api.GetAsync<JsonElement>(a + "/rates");
        Assert.Equal((true, 11), (rates.GetProperty("settings").GetProperty("enabled").GetBoolean(), rates.GetProperty("settings").GetProperty("checkOutHour").GetInt32()));
        // Room types come back in creation order: standard at its raised 160000, then the suite at
        // its unchanged 300000.
        Assert.Equal([160000L, 300000L], rates.GetProperty("roomTypes").EnumerateArray().Select(x => x.GetProperty("nightlyPriceKurus").GetInt64()));
        var period = Assert.Single(rates.GetProperty("periods").EnumerateArray());
        Assert.Equal(("Yaz Sezonu", 2), (period.GetProperty("name").GetString(), period.GetProperty("prices").GetArrayLength()));
        // The quote follows the period price up to its (inclusive) last day and the type's own price after it.
        var quote = await api.PostAsync<JsonElement>(a + "/reservations/quote", new { roomId = Id(room), arrivalDate = "2030-09-15", departureDate = "2030-09-18" });
        // Arrival 09-15 and departure 09-18 give three nights: 15, 16 and 17, since the departure
        // day is not a night. Night 15 is the period's last day and costs 260000; 16 and 17 fall
        // back to 160000.
        Assert.Equal([260000L, 160000L, 160000L], quote.GetProperty("nights").EnumerateArray().Select(x => x.GetProperty("priceKurus").GetInt64()));

        // The base accommodation path returns the overview: blocks in sort order with their rooms,
        // and the server's "today".
        var overview = await api.GetAsync<JsonElement>(a);
        Assert.Equal(["A Blok Deniz", "B Blok"], overview.GetProperty("blocks").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(6, overview.GetProperty("blocks").EnumerateArray().Sum(x => x.GetProperty("rooms").GetArrayLength()));

        // A period may not take in a sold night, even where the rest of its range is unsold.
        var today = DateOnly.Parse(overview.GetProperty("today").GetString()!);
        // A one-night booking in standard room 101 sells the night of today.
        await api.PostAsync<JsonElement>(a + "/reservations", new
        {
            commandId = Guid.NewGuid(), roomId = Id(room), guestName = "Mehmet Yılmaz", guestPhone = "05321234567", adults = 1, children = 0, arrivalDate = today, departureDate = today.AddDays(1),
        });
        (status, text) = await api.SendAsync(HttpMethod.Post, a + "/rate-periods", new
        {
            commandId = Guid.NewGuid(), name = "Kış", startDate = today, endDate = today.AddDays(3),
            prices = new[] { new { roomTypeId = suite, nightlyPriceKurus = 400000L } },
        });
        // The new period prices only the suite, yet it is still refused because a standard room's
        // night inside its range is sold. The check covers any sold night in the range, not only
        // rooms of the priced types.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("PricePeriodDateClosed")));
    }

    [Fact]
    public async Task J25_reservations_from_quote_to_check_out_walk_in_cancel_and_no_show()
    {
        // HotelApi signs a lease and turns the module on, so the test can book straight away.
        await using var api = await HotelApi.StartAsync();
        // Three rooms, 101 to 103, of one type at 100000 a night.
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        // With identities required, check-in is held back until every guest's document is on file.
        await api.PutAsync<JsonElement>(api.A("/guest-identity"), new { commandId = Guid.NewGuid(), required = true });

        // Two nights at the type price: 2 × 100000 = 200000.
        var quote = await api.PostAsync<JsonElement>(api.A("/reservations/quote"), new { roomId = rooms[0], arrivalDate = today, departureDate = today.AddDays(2) });
        Assert.Equal(200000L, quote.GetProperty("totalKurus").GetInt64());
        // Two adults, matching the two guests whose identities are entered below.
        var first = await api.CreateReservationAsync(rooms[0], "Mehmet Yılmaz", today, today.AddDays(2), adults: 2);
        var second = await api.CreateReservationAsync(rooms[1], "Anna Müller", today, today.AddDays(3));
        // An overlapping reservation for the same room is refused.
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.A("/reservations"), new
        {
            commandId = Guid.NewGuid(), roomId = rooms[0], guestName = "Çakışan Konuk", guestPhone = "05320000000", adults = 1, children = 0,
            arrivalDate = today.AddDays(1), departureDate = today.AddDays(4),
        });
        // The new stay today+1..today+4 shares the night today+1 with the first stay
        // (today..today+2), so it is refused as room_occupied.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("room_occupied")));

        // The departure moves out to today+4, making four nights. The returned reservation
        // replaces "second", so the next write carries its new version.
        second = await api.PutAsync<JsonElement>(api.A($"/reservations/{Id(second)}"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = Version(second), roomId = rooms[1], guestName = "Anna Müller", guestPhone = "+49301234567",
            adults = 1, children = 0, arrivalDate = today, departureDate = today.AddDays(4), note = "Geç gelecek",
        });
        // The special nightly price overrides the type price for every night: 4 × 90000 = 360000.
        second = await api.PutAsync<JsonElement>(api.A($"/reservations/{Id(second)}/price"), new { commandId = Guid.NewGuid(), expectedVersion = Version(second), specialNightlyPriceKurus = 90000L });
        Assert.Equal((4, 360000L), (second.GetProperty("nights").GetInt32(), second.GetProperty("stayTotalKurus").GetInt64()));

        // Check-in waits for every guest's identity while the business asks for it.
        (status, text) = await api.SendAsync(HttpMethod.Post, api.A($"/reservations/{Id(second)}/check-in"), new { commandId = Guid.NewGuid(), expectedVersion = Version(second) });
        // "second" has no guest identities yet, so check-in is refused.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("guest_identity_missing")));
        // Both Turkish ID guests come back complete, although only the second gives a gender.
        var guests = await api.PutAsync<JsonElement>(api.A($"/reservations/{Id(first)}/guests"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = Version(first),
            guests = new object[]
            {
                new { firstName = "Mehmet", lastName = "Yılmaz", documentType = "TurkishId", documentNumber = TurkishIds[0] },
                new { firstName = "Ayşe", lastName = "Yılmaz", documentType = "TurkishId", documentNumber = TurkishIds[1], gender = "Female" },
            },
        });
        Assert.All(guests.GetProperty("guests").EnumerateArray(), x => Assert.True(x.GetProperty("complete").GetBoolean()));
        // A passport guest is entered with nationality and birth date beside the document number.
        await api.PutAsync<JsonElement>(api.A($"/reservations/{Id(second)}/guests"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = Version(second),
            guests = new[] { new { firstName = "Anna", lastName = "Müller", documentType = "Passport", nationality = "DE", documentNumber = "C01X00T47", birthDate = "1990-04-02", gender = "Female" } },
        });
        var document = new { documentType = "TurkishId", documentNumber = TurkishIds[0] };
        // Before check-in, no in-house guest holds this document, so the check answers 204 with no
        // body.
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Post, api.A("/guests/document-check"), document)).Status);

        // CheckInAsync reads the reservation's current version itself. The guest edits above
        // changed the version, so the stale values in "first" and "second" would not do.
        first = await api.CheckInAsync(Id(first));
        second = await api.CheckInAsync(Id(second));
        // Check-in opens the room account check and returns its id.
        Assert.Equal(("CheckedIn", true), (first.GetProperty("status").GetString(), first.GetProperty("roomAccountCheckId").ValueKind == JsonValueKind.String));
        // After check-in, the same document check finds the guest and names room 101.
        Assert.Equal("101", (await api.PostAsync<JsonElement>(api.A("/guests/document-check"), document)).GetProperty("roomNumber").GetString());
        // Opening the stay account again finds the one check-in opened.
        var account = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(first)}/account"), new { commandId = Guid.NewGuid(), expectedVersion = 0 });
        Assert.Equal(first.GetProperty("roomAccountCheckId").GetGuid(), account.GetProperty("roomAccountCheckId").GetGuid());

        // One guest leaves early; the last one left cannot, the stay is checked out instead.
        var departed = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(first)}/guests/1/departure"), new { commandId = Guid.NewGuid() });
        Assert.NotEqual(JsonValueKind.Null, departed.GetProperty("guests")[1].GetProperty("departedAt").ValueKind);
        (status, text) = await api.SendAsync(HttpMethod.Post, api.A($"/reservations/{Id(first)}/guests/0/departure"), new { commandId = Guid.NewGuid() });
        // Guest 0 is now the only one present, so their departure is refused; checking out the
        // stay is the way to end it.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("last_guest_departure")));

        // The departure raised the reservation's version, so it is read again before check-out.
        first = await api.GetReservationAsync(Id(first));
        var checkedOut = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(first)}/check-out"), new { commandId = Guid.NewGuid(), expectedVersion = Version(first) });
        // Leaving on the arrival day shortens the stay to one night; the empty account is cancelled.
        Assert.Equal(("CheckedOut", today.AddDays(1)), (checkedOut.GetProperty("status").GetString(), DateOnly.Parse(checkedOut.GetProperty("departureDate").GetString()!)));

        // A walk-in creates and checks in a stay in one call, arriving today. Because identities
        // are required here, the guest's document comes with it.
        var walkIn = await api.PostAsync<JsonElement>(api.A($"/rooms/{rooms[2]}/walk-in"), new
        {
            commandId = Guid.NewGuid(), guestName = "Yürüyen Konuk", departureDate = today.AddDays(2),
            guests = new[] { new { firstName = "Yürüyen", lastName = "Konuk", documentType = "TurkishId", documentNumber = TurkishIds[2] } },
        });
        Assert.Equal(("CheckedIn", today), (walkIn.GetProperty("status").GetString(), DateOnly.Parse(walkIn.GetProperty("arrivalDate").GetString()!)));

        // Room 101 is free again after the check-out, so both later bookings go there.
        var later = await api.CreateReservationAsync(rooms[0], "İptal Konuk", today.AddDays(10), today.AddDays(12));
        var noShow = await api.CreateReservationAsync(rooms[0], "Gelmeyen Konuk", today.AddDays(1), today.AddDays(2));
        // A no-show is marked from the arrival day on; before it the booking is cancelled instead.
        (status, _) = await api.SendAsync(HttpMethod.Post, api.A($"/reservations/{Id(later)}/no-show"), new { commandId = Guid.NewGuid(), expectedVersion = Version(later) });
        // The stay at today+10 has not reached its arrival day, so no-show is refused.
        Assert.Equal(HttpStatusCode.Conflict, status);
        await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(later)}/cancel"), new { commandId = Guid.NewGuid(), expectedVersion = Version(later) });
        // Moving the arrival to today puts it on its arrival day, so the no-show below is allowed.
        noShow = await api.PutAsync<JsonElement>(api.A($"/reservations/{Id(noShow)}"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = Version(noShow), roomId = rooms[0], guestName = "Gelmeyen Konuk", guestPhone = "05321234567",
            adults = 1, children = 0, arrivalDate = today, departureDate = today.AddDays(2),
        });
        await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(noShow)}/no-show"), new { commandId = Guid.NewGuid(), expectedVersion = Version(noShow) });
        var ended = await api.GetAsync<JsonElement>(api.A("/reservations/cancelled"));
        // Sorted so that the order of the cancelled list does not matter: one Cancelled and one
        // NoShow.
        Assert.Equal(["Cancelled", "NoShow"], ended.EnumerateArray().Select(x => x.GetProperty("reservation").GetProperty("status").GetString()).Order());
    }

    [Fact]
    public async Task J26_stay_payments_deposits_and_late_charges()
    {
        await using var api = await HotelApi.StartAsync();
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        // Night charges must be on for check-in to post the arrival night to the room account.
        await api.PutAsync<JsonElement>(api.A("/night-charges"), new { commandId = Guid.NewGuid(), enabled = true, checkOutHour = 11, vatBasisPoints = 1000, accommodationTaxBasisPoints = 200 });
        // The cash shift opens with 50000. It is then the only register that cash deposits can
        // name.
        var shift = Id(await api.PostAsync<JsonElement>(api.B("/cash-shifts/open"), new { commandId = Guid.NewGuid(), openingCashKurus = 50000L }));
        Assert.Equal(shift, Assert.Single((await api.GetAsync<JsonElement>(api.A("/deposits/cash-registers"))).EnumerateArray()).GetProperty("shiftId").GetGuid());

        var stay = await api.CreateReservationAsync(rooms[0], "Mehmet Yılmaz", today, today.AddDays(2));
        // The cash deposit names the open shift; the card deposit below names none.
        var deposits = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/deposits"), new { commandId = Guid.NewGuid(), expectedVersion = Version(stay), amountKurus = 30000L, method = "Cash", cashShiftId = shift });
        // Each deposit raises the reservation's version, so the next one sends the
        // reservationVersion from this response. Remaining is 30000 + 20000 = 50000.
        deposits = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/deposits"), new { commandId = Guid.NewGuid(), expectedVersion = deposits.GetProperty("reservationVersion").GetInt32(), amountKurus = 20000L, method = "Card" });
        Assert.Equal(50000L, deposits.GetProperty("remainingKurus").GetInt64());
        // The open deposits list shows the same 50000 still unapplied.
        Assert.Equal(50000L, Assert.Single((await api.GetAsync<JsonElement>(api.A("/deposits/open"))).EnumerateArray()).GetProperty("remainingKurus").GetInt64());

        // Check-in posts the arrival night (1,000 ₺) to the room account; the deposit is applied to it.
        var account = (await api.CheckInAsync(Id(stay))).GetProperty("roomAccountCheckId").GetGuid();
        // Checks are read through the general check endpoints, not the accommodation ones.
        var check = await api.GetAsync<JsonElement>(api.B($"/checks/{account}"));
        Assert.Equal(100000L, check.GetProperty("grandTotalKurus").GetInt64());
        // Applying the deposit uses up all 50000 against the 100000 night. It leaves no open
        // deposit and 50000 unpaid.
        await api.PostAsync<JsonElement>(api.B($"/checks/{account}/apply-deposit"), new { commandId = Guid.NewGuid(), expectedCheckVersion = Version(check) });
        Assert.Empty((await api.GetAsync<JsonElement>(api.A("/deposits/open"))).EnumerateArray());

        // Reception takes a payment on the stay, never more than is unpaid.
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.A($"/reservations/{Id(stay)}/payments"), new { commandId = Guid.NewGuid(), method = "Cash", amountKurus = 60000L });
        // 60000 exceeds the 50000 still unpaid, so it is refused.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("room_payment_too_large")));
        var part = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/payments"), new { commandId = Guid.NewGuid(), method = "Card", amountKurus = 20000L });
        // 20000 by card leaves 50000 − 20000 = 30000, so the check is only partly paid.
        Assert.Equal(("PartiallyPaid", 30000L), (part.GetProperty("checkStatus").GetString(), part.GetProperty("balanceKurus").GetInt64()));

        // The rest paid at reception closes the account, and the guest checks out.
        var payment = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/payments"), new { commandId = Guid.NewGuid(), method = "Cash", amountKurus = 30000L });
        // The last 30000 brings the balance to 0 and closes the check.
        Assert.Equal(("Closed", 0L), (payment.GetProperty("checkStatus").GetString(), payment.GetProperty("balanceKurus").GetInt64()));
        // Payments changed the reservation's version, so it is read again before check-out.
        stay = await api.GetReservationAsync(Id(stay));
        await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/check-out"), new { commandId = Guid.NewGuid(), expectedVersion = Version(stay) });

        // A payment taken back after check-out leaves a late charge: paid in part, then acknowledged.
        check = await api.GetAsync<JsonElement>(api.B($"/checks/{account}"));
        await api.PostAsync<JsonElement>(api.B($"/payments/{payment.GetProperty("paymentId").GetGuid()}/reverse"), new
        {
            commandId = Guid.NewGuid(), expectedCheckVersion = Version(check), reason = "Yanlış tahsilat", actorLabel = "Resepsiyon",
        });
        var late = Assert.Single((await api.GetAsync<JsonElement>(api.A("/late-charges"))).EnumerateArray());
        // Reversing the 30000 cash payment reopens exactly that amount on the checked-out account
        // as a late charge.
        Assert.Equal((account, 30000L), (late.GetProperty("checkId").GetGuid(), late.GetProperty("unpaidKurus").GetInt64()));
        await api.PostAsync<JsonElement>(api.A($"/late-charges/{account}/payments"), new { commandId = Guid.NewGuid(), method = "BankTransfer", amountKurus = 10000L });
        var acknowledged = await api.PostAsync<JsonElement>(api.A($"/late-charges/{account}/acknowledge"), new { commandId = Guid.NewGuid() });
        // A 10000 bank transfer leaves 30000 − 10000 = 20000. Acknowledging keeps that figure but
        // drops the charge from the list below.
        Assert.Equal(20000L, acknowledged.GetProperty("unpaidKurus").GetInt64());
        Assert.Empty((await api.GetAsync<JsonElement>(api.A("/late-charges"))).EnumerateArray());

        // A cancelled booking's deposit is settled: part refunded, the rest kept as income.
        var cancelled = await api.CreateReservationAsync(rooms[1], "İptal Konuk", today.AddDays(5), today.AddDays(7));
        deposits = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(cancelled)}/deposits"), new { commandId = Guid.NewGuid(), expectedVersion = Version(cancelled), amountKurus = 40000L, method = "Card" });
        // Cancel sends the version from the deposit response, since the deposit raised it.
        cancelled = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(cancelled)}/cancel"), new { commandId = Guid.NewGuid(), expectedVersion = deposits.GetProperty("reservationVersion").GetInt32() });
        deposits = await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(cancelled)}/deposits/settle"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = Version(cancelled), refundKurus = 10000L, refundMethod = "Card", keepKurus = 30000L,
        });
        // Refund 10000 plus keep 30000 equals the 40000 deposit, so nothing remains.
        Assert.Equal((10000L, 30000L, 0L), (deposits.GetProperty("refundedKurus").GetInt64(), deposits.GetProperty("keptKurus").GetInt64(), deposits.GetProperty("remainingKurus").GetInt64()));
        // Only the one cancelled booking is listed, and it may be invoiced after its settlement.
        Assert.Equal([true], (await api.GetAsync<JsonElement>(api.A("/reservations/cancelled"))).EnumerateArray().Select(x => x.GetProperty("invoiceAllowed").GetBoolean()));
    }

    [Fact]
    public async Task J28_KBS_connection_is_saved_and_tested_and_notices_are_sent_rejected_retried_and_resolved()
    {
        // Created before the server so the same handler instance can be handed to the client
        // factory and read afterwards.
        var kbs = new KbsDesk();
        // Every client named "KbsJandarma" now sends through KbsDesk, so no request leaves the
        // process.
        await using var api = await HotelApi.StartAsync(services: collection =>
            collection.AddHttpClient("KbsJandarma").ConfigurePrimaryHttpMessageHandler(() => kbs));
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        await api.PutAsync<JsonElement>(api.A("/guest-identity"), new { commandId = Guid.NewGuid(), required = true });

        // The KBS settings are saved with the password; the answer reports passwordSet.
        var settings = await api.PutAsync<JsonElement>(api.A("/kbs"), new
        {
            commandId = Guid.NewGuid(), system = "Jandarma", facilityCode = "12345", userName = TurkishIds[2], password = "gizli-1", enabled = true,
        });
        Assert.Equal((true, true), (settings.GetProperty("enabled").GetBoolean(), settings.GetProperty("passwordSet").GetBoolean()));
        // The password went through the credential store, not the database; a test without one uses it.
        Assert.Equal("gizli-1", await api.Services.GetRequiredService<IKbsPasswordStore>().ReadAsync(api.BusinessId, CancellationToken.None));
        // An empty password makes the test use the stored one. No reply is queued, so the desk
        // answers Basarili and ok is true.
        var test = await api.PostAsync<JsonElement>(api.A("/kbs/test"), new { system = "Jandarma", facilityCode = "12345", userName = TurkishIds[2], password = "" });
        Assert.True(test.GetProperty("ok").GetBoolean());
        // The queued code makes the next call fail, so the test with the wrong password reports ok
        // false.
        kbs.Replies.Enqueue("KimlikDogrulamaHatasi");
        test = await api.PostAsync<JsonElement>(api.A("/kbs/test"), new { system = "Jandarma", facilityCode = "12345", userName = TurkishIds[2], password = "yanlis" });
        Assert.False(test.GetProperty("ok").GetBoolean());
        // So far every recorded call is a parameter listing carrying facility code 12345.
        Assert.All(kbs.Calls, x => Assert.Equal(("ParametreListele", "12345"), (x.Operation, x.Field("TssKod"))));

        // Two guests, one Turkish ID and one passport, so their notices use different operations.
        var stay = await api.CreateReservationAsync(rooms[0], "Mehmet Yılmaz", today, today.AddDays(2), adults: 2);
        await api.PutAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/guests"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = Version(stay),
            guests = new object[]
            {
                new { firstName = "Mehmet", lastName = "Yılmaz", documentType = "TurkishId", documentNumber = TurkishIds[0] },
                new { firstName = "Anna", lastName = "Müller", documentType = "Passport", nationality = "DE", documentNumber = "C01X00T47", birthDate = "1990-04-02", gender = "Female" },
            },
        });
        await api.CheckInAsync(Id(stay));
        // Check-in leaves one pending notice per guest.
        Assert.Equal(2, (await api.GetAsync<JsonElement>(api.A("/kbs"))).GetProperty("pendingCount").GetInt32());

        // One pass of the notification worker sends both check-in notices and records them.
        Assert.Equal(2, await api.SendKbsDueAsync());
        // The calls recorded before the notices are the parameter listings checked above. Skipping
        // them leaves the two check-in notices, sorted because their sending order is not fixed.
        Assert.Equal(["MusteriKimlikNoGiris", "MusteriYabanciGiris"], kbs.Calls.Skip(3).Select(x => x.Operation).Order());
        var guests = await api.GetAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/guests"));
        Assert.All(guests.GetProperty("guests").EnumerateArray(), x => Assert.Equal("Sent", x.GetProperty("kbs").GetProperty("status").GetString()));

        // The check-out notices: the service rejects both; they are listed, one is retried and sent, the other resolved.
        stay = await api.GetReservationAsync(Id(stay));
        await api.PostAsync<JsonElement>(api.A($"/reservations/{Id(stay)}/check-out"), new { commandId = Guid.NewGuid(), expectedVersion = Version(stay) });
        // One rejection code is queued per check-out notice, so the next pass sends none.
        kbs.Replies.Enqueue("GirdiHatasi");
        kbs.Replies.Enqueue("GirdiHatasi");
        Assert.Equal(0, await api.SendKbsDueAsync());
        var failed = (await api.GetAsync<JsonElement>(api.A("/kbs/notifications"))).GetProperty("items").EnumerateArray().ToList();
        // Both rejected notices stay listed as CheckOut notices.
        Assert.Equal(["CheckOut", "CheckOut"], failed.Select(x => x.GetProperty("kind").GetString()));
        await api.PostAsync<JsonElement>(api.A($"/kbs/notifications/{failed[0].GetProperty("notificationId")}/retry"), new { commandId = Guid.NewGuid() });
        // After the retry, the queue is empty, so the pass sends just the retried notice.
        Assert.Equal(1, await api.SendKbsDueAsync());
        var resolved = await api.PostAsync<JsonElement>(api.A($"/kbs/notifications/{failed[1].GetProperty("notificationId")}/resolve"), new { commandId = Guid.NewGuid() });
        // Resolving the other notice empties the list without another call to the service.
        Assert.Empty(resolved.GetProperty("items").EnumerateArray());
        // The two calls after the check-in notices are the two rejected check-out attempts, one
        // per guest type.
        Assert.Equal(["MusteriKimlikNoCikis", "MusteriYabanciCikis"], kbs.Calls.Skip(5).Take(2).Select(x => x.Operation).Order());
        // The final call is the retry of failed[0]. The ternary maps its sortOrder to the
        // operation for that guest: 0 is the Turkish ID guest, entered first.
        Assert.Equal(failed[0].GetProperty("sortOrder").GetInt32() == 0 ? "MusteriKimlikNoCikis" : "MusteriYabanciCikis", kbs.Calls[^1].Operation);
    }

    [Fact]
    public async Task J30_channel_sync_maps_room_types_publishes_availability_and_takes_bookings_in()
    {
        // The fake central, whose queued bookings and recorded results and rows the test reads
        // after the sync.
        var central = new ChannelDesk();
        // Unlicensed, so no lease or connection exists and PairWithCentralAsync creates the
        // connection.
        await using var api = await HotelApi.StartAsync(licensed: false, services: collection =>
            collection.AddHttpClient(nameof(ICentralApiClient)).ConfigurePrimaryHttpMessageHandler(() => central));
        var (rooms, standard) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        // The suite type has no rooms, so its availability is 0.
        var suite = Id(await api.PostAsync<JsonElement>(api.A("/room-types"), new { commandId = Guid.NewGuid(), name = "Suit", nightlyPriceKurus = 300000L }));
        // The credential saved here is what ChannelDesk later sees in the authorization header.
        await api.PairWithCentralAsync("merkez-anahtari");

        var (status, _) = await api.SendAsync(HttpMethod.Put, api.A("/channel/room-types"), new
        {
            commandId = Guid.NewGuid(), items = new[] { new { roomTypeId = standard, channelRoomTypeCode = "STD" }, new { roomTypeId = suite, channelRoomTypeCode = "STD" } },
        });
        // Two room types mapped to the same channel code "STD" are refused.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        var map = await api.PutAsync<JsonElement>(api.A("/channel/room-types"), new
        {
            commandId = Guid.NewGuid(), items = new[] { new { roomTypeId = standard, channelRoomTypeCode = "STD" }, new { roomTypeId = suite, channelRoomTypeCode = "SUI" } },
        });
        Assert.Equal(["STD", "SUI"], map.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("channelRoomTypeCode").GetString()));
        // The local booking takes one of the three standard rooms for the night of today.
        await api.CreateReservationAsync(rooms[0], "Yerel Konuk", today, today.AddDays(1));
        var preview = await api.GetAsync<JsonElement>(api.A($"/channel/availability?from={today:yyyy-MM-dd}&to={today.AddDays(1):yyyy-MM-dd}"));
        // From today to today+1 yields one row per code, so only the night of today is counted:
        // STD has 3 − 1 = 2 rooms, SUI has 0.
        Assert.Equal([("STD", 2), ("SUI", 0)], preview.GetProperty("rows").EnumerateArray().Select(x => (x.GetProperty("channelRoomTypeCode").GetString(), x.GetProperty("available").GetInt32())));

        // A mapped booking of two nights, 170000 + 180000 = 350000, which becomes the stay total
        // below.
        var booked = central.Queue(new
        {
            channelName = "Booking.com", bookingId = "BK-1001", revision = 1, kind = "New", channelRoomTypeCode = "STD",
            arrivalDate = today.AddDays(20), departureDate = today.AddDays(22), guestName = "Anna Müller", adults = 2, prepaid = true,
            nights = new[] { new { date = today.AddDays(20), priceKurus = 170000L }, new { date = today.AddDays(21), priceKurus = 180000L } },
        });
        // "DLX" maps to no room type, so this booking should end as an issue.
        var unmapped = central.Queue(new
        {
            channelName = "Expedia", bookingId = "EX-77", revision = 1, kind = "New", channelRoomTypeCode = "DLX",
            arrivalDate = today.AddDays(25), departureDate = today.AddDays(27), guestName = "Bob Lee",
        });

        // One pass of the channel sync worker takes both in, reports the results and publishes the year.
        var result = await api.WithDbAsync(async db =>
        {
            // The cloud job gate must agree to run on this server before the sync is called by
            // hand.
            Assert.True(await api.Services.GetRequiredService<CloudJobGate>().RunsHereAsync(db, CancellationToken.None));
            await using var scope = api.Services.CreateAsyncScope();
            // A fresh scope gives the sync service its own scoped dependencies, apart from the
            // database scope passed in.
            return await scope.ServiceProvider.GetRequiredService<ChannelSyncService>().SyncAllAsync(DateTimeOffset.UtcNow, CancellationToken.None);
        });
        Assert.Equal((1, 1), (result.Applied, result.Issues));
        // Each result is posted back under the id the booking was queued with.
        Assert.Equal(("Created", "Issue"), (central.Results[booked].Status, central.Results[unmapped].Status));
        // The pass authenticated with the credential stored at pairing.
        Assert.Equal("merkez-anahtari", central.Credential);
        // Two mapped codes over 365 days give 730 rows, the same count the status reports as
        // lastPushRows.
        Assert.Equal(2 * 365, central.Availability.Count);
        // Today's STD row carries 2 rooms free and the type price of 100000.
        Assert.Equal((2, 100000L), central.Availability[("STD", today)]);
        // On today+20 the channel booking holds one of three rooms, leaving 2. So the pass applied
        // the booking before it published.
        Assert.Equal(2, central.Availability[("STD", today.AddDays(20))].Available);

        // The booking's dates pick out the single reservation the channel created.
        var reservation = (await api.GetAsync<JsonElement>(api.A($"/reservations?from={today.AddDays(20):yyyy-MM-dd}&to={today.AddDays(22):yyyy-MM-dd}"))).EnumerateArray().Single();
        Assert.Equal(("Booking.com", "BK-1001", 350000L), (reservation.GetProperty("channelName").GetString(), reservation.GetProperty("channelBookingId").GetString(), reservation.GetProperty("stayTotalKurus").GetInt64()));
        var issue = Assert.Single((await api.GetAsync<JsonElement>(api.A("/channel/issues"))).EnumerateArray());
        Assert.Equal(("EX-77", "UnmappedRoomType"), (issue.GetProperty("bookingId").GetString(), issue.GetProperty("reason").GetString()));
        Assert.Equal("Resolved", (await api.PostAsync<JsonElement>(api.A($"/channel/issues/{Id(issue)}/resolve"), new { commandId = Guid.NewGuid() })).GetProperty("status").GetString());
        var channelStatus = await api.GetAsync<JsonElement>(api.A("/channel/status"));
        // Both types are mapped, the only issue is resolved, and the last push sent 730 rows.
        Assert.Equal((2, 0, 730), (channelStatus.GetProperty("mappedRoomTypes").GetInt32(), channelStatus.GetProperty("openIssueCount").GetInt32(), channelStatus.GetProperty("lastPushRows").GetInt32()));
    }

    /// <summary>
    /// Throws if the element has no "id" property.
    /// </summary>
    internal static Guid Id(JsonElement element) => element.GetProperty("id").GetGuid();

    /// <summary>
    /// Read just before a write and sent as its expectedVersion.
    /// </summary>
    internal static int Version(JsonElement element) => element.GetProperty("version").GetInt32();

    /// <summary>Valid Turkish identity numbers (check digits included).</summary>
    internal static readonly string[] TurkishIds = ["12345678950", "22345678928", "34567891238", "10000000146"];
}

/// <summary>
/// The jobs that room guests take part in. Their requests come through the relay listener, whose port
/// is process-wide state of the server, so these tests run alone, after the others.
/// </summary>
[CollectionDefinition(nameof(HotelRoomGuestJobTests), DisableParallelization = true)]
public sealed class HotelRelayCollection;

/// <summary>
/// The name matches the CollectionDefinition on HotelRelayCollection, so these tests take its
/// DisableParallelization.
/// </summary>
[Collection(nameof(HotelRoomGuestJobTests))]
public sealed class HotelRoomGuestJobTests
{
    [Fact]
    public async Task J27_housekeeping_list_statuses_maintenance_and_guest_requests()
    {
        // relay: true makes the server listen on Kestrel with free ports, so guest requests can go
        // through the forwarder.
        await using var api = await HotelApi.StartAsync(relay: true);
        var (rooms, _) = await api.SetUpRoomsAsync();
        var today = await api.TodayAsync();
        var code = await api.EnableRoomQrAsync(rooms[0]);
        // Room 101 is occupied from here on; 102 and 103 stay empty.
        var (stay, guestId) = await api.CheckInGuestAsync(rooms[0], HotelJobTests.TurkishIds[0]);

        var (room101, room102, room103) = (rooms[0], rooms[1], rooms[2]);
        // A room's housekeeping record starts at version 1.
        var dirty = await api.PutAsync<JsonElement>(api.A($"/rooms/{room102}/housekeeping"), new { commandId = Guid.NewGuid(), expectedVersion = 1, status = "Dirty" });
        await api.PutAsync<JsonElement>(api.A($"/rooms/{room103}/housekeeping"), new { commandId = Guid.NewGuid(), expectedVersion = 1, status = "Inspect" });
        var list = await api.GetAsync<JsonElement>(api.A("/housekeeping"));
        // Only rooms 102 and 103, whose status was just set, are listed; occupied room 101 is not
        // among them.
        Assert.Equal([("102", "Dirty"), ("103", "Inspect")], list.GetProperty("rooms").EnumerateArray().Select(x => (x.GetProperty("number").GetString(), x.GetProperty("status").GetString())));
        // The version comes from the Dirty response, so the Clean write is in date.
        var clean = await api.PutAsync<JsonElement>(api.A($"/rooms/{room102}/housekeeping"), new { commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(dirty), status = "Clean" });
        Assert.Equal("Clean", clean.GetProperty("status").GetString());
        // Reusing the version from before the Clean write is stale now, so it is refused.
        var (status, _) = await api.SendAsync(HttpMethod.Put, api.A($"/rooms/{room102}/housekeeping"), new { commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(dirty), status = "Dirty" });
        Assert.Equal(HttpStatusCode.Conflict, status);
        // "Do not disturb" is for an occupied room only.
        var occupied = await api.GetAsync<JsonElement>(api.A());
        // Room 101 is the first room of the only block. Its version is read fresh because check-in
        // may have changed it.
        var version101 = occupied.GetProperty("blocks")[0].GetProperty("rooms")[0].GetProperty("housekeeping").GetProperty("version").GetInt32();
        Assert.True((await api.PutAsync<JsonElement>(api.A($"/rooms/{room101}/housekeeping"), new { commandId = Guid.NewGuid(), expectedVersion = version101, doNotDisturb = true })).GetProperty("doNotDisturb").GetBoolean());
        (status, _) = await api.SendAsync(HttpMethod.Put, api.A($"/rooms/{room102}/housekeeping"), new { commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(clean), doNotDisturb = true });
        // Room 102 has no guest, so do-not-disturb is refused.
        Assert.Equal(HttpStatusCode.Conflict, status);

        // Maintenance: refused on the occupied room, taken and ended on an empty one, which is then dirty.
        (status, var text) = await api.SendAsync(HttpMethod.Post, api.A($"/rooms/{room101}/maintenance"), new { commandId = Guid.NewGuid(), reason = "Boya" });
        // Room 101 holds a checked-in stay, so maintenance clashes with the reservation.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("reservation_conflict")));
        var maintenance = await api.PostAsync<JsonElement>(api.A($"/rooms/{room103}/maintenance"), new { commandId = Guid.NewGuid(), reason = "Klima arızası", endDate = today.AddDays(3) });
        // The maintenance record names the signed-in user who created it.
        Assert.Equal(("Maintenance", "Ayşe Sahip"), (maintenance.GetProperty("state").GetString(), maintenance.GetProperty("maintenance").GetProperty("createdBy").GetString()));
        // The housekeeping list counts rooms under maintenance.
        Assert.Equal(1, (await api.GetAsync<JsonElement>(api.A("/housekeeping"))).GetProperty("maintenanceCount").GetInt32());
        var ended = await api.PostAsync<JsonElement>(api.A($"/rooms/{room103}/maintenance/end"), new { commandId = Guid.NewGuid(), maintenanceId = HotelJobTests.Id(maintenance.GetProperty("maintenance")) });
        // Ending maintenance frees the room and marks it Dirty, so it is cleaned before the next
        // guest.
        Assert.Equal(("Free", "Dirty"), (ended.GetProperty("state").GetString(), ended.GetProperty("housekeeping").GetProperty("status").GetString()));

        // A guest asks for cleaning from the room; reception sees the request and closes it.
        var (guestStatus, _) = await api.GuestAsync(HttpMethod.Post, "/room-guest/cleaning", new RelayRoomGuest(code, stay, guestId), new { commandId = Guid.NewGuid(), note = "Havlu lütfen" });
        Assert.Equal(200, guestStatus);
        var request = Assert.Single((await api.GetAsync<JsonElement>(api.A("/guest-requests"))).GetProperty("requests").EnumerateArray());
        Assert.Equal(("Cleaning", "101", "Havlu lütfen"), (request.GetProperty("kind").GetString(), request.GetProperty("roomNumber").GetString(), request.GetProperty("note").GetString()));
        var closed = await api.PostAsync<JsonElement>(api.A($"/guest-requests/{HotelJobTests.Id(request)}/close"), new { commandId = Guid.NewGuid() });
        // Closing returns the open requests, now without this one.
        Assert.Empty(closed.GetProperty("requests").EnumerateArray());
    }

    [Fact]
    public async Task J29_room_QR_codes_and_the_guest_signs_in_reads_the_stay_and_menu_asks_for_cleaning_and_orders()
    {
        await using var api = await HotelApi.StartAsync(relay: true);
        var (rooms, _) = await api.SetUpRoomsAsync();
        var category = HotelJobTests.Id(await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "İçecekler" }));
        // A tea at 5000 is the only product, so the menu shows just it.
        var tea = HotelJobTests.Id(await api.PostAsync<JsonElement>(api.B("/products"), new { commandId = Guid.NewGuid(), categoryId = category, name = "Çay", priceKurus = 5000L }));

        var settings = await api.PutAsync<JsonElement>(api.A("/room-qr"), new { commandId = Guid.NewGuid(), enabled = true, cleaningEnabled = true, ordersEnabled = true });
        var codes = settings.GetProperty("rooms").EnumerateArray().Select(x => x.GetProperty("code").GetString()!).ToList();
        // Turning room QR on gives each of the three rooms its own code.
        Assert.Equal(3, codes.Distinct().Count());
        await api.PostAsync<JsonElement>(api.A("/room-qr/codes"), new { commandId = Guid.NewGuid() });
        var renewed = await api.PostAsync<JsonElement>(api.A($"/rooms/{rooms[0]}/room-qr/renew"), new { commandId = Guid.NewGuid() });
        var code = renewed.GetProperty("rooms")[0].GetProperty("code").GetString()!;
        // Renewing room 101's code replaces the one it had when QR was turned on.
        Assert.NotEqual(codes[0], code);
        var (stay, _) = await api.CheckInGuestAsync(rooms[0], HotelJobTests.TurkishIds[0]);

        // The old code no longer opens the room; the new one signs the guest in with the document number.
        var (status, text) = await api.GuestAsync(HttpMethod.Post, "/room-guest/login", new RelayRoomGuest(codes[0]), new { documentNumber = HotelJobTests.TurkishIds[0] });
        // The replaced code is answered with 404 room_qr_closed.
        Assert.Equal((404, true), (status, text.Contains("room_qr_closed")));
        (status, text) = await api.GuestAsync(HttpMethod.Post, "/room-guest/login", new RelayRoomGuest(code), new { documentNumber = HotelJobTests.TurkishIds[0] });
        Assert.Equal(200, status);
        var login = JsonDocument.Parse(text).RootElement;
        // Login by the guest's document number returns the stay and the guest id used by the
        // following requests.
        Assert.Equal(stay, login.GetProperty("reservationId").GetGuid());
        var guest = new RelayRoomGuest(code, stay, login.GetProperty("guestId").GetGuid());

        (status, text) = await api.GuestAsync(HttpMethod.Get, "/room-guest/state", guest);
        // The stay's state names room 101.
        Assert.Equal((200, true), (status, text.Contains("\"101\"")));
        (status, text) = await api.GuestAsync(HttpMethod.Get, "/room-guest/menu", guest);
        Assert.Equal(200, status);
        Assert.Equal(["Çay"], JsonDocument.Parse(text).RootElement.GetProperty("products").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(200, (await api.GuestAsync(HttpMethod.Post, "/room-guest/cleaning", guest, new { commandId = Guid.NewGuid() })).Status);
        Assert.Equal(200, (await api.GuestAsync(HttpMethod.Post, "/room-guest/cleaning/cancel", guest, new { commandId = Guid.NewGuid() })).Status);
        // The cancel withdraws the cleaning request, so reception sees none.
        Assert.Empty((await api.GetAsync<JsonElement>(api.A("/guest-requests"))).GetProperty("requests").EnumerateArray());

        (status, text) = await api.GuestAsync(HttpMethod.Post, "/room-guest/orders", guest, new { commandId = Guid.NewGuid(), items = new[] { new { productId = tea, quantity = 2 } }, note = "Şekersiz" });
        // The response text is the failure message if the order is refused.
        Assert.True(status == 200, text);
        var account = (await api.GetReservationAsync(stay)).GetProperty("roomAccountCheckId").GetGuid();
        // Two teas at 5000 go onto the room account: 2 × 5000 = 10000.
        Assert.Equal(10000L, (await api.GetAsync<JsonElement>(api.B($"/checks/{account}"))).GetProperty("grandTotalKurus").GetInt64());
        Assert.Equal("Order", Assert.Single((await api.GetAsync<JsonElement>(api.A("/guest-requests"))).GetProperty("requests").EnumerateArray()).GetProperty("kind").GetString());

        // A wrong document number is refused; after twenty failures within the hour the room is locked.
        (status, text) = await api.GuestAsync(HttpMethod.Post, "/room-guest/login", new RelayRoomGuest(code), new { documentNumber = "A1234567" });
        // A document number that matches no guest of the stay is refused with 401.
        Assert.Equal((401, true), (status, text.Contains("room_guest_mismatch")));
        // Together with the failure above this makes 20, which reaches the lock threshold within
        // the hour.
        for (var attempt = 1; attempt < 20; attempt++)
            await api.GuestAsync(HttpMethod.Post, "/room-guest/login", new RelayRoomGuest(code), new { documentNumber = "A1234567" });
        (status, text) = await api.GuestAsync(HttpMethod.Post, "/room-guest/login", new RelayRoomGuest(code), new { documentNumber = HotelJobTests.TurkishIds[0] });
        // Once locked, even the right document number is turned away with 429.
        Assert.Equal((429, true), (status, text.Contains("room_guest_locked")));
    }
}

/// <summary>
/// The real server on its own database with a Restaurant business whose owner is signed in (PIN 1234)
/// and whose accommodation module is on. Licensed: the test makes its own signing key, signs an active
/// lease for the business with it and replaces the signature verifier in its own service collection
/// with one that trusts only that key. Relay: the server listens on Kestrel with its relay port, so
/// room guests reach it through RelayForwarder as the central's relay brings them.
/// </summary>
internal sealed class HotelApi : TestApi
{
    /// <summary>
    /// Signs the lease and supplies the verifier that trusts it; disposed with the API.
    /// </summary>
    private readonly TestLeaseKey _key;
    /// <summary>
    /// A temporary directory used as the credential directory, deleted on dispose.
    /// </summary>
    private readonly string _secrets;

    /// <summary>
    /// Private, so StartAsync is the only way to get a started instance.
    /// </summary>
    private HotelApi(TestDatabase database, WebApplicationFactory<Program> server, TestLeaseKey key, string secrets) : base(database, server)
    {
        _key = key;
        _secrets = secrets;
    }

    /// <summary>
    /// The order matters: settings and services are fixed before the server starts, the business is
    /// created next, and then the lease and module calls use that business.
    /// </summary>
    public static async Task<HotelApi> StartAsync(bool licensed = true, bool relay = false, Action<IServiceCollection>? services = null)
    {
        // Made first so its verifier can replace the registered one before the server is built.
        var key = new TestLeaseKey();
        // A fresh directory per test, so stored passwords and credentials never carry over between
        // tests.
        var secrets = Directory.CreateTempSubdirectory("albetro-hotel-").FullName;
        List<(string, string)> settings = [("Cloud:CredentialDirectory", secrets)];
        if (relay)
        {
            // Fresh ports for the local API and the relay, with the API bound to loopback.
            settings.AddRange([("LocalApi:HttpPort", FreePort().ToString()), ("LocalApi:LoopbackOnly", "true"), ("Relay:Port", FreePort().ToString())]);
        }
        var (database, server) = await StartServerAsync(collection =>
        {
            // The verifier is replaced before the caller's services are applied, so a caller can
            // still override it.
            collection.Replace(ServiceDescriptor.Singleton(key.Verifier));
            services?.Invoke(collection);
        }, [.. settings]);
        if (relay)
        {
            // Moves the factory from its in-memory server onto Kestrel and starts it, so the
            // configured ports actually listen.
            server.UseKestrel();
            server.StartServer();
        }
        var api = new HotelApi(database, server, key, secrets);
        // Every HotelApi test runs on a Restaurant business named "Deneme Otel".
        await api.CreateBusinessAsync("Deneme Otel", "Restaurant");
        if (licensed)
        {
            await api.SignLeaseAsync();
        }
        // The module is switched on here, so tests start with accommodation available.
        await api.PutAsync<JsonElement>(api.A("/module"), new { enabled = true });
        return api;
    }

    private static int FreePort()
    {
        // Binding port 0 lets the system choose a free port. Disposing the listener releases it
        // for the server to take.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Stores an active lease for the business, signed with the test's own key.</summary>
    private async Task SignLeaseAsync()
    {
        // The connection and the lease share this central id.
        var centralBusinessId = Guid.NewGuid();
        await WithDbAsync(async db =>
        {
            // The connection stays disabled; PairWithCentralAsync turns it on when a test needs
            // the central.
            db.CloudConnections.Add(new CloudConnection { BusinessId = BusinessId, CentralBusinessId = centralBusinessId, PairedAt = DateTimeOffset.UtcNow, IsEnabled = false });
            db.LicenseLeases.Add(_key.Lease(BusinessId, centralBusinessId));
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Each call gets its own scope and context, disposed at the end. Work must save its own
    /// changes.
    /// </summary>
    public async Task WithDbAsync(Func<AlbetroDbContext, Task> work)
    {
        await using var scope = Services.CreateAsyncScope();
        await work(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>());
    }

    /// <summary>
    /// As above, with the work's result passed back.
    /// </summary>
    public async Task<T> WithDbAsync<T>(Func<AlbetroDbContext, Task<T>> work)
    {
        await using var scope = Services.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>());
    }

    /// <summary>
    /// Every accommodation path is built by prefixing "/accommodation".
    /// </summary>
    public string A(string relative = "") => B("/accommodation" + relative);

    /// <summary>One block, one room type at 1,000 ₺ a night and rooms 101, 102 and 103 of that type.</summary>
    public async Task<(Guid[] Rooms, Guid RoomType)> SetUpRoomsAsync()
    {
        var block = HotelJobTests.Id(await PostAsync<JsonElement>(A("/blocks"), new { commandId = Guid.NewGuid(), name = "A Blok" }));
        var type = HotelJobTests.Id(await PostAsync<JsonElement>(A("/room-types"), new { commandId = Guid.NewGuid(), name = "Standart", nightlyPriceKurus = 100000L }));
        var range = await PostAsync<JsonElement>(A("/rooms/range"), new { commandId = Guid.NewGuid(), blockId = block, firstNumber = 101, lastNumber = 103, roomTypeId = type });
        // Room ids come back in the range's order: 101, 102, 103.
        return (range.GetProperty("rooms").EnumerateArray().Select(HotelJobTests.Id).ToArray(), type);
    }

    /// <summary>
    /// Tests use the server's day, not the machine's.
    /// </summary>
    public async Task<DateOnly> TodayAsync() => DateOnly.Parse((await GetAsync<JsonElement>(A())).GetProperty("today").GetString()!);

    /// <summary>
    /// Every booking made here has no children and the same phone number; adults defaults to 1.
    /// </summary>
    public Task<JsonElement> CreateReservationAsync(Guid roomId, string guestName, DateOnly arrival, DateOnly departure, int adults = 1) =>
        PostAsync<JsonElement>(A("/reservations"), new
        {
            commandId = Guid.NewGuid(), roomId, guestName, guestPhone = "05321234567", adults, children = 0, arrivalDate = arrival, departureDate = departure,
        });

    public async Task<JsonElement> GetReservationAsync(Guid id)
    {
        var today = await TodayAsync();
        // Only reservations from 30 days back to 300 days ahead are found. Single throws unless
        // exactly one has the id.
        var list = await GetAsync<JsonElement>(A($"/reservations?from={today.AddDays(-30):yyyy-MM-dd}&to={today.AddDays(300):yyyy-MM-dd}"));
        return list.EnumerateArray().Single(x => HotelJobTests.Id(x) == id);
    }

    public async Task<JsonElement> CheckInAsync(Guid reservationId)
    {
        var reservation = await GetReservationAsync(reservationId);
        // The version is read fresh so check-in goes through whatever edits came before.
        return await PostAsync<JsonElement>(A($"/reservations/{reservationId}/check-in"), new { commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(reservation) });
    }

    /// <summary>Turns room QR on (cleaning and orders too) and returns the given room's code.</summary>
    public async Task<string> EnableRoomQrAsync(Guid roomId)
    {
        var settings = await PutAsync<JsonElement>(A("/room-qr"), new { commandId = Guid.NewGuid(), enabled = true, cleaningEnabled = true, ordersEnabled = true });
        // Single throws unless exactly one listed room has the given id.
        return settings.GetProperty("rooms").EnumerateArray().Single(x => x.GetProperty("roomId").GetGuid() == roomId).GetProperty("code").GetString()!;
    }

    /// <summary>Books the room from today for two nights for one guest with a Turkish identity number and checks in.</summary>
    public async Task<(Guid Reservation, Guid GuestId)> CheckInGuestAsync(Guid roomId, string identityNumber)
    {
        var today = await TodayAsync();
        // Two nights from today, so the guest is in the room for the rest of the test.
        var reservation = await CreateReservationAsync(roomId, "Mehmet Yılmaz", today, today.AddDays(2));
        var guests = await PutAsync<JsonElement>(A($"/reservations/{HotelJobTests.Id(reservation)}/guests"), new
        {
            commandId = Guid.NewGuid(), expectedVersion = HotelJobTests.Version(reservation),
            guests = new[] { new { firstName = "Mehmet", lastName = "Yılmaz", documentType = "TurkishId", documentNumber = identityNumber } },
        });
        // Identities were entered first, so check-in goes through even where they are required.
        await CheckInAsync(HotelJobTests.Id(reservation));
        // The guest id is read from the database. SingleAsync needs the reservation to have
        // exactly one guest.
        var guestId = await WithDbAsync(db => db.ReservationGuests.Where(x => x.ReservationId == HotelJobTests.Id(reservation)).Select(x => x.Id).SingleAsync());
        return (HotelJobTests.Id(reservation), guestId);
    }

    /// <summary>A room guest's request as the central's relay brings it: through the server's relay forwarder.</summary>
    public async Task<(int Status, string Text)> GuestAsync(HttpMethod method, string relative, RelayRoomGuest guest, object? body = null)
    {
        // The header carries what the relay would send: method, path, JSON content type, a client
        // address and the room guest's identity.
        var header = new RelayHeader
        {
            Type = "request", Id = Guid.NewGuid().ToString("N"), Method = method.Method, Path = B(relative), Query = "",
            Headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" }, ClientIp = "203.0.113.7", RoomGuest = guest,
        };
        // With no body, an empty payload is sent.
        var bytes = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, TestApi.Json);
        // Forwarded in-process through the server's RelayForwarder, for this business.
        var response = await Services.GetRequiredService<RelayForwarder>().ForwardAsync(header, bytes, CancellationToken.None, BusinessId);
        // A missing status is reported as 0.
        return (response.Header.Status ?? 0, Encoding.UTF8.GetString(response.Body.Span));
    }

    /// <summary>Pairs the business with the central as the cloud pairing leaves it: an enabled connection and its credential.</summary>
    public async Task PairWithCentralAsync(string credential)
    {
        await WithDbAsync(async db =>
        {
            // A licensed API already has a connection from SignLeaseAsync; an unlicensed one gets
            // a new one here.
            var connection = await db.CloudConnections.SingleOrDefaultAsync(x => x.BusinessId == BusinessId);
            if (connection is null)
            {
                db.CloudConnections.Add(connection = new CloudConnection { BusinessId = BusinessId, CentralBusinessId = Guid.NewGuid() });
            }
            connection.BusinessCode = "OTEL0001";
            connection.TerminalCode = "OTEL-SUNUCU";
            connection.PairedAt = DateTimeOffset.UtcNow;
            // Enabling the connection is what lets the cloud jobs use it.
            connection.IsEnabled = true;
            await db.SaveChangesAsync();
        });
        // The credential goes to the terminal credential store rather than the connection row.
        await Services.GetRequiredService<ITerminalCredentialStore>().SaveAsync(BusinessId, credential, CancellationToken.None);
    }

    /// <summary>One pass of the KBS notification worker: sends the due notices and records each result.</summary>
    public Task<int> SendKbsDueAsync() => WithDbAsync(db => KbsNotifications.SendDueAsync(
        db, Services.GetRequiredService<IKbsTransport>(), Services.GetRequiredService<IKbsPasswordStore>(), DateTimeOffset.UtcNow, null, CancellationToken.None));

    /// <summary>
    /// The server is disposed first, then the key, and the temporary directory last, once nothing
    /// can use it.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        _key.Dispose();
        Directory.Delete(_secrets, recursive: true);
    }
}

/// <summary>
/// The KBS Jandarma SOAP service, in the test: answers each call with the next queued result code
/// (Basarili when none is queued), in the service's Basarili/HataKodu/Mesaj fields, or with an HTTP 500
/// ("http500") or a SOAP fault ("fault"), and keeps every call.
/// </summary>
internal sealed class KbsDesk : HttpMessageHandler
{
    /// <summary>
    /// Namespaces of the SOAP envelope, of the service operations and of the result's data fields.
    /// </summary>
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Service = "http://tempuri.org/";
    private static readonly XNamespace Data = "http://schemas.datacontract.org/2004/07/KBS_Tesis_Servis";

    /// <summary>
    /// Each call takes one code; "http500" and "fault" pick a failing reply, and any other code is
    /// written into the result.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Replies { get; } = new();

    /// <summary>
    /// Locked on add, since calls may arrive concurrently.
    /// </summary>
    public List<KbsCall> Calls { get; } = [];

    /// <summary>The name returned with an accepted identity-number check-in, if any.</summary>
    public (string First, string Last)? RegisteredName { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The single element under the SOAP body is the call; its local name is the operation.
        var call = XDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).Root!.Element(Soap + "Body")!.Elements().Single();
        var operation = call.Name.LocalName;
        // The call is recorded before any reply is chosen, so failed calls are recorded too.
        lock (Calls) Calls.Add(new KbsCall(operation, request.Headers.GetValues("SOAPAction").Single(), call));
        // With nothing queued the call succeeds.
        var code = Replies.TryDequeue(out var queued) ? queued : "Basarili";
        if (code == "http500")
            return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("Service Unavailable") };
        if (code == "fault")
            return new HttpResponseMessage(HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "a:InternalServiceFault"), new XElement("faultstring", "Sunucu isteği işleyemedi.")))).ToString(), Encoding.UTF8, "text/xml"),
            };
        // Name fields are added only on a successful identity-number check-in, and only when a
        // name is set.
        XElement[] name = code == "Basarili" && operation == "MusteriKimlikNoGiris" && RegisteredName is { } registered
            ? [new XElement(Data + "ADI", registered.First), new XElement(Data + "SOYADI", registered.Last)]
            : [];
        // The result element is named after the operation, as in MusteriKimlikNoGirisResponse and
        // MusteriKimlikNoGirisResult.
        var body = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Service + operation + "Response", new XElement(Service + operation + "Result", name,
                new XElement(Data + "Basarili", code == "Basarili" ? "true" : "false"),
                new XElement(Data + "HataKodu", code),
                new XElement(Data + "Mesaj", code == "Basarili" ? "Basarili" : $"{code}: 12345678950 numaralı kayıt işlenemedi.")))));
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml") };
    }

    // The factory may retire its handler; this one lives as long as the test.
    protected override void Dispose(bool disposing)
    {
    }
}

/// <summary>
/// Keeps the operation, the SOAPAction header and the call element for assertions.
/// </summary>
internal sealed record KbsCall(string Operation, string Action, XElement Call)
{
    private static readonly XNamespace Service = "http://tempuri.org/";
    private static readonly XNamespace Data = "http://schemas.datacontract.org/2004/07/KBS_Tesis_Servis";

    /// <summary>A login field of the call (KullaniciTC, TssKod, Sifre) or a field of the guest; null when absent or nil.</summary>
    public string? Field(string name)
    {
        // Login fields sit directly under the operation, in the service namespace.
        if (Call.Element(Service + name) is { } login) return login.Value;
        var field = Call.Element(Service + "musteri")?.Element(Data + name);
        // Guest fields sit under "musteri" in the data namespace; one marked xsi:nil counts as
        // absent.
        return field is null || field.Attribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "nil") is not null ? null : field.Value;
    }
}

/// <summary>
/// The central's channel manager, in the test: hands out the queued channel bookings, keeps the
/// result reported for each and the availability rows published.
/// </summary>
internal sealed class ChannelDesk : HttpMessageHandler
{
    /// <summary>
    /// Queued bookings in order, each with the id its result is reported under.
    /// </summary>
    private readonly List<(Guid Id, JsonElement Message)> _bookings = [];

    /// <summary>
    /// Once a booking has a result, it is no longer handed out.
    /// </summary>
    public Dictionary<Guid, (string Status, string? Message)> Results { get; } = [];

    /// <summary>
    /// Keyed by code and date, so a later push overwrites the earlier row for the same night.
    /// </summary>
    public Dictionary<(string Code, DateOnly Date), (int Available, long? PriceKurus)> Availability { get; } = [];

    /// <summary>
    /// The authorization header's parameter from the latest request.
    /// </summary>
    public string? Credential { get; private set; }

    public Guid Queue(object message)
    {
        var id = Guid.NewGuid();
        // The message is serialized once with the API's JSON options, as the fetch hands it out.
        lock (_bookings) _bookings.Add((id, JsonSerializer.SerializeToElement(message, TestApi.Json)));
        return id;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Recorded on every request, whichever path it takes.
        Credential = request.Headers.Authorization?.Parameter;
        var path = request.RequestUri!.AbsolutePath;
        object? answer;
        lock (_bookings)
        {
            if (request.Method == HttpMethod.Get && path == "/api/v1/channel-bookings")
            {
                // Hands out every booking still without a result, with the flag that the channel
                // is configured.
                answer = new { bookings = _bookings.Where(x => !Results.ContainsKey(x.Id)).Select(x => new { id = x.Id, message = x.Message, receivedAt = DateTimeOffset.UtcNow }), configured = true };
            }
            else answer = null;
        }
        if (answer is null && request.Method == HttpMethod.Post && path.EndsWith("/result", StringComparison.Ordinal))
        {
            var body = await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // The booking id is the segment before "/result": ".../{id}/result" split on '/' gives
            // it at [^2].
            Results[Guid.Parse(path.Split('/')[^2])] = (body.GetProperty("status").GetString()!, body.GetProperty("message").GetString());
            answer = new { };
        }
        else if (answer is null && request.Method == HttpMethod.Put && path == "/api/v1/channel-availability")
        {
            var body = await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken);
            foreach (var row in body.GetProperty("rows").EnumerateArray())
                Availability[(row.GetProperty("channelRoomTypeCode").GetString()!, DateOnly.Parse(row.GetProperty("date").GetString()!))] =
                    (row.GetProperty("available").GetInt32(), row.GetProperty("priceKurus").ValueKind == JsonValueKind.Null ? null : row.GetProperty("priceKurus").GetInt64());
            answer = new { acceptedRows = body.GetProperty("rows").GetArrayLength() };
        }
        // Any other path or method gets 404.
        return answer is null
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(answer, options: TestApi.Json) };
    }

    /// <summary>
    /// Kept alive for the whole test even if the factory retires its handler.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
    }
}
