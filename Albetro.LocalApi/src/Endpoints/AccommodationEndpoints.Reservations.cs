/*
 * Handles room edits and the reservation lifecycle of one business: listing current and ended
 * stays, booking, editing, checking in, walk-ins, opening a stay's room account and checking out.
 * Every handler first calls GuardAsync for the business with the permission it needs, and returns
 * the guard's error unchanged if there is one. Edits, check-in and check-out answer a repeated
 * CommandId from its audit record and compare ExpectedVersion with the stored Version before
 * changing anything and bumping Version. Handlers that act on an existing reservation read it
 * untracked only to learn which rooms to pass to LockedAsync, then re-read and re-check it inside
 * the lock. The stay-changing paths then resync night rows through NightCharges, post charges when
 * the business settings enable them, add an audit entry, save, and return a fresh response.
 */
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
    /// Edits one room of the business under the management permission. The steps run in this order:
    /// field and version validation, replay by CommandId, loading the room within the business,
    /// version comparison, block and number checks, and room type resolution. Only then are the
    /// fields copied, Version bumped, the audit added and the change saved. Any failed check
    /// returns before a field is touched.
    /// </summary>
    private static async Task<IResult> UpdateRoomAsync(
        Guid businessId,
        Guid roomId,
        UpdateRoomRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Rooms are set up by management, as when they are created.
        var guarded = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (guarded.Error is not null)
        {
            return guarded.Error;
        }

        // ValidateRoom returns a dictionary of field errors, and the version rule is added to the
        // same dictionary. One response therefore lists every input problem; for example, a blank
        // number and ExpectedVersion 0 come back together.
        var errors = ValidateRoom(request.CommandId, request.Number, request.Name, request.RoomType, request.Capacity);
        if (request.ExpectedVersion < 1)
        {
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A repeated command answers with the room's current state instead of applying it again.
        if (await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room.updated", cancellationToken) is { } saved)
        {
            // The audit lookup yields the id recorded by the earlier command, and the response is
            // built from that room's current row. A replay that arrives after later edits
            // therefore shows the later state.
            return Results.Ok(await RoomResponseAsync(businessId, saved, db, cancellationToken));
        }

        // Filtering on businessId as well means a room id that belongs to another business answers
        // 404 instead of being edited.
        var existing = await db.Rooms.SingleOrDefaultAsync(
            x => x.Id == roomId && x.BusinessId == businessId,
            cancellationToken);
        if (existing is null)
        {
            return Results.NotFound();
        }

        // This is an optimistic concurrency check. A client that read Version 3 while the row is
        // now at 4 gets the Changed result carrying the current room, and nothing is written.
        if (existing.Version != request.ExpectedVersion)
        {
            var current = await RoomResponseAsync(businessId, existing.Id, db, cancellationToken);
            return Changed("Oda bilgisi", current);
        }

        // A room can move only to an active block of the same business; staying in its own block is
        // always allowed.
        if (request.BlockId != existing.BlockId
            && !await db.RoomBlocks.AnyAsync(x => x.Id == request.BlockId && x.BusinessId == businessId && x.IsActive, cancellationToken))
        {
            return Results.Conflict(new { error = "Blok bulunamadı ya da pasif." });
        }

        // The number is trimmed once, and the same value is both checked and stored, so "101 " and
        // "101" count as the same number. RoomNumberTakenAsync is given this room's id so that
        // keeping its own number is not a conflict.
        var number = request.Number.Trim();
        if (await RoomNumberTakenAsync(db, businessId, number, existing.Id, cancellationToken) is { } taken)
        {
            return taken;
        }

        // ResolveRoomTypeAsync receives the requested type id, the free-text type and the room's
        // current type id. When it returns no Item, both RoomType and RoomTypeId below are set to
        // null.
        var type = await ResolveRoomTypeAsync(db, businessId, request.RoomTypeId, request.RoomType, existing.RoomTypeId, cancellationToken);
        if (type.Error is not null)
        {
            return type.Error;
        }

        existing.BlockId = request.BlockId;
        existing.Number = number;
        existing.Name = CafeEndpoints.NormalizeOptional(request.Name, MaxNameLength);
        existing.RoomType = type.Item?.Name;
        existing.RoomTypeId = type.Item?.Id;
        existing.Capacity = request.Capacity;
        existing.SortOrder = request.SortOrder;
        existing.IsActive = request.IsActive;
        // The incremented Version is the value the next request's ExpectedVersion must match.
        existing.Version++;
        // The audit entry is stored in the same SaveChangesAsync call as the room change. A replay
        // can therefore find it only if the edit itself was stored.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room.updated", "Room", existing.Id, new
        {
            existing.Number,
            existing.BlockId,
            existing.Capacity,
            existing.RoomType,
            existing.IsActive
        });
        // The number pre-check above can pass for two requests at once. The unique index named
        // RoomNumberIndex then rejects the later save, and that violation is mapped to the same
        // RoomNumberTaken answer.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, RoomNumberIndex))
        {
            return RoomNumberTaken();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Clearing the tracker discards the failed pending changes. RoomResponseAsync then
            // reads the row as the other writer left it, rather than this request's modified copy.
            db.ChangeTracker.Clear();
            return Changed("Oda bilgisi", await RoomResponseAsync(businessId, roomId, db, cancellationToken));
        }

        return Results.Ok(await RoomResponseAsync(businessId, existing.Id, db, cancellationToken));
    }

    /// <summary>
    /// Lists, for reception, the reservations that occupy any night of a date window.
    /// </summary>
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

        // The window defaults to the business's own today and the 14 days after it; an explicit
        // range must span 1 to MaxNights days. For example, from day 10 with no "to" gives an end
        // of day 24, which is 14 days. A "to" equal to "from" is rejected because end <= start.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var start = from ?? today;
        var end = to ?? start.AddDays(14);
        if (end <= start || end.DayNumber - start.DayNumber > MaxNights)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["to"] = [$"Aralık 1-{MaxNights} gün olmalıdır."]
            });
        }

        // The overlap is half-open: a reservation is in the window when it arrives before end and
        // departs after start. With start day 10, a stay from day 8 to day 10 is left out and one
        // from day 9 to day 11 is kept. Cancelled and no-show rows are excluded by the filter.
        var rows = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.ArrivalDate < end && x.DepartureDate > start
                && x.Status != ReservationStatus.Cancelled && x.Status != ReservationStatus.NoShow)
            .OrderBy(x => x.ArrivalDate).ThenBy(x => x.GuestName)
            .ToListAsync(cancellationToken);
        var responses = await ToResponsesAsync(rows, db, cancellationToken);
        // Redact terminal guest rows, not the browser cache: deleting here would also remove offline edits.
        return Results.Ok(responses.Select(x => x.Status == ReservationStatus.CheckedOut ? x with { GuestPhone = null, Note = null } : x).ToList());
    }

    /// <summary>
    /// Lists recently ended reservations, at most EndedListLimit of them. Each carries when it
    /// ended, when a kept deposit was billed, and the deposit totals.
    /// </summary>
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

        // Cancelled and no-show reservations touched within the window, newest first.
        var since = DateTimeOffset.UtcNow - EndedListWindow;
        var rows = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && (x.Status == ReservationStatus.Cancelled || x.Status == ReservationStatus.NoShow)
                && x.UpdatedAt >= since)
            .OrderByDescending(x => x.UpdatedAt)
            .Take(EndedListLimit)
            .ToListAsync(cancellationToken);
        // The ids of the fetched rows feed the three follow-up lookups. Each lookup is one query
        // using Contains rather than one query per reservation.
        var ids = rows.Select(x => x.Id).ToList();
        // A stay ended when its cancel or no-show was recorded; UpdatedAt stands in when no such
        // event is found.
        var endedAt = (await db.AuditEvents.AsNoTracking()
                .Where(x => x.BusinessId == businessId && EndedEventTypes.Contains(x.EventType)
                    && x.EntityId != null && ids.Contains(x.EntityId.Value))
                .Select(x => new { x.EntityId, x.OccurredAt })
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.EntityId!.Value)
            .ToDictionary(x => x.Key, x => x.Max(y => y.OccurredAt));
        // The deposit kept by the business is billed through its closed income check, and the
        // invoice window runs from the latest such close.
        var keptAt = (await db.Checks.AsNoTracking()
                .Where(x => x.ReservationId != null && ids.Contains(x.ReservationId.Value)
                    && x.Status == CheckStatus.Closed && x.GrandTotalKurus > 0)
                .Select(x => new { x.ReservationId, x.ClosedAt })
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.ReservationId!.Value)
            .ToDictionary(x => x.Key, x => x.Max(y => y.ClosedAt));
        // Deposit totals are read for the same ids and passed to ToEndedResponse together with the
        // maps built above.
        var deposits = await RoomDeposits.TotalsAsync(ids, db, cancellationToken);
        // UpdatedAt for each id is kept in its own map so that ToEndedResponse can use it where
        // endedAt has no entry.
        var updatedAt = rows.ToDictionary(x => x.Id, x => x.UpdatedAt);
        var responses = await ToResponsesAsync(rows, db, cancellationToken);
        // One timestamp is taken for the whole list, so every row is computed against the same
        // instant.
        var now = DateTimeOffset.UtcNow;
        return Results.Ok(responses
            .Select(x => ToEndedResponse(x, deposits, keptAt, now, endedAt, updatedAt))
            .ToList());
    }

    /// <summary>
    /// Books a new reservation for reception. Validation, the no-past-arrival rule and the
    /// special-price permission check all run before the lock. The rest runs in
    /// CreateReservationCoreAsync while the requested room is locked.
    /// </summary>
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

        var errors = ValidateReservation(request.CommandId, request.GuestName, request.GuestPhone, request.Adults,
            request.Children, request.ArrivalDate, request.DepartureDate, request.Note);
        // ValidateSpecialPrice writes into the same error dictionary, so price and field problems
        // come back in one response.
        ValidateSpecialPrice(request.SpecialNightlyPriceKurus, errors);
        // Arrival is compared with the business's own today from TodayAsync. Arriving today is
        // allowed; arriving yesterday is not.
        if (request.ArrivalDate < await TodayAsync(businessId, db, cancellationToken))
        {
            errors["arrivalDate"] = ["Giriş günü geçmişte olamaz."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A price outside the plan needs the same permission as changing it later.
        if (request.SpecialNightlyPriceKurus is not null
            && await SpecialPriceDeniedAsync(businessId, guarded.Principal!, db, cancellationToken) is { } denied)
        {
            return denied;
        }

        // The room lock keeps two bookings from both finding the same nights free.
        return await LockedAsync(db, [request.RoomId], cancellationToken,
            () => CreateReservationCoreAsync(db, request, businessId, cancellationToken));
    }

    /// <summary>
    /// Edits a reserved or staying reservation: guest data, room, dates and note. The reservation
    /// may change room, which is why both its current and requested rooms are locked. When a
    /// staying guest moves, their room account moves with them.
    /// </summary>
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

        var errors = ValidateReservation(request.CommandId, request.GuestName, request.GuestPhone, request.Adults,
            request.Children, request.ArrivalDate, request.DepartureDate, request.Note);
        // An ExpectedVersion below 1 is reported with the field errors before the version
        // comparison inside the lock is reached.
        if (request.ExpectedVersion < 1)
        {
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }

        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // This untracked read only finds the rooms to lock: the current one and the one asked for.
        var lookup = await db.Reservations.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId,
            cancellationToken);
        if (lookup is null)
        {
            return Results.NotFound();
        }

        // Today is read before the lock; it is used when the vacated room is marked dirty.
        var today = await TodayAsync(businessId, db, cancellationToken);
        return await LockedAsync(db, [lookup.RoomId, request.RoomId], cancellationToken, async () =>
        {
            // The replay check runs inside the lock, so it sees any earlier attempt with this
            // CommandId that finished under the same lock instead of applying the change twice.
            if (await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.updated", cancellationToken) is { } done)
            {
                return Results.Ok(await ToResponseAsync(done, db, cancellationToken));
            }

            // The tracked re-read inside the lock supplies the values that are checked and
            // changed. SingleAsync throws if the row disappeared after the untracked lookup.
            var existing = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            if (existing.Version != request.ExpectedVersion)
            {
                return Changed("Rezervasyon", await ToResponseAsync(existing.Id, db, cancellationToken));
            }
            // Only reserved and staying reservations can be edited. The version check runs first,
            // so a stale client gets the current copy rather than this conflict.
            if (existing.Status is not (ReservationStatus.Reserved or ReservationStatus.CheckedIn))
            {
                return Results.Conflict(new { message = "Kapanmış rezervasyon değiştirilemez." });
            }
            var staying = existing.Status == ReservationStatus.CheckedIn;
            // A staying guest keeps the recorded arrival day, but departure, room and guest data
            // can still change.
            if (staying && request.ArrivalDate != existing.ArrivalDate)
            {
                return Results.Conflict(new { message = "Konaklayan konuğun giriş günü değiştirilemez." });
            }

            // The target room is looked up within this business and must be active, even when the
            // reservation keeps its current room.
            var room = await db.Rooms.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == request.RoomId && x.BusinessId == businessId, cancellationToken);
            if (room is null || !room.IsActive)
            {
                return Results.Conflict(new { message = "Oda bulunamadı ya da pasif." });
            }

            // OverlapAsync is given this reservation's id so its own present nights do not count
            // against the new dates.
            var overlap = await OverlapAsync(room, request.ArrivalDate, request.DepartureDate, existing.Id, db, cancellationToken);
            if (overlap is not null)
            {
                return overlap;
            }

            // The old room id is saved before RoomId is overwritten, because the move handling
            // below needs it.
            var previousRoomId = existing.RoomId;
            existing.GuestName = CafeEndpoints.CollapseWhitespace(request.GuestName.Trim())!;
            existing.GuestPhone = CafeEndpoints.NormalizeOptional(request.GuestPhone, 32);
            existing.RoomId = room.Id;
            existing.Adults = request.Adults;
            existing.Children = request.Children;
            existing.ArrivalDate = request.ArrivalDate;
            existing.DepartureDate = request.DepartureDate;
            existing.Note = CafeEndpoints.NormalizeOptional(request.Note, 500);
            existing.Version++;
            // Night rows are resynced after the new dates and room are set. A missing nightly
            // price blocks the edit only when the stay's charges are active and the business
            // setting is on. Returning at that point skips SaveStayAsync.
            var nights = await NightCharges.SyncAsync(db, existing, room, cancellationToken);
            var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            if (existing.NightChargesActive && settings.NightChargesEnabled && MissingPrice(nights, room) is { } missing)
            {
                return missing;
            }

            if (staying && previousRoomId != room.Id)
            {
                // The staying guest's room account moves with the guest, the room left behind needs
                // cleaning, and the police are told of the new room.
                if (existing.RoomAccountCheckId is { } accountId
                    && await db.Checks.SingleOrDefaultAsync(x => x.Id == accountId, cancellationToken) is { } account)
                {
                    // Only the account's RoomId and Version change here. When RoomAccountCheckId
                    // is null or the check is not found, the move goes ahead without an account.
                    account.RoomId = room.Id;
                    account.Version++;
                }
                await MarkDirtyAsync(businessId, previousRoomId, today, guarded.Principal, "ReservationUpdate", db, cancellationToken);
                await KbsNotifications.EnqueueRoomChangeAsync(db, existing, DateTimeOffset.UtcNow, cancellationToken);
            }

            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.updated", "Reservation", existing.Id,
                AuditData(existing, room));
            return await SaveStayAsync(db, existing.Id, cancellationToken);
        });
    }

    /// <summary>
    /// Moves a Reserved reservation to CheckedIn. After the replay, version, status and arrival-day
    /// checks, it confirms that the room is free, a sale may start, identities are present when
    /// required, and nights are priced. It then opens the room account, records the stay, queues
    /// the notification and posts the nights due.
    /// </summary>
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
        // GuardAsync's result is deconstructed here into the error and the principal; the
        // principal is passed to OpenAccount below.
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

        // This untracked read is used only to find the room to lock and to answer 404 for a
        // reservation outside the business.
        var current = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (current is null)
        {
            return Results.NotFound();
        }

        var today = await TodayAsync(businessId, db, cancellationToken);
        return await LockedAsync(db, [current.RoomId], cancellationToken, async () =>
        {
            // Inside the room lock so a concurrent cancel/replacement cannot win the race.
            var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.checked_in", cancellationToken);
            if (replayId is Guid id)
            {
                return Results.Ok(await ToResponseAsync(id, db, cancellationToken));
            }
            var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            if (reservation.Version != request.ExpectedVersion)
            {
                return Changed("Rezervasyon", await ToResponseAsync(reservation.Id, db, cancellationToken));
            }
            if (reservation.Status != ReservationStatus.Reserved)
            {
                return Results.Conflict(new { message = "Yalnız onaylı rezervasyona giriş yapılır." });
            }
            // Only an arrival after today is refused. An arrival day already in the past is still
            // accepted, so a late arrival can be checked in.
            if (reservation.ArrivalDate > today)
            {
                return Results.Conflict(new { message =
                    $"Giriş günü {Day(reservation.ArrivalDate)}; bugün giriş yapılamaz. Günü değiştirin." });
            }

            var room = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == reservation.RoomId, cancellationToken);
            // RoomBusyAsync is given this reservation's id so the reservation does not block its
            // own check-in.
            var occupied = await RoomBusyAsync(room, reservation.Id, db, cancellationToken);
            if (occupied is not null)
            {
                return occupied;
            }
            if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken))
            {
                return CafeEndpoints.LicenseBlocked();
            }
            // Guest identities are loaded and checked only when the business requires them. A
            // non-null result from MissingIdentity is returned as the response.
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
            var nights = await NightCharges.SyncAsync(db, reservation, room, cancellationToken);
            var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            // Unlike an edit, a missing price here blocks whenever the business setting is on,
            // because this call sets whether charges become active for the stay.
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
            // The setting is copied onto the reservation at check-in. Later edits and check-out
            // require both this flag and the current setting before they act on night charges.
            reservation.NightChargesActive = settings.NightChargesEnabled;
            reservation.Version++;
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.checked_in", "Reservation", reservation.Id,
                new { reservation.GuestName, room.Number, RoomAccountCheckId = account.Id });
            await KbsNotifications.EnqueueCheckInAsync(db, reservation, null, DateTimeOffset.UtcNow, cancellationToken);
            // The third argument to Due is fixed to true here, whereas OpenStayAccountAsync and
            // CheckOutAsync pass whether the local hour has reached CheckOutHour.
            if (reservation.NightChargesActive)
            {
                await NightCharges.PostAsync(db, reservation, room, settings,
                    NightCharges.Due(nights, today, true), DateTimeOffset.UtcNow, cancellationToken);
            }
            return await SaveStayAsync(db, reservation.Id, cancellationToken);
        });
    }

    /// <summary>
    /// Checks in a guest who arrives without a booking on the given room. The walk-in is validated
    /// like a reservation starting today, then WalkInCoreAsync runs while that room is locked.
    /// </summary>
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
        // A walk-in arrives today and, unless told otherwise, stays one night; it is validated
        // through the same rules as a booking.
        var today = await TodayAsync(businessId, db, cancellationToken);
        // Without a departure date the stay ends tomorrow: today being day 10 gives departure day
        // 11, which is one night.
        var departure = request.DepartureDate ?? today.AddDays(1);
        var errors = ValidateReservation(request.CommandId, request.GuestName, request.GuestPhone, request.Adults,
            request.Children, today, departure, request.Note);
        ValidateSpecialPrice(request.SpecialNightlyPriceKurus, errors);
        // The guests given with the walk-in are checked like a reservation's guest list.
        var guests = request.Guests is null ? [] : GuestIdentity.Normalize(request.Guests, today, errors);
        // A null guest list from Normalize is treated as invalid input, even when the errors
        // dictionary is empty.
        if (errors.Count > 0 || guests is null)
        {
            return Results.ValidationProblem(errors);
        }

        if (request.SpecialNightlyPriceKurus is not null
            && await SpecialPriceDeniedAsync(businessId, guarded.Principal!, db, cancellationToken) is { } denied)
        {
            return denied;
        }

        return await LockedAsync(db, [roomId], cancellationToken,
            () => WalkInCoreAsync(db, request, roomId, businessId, today, departure, licenses, guests,
                guarded.Principal!, cancellationToken));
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
        // Only a stay in CheckedIn status can get an account here, and the version is not
        // compared; the account link is checked twice, before and inside the lock.
        var (guarded, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guarded is not null)
        {
            return guarded;
        }
        // An empty CommandId is rejected directly, because this handler does not call
        // ValidateCommand.
        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = ["commandId zorunludur."] });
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
        // This is a fast path outside the lock: a stay whose linked account is still open gets its
        // current response without taking the lock. The same test is repeated inside the lock for
        // requests that raced past it.
        if (reservation.RoomAccountCheckId is { } existingId
            && await db.Checks.AnyAsync(x => x.Id == existingId && x.Status == CheckStatus.Open, cancellationToken))
        {
            return Results.Ok(await ToResponseAsync(reservation.Id, db, cancellationToken));
        }
        return await LockedAsync(db, [reservation.RoomId], cancellationToken, async () =>
        {
            var current = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            if (current.RoomAccountCheckId is { } id
                && await db.Checks.AnyAsync(x => x.Id == id && x.Status == CheckStatus.Open, cancellationToken))
            {
                return Results.Ok(await ToResponseAsync(current.Id, db, cancellationToken));
            }
            // New = this stay has never sold anything on any of its checks.
            var isNewStay = !await db.Orders.AsNoTracking()
                .AnyAsync(x => db.Checks.Any(check => check.Id == x.CheckId && check.ReservationId == current.Id), cancellationToken);
            // Example: a guest checked in on local day 10 with nothing sold, whose account is
            // opened on day 12, is refused as back-dated. The same guest on day 10, or one whose
            // checks already carry orders, gets the account.
            if (current.CheckedInAt is { } arrived && current.CheckedOutAt is null && isNewStay
                && (await NightCharges.LocalNowAsync(db, businessId, arrived, cancellationToken)).Today
                    < await TodayAsync(businessId, db, cancellationToken))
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
            // The account carries this command's id, so a retried open cannot make a second one.
            var account = OpenAccount(db, businessId, stayRoom, current, request.CommandId, principal);
            // Nights are resynced against the stay's current room before deciding whether charges
            // start.
            var nights = await NightCharges.SyncAsync(db, current, stayRoom, cancellationToken);
            var openedSettings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
            // Night charges start only on a new stay.
            var openActive = isNewStay && openedSettings.NightChargesEnabled;
            if (openActive)
            {
                var priceError = MissingPrice(nights, stayRoom);
                if (priceError is not null)
                {
                    return priceError;
                }
            }
            // On the reservation, only the account link and the charge flag change. A stay that
            // already sold something gets an account with night charges off.
            current.RoomAccountCheckId = account.Id;
            current.NightChargesActive = openActive;
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.stay_account_opened",
                "Reservation", current.Id, new
                {
                    current.GuestName,
                    stayRoom.Number,
                    RoomAccountCheckId = account.Id,
                    NightCharges = openedSettings.NightChargesEnabled,
                    openActive
                });
            if (openActive)
            {
                // Nights already due are charged now; today's night only once the check-out hour
                // has passed.
                var (today, localHour) = await NightCharges.LocalNowAsync(db, businessId, DateTimeOffset.UtcNow, cancellationToken);
                await NightCharges.PostAsync(db, current, stayRoom, openedSettings,
                    NightCharges.Due(nights, today, localHour >= openedSettings.CheckOutHour), DateTimeOffset.UtcNow, cancellationToken);
            }

            return await SaveStayAsync(db, current.Id, cancellationToken);
        });
    }

    /// <summary>
    /// Ends a CheckedIn stay. It posts the nights still due and applies the deposit to the room
    /// account. It cancels that account only when it never carried a sale, and otherwise refuses
    /// until the account is paid or closed. Finally it trims the dates, marks the room dirty and
    /// closes the stay's requests.
    /// </summary>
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
        return await LockedAsync(db, [current.RoomId], cancellationToken, async () =>
        {
            // Inside the room lock so a concurrent close cannot mint a second sales check.
            var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "reservation.checked_out", cancellationToken);
            if (replayId is { } id)
            {
                return Results.Ok(await ToResponseAsync(id, db, cancellationToken));
            }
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
            // Nights still due are posted before the account is inspected. They are saved at once
            // when PostAsync reports any were posted.
            if (reservation.NightChargesActive && settings.NightChargesEnabled)
            {
                var stayNights = await db.ReservationNights.Where(x => x.ReservationId == reservation.Id)
                    .ToListAsync(cancellationToken);
                var (_, localHour) = await NightCharges.LocalNowAsync(db, businessId, DateTimeOffset.UtcNow, cancellationToken);
                var posted = await NightCharges.PostAsync(db, reservation, stayRoom, settings,
                    NightCharges.Due(stayNights, today, localHour >= settings.CheckOutHour),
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
                // The deposit is applied to the account and saved straight away when anything was
                // applied. Because of these early saves, a conflict returned further down still
                // leaves the posted nights and the applied deposit stored.
                depositApplied = await RoomDeposits.ApplyAsync(
                    account, db, DateTimeOffset.UtcNow, queueClosingReceipt: false, Guid.CreateVersion7(), cancellationToken);
                if (depositApplied > 0L)
                {
                    await db.SaveChangesAsync(cancellationToken);
                }
            }
            // An account that is no longer in an active status is left as it is, and the check-out
            // proceeds.
            if (account is not null && CafeEndpoints.ActiveCheckStatuses.Contains(account.Status))
            {
                // Only an account that never carried a sale may be cancelled here.
                var paid = await CheckPaymentTotals.EffectivePaidAsync(account.Id, db, cancellationToken);
                var closable = account.GrandTotalKurus == 0L && paid == 0L
                    && !await db.Orders.AnyAsync(x => x.CheckId == account.Id, cancellationToken);
                if (!closable)
                {
                    // Overpayment clamps the amount due at zero. A total of 50000 kuruş with 60000
                    // paid gives due 0, and the message then says the account must be closed
                    // rather than asking for payment.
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
                // The empty account is cancelled rather than closed: ClosedAt is set and its
                // Version is bumped.
                account.Status = CheckStatus.Cancelled;
                account.ClosedAt = DateTimeOffset.UtcNow;
                account.Version++;
                accountCancelled = true;
            }
            var plannedDeparture = reservation.DepartureDate;
            reservation.Status = ReservationStatus.CheckedOut;
            reservation.CheckedOutAt = DateTimeOffset.UtcNow;
            // Shorten a stay that ended early; the calendar never holds a same-day arrival/departure.
            if (reservation.DepartureDate > today)
            {
                // Example: with arrival day 10 and planned departure day 15, leaving on day 12
                // sets departure to day 12, and leaving on day 10 sets it to day 11. A departure
                // on or before today is left unchanged.
                reservation.DepartureDate = today > reservation.ArrivalDate ? today : reservation.ArrivalDate.AddDays(1);
            }
            reservation.Version++;
            // Syncing after the departure change brings the night rows in line with the shortened
            // stay.
            await NightCharges.SyncAsync(db, reservation, stayRoom, cancellationToken);
            await KbsNotifications.EnqueueCheckOutAsync(db, reservation, DateTimeOffset.UtcNow, cancellationToken);
            await MarkDirtyAsync(businessId, reservation.RoomId, today,
                principal, "CheckOut", db, cancellationToken);
            await CloseStayRequestsAsync(db, reservation.Id, principal, cancellationToken);
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.checked_out", "Reservation", reservation.Id,
                new { reservation.GuestName, stayRoom.Number, account?.Id, AccountCancelled = accountCancelled,
                    reservation.DepartureDate, PlannedDeparture = plannedDeparture, TodayLocal = today });
            // This final save stores the status change, any account cancellation, the audit entry,
            // and whatever the calls above added to the context.
            await db.SaveChangesAsync(cancellationToken);
            return Results.Ok(await ToResponseAsync(reservation.Id, db, cancellationToken));
        });
    }
}
