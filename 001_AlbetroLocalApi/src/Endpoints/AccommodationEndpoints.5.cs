using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    private static async Task<IResult> UpdateRoomAsync(
        Guid businessId,
        Guid roomId,
        UpdateRoomRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Editing rooms, which includes prices, requires the Payments permission rather than
        // Reception.
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Payments);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }

        var nightPriceKurus = request.NightPriceKurus;
        var errors = new Dictionary<string, string[]>();
        if (string.IsNullOrWhiteSpace(request.Floor) || request.Floor.Trim().Length > 40)
        {
            errors["floor"] = ["Kat bilgisi zorunludur."];
        }

        // Beds and guests are each limited to 1 through 6.
        if (request.Beds is not (>= 1 and <= 6))
        {
            errors["beds"] = ["Yatak sayısı 1-6 aralığında olmalıdır."];
        }

        if (request.MaxGuests is not (>= 1 and <= 6))
        {
            errors["maxGuests"] = ["Kişi sayısı 1-6 aralığında olmalıdır."];
        }

        // The price is in kuruş, a hundredth of a lira: 150 TL is 15000. The upper bound is shared
        // with café order prices.
        if (nightPriceKurus is < 0 or > CafeEndpoints.MaxOrderPriceKurus)
        {
            errors["nightPriceKurus"] = ["Gecelik fiyat 0-50.000 TL aralığında olmalıdır."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        var floor = request.Floor.Trim();
        request = request with { Floor = floor, NightPriceKurus = nightPriceKurus };
        var existing = await db.Rooms.SingleOrDefaultAsync(
            x => x.Id == roomId && x.BusinessId == businessId,
            cancellationToken);
        if (existing is null)
        {
            return Results.NotFound();
        }

        if (existing.Version != request.ExpectedVersion)
        {
            var current = await ToRoomResponseAsync(existing.Id, db, cancellationToken);
            return Changed("Oda bilgisi", current);
        }

        existing.Floor = floor;
        existing.Beds = request.Beds;
        existing.Balcony = request.Balcony;
        existing.AirConditioned = request.AirConditioned;
        existing.MaxGuests = request.MaxGuests;
        existing.NightPriceKurus = nightPriceKurus;
        // A blank or whitespace-only note is stored as null.
        existing.Note = request.Note?.Trim() is { Length: > 0 } note ? note : null;
        // The version is incremented so other clients holding the old version get a conflict on
        // their next edit.
        existing.Version++;
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room.updated", "Room", existing.Id, new
        {
            existing.Number,
            floor,
            request.Beds,
            request.MaxGuests,
            request.Balcony,
            request.AirConditioned,
            nightPriceKurus
        });
        return await SaveAsync(
            db,
            ct => ToRoomResponseAsync(existing.Id, db, ct),
            cancellationToken,
            "Oda bilgisi");
    }

    private static async Task<IResult> GetReservationsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken,
        DateOnly? from = null,
        DateOnly? to = null)
    {
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }

        var today = await TodayAsync(businessId, db, cancellationToken);
        var start = from ?? today;
        var end = to ?? start.AddDays(14);
        // The range is end-exclusive and must be 1 to MaxNights days. With no dates given it
        // covers today plus 14 days.
        if (end <= start || end.DayNumber - start.DayNumber > MaxNights)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["to"] = [$"Aralık 1-{MaxNights} gün olmalıdır."]
            });
        }

        // This is an overlap test: a stay is included if it arrives before the end and departs
        // after the start. Cancelled and no-show reservations are left out.
        var rows = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.ArrivalDate < end && x.DepartureDate > start
                && x.Status != ReservationStatus.Cancelled && x.Status != ReservationStatus.NoShow)
            .OrderBy(x => x.ArrivalDate).ThenBy(x => x.GuestName)
            .ToListAsync(cancellationToken);
        var responses = await ToResponsesAsync(rows, db, cancellationToken);
        // Redact terminal guest rows, not the browser cache: deleting here would also remove offline edits.
        return Results.Ok(responses.Select(x => x.Status == ReservationStatus.CheckedOut ? x with { GuestPhone = null, Note = null } : x).ToList());
    }

    private static async Task<IResult> GetEndedReservationsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }
        var rows = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && (x.Status == ReservationStatus.CheckedOut || x.Status == ReservationStatus.Cancelled || x.Status == ReservationStatus.NoShow))
            .OrderByDescending(x => x.CheckedOutAt ?? x.CancelledAt ?? x.ArrivalDate.ToDateTime(TimeOnly.MinValue)).Take(100).ToListAsync(cancellationToken);
        var rowIds = rows.Select(x => x.Id).ToArray();
        var checkIds = await CafeEndpoints.ConversionCheckIdsAsync(db, rowIds, cancellationToken);
        var stays = await db.Checks.AsNoTracking().Where(x => checkIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, cancellationToken);
        var responses = await ToResponsesAsync(rows, db, cancellationToken);
        // The conversion check id is exposed only for checked-out stays whose check already has a
        // receipt. Otherwise it is null.
        return Results.Ok(responses
            .Select(x => x with
            {
                ConversionCheckId = x.Status == ReservationStatus.CheckedOut && x.ConversionCheckId.HasValue
                    && stays.TryGetValue(x.ConversionCheckId.Value, out var stay) && stay.ReceiptId.HasValue
                        ? x.ConversionCheckId
                        : null
            })
            .ToList());
    }

    private static async Task<IResult> CreateReservationAsync(
        Guid businessId,
        CreateReservationRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }

        var error = ValidateCreate(request, await TodayAsync(businessId, db, cancellationToken));
        if (error != null)
        {
            return error;
        }

        // The command id is used as the reservation id. A retry with the same body returns the
        // stored reservation, while a different body reusing the id is rejected.
        var existing = await db.Reservations.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == request.CommandId && x.BusinessId == businessId,
            cancellationToken);
        if (existing != null)
        {
            if (ReservationMatches(existing, request))
            {
                var replay = await ToResponseAsync(existing.Id, db, cancellationToken);
                return Results.Ok(replay);
            }

            return Results.Conflict(new { code = "command_reused" });
        }

        var room = await db.Rooms.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == request.RoomId && x.BusinessId == businessId,
            cancellationToken);
        if (room is null)
        {
            return Results.NotFound(new { code = "room_not_found" });
        }
        // The room must have at least the requested beds and hold adults plus children. Each entry
        // in ChildAges counts as one guest.
        if (room.Beds < request.Beds)
        {
            return Fail("beds", "Seçilen odadaki yatak sayısı daha fazla.");
        }
        if (room.MaxGuests < request.AdultCount + request.ChildAges.Length)
        {
            return Fail("adults", "Toplam konuk sayısı odanın taşıyacağı kişi sayısından fazla.");
        }

        // This second idempotency check covers a command id already recorded for this operation
        // with a different payload hash.
        var idempotency = await IdempotencyConflictAsync(businessId, request.CommandId, "reservation.create", Hash(request), db, cancellationToken);
        if (idempotency != null)
        {
            return idempotency;
        }

        var reservation = Reservation(request, businessId, context);
        db.Reservations.Add(reservation);
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.created", "Reservation", reservation.Id, request);
        await db.SaveChangesAsync(cancellationToken);
        var response = await ToResponseAsync(reservation.Id, db, cancellationToken);
        // The response is re-read after saving, so it carries the committed values.
        return Results.Created($"/api/businesses/{businessId}/reservations/{reservation.Id}", response);
    }

    private static async Task<IResult> UpdateReservationAsync(
        Guid businessId,
        Guid reservationId,
        UpdateReservationRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }

        var error = ValidateUpdate(request, await TodayAsync(businessId, db, cancellationToken));
        if (error is not null)
        {
            return error;
        }

        var existing = await db.Reservations.SingleOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId,
            cancellationToken);
        if (existing is null)
        {
            return Results.NotFound();
        }

        // Optimistic concurrency: the client sends the Version it last saw, and every successful
        // write increments it.
        if (existing.Version != request.ExpectedVersion)
        {
            return Changed("Rezervasyon", await ToResponseAsync(existing.Id, db, cancellationToken));
        }
        // Only Confirmed reservations may be edited. The version check runs first, so a stale
        // client gets the current copy rather than this conflict.
        if (existing.Status != ReservationStatus.Confirmed)
        {
            return Results.Conflict(new { message = "Görülmüş veya çıkışı yapılmış rezervasyon değiştirilemez." });
        }

        var room = await db.Rooms.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == request.RoomId && x.BusinessId == businessId, cancellationToken);
        if (room is null)
        {
            return Results.NotFound(new { message = "Oda bulunamadı." });
        }
        if (room.Beds < request.Beds)
        {
            return Fail("beds", "Seçilen odadaki yatak sayısı daha fazla.");
        }
        if (room.MaxGuests < request.AdultCount + request.ChildAges.Length)
        {
            return Fail("adults", "Toplam konuk sayısı odanın taşıyacağı kişi sayısından fazla.");
        }

        existing.GuestName = request.GuestName.Trim();
        existing.GuestPhone = request.GuestPhone?.Trim();
        // This must be evaluated before RoomId is reassigned below, since it compares against and
        // returns the old room. It is set only when the reservation moves to another room and the
        // old room has a status row tied to this reservation.
        var statusToClear = room.Id != existing.RoomId
            && await db.RoomStatuses.AnyAsync(x => x.RoomId == existing.RoomId && x.ReservationId == existing.Id, cancellationToken)
                ? existing.RoomId
                : (Guid?)null;
        existing.RoomId = room.Id;
        existing.ArrivalDate = request.ArrivalDate;
        existing.DepartureDate = request.DepartureDate;
        existing.AdultCount = request.AdultCount;
        existing.ChildAges = request.ChildAges;
        existing.Note = request.Note?.Trim();
        existing.Version++;
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.updated", "Reservation", existing.Id, request);
        // The old room is marked dirty from the new arrival date, so a status the reservation held
        // there does not linger.
        if (statusToClear is Guid cleanupRoom)
        {
            await MarkDirtyAsync(businessId, cleanupRoom, request.ArrivalDate,
                guarded.Principal, "ReservationUpdate", db, cancellationToken);
        }
        return await SaveAsync(
            db,
            _ => ToResponseAsync(existing.Id, db, cancellationToken),
            cancellationToken,
            "Rezervasyon",
            async token =>
            {
                var committed = await db.Reservations.AsNoTracking()
                    .SingleOrDefaultAsync(x => x.Id == existing.Id, token);
                if (committed is null)
                {
                    return false;
                }
                if (committed.GuestName == existing.GuestName && committed.GuestPhone == existing.GuestPhone
                    && committed.RoomId == existing.RoomId && committed.ArrivalDate == existing.ArrivalDate
                    && committed.DepartureDate == existing.DepartureDate && committed.AdultCount == existing.AdultCount
                    && committed.ChildAges.SequenceEqual(existing.ChildAges) && committed.Note == existing.Note
                    && committed.Version == existing.Version)
                {
                    return true;
                }
                // A same-guest override with the returned committed version is the normal
                // save-outcome-unknown path. A mismatch is left to the stable exception catch.
                return committed.Version == request.ExpectedVersion
                    && committed.GuestName == request.GuestName
                    && committed.GuestPhone == request.GuestPhone?.Trim()
                    && committed.RoomId == request.RoomId && committed.ArrivalDate == request.ArrivalDate
                    && committed.DepartureDate == request.DepartureDate
                    && committed.AdultCount == request.AdultCount && committed.ChildAges.SequenceEqual(request.ChildAges)
                    && committed.Note == request.Note?.Trim();
            });
    }

    private static async Task<IResult> CheckInAsync(
        Guid businessId,
        Guid reservationId,
        ReservationCommandRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var (guarded, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded is not null)
        {
            return guarded;
        }
        var commandError = ValidateCommand(request);
        if (commandError is not null)
        {
            return commandError;
        }

        var current = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (current is null)
        {
            return Results.NotFound();
        }

        var today = await TodayAsync(businessId, db, cancellationToken);
        // All check-in work for a room runs under a lock keyed by that room. Two check-ins, or a
        // check-in racing a cancel, cannot both pass the busy-room test.
        return await LockedAsync(db, new { current.RoomId }, cancellationToken, async () =>
        {
            // Inside the room lock so a concurrent cancel/replacement cannot win the race.
            var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.checked_in", cancellationToken);
            if (replayId is Guid id)
            {
                return Results.Ok(await ToResponseAsync(id, db, cancellationToken));
            }
            // This is re-read with tracking inside the lock. Version and status may have changed
            // since the untracked read.
            var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            if (reservation.Version != request.ExpectedVersion)
            {
                return Changed("Rezervasyon", await ToResponseAsync(reservation.Id, db, cancellationToken));
            }
            if (reservation.Status != ReservationStatus.Confirmed)
            {
                return Results.Conflict(new { message = "Yalnız onaylı rezervasyona giriş yapılır." });
            }
            // Early check-in is refused. The arrival date must be moved to today or earlier first.
            if (reservation.ArrivalDate > today)
            {
                return Results.Conflict(new { message =
                    $"Giriş günü {Day(reservation.ArrivalDate)}; bugün giriş yapılamaz. Günü değiştirin." });
            }

            var room = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == reservation.RoomId, cancellationToken);
            var occupied = await RoomBusyAsync(room, reservation.Id, db, cancellationToken);
            if (occupied is not null)
            {
                return occupied;
            }
            // The license is checked only after the room is known to be free, because an account
            // is opened next.
            if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken))
            {
                return CafeEndpoints.LicenseBlocked();
            }
            // Guest identities are required only when the business setting asks for them.
            // Otherwise check-in proceeds with whatever guest rows exist.
            if (await GuestIdentityRequiredAsync(businessId, db, cancellationToken))
            {
                var guests = await db.ReservationGuests.AsNoTracking()
                    .Where(x => x.ReservationId == reservation.Id).ToListAsync(cancellationToken);
                var identityError = MissingIdentity(reservation, guests);
                if (identityError != null)
                {
                    return identityError;
                }
            }
            // Night rows are synchronised before the price check, so MissingPrice sees every night
            // of the stay.
            var nights = await NightCharges.SyncAsync(db, reservation, room, cancellationToken);
            var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            if (settings.NightChargesEnabled)
            {
                var priceError = MissingPrice(nights, room);
                if (priceError is not null)
                {
                    return priceError;
                }
            }
            var account = OpenAccount(db, businessId, room, reservation, request.CommandId, principal);
            reservation.Status = ReservationStatus.CheckedIn;
            reservation.CheckedInAt = DateTimeOffset.UtcNow;
            reservation.RoomAccountCheckId = account.Id;
            reservation.NightChargesActive = settings.NightChargesEnabled;
            reservation.Version++;
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.checked_in", "Reservation", reservation.Id,
                new { reservation.GuestName, room.Number, RoomAccountCheckId = account.Id });
            // The check-in notification is queued in the same unit of work as the status change.
            // It is committed only if the stay is.
            await KbsNotifications.EnqueueCheckInAsync(db, reservation, null, DateTimeOffset.UtcNow, cancellationToken);
            // Due(..., true) treats nights up to today as due at check-in, so an arrival dated in
            // the past is charged at once.
            if (reservation.NightChargesActive)
            {
                await NightCharges.PostAsync(db, reservation, room, settings,
                    NightCharges.Due(nights, today, true), DateTimeOffset.UtcNow, cancellationToken);
            }
            return await SaveStayAsync(db, reservation.Id, cancellationToken);
        });
    }

    private static async Task<IResult> WalkInAsync(
        Guid businessId,
        Guid roomId,
        WalkInRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }
        // A walk-in is built as a full reservation and validated through the same create rules as
        // a booking, using its derived create request.
        var reservation = Reservation(request with { RoomId = roomId }, businessId, context);
        var error = ValidateCreate(reservation.CreateRequest(), await TodayAsync(businessId, db, cancellationToken));
        if (error != null)
        {
            return error;
        }

        return await LockedAsync(db, new { RoomId = roomId }, cancellationToken, async () =>
        {
            var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.checked_in", cancellationToken);
            if (replayId is Guid id)
            {
                return Results.Ok(await ToResponseAsync(id, db, cancellationToken));
            }
            // The command id doubles as the reservation id. A row already carrying it is accepted
            // only if the stored request hash matches this walk-in.
            var existing = await db.Reservations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == request.CommandId, cancellationToken);
            if (existing != null)
            {
                var conflict = await IdempotencyConflictAsync(businessId, request.CommandId, "reservation.checked_in", Hash(new { Mode = "walk-in", request }), db, cancellationToken);
                if (conflict != null)
                {
                    return conflict;
                }
            }
            var room = await db.Rooms.AsNoTracking().SingleOrDefaultAsync(x => x.Id == roomId && x.BusinessId == businessId, cancellationToken);
            if (room is null)
            {
                return Results.NotFound();
            }
            if (room.MaxGuests < reservation.AdultCount + reservation.ChildAges.Length)
            {
                return Fail("adults", "Toplam konuk sayısı odanın taşıyacağı kişi sayısından fazla.");
            }
            if (room.Beds < reservation.Beds)
            {
                return Fail("beds", "Seçilen odadaki yatak sayısı daha fazla.");
            }
            var occupied = await RoomBusyAsync(room, null, db, cancellationToken);
            if (occupied is not null)
            {
                return occupied;
            }
            if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken))
            {
                return CafeEndpoints.LicenseBlocked();
            }
            // Walk-ins always require identities, unlike booked check-ins, which require them only
            // by setting.
            var identityError = MissingIdentity(reservation, request.Guests);
            if (identityError is not null)
            {
                return identityError;
            }
            // Identity numbers are trimmed before comparison, so padded input still matches a
            // guest already staying.
            var guestOccupied = await CurrentGuestStaysAsync(db, businessId,
                request.Guests.Select(x => x.IdentityNumber.Trim()).ToArray(), cancellationToken);
            if (guestOccupied.Count > 0)
            {
                // Pairs decides which message fits the conflict. Either the identity is already
                // used with another name, or the person is already staying.
                return Results.Conflict(new
                {
                    code = Albetro.LocalApi.Domain.KpsTckn.Pairs(guestOccupied)
                        ? "guest_tckn_name_mismatch" : "guest_already_staying",
                    message = (Albetro.LocalApi.Domain.KpsTckn.Pairs(guestOccupied)
                        ? "Daha önce aynı TCKN'yle kayıtlı olan kişinin " : "Aşağıdaki TCKN'lerle kişiler şu anda ")
                        + "kimliğiyle farklı bir ad kullanılamaz. Ayrı bir misafir için nüfus (TCKN) numarasını girin."
                });
            }
            reservation.CheckedInAt = DateTimeOffset.UtcNow;
            reservation.Guests = request.Guests;
            reservation.KpsVerifyKey = request.KpsVerifyKey;
            var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            reservation.NightChargesActive = settings.NightChargesEnabled;
            var account = OpenAccount(db, businessId, room, reservation, request.CommandId, guarded.Principal);
            reservation.RoomAccountCheckId = account.Id;
            // Nights are computed after RoomAccountCheckId is set, so charges posted below land on
            // the new account.
            var nights = NightCharges.Due(await NightCharges.SyncAsync(db, reservation, room, cancellationToken),
                await TodayAsync(businessId, db, cancellationToken), true);
            db.Reservations.Add(reservation);
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.checked_in", "Reservation", reservation.Id,
                new { reservation.GuestName, room.Number, RoomAccountCheckId = account.Id });
            await KbsNotifications.EnqueueCheckInAsync(db, reservation, null, DateTimeOffset.UtcNow, cancellationToken);
            if (reservation.NightChargesActive)
            {
                await NightCharges.PostAsync(db, reservation, room,
                    settings, nights, DateTimeOffset.UtcNow, cancellationToken);
            }
            return await SaveStayAsync(db, reservation.Id, cancellationToken);
        });
    }

    /// <summary>Idempotent: opens the customer account for a stay that predates the link (legacy rows, overdue services).</summary>
    private static async Task<IResult> OpenStayAccountAsync(
        Guid businessId,
        Guid reservationId,
        ReservationCommandRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        LicenseService licenses,
        CancellationToken cancellationToken)
    {
        var (guarded, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded is not null)
        {
            return guarded;
        }
        var reservation = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null)
        {
            return Results.NotFound();
        }
        if (reservation.Status != ReservationStatus.CheckedIn)
        {
            return Results.Conflict(new { message = "Hesabı yalnız konaklayan konuk için açılır." });
        }
        // This is a fast path outside the lock: an open linked account means there is nothing to
        // do.
        if (reservation.RoomAccountCheckId is { } existingId
            && await db.Checks.AnyAsync(x => x.Id == existingId && x.Status == CheckStatus.Open, cancellationToken))
        {
            return Results.Ok(await ToResponseAsync(reservation.Id, db, cancellationToken));
        }
        return await LockedAsync(db, new { reservation.RoomId }, cancellationToken, async () =>
        {
            var current = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            // The account is checked again inside the lock, because a concurrent call may have
            // opened it after the first check.
            if (current.RoomAccountCheckId is { } id
                && await db.Checks.AnyAsync(x => x.Id == id && x.Status == CheckStatus.Open, cancellationToken))
            {
                return Results.Ok(await ToResponseAsync(current.Id, db, cancellationToken));
            }
            // New = this stay has never sold anything.
            var priorOpen = await db.Checks.AsNoTracking().Where(x =>
                    x.BusinessId == businessId && x.SourceReservationId == current.Id
                    && CheckPaymentTotals.CoveredStatuses.Contains(x.Status))
                .Select(x => x.Id).ToArrayAsync(cancellationToken);
            var isNewStay = !await db.Orders.AsNoTracking()
                .AnyAsync(x => priorOpen.Contains(x.CheckId), cancellationToken);
            // A never-used stay whose check-in local date is before today is refused rather than
            // opened with back-dated charges.
            if (current.CheckedInAt is { } arrived && current.CheckedOutAt is null && isNewStay
                && DateOnly.FromDateTime((await NightCharges.LocalNowAsync(db, businessId, arrived,
                    cancellationToken)).Date) < await TodayAsync(businessId, db, cancellationToken))
            {
                // A stay that was never opened and is being opened retroactively is visibly back-dated.
                return Results.Conflict(new { message =
                    $"Giriş günü olan {arrived.ToString("dd.MM.yyyy")}'dan sonra oda hesabı açılamaz.",
                    code = "stay_backdated" });
            }
            if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken))
            {
                return CafeEndpoints.LicenseBlocked();
            }
            var stayRoom = await db.Rooms.AsNoTracking()
                .SingleAsync(x => x.Id == current.RoomId, cancellationToken);
            // The command key is derived from the reservation id, so a repeated open maps to the
            // same account command.
            var account = OpenAccount(db, businessId, stayRoom, current, $"open-account:{current.Id}", principal);
            // Time passes between the stay and this call; today's charge is due, not back-filled.
            await NightCharges.SyncAsync(db, current, stayRoom, cancellationToken);
            var openedSettings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            // Enable only a new stay.
            var openActive = isNewStay && openedSettings.NightChargesEnabled;
            if (openActive)
            {
                var priceError = MissingPrice(await db.ReservationNights
                    .Where(x => x.ReservationId == current.Id).OrderBy(x => x.Date)
                    .ToListAsync(cancellationToken), stayRoom);
                if (priceError is not null)
                {
                    return priceError;
                }
            }
            // Save the stay link first.
            current.RoomAccountCheckId = account.Id;
            current.NightChargesActive = openActive;
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.stay_account_opened",
                "Reservation", current.Id, new
                {
                    current.GuestName,
                    stayRoom.Number,
                    StayClearing = stayRoom.ClearingAccountId,
                    RoomAccountCheckId = account.Id,
                    NightCharges = openedSettings.NightChargesEnabled,
                    openActive
                });
            await SaveAsync(db,
                _ => ToResponseAsync(current.Id, db, cancellationToken),
                cancellationToken, "Rezervasyon");

            // Best effort: the link above is committed.
            var nights = await db.ReservationNights.Where(x => x.ReservationId == current.Id).ToListAsync(cancellationToken);
            if (isNewStay)
            {
                // Only nights whose 24-hour window has ended — today's is due tonight.
                var openZone = await NightCharges.LocalNowAsync(db, businessId, DateTimeOffset.UtcNow, cancellationToken);
                // Last night counts as due only once the local hour reaches CheckOutHour.
                var openDue = NightCharges.Due(
                    nights, await TodayAsync(businessId, db, cancellationToken), openZone.Hour >= openedSettings.CheckOutHour);
                var preview = CafeEndpoints.NightPrice(stayRoom);
                // If any due night would price at zero, the link is kept. Posting is skipped and
                // an audit entry records why.
                var unchargeable = openDue.Any(x =>
                    NightCharges.NextPostDate(openedSettings, openZone, x.Date, DateTimeOffset.UtcNow)
                        is { } posted && CafeEndpoints.ChargeFor(x.Date, posted, preview) == 0L);
                if (unchargeable)
                {
                    await db.SaveChangesAsync(cancellationToken);
                    CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.night_charges_skipped_no_price",
                        "Reservation", current.Id, new { stayRoom.Id, overnight = true });
                    return Results.Ok(await ToResponseAsync(current.Id, db, cancellationToken));
                }
                // No nights are due yet but the room has a price, so yesterday's overnight is
                // charged now if the stay began on or before it. For example, a check-in on the
                // 10th opened on the 11th charges the 10th.
                if (openDue.Count == 0 && CafeEndpoints.NightPrice(stayRoom) > 0L)
                {
                    // Opened on the check-in day: the overnight that just ended is charged now, not at
                    // midnight.
                    var zone = openZone;
                    var date = DateOnly.FromDateTime(zone.Date).AddDays(-1);
                    // Charging is skipped if the room already has a LastChargedOn or a night row
                    // for that date exists, which avoids a duplicate charge.
                    if (stayRoom.LastChargedOn is null
                        && date >= DateOnly.FromDateTime(current.CheckedInAt!.Value.UtcDateTime.Date)
                        && NightCharges.NextPostDate(openedSettings, zone, date, DateTimeOffset.UtcNow) is { } posted
                        && !await db.ReservationNights.AnyAsync(x => x.ReservationId == current.Id && x.Date == date, cancellationToken))
                    {
                        var charged = await CharegView(stayRoom, current, date, posted, openedSettings, cancellationToken);
                        var order = CafeEndpoints.NightOrder(businessId, account.Id, principal, charged);
                        db.ReservationNights.Add(new ReservationNight
                        {
                            ReservationId = current.Id,
                            Date = date,
                            OrderId = order.Id,
                            Kurus = CafeEndpoints.ChargeFor(date, posted, NightCharges.EffectivePriceKurus(charged))
                        });
                        NightCharges.FoldIntoSnapshotIfPlaced(db, current, charged, date);
                        await db.SaveChangesAsync(cancellationToken);
                    }
                }
                await NightCharges.PostAsync(db, current, stayRoom, openedSettings, openDue, DateTimeOffset.UtcNow, cancellationToken);
            }

            return Results.Ok(await ToResponseAsync(current.Id, db, cancellationToken));
        });
    }

    private static async Task<IResult> CheckOutAsync(
        Guid businessId,
        Guid reservationId,
        ReservationCommandRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guarded, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded is not null)
        {
            return guarded;
        }
        var commandError = ValidateCommand(request);
        if (commandError is not null)
        {
            return commandError;
        }

        var current = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (current is null)
        {
            return Results.NotFound();
        }

        var today = await TodayAsync(businessId, db, cancellationToken);
        return await LockedAsync(db, new { current.RoomId }, cancellationToken, async () =>
        {
            // Inside the room lock so a concurrent close cannot mint a second sales check.
            var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.checked_out", cancellationToken);
            if (replayId is { } id)
            {
                return Results.Ok(await ToResponseAsync(id, db, cancellationToken));
            }
            // This is re-read with tracking inside the lock. The untracked read above was only
            // used to find which room to lock.
            var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            if (reservation.Version != request.ExpectedVersion)
            {
                return Changed("Rezervasyon", await ToResponseAsync(reservation.Id, db, cancellationToken));
            }
            if (reservation.Status != ReservationStatus.CheckedIn)
            {
                return Results.Conflict(new { message = "Yalnız konaklayan konuğun çıkışı yapılır." });
            }
            var stayRoom = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == reservation.RoomId, cancellationToken);
            var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            // Due nights are posted before the deposit and balance checks. This way the
            // closability test below sees every night charge. With the third argument false, last
            // night is left unposted until the local hour reaches CheckOutHour.
            if (reservation.NightChargesActive && settings.NightChargesEnabled)
            {
                var stayNights = await db.ReservationNights.Where(x => x.ReservationId == reservation.Id)
                    .ToListAsync(cancellationToken);
                var (_, departureHour) = await NightCharges.LocalNowAsync(db, businessId, DateTimeOffset.UtcNow, cancellationToken);
                var posted = await NightCharges.PostAsync(db, reservation, stayRoom, settings,
                    NightCharges.Due(stayNights, today, departureHour >= settings.CheckOutHour),
                    DateTimeOffset.UtcNow, cancellationToken);
                if (posted > 0)
                {
                    await db.SaveChangesAsync(cancellationToken);
                }
            }
            SalesCheck? account;
            account = reservation.RoomAccountCheckId is { } accountId
                ? await db.Checks.SingleOrDefaultAsync(x => x.Id == accountId, cancellationToken) : null;
            var accountCancelled = false;
            var depositApplied = 0L;
            if (account is not null)
            {
                // The deposit is applied before the balance is read, so the reported due amount is
                // net of it. It is saved at once so the paid total read below includes the applied
                // deposit.
                depositApplied = await RoomDeposits.ApplyAsync(
                    account, db, DateTimeOffset.UtcNow, postBalance: false, Guid.CreateVersion7(), cancellationToken);
                if (depositApplied > 0L)
                {
                    await db.SaveChangesAsync(cancellationToken);
                }
            }
            // Only an active account is examined. One that is already closed or paid lets checkout
            // go ahead untouched.
            if (account is not null && CafeEndpoints.ActiveCheckStatuses.Contains(account.Status))
            {
                // Only an account that never carried a sale may be cancelled here.
                var paid = await CheckPaymentTotals.EffectivePaidAsync(account.Id, db, cancellationToken);
                // The account may be cancelled only if it is empty: zero total, zero paid and no
                // orders. Anything else blocks checkout so the account can be settled first.
                var closable = account.GrandTotalKurus == 0L && paid == 0L
                    && !await db.Orders.AnyAsync(x => x.CheckId == account.Id, cancellationToken);
                if (!closable)
                {
                    // The due amount is clamped at zero, so an overpaid account reports 0 rather
                    // than a negative. In that case the message says the account is not closed
                    // instead of asking for payment.
                    var due = Math.Max(0L, account.GrandTotalKurus - paid);
                    var unpaid = depositApplied > 0L
                        ? $"Kapora ({Money(depositApplied)}) düşüldü; oda hesabında {Money(due)} ödenmemiş"
                        : "Oda hesabında " + Money(due) + " ödenmemiş";
                    return Results.Conflict(new
                    {
                        message = due > 0L
                            ? unpaid + "; çıkıştan önce ödemeyi alın."
                            : "Oda hesabı kapatılmadı; çıkış hesap kapanınca yapılır.",
                        code = "room_account_open",
                        checkId = account.Id,
                        dueKurus = due
                    });
                }
                // An empty account is cancelled rather than closed as paid, because it never
                // carried a sale.
                account.Status = CheckStatus.Cancelled;
                account.ClosedAt = DateTimeOffset.UtcNow;
                account.Version++;
                accountCancelled = true;
            }
            var plannedDeparture = reservation.DepartureDate;
            // The planned departure is captured first so the audit records both the planned and
            // the effective date.
            reservation.Status = ReservationStatus.CheckedOut;
            reservation.CheckedOutAt = DateTimeOffset.UtcNow;
            // Shorten a stay that ended early; the calendar never holds a same-day arrival/departure.
            if (reservation.DepartureDate > today)
            {
                // When the guest leaves before the planned departure, the stay is cut to today. If
                // today is still the arrival day, it becomes arrival plus one, so arrival never
                // equals departure. For example, arrival 10th, planned 15th, checkout on the 12th
                // gives 12th; checkout on the 10th gives 11th. A departure already at or before
                // today is kept as is.
                reservation.DepartureDate = today > reservation.ArrivalDate ? today : reservation.ArrivalDate.AddDays(1);
            }
            reservation.Version++;
            // Runs after DepartureDate is shortened, so the night rows follow the new end date
            // rather than the planned one.
            await NightCharges.SyncAsync(db, reservation, stayRoom, cancellationToken);
            await KbsNotifications.EnqueueCheckOutAsync(db, reservation, DateTimeOffset.UtcNow, cancellationToken);
            // The room is marked dirty for today, the local business date, whatever the stay's
            // planned departure was.
            await MarkDirtyAsync(businessId, reservation.RoomId, today,
                principal, "CheckOut", db, cancellationToken);
            await CloseStayRequestsAsync(db, reservation.Id, principal, cancellationToken);
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.checked_out", "Reservation", reservation.Id,
                new { reservation.GuestName, stayRoom.Number, account?.Id, AccountCancelled = accountCancelled,
                    reservation.DepartureDate, PlannedDeparture = plannedDeparture, TodayLocal = today });
            await db.SaveChangesAsync(cancellationToken);
            var response = await ToResponseAsync(reservation.Id, db, cancellationToken);
            return Results.Ok(response);
        });
    }
}
