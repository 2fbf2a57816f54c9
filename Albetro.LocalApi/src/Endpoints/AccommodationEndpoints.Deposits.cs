/*
 * Serves the deposit side of reservations over HTTP: it lists a reservation's deposits, records a
 * received deposit, lists the business's still-open deposits and the registers with an open shift,
 * and applies deposits to a check. Write handlers follow one order: authorise, validate every
 * field, look for an earlier run of the same command id, compare the client's version with the
 * stored one, then add changes to the EF context and save them together. A cash deposit taken
 * against an open shift adds a linked cash movement in the same save. Turkish-culture date and
 * money formatters and the reservation response builder sit alongside.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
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
    /// Builds the reservation response from lookups the caller has already loaded. The rooms
    /// dictionary must hold the reservation's room, or the indexer throws; a missing block only
    /// yields an empty block name. The stay length is the day-number difference, so arrival on the
    /// 10th and departure on the 13th gives 3 nights, and the posted count is the number of nights
    /// with a PostedAt value.
    /// </summary>
    private static ReservationResponse ToResponse(
        Domain.Reservation reservation,
        IReadOnlyDictionary<Guid, Domain.Room> rooms,
        IReadOnlyDictionary<Guid, string> blocks,
        CheckResponse? account,
        IReadOnlyList<ReservationNight> nights,
        int identityCount,
        (int Pending, int Failed, int Done) kbs,
        RoomDeposits.Totals deposit,
        CheckEDocumentResponse? invoice)
    {
        var room = rooms[reservation.RoomId];
        // Nights are sorted by date here, so callers may pass them in any order.
        var nightResponses = nights
            .OrderBy(night => night.NightDate)
            .Select(night => new ReservationNightResponse(
                night.NightDate,
                night.PriceKurus,
                night.PriceSource.ToString(),
                night.PostedAt is not null))
            .ToList();

        return new ReservationResponse(
            reservation.Id,
            reservation.RoomId,
            room.Number,
            blocks.TryGetValue(room.BlockId, out var blockName) ? blockName : string.Empty,
            reservation.GuestName,
            reservation.GuestPhone,
            reservation.Adults,
            reservation.Children,
            reservation.ArrivalDate,
            reservation.DepartureDate,
            reservation.DepartureDate.DayNumber - reservation.ArrivalDate.DayNumber,
            reservation.Status,
            reservation.Note,
            reservation.RoomAccountCheckId,
            account?.Number,
            account?.BalanceKurus,
            reservation.CheckedInAt,
            reservation.CheckedOutAt,
            reservation.Version,
            reservation.SpecialNightlyPriceKurus,
            reservation.NightChargesActive,
            nightResponses,
            // The stay total is given only when every night has a price, as in the quote.
            nightResponses.Count > 0 && nightResponses.All(night => night.PriceKurus is not null)
                ? nightResponses.Sum(night => night.PriceKurus!.Value)
                : null,
            nightResponses.Count(night => night.Posted),
            identityCount,
            kbs.Pending,
            kbs.Failed,
            kbs.Done,
            deposit.ReceivedKurus,
            deposit.RemainingKurus,
            reservation.ChannelName,
            reservation.ChannelBookingId,
            reservation.ChannelPrepaid,
            reservation.GuestEmail,
            invoice);
    }

    /// <summary>
    /// Formats the day number followed by the abbreviated month name, using the Turkish culture
    /// object.
    /// </summary>
    internal static string Day(DateOnly day) => day.ToString("d MMM", Turkish);

    /// <summary>
    /// Shortens a range only when both dates share month and year. Arrival on the 3rd and departure
    /// on the 7th of one month gives "3–" plus the full departure day. The year check keeps the
    /// same month in two different years from being shortened.
    /// </summary>
    internal static string Range(DateOnly arrival, DateOnly departure)
    {
        // Konaklama aynı ay içindeyse ilk tarih yalnız gün sayısıyla basılır;
        // aksi hâlde iki tarih de tam yazılır.
        if (arrival.Month != departure.Month || arrival.Year != departure.Year)
        {
            return Day(arrival) + "–" + Day(departure);
        }

        return $"{arrival.Day}–{Day(departure)}";
    }

    /// <summary>
    /// Casting to decimal before dividing keeps the kuruş; integer division would drop them. With
    /// Turkish N2, 123456 kuruş prints as "1.234,56 ₺".
    /// </summary>
    private static string Money(long kurus) => ((decimal)kurus / 100).ToString("N2", Turkish) + " ₺";

    private static void MapDepositEndpoints(IEndpointRouteBuilder routes, RouteGroupBuilder group)
    {
        group.MapGet("/reservations/{reservationId:guid}/deposits", GetDepositsAsync);
        group.MapPost("/reservations/{reservationId:guid}/deposits", ReceiveDepositAsync);
        group.MapPost("/reservations/{reservationId:guid}/deposits/settle", SettleDepositAsync);
        group.MapGet("/deposits/open", GetOpenDepositsAsync);
        group.MapGet("/deposits/cash-registers", GetDepositCashRegistersAsync);

        // Registered on the root builder with its full path, so this check-keyed route does not
        // sit under the group's prefix or its conventions.
        routes.MapPost("/api/v1/businesses/{businessId:guid}/checks/{checkId:guid}/apply-deposit", ApplyDepositAsync);
    }

    private static async Task<IResult> GetDepositsAsync(
        Guid businessId,
        Guid reservationId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // A non-null guard result is the ready error response and ends the request.
        var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null) return guard;

        var reservation = await db.Reservations.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null) return Results.NotFound();

        // Reads with AsNoTracking because this GET only builds a response and saves nothing.
        return Results.Ok(await DepositsResponseAsync(reservation, principal, db, cancellationToken));
    }

    private static async Task<IResult> ReceiveDepositAsync(
        Guid businessId,
        Guid reservationId,
        ReceiveDepositRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null) return guard;

        // Errors are collected rather than returned one by one, so a single validation response
        // names every bad field.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (request.ExpectedVersion < 1) errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        if (request.AmountKurus is <= 0 or > MaxDepositKurus)
        {
            errors["amountKurus"] = ["Kapora tutarı sıfırdan büyük ve en çok 10.000.000 ₺ olmalıdır."];
        }
        if (!DepositMethods.Contains(request.Method))
        {
            errors["method"] = ["Kapora nakit, kart ya da havaleyle alınır."];
        }
        // A null note passes, because the lifted comparison of a null length with 200 is false;
        // the length is measured after trimming.
        if (request.Note?.Trim().Length > 200) errors["note"] = ["Not en çok 200 karakter olur."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // The guard has already passed, so principal is expected to be set. Validation runs first,
        // so a web user sending bad fields gets the validation response rather than this refusal.
        if (principal!.IsWebUser)
        {
            return Forbidden("Kaporayı resepsiyon ekranından yazın.");
        }

        // The replay lookup comes before the version check. A retried command that already
        // succeeded would carry a version that is now one behind, and without this step it would
        // be reported as a conflict.
        var replay = await DepositReplayAsync(request.CommandId, reservationId, principal, db, cancellationToken);
        if (replay is not null) return replay;

        // Loaded with tracking because its Version is incremented and saved below.
        var reservation = await db.Reservations.SingleOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null) return Results.NotFound();

        if (reservation.Version != request.ExpectedVersion)
        {
            // On a version mismatch the client gets the current deposit state, so it can refresh
            // before retrying.
            var current = await DepositsResponseAsync(reservation, principal, db, cancellationToken);
            return Changed("Rezervasyon", current);
        }

        // Only Reserved and CheckedIn reservations accept a deposit; any other status is a
        // conflict.
        if (reservation.Status is not (ReservationStatus.Reserved or ReservationStatus.CheckedIn))
        {
            return Results.Conflict(new { error = "Kapora yalnız onaylı ya da konaklayan rezervasyona alınır." });
        }

        // SingleAsync throws if the reservation's room row is missing.
        var room = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == reservation.RoomId, cancellationToken);
        var now = DateTimeOffset.UtcNow;

        // Nakit kapora, seçilen kasa şifti açıksa kasaya da girer.
        CashShift? shift = null;
        CashMovement? movement = null;
        // Only cash with a chosen shift id creates a movement. Cash without a shift id is recorded
        // as a deposit alone, and card or transfer requests ignore CashShiftId.
        if (request.Method == PaymentMethod.Cash && request.CashShiftId is { } shiftId)
        {
            // A shift that is not found as open stops the whole request, so no deposit entry is
            // written without its movement.
            shift = await OpenShiftAsync(businessId, shiftId, db, cancellationToken);
            if (shift is null) return ShiftNotOpen();
            // The movement gets a fresh time-ordered command id, because the request's CommandId
            // belongs to the deposit entry and the audit record.
            movement = new CashMovement
            {
                BusinessId = businessId,
                CashShiftId = shift.Id,
                CreatedByUserId = principal.UserId,
                CommandId = Guid.CreateVersion7(),
                Type = CashMovementType.CashIn,
                AmountKurus = request.AmountKurus,
                Reason = MovementReason("Kapora", room, reservation),
                OccurredAt = now
            };
            db.CashMovements.Add(movement);
        }

        db.ReservationDeposits.Add(new ReservationDeposit
        {
            BusinessId = businessId,
            ReservationId = reservation.Id,
            CommandId = request.CommandId,
            Type = DepositEntryType.Received,
            AmountKurus = request.AmountKurus,
            Method = request.Method,
            Note = Clean(request.Note),
            CreatedByUserId = principal.UserId,
            OccurredAt = now,
            CashShiftId = shift?.Id,
            CashMovementId = movement?.Id
        });
        // Bumping the version makes any other writer still holding the old version fail its
        // version check.
        reservation.Version++;

        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.deposit_received", "Reservation", reservation.Id,
            new { reservation.GuestName, RoomNumber = room.Number, request.AmountKurus, Method = request.Method.ToString(), CashRegisterName = shift?.RegisterName });

        // The deposit, the optional cash movement, the audit row and the version change are
        // committed in this one save.
        return await SaveDepositAsync(reservation, principal, db, cancellationToken);
    }

    private static async Task<IResult> GetOpenDepositsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null) return guard;

        return Results.Ok(await OpenDepositsAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// Reservations whose deposit is not used up yet: received less refunded and applied, above zero.
    /// </summary>
    internal static async Task<List<OpenDepositResponse>> OpenDepositsAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Every reservation with at least one deposit entry in the business, each listed once.
        var reservationIds = await db.ReservationDeposits.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.ReservationId)
            .Distinct()
            .ToListAsync(cancellationToken);
        var totals = await RoomDeposits.TotalsAsync(reservationIds, db, cancellationToken);
        // The indexer expects TotalsAsync to return an entry for every id passed in. Only a
        // remaining balance above zero counts as open, so a fully refunded or applied deposit
        // drops out.
        var open = reservationIds.Where(id => totals[id].RemainingKurus > 0).ToList();
        var reservations = await db.Reservations.AsNoTracking()
            .Where(x => open.Contains(x.Id))
            .OrderBy(x => x.ArrivalDate).ThenBy(x => x.GuestName)
            .ToListAsync(cancellationToken);
        // Room numbers for the whole business are loaded once, so building each row needs no
        // further query.
        var rooms = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .ToDictionaryAsync(x => x.Id, x => x.Number, cancellationToken);
        return reservations.Select(x => ToOpenDeposit(x, rooms, totals)).ToList();
    }

    /// <summary>The registers with an open shift, where a cash deposit can be taken in or paid back.</summary>
    private static async Task<IResult> GetDepositCashRegistersAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (guard is not null) return guard;

        var shifts = await db.CashShifts.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Status == CashShiftStatus.Open)
            .OrderBy(x => x.RegisterName)
            .ToListAsync(cancellationToken);
        // Distinct opener ids let all display names be fetched in one query.
        var userIds = shifts.Select(x => x.OpenedByUserId).Distinct().ToList();
        var names = await db.Users.AsNoTracking()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        return Results.Ok(shifts.Select(x => ToDepositCashRegister(x, names)).ToList());
    }

    private static async Task<IResult> ApplyDepositAsync(
        Guid businessId,
        Guid checkId,
        ApplyDepositRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Uses its own sign-in and Payments permission check instead of the Reception guard,
        // because this moves money onto a check; no principal gives 401.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return Results.Unauthorized();

        if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Payments, cancellationToken))
        {
            return Forbidden("Ödeme alma yetkiniz yok.");
        }

        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (request.ExpectedCheckVersion < 1) errors["expectedCheckVersion"] = ["Adisyon sürümü geçersizdir."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Aynı komut daha önce işlendiyse adisyonun güncel hâli döner.
        if (await db.Payments.AsNoTracking().AnyAsync(x => x.CommandId == request.CommandId, cancellationToken))
        {
            // On a replay the check must still exist in this business before its current state is
            // returned.
            if (!await db.Checks.AsNoTracking().AnyAsync(
                    x => x.Id == checkId && x.BusinessId == businessId, cancellationToken))
            {
                return Results.NotFound();
            }

            var replayed = await CafeEndpoints.BuildCheckResponsesAsync([checkId], db, cancellationToken);
            return Results.Ok(replayed[0]);
        }

        var check = await db.Checks.SingleOrDefaultAsync(
            x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();

        // A stale check version is rejected before anything is applied, and the reply carries the
        // current version for the client.
        if (check.Version != request.ExpectedCheckVersion)
        {
            return Results.Conflict(new
            {
                error = "İşlem kaydedilmedi: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip kontrol edin, sonra yeniden deneyin.",
                code = "check_changed",
                currentVersion = check.Version
            });
        }

        // Nothing is saved when the returned value is zero or less; the check response is then
        // built from the unchanged data.
        var applied = await RoomDeposits.ApplyAsync(check, db, DateTimeOffset.UtcNow, true, request.CommandId, cancellationToken);
        if (applied > 0)
        {
            try
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateConcurrencyException)
            {
                // Clearing the tracker drops the entities that failed to save, so the no-tracking
                // read below fetches the stored version rather than a cached copy.
                db.ChangeTracker.Clear();
                var current = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
                return Results.Conflict(new
                {
                    error = "İşlem kaydedilmedi: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip kontrol edin, sonra yeniden deneyin.",
                    code = "check_changed",
                    currentVersion = current.Version
                });
            }
        }

        // Built after the save, so the returned check reflects the applied deposit.
        var responses = await CafeEndpoints.BuildCheckResponsesAsync([checkId], db, cancellationToken);
        return Results.Ok(responses[0]);
    }
}
