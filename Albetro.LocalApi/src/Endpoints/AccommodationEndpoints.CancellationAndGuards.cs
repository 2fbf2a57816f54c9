/*
 * Holds the reception rules that close a reservation without a stay, plus the checks and helpers
 * shared by the accommodation endpoints. Each command runs the same path: GuardAsync checks the
 * business, the module, the session and the permission, a validator checks the request, and an
 * audit lookup keyed by command id lets a repeated command return the stored result. The expected
 * version is then compared, the change and its audit entry are saved together, and the reservation
 * is reloaded through ToResponseAsync. LockedAsync wraps room-level writes in a retryable
 * transaction that first takes PostgreSQL row locks on the rooms in a fixed order.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Sets a Reserved reservation to Cancelled or NoShow, chosen by status; the audit event type
    /// follows the same choice.
    /// </summary>
    private static async Task<IResult> EndWithoutStayAsync(
        Guid businessId, Guid reservationId, ReservationCommandRequest request,
        ReservationStatus status, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken)
    {
        // The principal is discarded here; only the Reception permission check matters for this
        // command.
        var (guard, _) = await GuardAsync(businessId, context, db, auth, cancellationToken,
            Permission.Reception);
        if (guard is not null) return guard;
        if (ValidateCommand(request) is { } invalid) return invalid;
        var eventType = status == ReservationStatus.Cancelled
            ? "reservation.cancelled" : "reservation.no_show";
        // A second request with the same command id and event type finds the earlier audit entry,
        // so the command is not applied twice and the current state of the recorded entity is
        // returned with 200.
        if (await CafeEndpoints.FindAuditEntityAsync(
            db, request.CommandId, eventType, cancellationToken) is { } replayId)
            return TypedResults.Ok(await ToResponseAsync(replayId, db, cancellationToken));
        // The business id is part of the lookup, so a reservation of another business answers 404
        // like a missing one.
        var reservation = await db.Reservations.SingleOrDefaultAsync(
            x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null) return TypedResults.NotFound();
        // Optimistic check: with ExpectedVersion 3 and a stored version of 4, the client gets 409
        // together with the current reservation and can retry on fresh data.
        if (reservation.Version != request.ExpectedVersion)
            return Changed(
                "Rezervasyon",
                await ToResponseAsync(reservation.Id, db, cancellationToken));
        // Only Reserved can be closed this way; CheckedIn is told to check out, and any other
        // status is reported as already closed.
        if (reservation.Status != ReservationStatus.Reserved)
            return TypedResults.Conflict(new ErrorResponse(
                reservation.Status == ReservationStatus.CheckedIn
                    ? "Konaklayan konuğun rezervasyonu iptal edilmez; çıkış yapın."
                    : "Rezervasyon zaten kapanmış."));
        // Gelmedi yalnız giriş gününde ya da sonrasında işaretlenir; vazgeçen
        // konuk için iptal yolu kullanılır.
        if (status == ReservationStatus.NoShow
            && reservation.ArrivalDate > await TodayAsync(businessId, db, cancellationToken))
            return TypedResults.Conflict(new ErrorResponse(
                "Giriş günü " + Day(reservation.ArrivalDate)
                + "; gelmedi giriş günü işaretlenir. Konuk vazgeçtiyse iptal edin."));
        reservation.Status = status;
        // Bumping the version makes any other client still holding the old version fail the check
        // above.
        reservation.Version++;
        // The entry carries the same command id and event type that the replay lookup searches
        // for, so a retry after a successful save is recognised.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, eventType,
            "Reservation", reservation.Id,
            new { reservation.GuestName, reservation.ArrivalDate,
                reservation.DepartureDate });
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateConcurrencyException)
        {
            // Clearing drops the failed pending change so that nothing stale stays tracked in the
            // context; the response is then rebuilt from the database.
            db.ChangeTracker.Clear();
            return Changed(
                "Rezervasyon",
                await ToResponseAsync(reservationId, db, cancellationToken));
        }
        return TypedResults.Ok(await ToResponseAsync(reservation.Id, db, cancellationToken));
    }

    /// <summary>
    /// The principal is null only together with an error result, so callers read it after checking
    /// the error.
    /// </summary>
    private static async Task<(IResult? Error, SessionPrincipal Principal)> GuardAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth,
        CancellationToken cancellationToken, params Permission[] anyOf)
    {
        // Checks run in a fixed order: unknown business is 404, disabled module is 404 with the
        // "accommodation_disabled" code, no session is 401, and a missing permission is 403.
        if (!await CafeEndpoints.BusinessExistsAsync(businessId, db, cancellationToken))
            return (TypedResults.NotFound(), null!);
        if (!await ModuleEnabledAsync(businessId, db, cancellationToken))
            return (TypedResults.NotFound(new ErrorResponse(
                ModuleClosedMessage,
                "accommodation_disabled")), null!);
        var principal = await auth.GetPrincipalAsync(
            context, businessId, db, cancellationToken);
        if (principal is null) return (TypedResults.Unauthorized(), null!);
        var policy = await PermissionGate.GetPolicyAsync(
            db, businessId, cancellationToken);
        // Passes when the role is allowed any one of anyOf; an empty anyOf always gives 403. The
        // 403 result still carries the principal.
        return anyOf.Any(permission => policy.Allows(principal.Role, permission))
            ? (null, principal)
            : (TypedResults.Json(
                new ErrorResponse("Bu işlem için yetkiniz yok."), statusCode: StatusCodes.Status403Forbidden),
                principal);
    }

    /// <summary>Konaklama modülü açık mı.</summary>
    internal static async Task<bool> ModuleEnabledAsync(
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.AccommodationEnabled)
            .SingleOrDefaultAsync(cancellationToken);

    // -----------------------------------------------------------------------
    // Koruma ortak parçaları
    // -----------------------------------------------------------------------

    /// <summary>Bugünün tarihi — işletmenin saat dilimiyle.</summary>
    internal static async Task<DateOnly> TodayAsync(
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // SingleAsync throws when the business row is missing; callers reach this only after the
        // business has been found.
        var timeZone = await db.Businesses.AsNoTracking()
            .Where(x => x.Id == businessId).Select(x => x.TimeZone)
            .SingleAsync(cancellationToken);
        var zone = CashManagementEndpoints.FindTimeZone(timeZone);
        // The date is taken after converting UTC into the business zone: at 23:30 UTC in a UTC+3
        // zone, the result is the next calendar day.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.UtcNow, zone).DateTime);
    }

    /// <summary>
    /// Verilen odaları satır kilidiyle kilitler ve <paramref name="work"/>'ü o
    /// kilit altında, tek bir işlem içinde çalıştırır; oda hesabı ya da
    /// konaklama benzersizliği çakışırsa veya kayıt bu arada değiştiyse 409 döner.
    /// </summary>
    private static async Task<IResult> LockedAsync(
        AlbetroDbContext db, IReadOnlyCollection<Guid> roomIds,
        CancellationToken cancellationToken, Func<Task<IResult>> work)
    {
        // Under the execution strategy a transient failure re-runs the whole delegate, transaction
        // included.
        var strategy = db.Database.CreateExecutionStrategy();
        try
        {
            return await strategy.ExecuteAsync(async () =>
            {
                // Clearing at the start of every attempt keeps entities tracked by a failed
                // attempt out of the retry.
                db.ChangeTracker.Clear();
                await using var transaction = await db.Database.BeginTransactionAsync(
                    cancellationToken);
                // The locks are taken before work runs, so two requests on the same rooms do their
                // reads and writes one after the other.
                await LockRoomsAsync(db, roomIds, cancellationToken);
                var result = await work();
                // If work throws, commit is skipped and the transaction is disposed without
                // committing when the block exits.
                await transaction.CommitAsync(cancellationToken);
                return result;
            });
        }
        catch (DbUpdateException ex) when (
            CafeEndpoints.IsUniqueViolationOn(ex, RoomAccountIndex)
            || CafeEndpoints.IsUniqueViolationOn(ex, CheckedInIndex))
        {
            // DbUpdateConcurrencyException derives from DbUpdateException, so it reaches this
            // filter first; when neither index matches, it falls through to the next catch.
            return TypedResults.Conflict(new ErrorResponse(
                "Odada bu arada başka bir konaklama açıldı. Odayı yenileyin."));
        }
        catch (DbUpdateConcurrencyException)
        {
            return TypedResults.Conflict(new ErrorResponse(
                "Kayıt bu arada başka bir cihazda değişti. Yenileyip yeniden deneyin.",
                "check_changed"));
        }
    }

    /// <summary>
    /// Locks hold only inside an open transaction; under autocommit they end with the statement.
    /// </summary>
    internal static async Task LockRoomsAsync(
        AlbetroDbContext db, IReadOnlyCollection<Guid> roomIds, CancellationToken cancellationToken)
    {
        // Deterministik sıra: odalar her zaman aynı GUID sırasıyla kilitlenir,
        // böylece iki işlem birbirini kilitlenme çıkmazına sokmaz.
        var ids = roomIds.Distinct().Order().ToArray();
        // FOR NO KEY UPDATE blocks other updating locks on these rows but lets foreign-key checks
        // through. The interpolated array is sent as a parameter, and an empty list locks nothing.
        await db.Database.ExecuteSqlAsync($"""
            SELECT "Id" FROM albetro.rooms WHERE "Id" = ANY({ids}) ORDER BY "Id" FOR NO KEY UPDATE
            """, cancellationToken);
    }

    /// <summary>Rezervasyonun odayı tuttuğu son gün (hariç): çıkış günü geçmiş
    /// ve hâlâ konaklayan konuk için odayı yarına kadar tutar.</summary>
    internal static DateOnly HoldsUntil(ReservationStatus status, DateOnly departure, DateOnly today) =>
        status == ReservationStatus.CheckedIn && departure < today
            ? today.AddDays(1)
            : departure;

    /// <summary>Rezervasyon için açık oda hesabını oluşturur ve bağlama ekler.</summary>
    internal static SalesCheck OpenAccount(
        AlbetroDbContext db, Guid businessId, Room room, Reservation reservation,
        Guid commandId, SessionPrincipal? principal)
    {
        // The account is only added to the context; it is written when the caller saves.
        var account = new SalesCheck
        {
            BusinessId = businessId,
            CommandId = commandId,
            Channel = SalesChannel.Room,
            RoomId = room.Id,
            ReservationId = reservation.Id,
            // Oda hesabının müşteri adı konuğun adıdır.
            CustomerName = reservation.GuestName,
            CustomerPhone = null,
            OpenedByUserId = principal is null || principal.IsWebUser ? null : principal.UserId,
            Status = CheckStatus.Open,
        };
        db.Checks.Add(account);
        return account;
    }

    /// <summary>
    /// Save errors are not caught here and propagate to the caller; the response is read back after
    /// the save.
    /// </summary>
    private static async Task<IResult> SaveStayAsync(
        AlbetroDbContext db, Guid reservationId, CancellationToken cancellationToken)
    {
        await db.SaveChangesAsync(cancellationToken);
        return TypedResults.Ok(await ToResponseAsync(reservationId, db, cancellationToken));
    }

    // -----------------------------------------------------------------------
    // Ortak parçalar
    // -----------------------------------------------------------------------

    private static IResult Changed(string noun, object current) =>
        TypedResults.Conflict(new ErrorResponse(
            noun + " bu arada başka bir cihazda değişti; güncel hâli yüklendi.",
            "check_changed", current));

    private static IResult NameTaken(string noun) =>
        TypedResults.Conflict(new ErrorResponse("Bu adla bir " + noun + " zaten var."));

    private static IResult RoomNumberTaken() =>
        TypedResults.Conflict(new ErrorResponse("Bu numarayla bir oda zaten var."));

    /// <summary>Oda numarası işletme içinde benzersizdir; numaralar
    /// NameUniqueness.Key ile karşılaştırılır.</summary>
    private static async Task<IResult?> RoomNumberTakenAsync(
        AlbetroDbContext db, Guid businessId, string number, Guid? exceptId,
        CancellationToken cancellationToken)
    {
        // Keys are compared in memory because NameUniqueness.Key runs in C#, so every room number
        // of the business is loaded.
        var key = NameUniqueness.Key(number);
        // With exceptId null no room is excluded, which suits a create; on an update the room's
        // own number is skipped.
        var existing = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Id != exceptId)
            .Select(x => x.Number)
            .ToListAsync(cancellationToken);
        return existing.Any(other => NameUniqueness.Key(other) == key) ? RoomNumberTaken() : null;
    }

    private static Dictionary<string, string[]> ValidateName(Guid commandId, string name, int maxLength)
    {
        // An empty dictionary means valid, and callers test its count.
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        // Length is measured after trimming: with a limit of 100, "  ab  " counts as 2 and passes.
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > maxLength)
            errors["name"] = [$"Ad 1-{maxLength} karakter olmalıdır."];
        return errors;
    }

    private static Dictionary<string, string[]> ValidateRoom(
        Guid commandId, string number, string? name, string? roomType, int capacity)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        // A null number becomes empty and fails the 1-16 length rule.
        var trimmedNumber = number?.Trim() ?? string.Empty;
        // "12-A" and "Suite 3" pass; "12/A" fails on the slash.
        if (trimmedNumber.Length is < 1 or > 16
            || !trimmedNumber.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-'))
            errors["number"] = ["Oda numarası 1-16 karakter olmalı; harf, rakam, boşluk ve '-'."];
        // A null name or room type compares as null > limit, which is false, so the field stays
        // optional.
        if (name?.Trim().Length > MaxNameLength)
            errors["name"] = ["Oda adı en fazla 100 karakter olabilir."];
        if (roomType?.Trim().Length > MaxRoomTypeNameLength)
            errors["roomType"] = ["Oda tipi en fazla 60 karakter olabilir."];
        if (capacity is < 1 or > MaxPersons)
            errors["capacity"] = ["Kişi sayısı 1-50 olmalıdır."];
        return errors;
    }

    private static Dictionary<string, string[]> ValidateReservation(
        Guid commandId, string guestName, string? guestPhone, int adults, int children,
        DateOnly arrival, DateOnly departure, string? note)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (string.IsNullOrWhiteSpace(guestName) || guestName.Trim().Length > MaxGuestNameLength)
            errors["guestName"] = ["Konuk adı 1-120 karakter olmalıdır."];
        if (guestPhone?.Trim().Length > 32)
            errors["guestPhone"] = ["Telefon en fazla 32 karakter olabilir."];
        if (adults is < 1 or > MaxPersons)
            errors["adults"] = ["Yetişkin sayısı 1-50 olmalıdır."];
        if (children is < 0 or > MaxPersons)
            errors["children"] = ["Çocuk sayısı 0-50 olmalıdır."];
        // Arrival and departure on the same day is rejected; the night limit is checked only when
        // the order is valid, so at most one departureDate error appears. Arrival on the 1st and
        // departure on the 4th is 3 nights.
        if (departure <= arrival)
            errors["departureDate"] = ["Çıkış günü girişten sonra olmalıdır."];
        else if (departure.DayNumber - arrival.DayNumber > MaxNights)
            errors["departureDate"] = [$"Konaklama en çok {MaxNights} gece olabilir."];
        if (note?.Trim().Length > 500) errors["note"] = ["Not en fazla 500 karakter olabilir."];
        return errors;
    }

    /// <summary>
    /// Returns null when valid and a 400 validation problem otherwise, so callers can return its
    /// result directly.
    /// </summary>
    private static IResult? ValidateCommand(ReservationCommandRequest request)
    {
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        // Versions below 1 are rejected before any database access.
        if (request.ExpectedVersion < 1) errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        return errors.Count == 0 ? null : TypedResults.ValidationProblem(errors);
    }

    /// <summary>
    /// Status is stored as its enum name, so the audit record reads as text.
    /// </summary>
    private static object AuditData(Reservation reservation, Room room) => new
    {
        reservation.GuestName, room.Number, reservation.ArrivalDate,
        reservation.DepartureDate, reservation.Adults, reservation.Children,
        Status = reservation.Status.ToString(),
    };

    /// <summary>
    /// The whole overview is built and the block is picked from it, so the response matches the
    /// board exactly; Single throws if the block is not on the board.
    /// </summary>
    private static async Task<RoomBlockResponse> BlockResponseAsync(
        Guid blockId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var block = await db.RoomBlocks.AsNoTracking()
            .SingleAsync(x => x.Id == blockId, cancellationToken);
        var board = await BuildOverviewAsync(block.BusinessId, db, cancellationToken);
        return board.Blocks.Single(x => x.Id == blockId);
    }

    /// <summary>
    /// Like BlockResponseAsync, the room is picked from the full board and must appear there
    /// exactly once.
    /// </summary>
    private static async Task<RoomResponse> RoomResponseAsync(
        Guid businessId, Guid roomId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var board = await BuildOverviewAsync(businessId, db, cancellationToken);
        return board.Blocks.SelectMany(x => x.Rooms).Single(x => x.Id == roomId);
    }

    private static async Task<ReservationResponse> ToResponseAsync(
        Guid reservationId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // SingleAsync throws for an unknown id, so callers pass ids they have just read or saved.
        var reservation = await db.Reservations.AsNoTracking()
            .SingleAsync(x => x.Id == reservationId, cancellationToken);
        return (await ToResponsesAsync([reservation], db, cancellationToken))[0];
    }

    /// <summary>
    /// Builds the responses of several reservations with one query per kind of fact, in the order
    /// given.
    /// </summary>
    private static async Task<List<ReservationResponse>> ToResponsesAsync(
        IReadOnlyList<Reservation> reservations, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // An empty list runs the queries on empty id sets and returns an empty list.
        var ids = reservations.Select(x => x.Id).ToList();
        var roomIds = reservations.Select(x => x.RoomId).Distinct().ToList();
        var rooms = await db.Rooms.AsNoTracking()
            .Where(x => roomIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Block names are reached through the rooms, so a block only appears when one of its rooms
        // was loaded.
        var blockIds = rooms.Values.Select(x => x.BlockId).Distinct().ToList();
        var blocks = await db.RoomBlocks.AsNoTracking()
            .Where(x => blockIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        // Reservations without a room account are left out here and get no account entry in the
        // dictionary.
        var checkIds = reservations.Where(x => x.RoomAccountCheckId != null)
            .Select(x => x.RoomAccountCheckId!.Value).Distinct().ToList();
        var accounts = (await CafeEndpoints.BuildCheckResponsesAsync(checkIds, db, cancellationToken))
            .ToDictionary(x => x.Id);
        // A lookup allows many nights per reservation, and a reservation with none gets an empty
        // sequence.
        var nights = (await db.ReservationNights.AsNoTracking()
                .Where(x => ids.Contains(x.ReservationId))
                .ToListAsync(cancellationToken))
            .ToLookup(x => x.ReservationId);
        var identities = await CompleteIdentityCountsAsync(db, ids, cancellationToken);
        var kbs = await KbsNotifications.CountsAsync(db, ids, cancellationToken);
        var deposits = await RoomDeposits.TotalsAsync(ids, db, cancellationToken);
        var invoices = (await db.EDocumentRequests.AsNoTracking()
                .Where(x => x.ReservationId != null && ids.Contains(x.ReservationId.Value))
                .ToListAsync(cancellationToken))
            .ToDictionary(x => x.ReservationId!.Value, EDocumentEndpoints.Summary);
        // Output order follows the input order, because mapping runs over the given reservations
        // and not over the query results.
        return reservations
            .Select(x => MapReservation(x, rooms, blocks, accounts, nights, identities, kbs, deposits, invoices))
            .ToList();
    }
}
