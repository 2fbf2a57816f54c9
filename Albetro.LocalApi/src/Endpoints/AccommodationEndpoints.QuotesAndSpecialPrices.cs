/*
 * Handles four requests: deleting a rate period, quoting nightly prices for a stay without saving
 * anything, setting a reservation's special nightly price, and resolving a room type. The write
 * handlers follow the same order: the access guard runs first, then input checks. A lookup of
 * earlier audit entries by commandId lets a retried command return the current state instead of
 * applying twice. An ExpectedVersion check turns edits made meanwhile into a change response.
 * Changes and their audit entry go into one SaveChanges, so either both are stored or neither is.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    private static async Task<IResult> DeleteRatePeriodAsync(
        Guid businessId, Guid periodId, DeleteRatePeriodRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // A non-null failure from the guard is returned unchanged; only Management can delete rate
        // periods.
        var (failure, _) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, [Permission.Management]);
        if (failure is not null)
        {
            return failure;
        }

        // Versions start at 1, so an ExpectedVersion of 0 or less can never match a stored period.
        if (request.CommandId == Guid.Empty || request.ExpectedVersion < 1)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId ve kayıt sürümü zorunludur."]
            });
        }

        // A retried delete whose commandId already has a rate_period.deleted audit entry gets the
        // current rate list, without a second delete or a 404 for the period that is already gone.
        if (await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "rate_period.deleted", cancellationToken) is not null)
        {
            return Results.Ok(await BuildRatesAsync(businessId, db, cancellationToken));
        }

        var period = await db.RatePeriods.SingleOrDefaultAsync(
            x => x.Id == periodId && x.BusinessId == businessId, cancellationToken);
        if (period is null)
        {
            return Results.NotFound();
        }
        // A version mismatch means the period was edited after the client loaded it, so the client
        // gets the current period rather than deleting something it has not seen.
        if (period.Version != request.ExpectedVersion)
        {
            return Changed("Dönem", await PeriodResponseAsync(period.Id, db, cancellationToken));
        }

        // The period's prices are removed in the same save as the period, so no price row is left
        // pointing at a deleted period.
        db.RatePeriodPrices.RemoveRange(await db.RatePeriodPrices.Where(x => x.PeriodId == period.Id).ToListAsync(cancellationToken));
        db.RatePeriods.Remove(period);
        // The audit payload holds the name and date range, because the period row itself is gone
        // after the save.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "rate_period.deleted", "RatePeriod", period.Id,
            new { period.Name, period.StartDate, period.EndDate });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Clearing the tracker drops the pending deletions and audit entry, so later queries
            // on this context do not see them.
            db.ChangeTracker.Clear();
            return Results.Conflict(new { error = "Dönem bu arada başka bir cihazda değişti. Yenileyip yeniden deneyin.", code = "check_changed" });
        }

        return Results.Ok(await BuildRatesAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// Salt okunur fiyat önizlemesi: yaz ile aynı çözümleyici, kayıt yok.
    /// </summary>
    private static async Task<IResult> QuoteAsync(
        Guid businessId, ReservationQuoteRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // Only Reception may request a quote, and the principal is not needed afterwards.
        var (failure, _) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, [Permission.Reception]);
        if (failure is not null)
        {
            return failure;
        }

        var errors = new Dictionary<string, string[]>();
        // The departure day counts as no night, so equal dates are rejected. For example, arriving
        // on the 1st and leaving on the 4th is 3 nights, checked against MaxNights.
        if (request.DepartureDate <= request.ArrivalDate)
        {
            errors["departureDate"] = ["Çıkış günü girişten sonra olmalıdır."];
        }
        else if (request.DepartureDate.DayNumber - request.ArrivalDate.DayNumber > MaxNights)
        {
            errors["departureDate"] = [$"Konaklama en çok {MaxNights} gece olabilir."];
        }
        // A null special price passes this check, so a quote without an override uses plan prices
        // only.
        ValidateSpecialPrice(request.SpecialNightlyPriceKurus, errors);
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        var room = await db.Rooms.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == request.RoomId && x.BusinessId == businessId, cancellationToken);
        if (room is null)
        {
            return Results.NotFound();
        }

        // For an existing reservation, its stored nights keyed by date are passed to the resolver,
        // so the preview treats already recorded nights as a save would; a new stay passes an
        // empty map.
        var existing = request.ReservationId is { } reservationId
            ? await db.ReservationNights.AsNoTracking()
                .Where(x => x.ReservationId == reservationId && x.BusinessId == businessId)
                .ToDictionaryAsync(x => x.NightDate, cancellationToken)
            : new Dictionary<DateOnly, ReservationNight>();
        var prices = await NightCharges.PlanPricesAsync(
            db, businessId, room.RoomTypeId, request.ArrivalDate, request.DepartureDate, cancellationToken);
        var nights = NightCharges.Resolve(prices, existing, request.SpecialNightlyPriceKurus)
            .Select(x => new ReservationNightResponse(x.Date, x.PriceKurus, x.Source.ToString(), x.Posted))
            .ToList();
        // One unpriced night makes the total unknowable. For example, nights of 1500, 1500 and
        // null give a null total and missingPrice true, rather than a partial sum of 3000.
        var missingPrice = nights.Any(x => x.PriceKurus is null);

        return Results.Ok(new ReservationQuoteResponse(
            nights,
            missingPrice ? null : nights.Sum(x => x.PriceKurus!.Value),
            missingPrice));
    }

    private static async Task<IResult> SetSpecialPriceAsync(
        Guid businessId, Guid reservationId, ReservationPriceRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // Reception or Management passes the guard, but the Discounts check below decides whether
        // this role may actually override a price.
        var (failure, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, [Permission.Reception, Permission.Management]);
        if (failure is not null)
        {
            return failure;
        }
        var denied = await SpecialPriceDeniedAsync(businessId, principal!, db, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }
        if (request.ExpectedVersion < 1)
        {
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }
        ValidateSpecialPrice(request.SpecialNightlyPriceKurus, errors);
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // This untracked read confirms the reservation belongs to the business and yields the room
        // used as the lock key. The tracked copy is read again inside the lock, so checks run on
        // data no other request can change meanwhile.
        var lookup = await db.Reservations.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (lookup is null)
        {
            return Results.NotFound();
        }

        return await LockedAsync(db, [lookup.RoomId], cancellationToken, async () =>
        {
            // The idempotency check runs inside the lock, so two concurrent retries with the same
            // commandId cannot both pass it.
            if (await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.price_changed", cancellationToken) is { } done)
            {
                return Results.Ok(await ToResponseAsync(done, db, cancellationToken));
            }
            var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            if (reservation.Version != request.ExpectedVersion)
            {
                return Changed("Rezervasyon", await ToResponseAsync(reservation.Id, db, cancellationToken));
            }
            // Only Reserved or CheckedIn stays can be repriced; any other status gets a 409.
            if (reservation.Status is not (ReservationStatus.Reserved or ReservationStatus.CheckedIn))
            {
                return Results.Conflict(new { error = "Kapanmış rezervasyonun fiyatı değiştirilemez." });
            }

            var room = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == reservation.RoomId, cancellationToken);
            var before = reservation.SpecialNightlyPriceKurus;
            reservation.SpecialNightlyPriceKurus = request.SpecialNightlyPriceKurus;
            // The version is bumped before the nights are synced, so the save conflicts if another
            // writer changed the reservation.
            reservation.Version++;
            var nights = await NightCharges.SyncAsync(db, reservation, room, cancellationToken);

            var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            // The unpriced-night check applies only when night charges are on both for this stay
            // and in business settings. Otherwise a stay may keep nights with no price.
            if (reservation.NightChargesActive && settings.NightChargesEnabled)
            {
                if (MissingPrice(nights, room) is { } missing)
                {
                    return missing;
                }
            }

            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.price_changed", "Reservation", reservation.Id,
                new { reservation.GuestName, room.Number, before, reservation.SpecialNightlyPriceKurus });
            return await SaveStayAsync(db, reservation.Id, cancellationToken);
        });
    }

    /// <summary>
    /// A business with no settings row gets a fresh, unsaved BusinessSettings carrying only the
    /// business id. Its other values are the type's defaults.
    /// </summary>
    internal static async Task<BusinessSettings> NightChargeSettingsAsync(
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        return await db.BusinessSettings.AsNoTracking().SingleOrDefaultAsync(
            x => x.BusinessId == businessId, cancellationToken) ?? new BusinessSettings { BusinessId = businessId };
    }

    /// <summary>
    /// Konaklama muhasebeleşiyorken işlenmemiş fiyatsız gece kalırsa 409: fiyat
    /// girilir ya da Sahip veya Yönetici özel fiyat yazar.
    /// </summary>
    private static IResult? MissingPrice(IReadOnlyList<ReservationNight> nights, Room room)
    {
        // Posted nights are skipped even if unpriced, since they are already recorded; only the
        // first unpriced unposted night is reported.
        var unpriced = nights.FirstOrDefault(x => x.PostedAt is null && x.PriceKurus is null);
        if (unpriced is null)
        {
            return null;
        }
        // The message names the cause: either the room has no type at all, or its type lacks a
        // price for that date.
        var because = room.RoomTypeId is null
            ? "odanın tipi yok. İşletmenin web uygulamasında Odalar'dan odaya fiyatı olan bir tip seçin"
            : $"oda tipinin {Day(unpriced.NightDate)} gecesi için fiyatı yok. İşletmenin web uygulamasında Odalar > Fiyatlar'dan fiyat girin";
        return Results.Conflict(new
        {
            error = $"Oda {room.Number} için gece ücreti yazılamaz: {because} ya da Sahip veya Yönetici özel fiyat yazsın.",
            code = "night_price_missing"
        });
    }

    private static void ValidateSpecialPrice(long? price, Dictionary<string, string[]> errors)
    {
        // Prices are in kuruş, so 100_000_000 is 1,000,000 ₺, as the message says. A null price
        // matches neither pattern and is accepted as "no special price".
        if (price is < 0 or > 100_000_000L)
        {
            errors["specialNightlyPriceKurus"] = ["Özel fiyat 0-1.000.000 ₺ arasında olmalıdır."];
        }
    }

    private static async Task<IResult?> SpecialPriceDeniedAsync(
        Guid businessId, SessionPrincipal principal, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var policy = await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken);
        // Results.Json with a 403 status carries the error text and code in the body.
        return policy.Allows(principal.Role, Permission.Discounts)
            ? null
            : Results.Json(new { error = "Plan dışı fiyatı Sahip ya da Yönetici yazar (indirim yetkisi).", code = "special_price_forbidden" }, statusCode: StatusCodes.Status403Forbidden);
    }

    private static async Task<(RoomType? Item, IResult? Error)> ResolveRoomTypeAsync(
        AlbetroDbContext db, Guid businessId, Guid? roomTypeId, string? roomTypeName, Guid? currentTypeId,
        CancellationToken cancellationToken)
    {
        // An explicit id wins over the name. The type must belong to the business and be active,
        // unless it is the type already assigned, so an existing room can keep a deactivated type.
        if (roomTypeId is { } id)
        {
            var found = await db.RoomTypes.SingleOrDefaultAsync(
                x => x.Id == id && x.BusinessId == businessId, cancellationToken);
            return found is not null && (found.IsActive || found.Id == currentTypeId)
                ? (found, null)
                : (null, Results.Conflict(new { error = "Oda tipi bulunamadı ya da pasif." }));
        }
        // The name is trimmed with MaxRoomTypeNameLength as its length limit, and runs of
        // whitespace are collapsed. A blank name means no type.
        var name = CafeEndpoints.CollapseWhitespace(CafeEndpoints.NormalizeOptional(roomTypeName, MaxRoomTypeNameLength));
        if (name is null)
        {
            return (null, null);
        }
        // Matching is done in memory over every type of the business, using the same key on both
        // sides, so names that differ only in the ways the key ignores resolve to the existing
        // type instead of creating a duplicate.
        var key = NameUniqueness.Key(name);
        var existing = (await db.RoomTypes.Where(x => x.BusinessId == businessId).ToListAsync(cancellationToken))
            .FirstOrDefault(x => NameUniqueness.Key(x.Name) == key);
        if (existing is not null)
        {
            return (existing, null);
        }
        // Nothing is saved here. The new type and its audit entry, which has a freshly generated
        // command id, stay pending in the context.
        var type = new RoomType { BusinessId = businessId, Name = name };
        db.RoomTypes.Add(type);
        CafeEndpoints.AddAudit(db, businessId, Guid.CreateVersion7(), "room_type.created", "RoomType", type.Id,
            new { type.Name, type.NightlyPriceKurus, IsActive = true });
        return (type, null);
    }

    private static Dictionary<string, string[]> ValidateRoomType(Guid commandId, string name, long? price)
    {
        var errors = ValidateName(commandId, name, MaxRoomTypeNameLength);
        // As with special prices, a null nightly price is allowed. Only values outside 0 to
        // 100_000_000 kuruş are rejected, and the error is added to the name errors from
        // ValidateName.
        if (price is < 0 or > 100_000_000L)
        {
            errors["nightlyPriceKurus"] = ["Gecelik fiyat 0-1.000.000 ₺ arasında olmalıdır."];
        }
        return errors;
    }
}
