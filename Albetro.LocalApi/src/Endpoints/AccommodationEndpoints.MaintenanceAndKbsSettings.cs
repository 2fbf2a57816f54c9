/*
 * Room maintenance, housekeeping status and identity-reporting (KBS) settings for the
 * accommodation endpoints. The maintenance writers check the caller's permission and validate the
 * request first. They then work inside LockedAsync for the room, return the current room view when
 * the same CommandId was already applied, and save the change together with an audit row.
 * HousekeepingViewsAsync reads, in bulk, the stays, maintenances, cleaning requests and user names
 * behind each room's effective housekeeping status. The KBS handlers validate the credentials and
 * refuse to enable reporting unless a live connection test succeeds.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

// Konaklama: oda bakımı, oda temizliği ve KBS'ye kimlik bildirimi ayarları.
// Yazan işlemler CommandId ile tekrar edilebilir ve audit kaydı bırakır.
public static partial class AccommodationEndpoints
{
    // ---------- Oda bakımı ----------

    private static async Task<IResult> StartMaintenanceAsync(
        Guid businessId,
        Guid roomId,
        StartRoomMaintenanceRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (deny, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (deny is not null)
        {
            return deny;
        }

        // Days are compared in the business's local calendar as returned by TodayAsync. When the
        // request gives no start day, maintenance begins today.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var start = request.StartDate ?? today;
        // The reason is trimmed and inner whitespace is collapsed before the length check, so a
        // reason of only spaces ends up empty and is rejected.
        var reason = CafeEndpoints.CollapseWhitespace(request.Reason?.Trim());
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }

        if (string.IsNullOrEmpty(reason) || reason.Length > MaxMaintenanceReason)
        {
            errors["reason"] = [$"Bakımın nedeni 1-{MaxMaintenanceReason} karakter olmalıdır."];
        }

        if (start < today)
        {
            errors["startDate"] = ["Başlangıç günü geçmişte olamaz."];
        }

        // EndDate is optional; a missing one means open-ended maintenance. When given it must be
        // after the start, and the day gap is capped at MaxNights. For example, a start on the
        // 10th and an end on the 13th give 3.
        if (request.EndDate is { } selectedEnd)
        {
            if (selectedEnd <= start)
            {
                errors["endDate"] = ["Bitiş günü başlangıçtan sonra olmalıdır."];
            }
            else if (selectedEnd.DayNumber - start.DayNumber > MaxNights)
            {
                errors["endDate"] = [$"Bakım en çok {MaxNights} gün sürebilir."];
            }
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // The idempotency lookup, the conflict checks and the write all happen inside this
        // callback, so two requests for the same room are checked and written one after the other.
        return await LockedAsync(db, [roomId], cancellationToken, async () =>
        {
            // A repeated CommandId is answered with the current room, not an error, so a client
            // retrying after a lost response gets the same 200.
            if (await CafeEndpoints.FindAuditEntityAsync(
                db, request.CommandId, MaintenanceStarted, cancellationToken) is not null)
            {
                return TypedResults.Ok(await RoomResponseAsync(businessId, roomId, db, cancellationToken));
            }

            var room = await db.Rooms.SingleAsync(x => x.Id == roomId, cancellationToken);
            // Only unended maintenance that started before today counts as already running here. A
            // record starting today or later is left to the reservation check below.
            if (await db.RoomMaintenances
                    .Where(x => x.RoomId == roomId && x.EndedAt == null
                        && x.StartDate < today)
                    .OrderBy(x => x.StartDate)
                    .FirstOrDefaultAsync(cancellationToken) is { } ongoing)
            {
                var response = await RoomResponseAsync(businessId, roomId, db, cancellationToken);
                return TypedResults.Conflict<object>(new
                {
                    message = $"{ongoing.Reason} bakımı zaten sürüyor.",
                    error = "maintenance_already_ongoing",
                    roomMaintenanceId = ongoing.Id,
                    room = response,
                });
            }

            // Passing null as the excepted reservation checks every Reserved or CheckedIn stay of
            // the room against the window from start to EndDate.
            if (await ReservationConflictAsync(
                roomId, null, today, start, request.EndDate, db, cancellationToken)
                    is { } clash)
            {
                return clash;
            }

            var now = DateTimeOffset.UtcNow;
            // The record is added, but nothing reaches the database until the single
            // SaveChangesAsync below, together with the room change and the audit row.
            var maintenance = new RoomMaintenance
            {
                BusinessId = businessId,
                RoomId = roomId,
                StartDate = start,
                EndDate = request.EndDate,
                Reason = reason!,
                CreatedByUserId = principal!.IsWebUser ? null : principal.UserId,
            };
            db.RoomMaintenances.Add(maintenance);
            // The room's stored status becomes OutOfOrder when the request is saved, whatever the
            // start day. Do-not-disturb is cleared, and the version is raised so the change shows
            // up in the room's housekeeping view.
            room.HousekeepingStatus = HousekeepingStatus.OutOfOrder;
            room.HousekeepingChangedAt = now;
            room.HousekeepingChangedByUserId = principal!.IsWebUser ? null : principal.UserId;
            room.DoNotDisturbDate = null;
            room.HousekeepingVersion++;
            CafeEndpoints.AddAudit(
                db, businessId, request.CommandId, MaintenanceStarted,
                "RoomMaintenance", maintenance.Id, new
                {
                    room = room.Number,
                    maintenance.Reason,
                    maintenance.StartDate,
                    maintenance.EndDate,
                });
            await db.SaveChangesAsync(cancellationToken);
            return TypedResults.Ok(
                await RoomResponseAsync(businessId, roomId, db, cancellationToken));
        });
    }

    private static async Task<IResult> EndMaintenanceAsync(
        Guid businessId,
        Guid roomId,
        EndRoomMaintenanceRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (deny, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (deny is not null)
        {
            return deny;
        }

        // Both ids are checked before TodayAsync or the lock is used, so a malformed request costs
        // no database work.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }

        if (request.MaintenanceId == Guid.Empty)
        {
            errors["maintenanceId"] = ["maintenanceId zorunludur."];
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        var today = await TodayAsync(businessId, db, cancellationToken);
        return await LockedAsync(db, [roomId], cancellationToken, async () =>
        {
            if (await CafeEndpoints.FindAuditEntityAsync(
                db, request.CommandId, MaintenanceEnded, cancellationToken) is not null)
            {
                return TypedResults.Ok(
                    await RoomResponseAsync(businessId, roomId, db, cancellationToken));
            }

            // The lookup is scoped to this room and business, so an id belonging to another room
            // gives 404 rather than ending it.
            var maintenance = await db.RoomMaintenances.SingleOrDefaultAsync(
                x => x.Id == request.MaintenanceId && x.RoomId == roomId
                    && x.BusinessId == businessId,
                cancellationToken);
            if (maintenance is null)
            {
                return TypedResults.NotFound();
            }

            // A null EndDate makes the lifted comparison false, so open-ended maintenance is only
            // treated as finished once EndedAt is set. Both a hand-ended record and one whose end
            // day has arrived return 409 with the fresh room view.
            if (maintenance.EndedAt.HasValue || maintenance.EndDate <= today)
            {
                return TypedResults.Conflict<object>(new
                {
                    message = "Bu bakım zaten bitmiş; güncel hâli yüklendi.",
                    room = await RoomResponseAsync(
                        businessId, roomId, db, cancellationToken),
                });
            }

            var room = await db.Rooms.SingleAsync(x => x.Id == roomId, cancellationToken);
            // Maintenance already under way ends today. A future one is cut to zero length by
            // setting its end to its start day. Example: a start on the 5th with today the 8th
            // gives an end on the 8th. A start on the 12th gives an end on the 12th.
            var alreadyStarted = maintenance.StartDate <= today;
            var now = DateTimeOffset.UtcNow;
            maintenance.EndDate = alreadyStarted ? today : maintenance.StartDate;
            maintenance.EndedAt = now;
            maintenance.EndedByUserId = principal is null || principal.IsWebUser
                ? null
                : principal.UserId;
            // Only a room that actually was in maintenance is marked dirty. For a future plan the
            // room status is left as is, but the version still rises because the view's
            // maintenance entry changes.
            if (alreadyStarted)
            {
                MarkDirty(room, principal, now);
            }
            else
            {
                room.HousekeepingVersion++;
            }
            CafeEndpoints.AddAudit(
                db, businessId, request.CommandId, MaintenanceEnded,
                "RoomMaintenance", maintenance.Id, new
                {
                    room = room.Number,
                    maintenance.Reason,
                    maintenance.StartDate,
                    maintenance.EndDate,
                    futurePlanned = !alreadyStarted,
                });
            await db.SaveChangesAsync(cancellationToken);
            return TypedResults.Ok(
                await RoomResponseAsync(businessId, roomId, db, cancellationToken));
        });
    }

    // ---------- Oda temizliği ----------

    internal static async Task<Dictionary<Guid, HousekeepingView>> HousekeepingViewsAsync(
        Guid businessId,
        IReadOnlyCollection<Room> rooms,
        DateOnly today,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Every query below is filtered to these room ids and loaded once, so the loop matches in
        // memory without a query per room.
        var roomIds = rooms.Select(x => x.Id).ToArray();
        // The business time zone turns stored UTC instants, such as the last status change and
        // check-in time, into local days comparable with today.
        var zone = CashManagementEndpoints.FindTimeZone(await db.Businesses.AsNoTracking()
            .Where(x => x.Id == businessId).Select(x => x.TimeZone).SingleAsync(cancellationToken));
        // The checked-in stays of these rooms, and the reservations arriving today.
        var stays = await db.Reservations.AsNoTracking()
            .Where(x => roomIds.Contains(x.RoomId)
                && (x.Status == ReservationStatus.CheckedIn
                    || x.Status == ReservationStatus.Reserved && x.ArrivalDate == today))
            .ToListAsync(cancellationToken);
        var maintenances = await db.RoomMaintenances.AsNoTracking()
            .Where(x => roomIds.Contains(x.RoomId))
            .ToListAsync(cancellationToken);
        // Only open cleaning requests are read. The loop later keeps the oldest one per room.
        var requests = await db.RoomGuestRequests.AsNoTracking()
            .Where(x => roomIds.Contains(x.RoomId) && x.Kind == RoomGuestRequestKind.Cleaning
                && x.Status == RoomGuestRequestStatus.Open)
            .ToListAsync(cancellationToken);
        // Display names are needed for the user who last changed each room and for maintenance
        // creators. Null ids are dropped by OfType.
        var userIds = rooms.Select(x => x.HousekeepingChangedByUserId)
            .Concat(maintenances.Select(x => x.CreatedByUserId))
            .OfType<Guid>().Distinct().ToList();
        var users = await db.Users.AsNoTracking()
            .Where(x => userIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
        // Unknown or missing users give an empty string, never null.
        string NameOf(Guid? userId) => userId is { } id ? users.GetValueOrDefault(id) ?? string.Empty : string.Empty;

        var result = new Dictionary<Guid, HousekeepingView>();
        foreach (var room in rooms)
        {
            var stay = stays.FirstOrDefault(x => x.RoomId == room.Id && x.Status == ReservationStatus.CheckedIn);
            // An arrival is reported only for a room that is not occupied, so a room never shows
            // as both arriving and occupied.
            var arrives = stay is null && stays.Any(x => x.RoomId == room.Id && x.Status == ReservationStatus.Reserved);
            // All of the room's maintenance records are loaded, ended ones included, because the
            // most recent finished end day feeds the status rules.
            var own = maintenances.Where(x => x.RoomId == room.Id).ToList();
            // The maintenance shown is the earliest one neither ended by hand nor past its end day.
            var maintenance = own
                .Where(x => x.EndedAt == null && (x.EndDate == null || x.EndDate > today))
                .OrderBy(x => x.StartDate)
                .FirstOrDefault();
            // Records without an end day or ending after today are skipped. With none left, Max
            // gives null.
            var lastMaintenanceEnd = own.Where(x => x.EndDate <= today).Max(x => x.EndDate);
            var request = requests.Where(x => x.RoomId == room.Id).OrderBy(x => x.CreatedAt).FirstOrDefault();
            // The stay's start day is the local day of check-in when that time is recorded,
            // otherwise the planned arrival day.
            DateOnly? stayStartedOn = stay is null ? null
                : stay.CheckedInAt is { } checkedInAt ? LocalDay(checkedInAt, zone) : stay.ArrivalDate;
            // The maintenance flag passed here is true only when the shown maintenance has already
            // begun. A planned future record is still returned in the view but does not affect the
            // status.
            var status = HousekeepingRules.Effective(
                room.HousekeepingStatus,
                LocalDay(room.HousekeepingChangedAt, zone),
                today,
                stayStartedOn,
                room.DoNotDisturbDate,
                maintenance is not null && maintenance.StartDate <= today,
                lastMaintenanceEnd);
            result[room.Id] = new HousekeepingView(
                status,
                room.HousekeepingChangedAt,
                NameOf(room.HousekeepingChangedByUserId),
                stay is not null,
                arrives,
                stay is not null && stay.DepartureDate == today,
                room.DoNotDisturbDate == today,
                maintenance,
                NameOf(maintenance?.CreatedByUserId),
                room.HousekeepingVersion,
                request?.CreatedAt,
                request?.Note);
        }

        return result;
    }

    /// <summary>
    /// Shared by ending maintenance and MarkDirtyAsync. It only changes the tracked entity; the
    /// caller saves. A null principal or a web user is recorded as no user.
    /// </summary>
    internal static void MarkDirty(
        Room room,
        SessionPrincipal? principal,
        DateTimeOffset now)
    {
        room.HousekeepingStatus = HousekeepingStatus.Dirty;
        room.HousekeepingChangedAt = now;
        room.HousekeepingChangedByUserId = principal is null || principal.IsWebUser
            ? null
            : principal.UserId;
        room.DoNotDisturbDate = null;
        room.HousekeepingVersion++;
    }

    /// <summary>
    /// Records a room turning dirty for a given cause, with an audit row, and leaves saving to the
    /// caller.
    /// </summary>
    private static async Task MarkDirtyAsync(
        Guid businessId,
        Guid roomId,
        DateOnly today,
        SessionPrincipal? principal,
        string cause,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var room = await db.Rooms.SingleAsync(x => x.Id == roomId, cancellationToken);
        // The effective status is computed before MarkDirty so the audit shows what the room
        // looked like, not only its stored field.
        var previous = (await HousekeepingViewsAsync(
            businessId,
            [room],
            today,
            db,
            cancellationToken))[room.Id].Status;
        MarkDirty(room, principal, DateTimeOffset.UtcNow);
        CafeEndpoints.AddAudit(
            db,
            businessId,
            Guid.CreateVersion7(),
            HousekeepingChanged,
            "Room",
            room.Id,
            new
            {
                room = room.Number,
                previous = $"{previous}",
                current = $"{HousekeepingStatus.Dirty}",
                cause,
            });
    }

    internal static string MaintenanceSummary(RoomMaintenance maintenance)
    {
        // Open-ended maintenance is worded as starting on its first day. Otherwise the start–end
        // range is shown.
        return maintenance.EndDate is not { } end
            ? $"{maintenance.Reason} ({Day(maintenance.StartDate)} gününden itibaren)"
            : $"{maintenance.Reason} ({Range(maintenance.StartDate, end)})";
    }

    private static async Task<IResult?> MaintenanceClashAsync(
        Room room,
        DateOnly arrival,
        DateOnly departure,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Half-open overlap: maintenance clashes when it starts before departure and ends after
        // arrival, or never ends. Example: maintenance from the 10th to the 12th and a stay from
        // the 12th to the 14th give 12 > 12 false, so there is no clash.
        var maintenance = await db.RoomMaintenances.AsNoTracking()
            .Where(x => x.RoomId == room.Id && x.EndedAt == null
                && x.StartDate < departure
                && (x.EndDate == null || x.EndDate > arrival))
            .OrderBy(x => x.StartDate)
            .FirstOrDefaultAsync(cancellationToken);
        return maintenance is null
            ? null
            : TypedResults.Conflict<object>(new
            {
                message =
                    $"Oda {room.Number} bu günlerde bakımda: "
                    + $"{MaintenanceSummary(maintenance)}.",
                error = "room_maintenance",
                roomMaintenanceId = maintenance.Id,
            });
    }

    /// <summary>
    /// A 409 when another stay holds the room on a night of [arrival, departure), or the room is in
    /// maintenance then; null when the room is free. A guest still staying after the departure day
    /// holds the room until tomorrow.
    /// </summary>
    private static async Task<IResult?> OverlapAsync(
        Room room,
        DateOnly arrival,
        DateOnly departure,
        Guid? exceptReservationId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Today is needed because how long a stay holds the room is decided by HoldsUntil from its
        // status, departure day and today.
        var today = await TodayAsync(room.BusinessId, db, cancellationToken);
        // Stays arriving on or after the departure day cannot overlap, so they are filtered out in
        // the query. exceptReservationId keeps a reservation being changed from clashing with
        // itself.
        var stays = await db.Reservations.AsNoTracking()
            .Where(x => x.RoomId == room.Id && x.Id != exceptReservationId && x.ArrivalDate < departure
                && (x.Status == ReservationStatus.Reserved || x.Status == ReservationStatus.CheckedIn))
            .OrderBy(x => x.ArrivalDate)
            .ToListAsync(cancellationToken);
        var clash = stays.FirstOrDefault(x => HoldsUntil(x.Status, x.DepartureDate, today) > arrival);
        if (clash is not null)
        {
            return TypedResults.Conflict<object>(new
            {
                message = $"Oda {room.Number} {Range(clash.ArrivalDate, clash.DepartureDate)} günlerinde dolu: {clash.GuestName}.",
                error = "room_occupied",
                reservationId = clash.Id,
            });
        }

        // Maintenance is only checked after no guest clash was found, so an occupied room reports
        // the guest first.
        return await MaintenanceClashAsync(room, arrival, departure, db, cancellationToken);
    }

    /// <summary>A 409 while another guest is checked in to the room; null when nobody stays in it.</summary>
    private static async Task<IResult?> RoomBusyAsync(
        Room room,
        Guid? exceptReservationId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Any checked-in guest blocks the room, whatever the stay's dates.
        var staying = await db.Reservations.AsNoTracking()
            .Where(x => x.RoomId == room.Id && x.Id != exceptReservationId && x.Status == ReservationStatus.CheckedIn)
            .Select(x => new { x.Id, x.GuestName })
            .FirstOrDefaultAsync(cancellationToken);
        return staying is null
            ? null
            : TypedResults.Conflict<object>(new
            {
                message = $"Oda {room.Number} dolu: {staying.GuestName} konaklıyor. Önce çıkışını yapın.",
                error = "room_occupied",
                reservationId = staying.Id,
            });
    }

    /// <summary>
    /// A 409 when a reservation or stay of the room falls in the window from start (to end, or open
    /// ended); null when none does.
    /// </summary>
    private static async Task<IResult?> ReservationConflictAsync(
        Guid roomId,
        Guid? exceptReservationId,
        DateOnly today,
        DateOnly start,
        DateOnly? end,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // With a null end every active stay of the room is a candidate, because open-ended
        // maintenance has no last day.
        var stays = await db.Reservations.AsNoTracking()
            .Where(x => x.RoomId == roomId && x.Id != exceptReservationId
                && (x.Status == ReservationStatus.Reserved || x.Status == ReservationStatus.CheckedIn)
                && (end == null || x.ArrivalDate < end))
            .OrderBy(x => x.ArrivalDate)
            .ToListAsync(cancellationToken);
        // The earliest-arriving stay that still holds the room after the start day is reported.
        var clash = stays.FirstOrDefault(x => HoldsUntil(x.Status, x.DepartureDate, today) > start);
        return clash is null
            ? null
            : TypedResults.Conflict<object>(new
            {
                message = $"Bu günlerde odada rezervasyon var: {clash.GuestName} ({Range(clash.ArrivalDate, clash.DepartureDate)}). Önce rezervasyonu başka odaya taşıyın.",
                error = "reservation_conflict",
                reservationId = clash.Id,
            });
    }

    private static async Task<HousekeepingRoomResponse> HousekeepingRoomAsync(
        Guid businessId,
        Guid roomId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Single throws unless ActiveRoomsAsync yields exactly one room and block pair for this
        // id.
        var (room, block) = (await ActiveRoomsAsync(
            businessId, roomId, db, cancellationToken)).Single();
        var today = await TodayAsync(businessId, db, cancellationToken);
        var view = (await HousekeepingViewsAsync(
            businessId, [room], today, db, cancellationToken))[room.Id];
        return ToHousekeepingRoom(room, block, view);
    }

    private static HousekeepingRoomResponse ToHousekeepingRoom(
        Room room,
        RoomBlock block,
        HousekeepingView view)
    {
        return new(
            room.Id,
            room.Number,
            room.Name,
            block.Id,
            block.Name,
            view.Status,
            HousekeepingRules.Priority(view.ArrivesToday, view.Occupied) switch
            {
                0 => "Arrival",
                1 => "Vacant",
                _ => "Stayover",
            },
            view.ArrivesToday,
            view.Occupied,
            view.DepartsToday,
            view.DoNotDisturb,
            view.ChangedAt,
            view.ChangedBy,
            view.Version,
            view.GuestRequestedAt,
            view.GuestRequestNote);
    }

    /// <summary>
    /// The instant is moved into the business zone before the date is taken. Example: 23:30 UTC in
    /// a UTC+3 zone is 02:30 local, so it counts as the next day.
    /// </summary>
    private static DateOnly LocalDay(DateTimeOffset value, TimeZoneInfo zone)
    {
        return DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(value, zone).DateTime);
    }


    /// <summary>
    /// Reading the KBS settings needs Management permission, like changing them.
    /// </summary>
    private static async Task<IResult> GetKbsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        IKbsTransport transport,
        CancellationToken cancellationToken)
    {
        var (deny, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Management);
        if (deny is not null)
        {
            return deny;
        }

        return TypedResults.Ok(
            await KbsSettingsResponseAsync(businessId, db, transport, cancellationToken));
    }

    private static async Task<IResult> SetKbsAsync(
        Guid businessId,
        UpdateKbsSettingsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        IKbsTransport transport,
        IKbsPasswordStore passwords,
        CancellationToken cancellationToken)
    {
        var (deny, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Management);
        if (deny is not null)
        {
            return deny;
        }

        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }

        // ValidateKbs fills errors and returns null on failure. On success it gives the cleaned
        // values, with a null password meaning the stored one is kept.
        var valid = ValidateKbs(
            request.System, request.FacilityCode, request.UserName,
            request.Password, errors);
        if (errors.Count > 0 || valid is null)
        {
            return TypedResults.ValidationProblem(errors);
        }

        var (system, facilityCode, userName, password) = valid.Value;
        var connection = await db.KbsConnections.SingleOrDefaultAsync(
            x => x.BusinessId == businessId, cancellationToken);
        // Enabling needs a password, either sent now or set earlier as shown by PasswordSetAt. A
        // new connection has neither unless the request carries one.
        if (request.Enabled && password is null && connection?.PasswordSetAt is null)
        {
            return KbsPasswordRequired(
                "Kimlik bildirimini açmak için şifreyi yazın.");
        }

        // Bu Server sürümü seçilen sisteme gönderim yapamayabilir; açıkken
        // ayarı kabul etmek kimlik bildirimini çalışıyormuş gibi gösterirdi.
        // Kapalıyken kaydetmek serbest.
        if (request.Enabled && !transport.Supports(system))
        {
            return TypedResults.Conflict<object>(new
            {
                message =
                    $"Bu Server {SystemDative(system)} kimlik bildirimini henüz "
                    + "gönderemiyor; ayar kaydedilmedi. Kapalıyken kaydedebilir, "
                    + "güncelleme gelince açabilirsiniz.",
                error = KbsUnavailableError,
            });
        }

        // KBS can only be enabled while the business asks for identity from every guest at
        // check-in.
        if (request.Enabled && !await GuestIdentityRequiredAsync(
            businessId, db, cancellationToken))
        {
            return TypedResults.Conflict<object>(new
            {
                message =
                    "Kimlik bildirimi için önce \"Girişte konaklayan herkesin "
                    + "kimliği istensin\" ayarını açın.",
                error = GuestIdentityOffError,
            });
        }

        // Kimlik bildirimi açılırken ya da bağlantı bilgisi değişmişken bağlantı
        // denenir: hatalı bir bağlantı sessizce kaydedilirse konaklayanların
        // kimlik bildirimi gitmezdi. Kapalıyken kayıt serbest.
        var connectionChanged = connection is null || password is not null
            || connection.System != system
            || connection.FacilityCode != facilityCode
            || connection.UserName != userName;
        // The live test runs only when enabling, and only if connection details changed or the
        // saved connection was off. A connection that stays enabled and unchanged is not retested.
        // A new connection always counts as changed.
        if (request.Enabled && (connectionChanged || connection is { Enabled: false }))
        {
            // Without a new password the stored secret is used. A missing or empty one blocks
            // enabling even if PasswordSetAt is set.
            var secret = password ?? await passwords.ReadAsync(
                businessId, cancellationToken);
            if (string.IsNullOrEmpty(secret))
            {
                return KbsPasswordRequired(
                    "Şifre bu bilgisayarda kayıtlı değil; kimlik bildirimini açmak "
                    + "için şifreyi yazın.");
            }

            var test = await KbsNotifications.TestAsync(
                transport,
                new KbsCredentials(system, facilityCode, userName, secret),
                logger: null,
                cancellationToken);
            // Any outcome other than Sent stops the save, so nothing is written and the old
            // settings remain.
            if (test.Outcome != KbsSendOutcome.Sent)
            {
                return TypedResults.Conflict<object>(new
                {
                    message = TestMessage(system, test)
                        + " Kimlik bildirimi açılmadı; ayar kaydedilmedi.",
                    error = KbsConnectionFailedError,
                });
            }
        }

        var now = DateTimeOffset.UtcNow;
        // Each business has at most one connection row: it is created here on first save,
        // otherwise updated in place.
        var added = connection is null;
        if (added)
        {
            connection = new KbsConnection { BusinessId = businessId };
            db.KbsConnections.Add(connection);
        }

        // The old Enabled value is captured before overwriting, for the audit's was/now pair.
        var wasEnabled = connection!.Enabled;
        var changed = connectionChanged || connection.Enabled != request.Enabled;
        connection.System = system;
        connection.FacilityCode = facilityCode;
        connection.UserName = userName;
        connection.Enabled = request.Enabled;
        connection.UpdatedAt = now;
        // The secret itself goes to the password store. The row only records when it was last set.
        if (password is not null)
        {
            await passwords.SaveAsync(businessId, password, cancellationToken);
            connection.PasswordSetAt = now;
        }

        // Saving identical settings adds no audit row. The row is still written, with a new
        // UpdatedAt.
        if (changed || added)
        {
            CafeEndpoints.AddAudit(
                db, businessId, request.CommandId, "accommodation.kbs_updated",
                "KbsConnection", connection.Id, new
                {
                    System = system.ToString(),
                    facilityCode,
                    enabled = new { was = wasEnabled, now = request.Enabled },
                    passwordChanged = password is not null,
                });
        }

        await db.SaveChangesAsync(cancellationToken);
        return TypedResults.Ok(
            await KbsSettingsResponseAsync(businessId, db, transport, cancellationToken));
    }

    /// <summary>
    /// Tries a connection without saving anything, so it takes no CommandId and writes no audit.
    /// </summary>
    private static async Task<IResult> TestKbsAsync(
        Guid businessId,
        KbsTestRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        IKbsTransport transport,
        IKbsPasswordStore passwords,
        CancellationToken cancellationToken)
    {
        var (deny, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Management);
        if (deny is not null)
        {
            return deny;
        }

        var errors = new Dictionary<string, string[]>();
        var valid = ValidateKbs(
            request.System, request.FacilityCode, request.UserName,
            request.Password, errors);
        if (errors.Count > 0 || valid is null)
        {
            return TypedResults.ValidationProblem(errors);
        }

        var (system, facilityCode, userName, password) = valid.Value;
        if (!transport.Supports(system))
        {
            return TypedResults.Conflict<object>(new
            {
                message =
                    $"Bu Server {SystemDative(system)} kimlik bildirimini henüz "
                    + "gönderemiyor.",
                error = KbsUnavailableError,
            });
        }

        // As when saving, a blank password in the request falls back to the stored secret.
        var secret = password ?? await passwords.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrEmpty(secret))
        {
            return KbsPasswordRequired(
                "Bağlantıyı denemek için şifreyi yazın.");
        }

        var test = await KbsNotifications.TestAsync(
            transport,
            new KbsCredentials(system, facilityCode, userName, secret),
            logger: null,
            cancellationToken);

        // A failed test still returns 200; success and the message are carried in the body.
        return TypedResults.Ok(
            new KbsTestResponse(
                test.Outcome == KbsSendOutcome.Sent,
                TestMessage(system, test)));
    }
}
