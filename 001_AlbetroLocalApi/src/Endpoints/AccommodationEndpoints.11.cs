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

        // Today is taken from the business's own day, not the server clock. All date checks here
        // compare against that day.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var start = request.StartDate ?? today;
        // The reason is trimmed and its inner whitespace is collapsed before the length check. A
        // reason made only of spaces therefore fails as empty.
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

        return await LockedAsync(db, [roomId], cancellationToken, async () =>
        {
            // This is a repeated command with the same CommandId. The current room state is
            // returned instead of a second maintenance record, so retries stay harmless.
            if (await CafeEndpoints.FindAuditEntityAsync(
                db, request.CommandId, "room.maintenance_started", cancellationToken) is not null)
            {
                var response = await RoomResponseAsync(businessId, roomId, db, cancellationToken);
                return TypedResults.Ok(response);
            }

            var room = await db.Rooms.SingleAsync(x => x.Id == roomId, cancellationToken);
            // This counts only maintenance that started before today and is still open. A
            // maintenance starting today or later is not treated as ongoing here. It is left to
            // ReservationConflictAsync and the other checks below.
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

            if (await ReservationConflictAsync(
                roomId, null, today, start, request.EndDate, db, cancellationToken)
                    is { } clash)
            {
                return clash;
            }

            var now = DateTimeOffset.UtcNow;
            var maintenance = new RoomMaintenance
            {
                BusinessId = businessId,
                RoomId = roomId,
                StartDate = start,
                EndDate = request.EndDate,
                Reason = reason!,
            };
            db.RoomMaintenances.Add(maintenance);
            // Starting maintenance takes the room out of order right away, even when StartDate is
            // in the future. Do-not-disturb is also cleared, and the version bump makes stale
            // clients refetch.
            room.HousekeepingStatus = HousekeepingStatus.OutOfOrder;
            room.HousekeepingChangedAt = now;
            // Web users are recorded with a null actor. Only non-web principals are stored as the
            // user who changed the room.
            room.HousekeepingChangedByUserId = principal!.IsWebUser ? null : principal.UserId;
            room.DoNotDisturbDate = null;
            room.HousekeepingVersion++;
            CafeEndpoints.AddAudit(
                db, businessId, request.CommandId, "room.maintenance_started",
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
            // The repeated-command check runs inside the room lock. Two concurrent retries
            // therefore cannot both pass it before either audit entry is saved.
            if (await CafeEndpoints.FindAuditEntityAsync(
                db, request.CommandId, MaintenanceEnded, cancellationToken) is not null)
            {
                return TypedResults.Ok(
                    await RoomResponseAsync(businessId, roomId, db, cancellationToken));
            }

            var maintenance = await db.RoomMaintenances.SingleOrDefaultAsync(
                x => x.Id == request.MaintenanceId && x.RoomId == roomId
                    && x.BusinessId == businessId,
                cancellationToken);
            if (maintenance is null)
            {
                return TypedResults.NotFound();
            }

            // A maintenance whose EndDate is today or earlier has already finished. A null EndDate
            // compares false here, so an open-ended maintenance can still be ended.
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
            var startedToday = maintenance.StartDate <= today;
            var now = DateTimeOffset.UtcNow;
            // A stay that has already begun is cut short at today. One that has not begun gets
            // EndDate equal to StartDate, so it covers no nights. Example: StartDate 10th, today
            // 5th, EndDate becomes the 10th.
            maintenance.EndDate = startedToday ? today : maintenance.StartDate;
            maintenance.EndedAt = now;
            maintenance.EndedByUserId = principal is null || principal.IsWebUser
                ? null
                : principal.UserId;
            // Only a maintenance that was already in effect leaves the room dirty. Cancelling a
            // future one leaves the status alone and bumps only the version, so clients holding
            // the old version reload.
            if (startedToday)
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
                    futurePlanned = !startedToday,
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
        var roomIds = rooms.Select(x => x.Id).ToArray();
        // Rooms with an open stay count as occupied. An arrival is reported only for rooms that
        // are not already occupied, so a room never shows as both arriving and occupied.
        var occupied = (await db.OpenStayOccupancyRows(
            businessId, today, cancellationToken))
            .Where(x => roomIds.Contains(x.RoomId))
            .ToDictionary(x => x.RoomId);
        // This selects reservations marked CheckedIn for today that have no actual check-in time
        // recorded yet. Those are treated as the day's arrivals.
        var arriving = (await db.ReservationRooms.AsNoTracking()
                .Include(x => x.Reservation)
                .Where(x => x.BusinessId == businessId
                    && roomIds.Contains(x.RoomId!.Value)
                    && x.Reservation.Status == ReservationStatus.CheckedIn
                    && x.Reservation.ActualCheckInAt == null
                    && x.Reservation.CheckInDate == today)
                .Select(x => new
                {
                    x.RoomId,
                    id = x.Reservation.Id,
                    number = x.Reservation.ReservationNumber,
                })
                .ToListAsync(cancellationToken))
            .Where(x => !occupied.ContainsKey(x.RoomId!.Value))
            .ToDictionary(
                x => x.RoomId!.Value,
                x => new OperationalLink(x.id, x.number));
        var departing = (await db.ReservationRooms.AsNoTracking()
                .Include(x => x.Reservation)
                .Where(x => x.BusinessId == businessId
                    && roomIds.Contains(x.RoomId!.Value)
                    && x.Reservation.Status == ReservationStatus.CheckedIn
                    && x.Reservation.CheckOutDate == today)
                .Select(x => x.RoomId!.Value)
                .ToListAsync(cancellationToken))
            .ToHashSet();
        var result = new Dictionary<Guid, HousekeepingView>();
        foreach (var room in rooms)
        {
            var isOccupied = occupied.TryGetValue(room.Id, out var stay);
            var arrives = arriving.TryGetValue(room.Id, out var arrival);
            var status = EffectiveStatus(room, today);
            HousekeepingAuthUser? changedBy = null;
            // This runs one user lookup per room. SingleAsync throws if the recorded user row is
            // missing.
            if (room.HousekeepingChangedByUserId is { } actorId)
            {
                var user = await db.Users.AsNoTracking()
                    .SingleAsync(x => x.Id == actorId, cancellationToken);
                changedBy = new HousekeepingAuthUser(user.Id, user.Login);
            }
            result[room.Id] = new HousekeepingView(
                status,
                arrives,
                isOccupied,
                departing.Contains(room.Id),
                room.DoNotDisturbDate == today
                    && status == HousekeepingStatus.Clean,
                room.HousekeepingChangedAt,
                changedBy,
                room.HousekeepingVersion,
                arrives ? arrival : null,
                isOccupied ? stay!.ReservationId : null,
                isOccupied ? stay!.ReservationNumber : null);
        }

        return result;
    }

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
        // The previous status is read through the same view logic before marking dirty, so the
        // audit records the status as staff saw it, not the raw stored field.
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
        // These are half-open day ranges. A maintenance overlaps when it starts before departure
        // and has no end or ends after arrival. Example: maintenance from the 5th to the 7th and a
        // stay from the 7th to the 9th do not clash.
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

    private static async Task<List<(Room Room, RoomBlock Block)>> ActiveRoomsAsync(
        Guid businessId,
        Guid? roomId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var query = db.Rooms
            .Where(x => x.BusinessId == businessId && x.Status == RoomStatus.Active
                && x.RoomBlock.Status == RoomBlockStatus.Active)
            .OrderBy(x => x.RoomBlock.Number)
            .ThenBy(x => x.Number);
        if (roomId is { } id)
        {
            // The cast keeps the ordering type. Filtering by id after sorting does not change the
            // order.
            query = (IOrderedQueryable<Room>)query.Where(x => x.Id == id);
        }

        return (await query.ToListAsync(cancellationToken))
            .Select(x => (x, x.RoomBlock))
            .ToList();
    }

    private static async Task<HousekeepingRoomResponse> HousekeepingRoomAsync(
        Guid businessId,
        Guid roomId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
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

    private static DateOnly LocalDay(DateTimeOffset value, TimeZoneInfo zone)
    {
        // The instant is converted into the zone before taking the date. Example: 22:30 UTC in a
        // zone three hours ahead falls on the next day.
        return DateOnly.FromDateTime(
            TimeZoneInfo.ConvertTime(value, zone).DateTime);
    }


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
        // Enabling needs a password, either sent now or saved earlier. PasswordSetAt only records
        // that one was saved. The stored copy itself is checked later, before any test.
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

        // Identity reporting can only be turned on when guest identity is required at check-in.
        // Without it there would be no identity to report.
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
        // The connection is tested only when enabling with new or changed details, or when
        // switching from disabled to enabled. Re-saving an already enabled, unchanged connection
        // skips the test, so an ordinary save never needs the stored password.
        if (request.Enabled && (connectionChanged || connection is { Enabled: false }))
        {
            // A password sent with the request takes precedence. Otherwise the copy saved on this
            // machine is used. An empty value counts as missing.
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
                guest: null,
                cancellationToken);
            // Any outcome other than Sent stops the request before anything is written, so a
            // failed test leaves the saved settings unchanged.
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
        var added = connection is null;
        if (added)
        {
            connection = new KbsConnection { BusinessId = businessId };
            db.KbsConnections.Add(connection);
        }

        var wasEnabled = connection!.Enabled;
        // The audit entry is written only for a real change or a first save. Re-saving the same
        // values leaves no audit trace, though UpdatedAt still moves.
        var changed = connectionChanged || connection.Enabled != request.Enabled;
        connection.System = system;
        connection.FacilityCode = facilityCode;
        connection.UserName = userName;
        connection.Enabled = request.Enabled;
        connection.UpdatedAt = now;
        if (password is not null)
        {
            // The password is handed to the password store, not to the connection row. The row
            // keeps only the time it was set.
            await passwords.SaveAsync(businessId, password, cancellationToken);
            connection.PasswordSetAt = now;
        }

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

        // Testing never saves anything. It may use the stored password when none is sent.
        var secret = password ?? await passwords.ReadAsync(businessId, cancellationToken);
        if (string.IsNullOrEmpty(secret))
        {
            return KbsPasswordRequired(
                "Bağlantıyı denemek için şifreyi yazın.");
        }

        var test = await KbsNotifications.TestAsync(
            transport,
            new KbsCredentials(system, facilityCode, userName, secret),
            guest: null,
            cancellationToken);

        // A failed test still returns 200, and the outcome is carried in the response body.
        return TypedResults.Ok(
            new KbsTestResponse(
                test.Outcome == KbsSendOutcome.Sent,
                TestMessage(system, test)));
    }
}
