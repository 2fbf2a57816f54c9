/*
 * Holds helpers for rate periods and room-guest sign-in on the accommodation endpoints. A period
 * is first checked field by field with ValidatePeriod, then against the database with
 * PeriodProblemAsync. Its prices are staged with AddPeriodPrices and read back through
 * PeriodResponseAsync. MapRoomGuestEndpoints registers the guest and staff routes. A guest signs
 * in by matching a normalized document number against an unpurged, not-departed guest of the
 * room's checked-in stay; failed tries are counted per room in RoomGuestAttempts.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using Albetro.Relay;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.ObjectPool;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Collects field errors keyed by request field name; callers can pass the result to a
    /// validation problem response.
    /// </summary>
    private static Dictionary<string, string[]> ValidatePeriod(
        Guid commandId,
        string name,
        DateOnly start,
        DateOnly end,
        IReadOnlyList<RatePeriodPriceRequest>? prices)
    {
        var errors = ValidateName(commandId, name, MaxPeriodNameLength);
        // The day count is inclusive, so start equal to end is one day, and 1 to 31 January counts
        // 31 days.
        if (end < start)
            errors["endDate"] = ["Bitiş günü başlangıçtan önce olamaz."];
        else if (end.DayNumber - start.DayNumber + 1 > MaxPeriodDays)
            errors["endDate"] = [$"Dönem en çok {MaxPeriodDays} gün olabilir."];

        // Only the first failing price check is reported, so a list with a duplicate room type and
        // a negative price reports only the duplicate. Prices are in kuruş, so the upper bound of
        // 100,000,000 is 1,000,000 lira.
        if (prices is null || prices.Count == 0)
            errors["prices"] = ["Dönemde en az bir oda tipinin fiyatı olmalıdır."];
        else if (prices.Select(x => x.RoomTypeId).Distinct().Count() != prices.Count)
            errors["prices"] = ["Bir oda tipi dönemde bir kez yazılır."];
        else if (prices.Any(x => x.NightlyPriceKurus is < 0 or > 100_000_000))
            errors["prices"] = ["Gecelik fiyat 0-1.000.000 ₺ arasında olmalıdır."];
        return errors;
    }

    /// <summary>
    /// Returns null when the period may be saved. Otherwise it returns a 409 result. exceptId
    /// leaves the period being edited out of the overlap check, so it does not collide with its own
    /// stored dates.
    /// </summary>
    private static async Task<IResult?> PeriodProblemAsync(
        AlbetroDbContext db,
        Guid businessId,
        Guid? exceptId,
        DateOnly start,
        DateOnly end,
        IReadOnlyList<RatePeriodPriceRequest> prices,
        CancellationToken cancellationToken)
    {
        var types = (await db.RoomTypes.AsNoTracking()
            .Where(x => x.IsActive)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken))
            .ToHashSet();
        // A price for an inactive or unknown room type is rejected before any date query runs.
        if (prices.Any(x => !types.Contains(x.RoomTypeId)))
            return Problem("PeriodPriceInvalid", "Fiyat verilecek oda tipi artık aktif değil.",
                StatusCodes.Status409Conflict);
        const int batch = 1000;
        var probe = start;
        var anyNightSold = false;
        // Checks dates in batches of 1000 so each query's IN list stays bounded. The loop stops at
        // the first batch that has a day with a reservation night, leaving anyNightSold true. If
        // no batch has one, probe moves past end, the next batch is empty, and the loop breaks
        // with anyNightSold still false. So anyNightSold ends true when any day from start to end
        // has a reservation night.
        while (!anyNightSold)
        {
            var dates = Enumerable.Range(0, batch)
                .Select(index => probe.AddDays(index))
                .TakeWhile(date => date <= end)
                .ToArray();
            // Only happens once probe has passed end. If start were after end, this would break on
            // the first pass with anyNightSold false.
            if (dates.Length == 0) break;
            anyNightSold = await db.ReservationNights.AsNoTracking()
                .AnyAsync(x => x.BusinessId == businessId && dates.Contains(x.NightDate), cancellationToken);
            // Continues the next batch from the day after the last checked date, so no day is
            // checked twice or skipped.
            probe = dates[^1].AddDays(1);
        }
        // Every other period of the business is loaded, and the overlap test runs in memory.
        var periods = await db.RatePeriods.AsNoTracking()
            .Where(x => x.BusinessId == businessId &&
                (exceptId == null || x.Id != exceptId))
            .Select(x => new { x.StartDate, x.EndDate })
            .ToListAsync(cancellationToken);
        // Ranges are inclusive at both ends, so an existing period of 1 to 10 June overlaps a new
        // one of 10 to 15 June, because 10 ≤ 10 on both sides.
        var overlaps = periods.Any(x => start <= x.EndDate && x.StartDate <= end);
        if (!overlaps && !anyNightSold)
            return null;
        // When a period both overlaps and covers sold nights, only the overlap is reported.
        if (overlaps)
            return Problem("PeriodOverlap", $"{Days(start, end)} için işlenmiş fiyat dönemi var.",
                StatusCodes.Status409Conflict, new { start, end });
        return Problem("PricePeriodDateClosed",
            "Fiyat dönemi satılmış tarihleri içine alamaz.",
            StatusCodes.Status409Conflict, new { start, end });
    }

    /// <summary>
    /// Error body shared by the period checks: the message, a stable code for clients, and optional
    /// data such as the rejected dates.
    /// </summary>
    private static IResult Problem(string code, string message, int statusCode, object? data = null) =>
        Results.Json(new { error = message, code, data }, statusCode: statusCode);

    /// <summary>
    /// Gives a single day for a one-day range and an en-dash range otherwise.
    /// </summary>
    private static string Days(DateOnly start, DateOnly end) =>
        start == end ? Day(start) : Day(start) + "–" + Day(end);

    /// <summary>
    /// Only stages the rows on the context. The caller must set period.Id and BusinessId first and
    /// call SaveChanges afterwards.
    /// </summary>
    private static void AddPeriodPrices(
        AlbetroDbContext db, RatePeriod period,
        IReadOnlyList<RatePeriodPriceRequest> prices)
    {
        foreach (var price in prices)
            db.RatePeriodPrices.Add(new RatePeriodPrice
            {
                BusinessId = period.BusinessId,
                PeriodId = period.Id,
                RoomTypeId = price.RoomTypeId,
                NightlyPriceKurus = price.NightlyPriceKurus
            });
    }

    private static NightChargeSettingsResponse ToSettingsResponse(
        BusinessSettings settings) => new(
            settings.NightChargesEnabled,
            settings.CheckOutHour,
            settings.AccommodationVatBasisPoints,
            settings.AccommodationTaxBasisPoints);

    private static RoomTypeResponse ToTypeResponse(RoomType type, int roomCount) =>
        new(type.Id, type.Name, type.NightlyPriceKurus, type.SortOrder,
            type.IsActive, type.Version, roomCount);

    private static RatePeriodResponse ToPeriodResponse(
        RatePeriod period, IEnumerable<RatePeriodPrice> prices) => new(
            period.Id, period.Name, period.StartDate, period.EndDate, period.Version,
            prices.Select(x => new RatePeriodPriceResponse(
                x.RoomTypeId, x.NightlyPriceKurus)).ToList());

    /// <summary>
    /// SingleAsync throws unless exactly one room type has this id. Only active rooms are counted.
    /// </summary>
    private static async Task<RoomTypeResponse> TypeResponseAsync(
        Guid typeId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var type = await db.RoomTypes.AsNoTracking()
            .SingleAsync(x => x.Id == typeId, cancellationToken);
        var roomCount = await db.Rooms.AsNoTracking().CountAsync(
            x => x.RoomTypeId == typeId && x.IsActive, cancellationToken);
        return ToTypeResponse(type, roomCount);
    }

    private static async Task<RatePeriodResponse> PeriodResponseAsync(
        Guid periodId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var period = await db.RatePeriods.AsNoTracking()
            .SingleAsync(x => x.Id == periodId, cancellationToken);
        var prices = await db.RatePeriodPrices.AsNoTracking()
            .Where(x => x.PeriodId == periodId)
            .ToListAsync(cancellationToken);
        return ToPeriodResponse(period, prices);
    }

    private static void MapRoomGuestEndpoints(
        IEndpointRouteBuilder routes,
        RouteGroupBuilder accommodation)
    {
    // The guest routes hang off the root builder, not the accommodation group, so conventions
    // added to that group do not apply to them.
    var guest = routes.MapGroup("/api/v1/businesses/{businessId:guid}/room-guest");

    guest.MapPost("/login", RoomGuestLoginAsync);
    guest.MapGet("/state", RoomGuestStateAsync);
    guest.MapPost("/cleaning", RoomGuestCleaningAsync);
    guest.MapPost("/cleaning/cancel", RoomGuestCancelCleaningAsync);
    guest.MapGet("/menu", RoomGuestMenuAsync);
    guest.MapPost("/orders", RoomGuestOrderAsync);

    accommodation.MapGet("/room-qr", GetRoomQrAsync);
    accommodation.MapPut("/room-qr", SetRoomQrAsync);
    accommodation.MapPost("/room-qr/codes", AssignRoomQrCodesAsync);
    accommodation.MapPost("/rooms/{roomId:guid}/room-qr/renew", RenewRoomQrAsync);
    accommodation.MapGet("/guest-requests", GetGuestRequestsAsync);
    accommodation.MapPost("/guest-requests/{requestId:guid}/close", CloseGuestRequestAsync);
    }

    private static IResult RoomQrClosed() =>
        Results.NotFound(new { message = RoomQrClosedMessage, code = "room_qr_closed" });

    private static IResult RoomGuestSignedOut() =>
        Results.Json(new { message = RoomGuestSignedOutMessage, code = "room_guest_signed_out" },
            statusCode: StatusCodes.Status401Unauthorized);

    private static async Task<IResult> RoomGuestLoginAsync(
        Guid businessId, RoomGuestLoginRequest request, HttpContext context,
        AlbetroDbContext db, RoomGuestAttempts attempts,
        CancellationToken cancellationToken)
    {
        // requireStay is false because signing in is what links the guest to a stay.
        var (error, scope) = await RoomGuestScopeAsync(
            businessId, context, db, requireStay: false, cancellationToken);
        if (error is not null) return error;
        var room = scope!.Room;
        // An empty number is a 400 and is checked before the lockout, so it never counts as a
        // failed attempt.
        if (string.IsNullOrWhiteSpace(request.DocumentNumber))
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["documentNumber"] = ["T.C. kimlik ya da pasaport numaranızı yazın."]
            });
        if (attempts.IsLocked(room.Id))
            return Results.Json(new { message = RoomGuestTooManyAttemptsMessage,
                code = "room_guest_locked" }, statusCode: StatusCodes.Status429TooManyRequests);
        // A null key, such as from input that is too long or malformed, skips the guest lookup and
        // ends as a mismatch that counts toward the lockout.
        var number = RoomGuestDocumentKey(request.DocumentNumber);
        // If the room has several checked-in reservations, the one checked in earliest is used.
        var stay = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.RoomId == room.Id &&
                x.Status == ReservationStatus.CheckedIn)
            .OrderBy(x => x.CheckedInAt)
            .FirstOrDefaultAsync(cancellationToken);
        // Departed guests and guests whose identity data was purged can no longer sign in. If
        // several guests match, the lowest SortOrder wins.
        var matchedGuestId = stay is null || number is null ? null : await db.ReservationGuests
            .AsNoTracking()
            .Where(x => x.ReservationId == stay.Id && x.DepartedAt == null &&
                x.IdentityPurgedAt == null && x.DocumentNumber == number)
            .OrderBy(x => x.SortOrder)
            .Select(x => (Guid?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);
        if (matchedGuestId is null)
        {
            // The failure is recorded per room, and the audit row is saved before the 401 is
            // returned.
            attempts.Fail(room.Id);
            AddRoomGuestAudit(db, businessId, Guid.CreateVersion7(),
                "room_guest.sign_in_failed", "Room", room.Id,
                scope.Label, new { room.Number });
            await db.SaveChangesAsync(cancellationToken);
            return Results.Json(new { message = RoomGuestMismatchMessage,
                code = "room_guest_mismatch" }, statusCode: StatusCodes.Status401Unauthorized);
        }

        // A non-null matchedGuestId implies stay was non-null, which is what makes stay! safe
        // here.
        AddRoomGuestAudit(db, businessId, Guid.CreateVersion7(),
            "room_guest.signed_in", "Reservation", stay!.Id, scope.Label, new { room.Number });
        await db.SaveChangesAsync(cancellationToken);
        var reservationId = stay.Id;
        // The scope is copied with the stay and guest filled in, so the state is built as for a
        // signed-in guest.
        var state = await GuestStateAsync(
            businessId, scope with { Stay = stay!, GuestId = matchedGuestId }, db, cancellationToken);
        return Results.Ok(new RoomGuestLoginResponse(reservationId, state, matchedGuestId));
    }

    internal static string? RoomGuestDocumentKey(string? value)
    {
        // The length limit applies to the raw input, whitespace included, before any
        // normalization.
        if (value is null || value.Length > MaxDocumentInputLength)
            return null;
        // Strips all whitespace and uppercases, so " u 12 34 " becomes "U1234". The key is
        // returned only if GuestDocument matches it.
        var document = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray())
            .ToUpperInvariant();
        return GuestDocument.IsMatch(document) ? document : null;
    }

    private static async Task<IResult> RoomGuestStateAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // requireStay is true, so the scope returned without an error carries the stay the state
        // is built from.
        var (error, scope) = await RoomGuestScopeAsync(
            businessId, context, db, requireStay: true, cancellationToken);
        if (error is not null) return error;
        return Results.Ok(await GuestStateAsync(businessId, scope!, db, cancellationToken));
    }
}
