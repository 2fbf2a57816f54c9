/*
 * Serves the accommodation module's channel endpoints over EF Core: per-night room availability
 * for each room type, the map from channel room-type codes to local room types, a sync status
 * summary, and the list and resolution of channel booking issues. Each handler first calls
 * GuardAsync and returns its error unchanged when one comes back; only after that does it touch
 * the database. Writes carry a required CommandId and add an audit row through
 * CafeEndpoints.AddAudit before one SaveChangesAsync. Repeats are detected either by that audit
 * row or by the entity's own status. Message texts and limits are shared constants of this partial
 * class.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Widest range GetChannelAvailabilityAsync accepts, counted in nights (end minus start in day
    /// numbers).
    /// </summary>
    private const int MaxAvailabilityNights = 400;
    internal const string ModuleClosedMessage = "Konaklama modülü kapalı. İşletme sahibi web uygulamasında (app.albetro.com) Modüller'den açar.";

    /// <summary>
    /// Database index names kept as constants of the partial class; they are not read by the code
    /// shown here.
    /// </summary>
    private const string BlockNameIndex = "IX_room_blocks_BusinessId_Name";
    private const string RoomNumberIndex = "IX_rooms_BusinessId_Number";
    private const string RoomAccountIndex = "IX_sales_checks_BusinessId_RoomId_Active";
    private const string CheckedInIndex = "IX_reservations_RoomId_CheckedIn";
    internal const int MaxRoomRange = 100;
    internal const int MaxNights = 365;
    private const int EndedListLimit = 200;
    internal const long MaxDepositKurus = 1000000000;
    private const int StayRequestListLimit = 200;
    internal const string GuestIdentityMissingError = "guest_identity_missing";
    private const string HousekeepingChanged = "room.housekeeping_changed";
    private const string MaintenanceStarted = "room.maintenance_started";
    private const string MaintenanceEnded = "room.maintenance_ended";
    internal const int MaxMaintenanceReason = 120;
    internal const string KbsUnavailableError = "kbs_unavailable";
    internal const string KbsConnectionFailedError = "kbs_connection_failed";
    internal const string GuestIdentityOffError = "guest_identity_off";
    // Length of a company tax number (VKN); a person's TCKN has 11 digits.
    private const int CompanyTaxIdLength = 10;
    // Longest block or room name.
    private const int MaxNameLength = 100;
    // Longest channel room-type code or channel booking id.
    private const int MaxChannelCodeLength = 100;
    // Longest channel name.
    private const int MaxChannelNameLength = 64;
    // Longest guest name on a reservation or channel issue.
    private const int MaxGuestNameLength = 120;
    // Longest document number a room guest may type before it is refused.
    private const int MaxDocumentInputLength = 64;
    // Longest room type name.
    private const int MaxRoomTypeNameLength = 60;
    // Longest rate period name.
    private const int MaxPeriodNameLength = 60;
    // Most persons (room capacity, adults or children) one room or reservation may hold.
    private const int MaxPersons = 50;
    // Most room numbers named in a conflict message; the rest are given as a count.
    private const int MaxListedNumbers = 10;
    // Number of characters in a room guest QR code.
    private const int RoomQrCodeLength = 10;
    // Most channel booking issues returned in one list.
    private const int ChannelIssueListLimit = 200;

    private const int KbsFacilityCodeLength = 20;
    private const int KbsUserNameLength = 64;
    private const int KbsPasswordLength = 128;
    private const int KbsJandarmaFacilityCodeLength = 10;
    private const int KbsJandarmaPasswordLength = 50;
    private const int KbsFailedListLimit = 200;
    internal const string LateChargePaidEvent = "reservation.late_charge_paid";
    internal const string LateChargeAcknowledgedEvent = "reservation.late_charge_acknowledged";
    internal const int LateChargeWindowDays = 60;
    public const string ReceptionPaymentReference = "RESEPSIYON";
    private const string RoomTypeNameIndex = "IX_room_types_BusinessId_Name";
    internal const int MaxPeriodDays = 366;

    internal const int RoomGuestNoteMaxLength = 140;
    internal const int RoomGuestMaxLines = 30;
    internal const int RoomGuestMaxQuantity = 20;
    internal const string RoomGuestMismatchMessage = "Bilgiler eşleşmedi. Numaranızı denetleyin ya da resepsiyona başvurun.";
    internal const string RoomQrClosedMessage = "Bu karekod şu an kullanılmıyor. Resepsiyona başvurun.";
    internal const string RoomGuestSignedOutMessage = "Oturumunuz kapandı. Kimlik numaranızla yeniden girin.";
    internal const string RoomGuestOrdersOfflineMessage = "Oda servisi şu an sipariş alamıyor. Resepsiyonu arayın.";
    internal const string RoomGuestTooManyAttemptsMessage = "Çok fazla deneme yapıldı. Bir süre sonra yeniden deneyin ya da resepsiyona başvurun.";
    private const string RoomQrChanged = "settings.room_qr_changed";
    private const string RoomQrCodesAssigned = "room.guest_qr_assigned";
    private const string RoomQrRenewed = "room.guest_qr_renewed";
    private const string GuestRequestClosed = "room_guest.request_closed";
    private const string GuestRequestIndex = "IX_room_guest_requests_BusinessId_CommandId";
    /// <summary>
    /// Alphabet for room guest QR codes: 32 characters, lacking l, o, 0 and 1.
    /// </summary>
    private const string RoomQrCodeAlphabet = "abcdefghijkmnpqrstuvwxyz23456789";
    private const string NoAccountMessage = "Odanın açık hesabı yok. Resepsiyona başvurun.";
    /// <summary>
    /// Audit action of a channel room-type map change; SetChannelRoomTypeMapAsync also looks it up
    /// by CommandId to spot a repeated command.
    /// </summary>
    private const string ChannelRoomTypesMapped = "channel.room_types_mapped";

    /// <summary>
    /// Registers the channel routes on the given group; every handler takes businessId as a
    /// parameter and checks it through GuardAsync.
    /// </summary>
    private static void MapChannelEndpoints(RouteGroupBuilder group)
    {
        group.MapGet("/channel/availability", GetChannelAvailabilityAsync);

        group.MapGet("/channel/room-types", GetChannelRoomTypeMapAsync);
        group.MapPut("/channel/room-types", SetChannelRoomTypeMapAsync);
        group.MapGet("/channel/status", GetChannelStatusAsync);
        group.MapGet("/channel/issues", GetChannelIssuesAsync);
        group.MapPost("/channel/issues/{issueId:guid}/resolve", ResolveChannelIssueAsync);
    }

    /// <summary>
    /// Returns availability rows for [from, to). A missing from becomes the business's today and a
    /// missing to becomes from plus 31 days, so a bare call covers 31 nights.
    /// </summary>
    private static async Task<IResult> GetChannelAvailabilityAsync(
        Guid businessId,
        DateOnly? from,
        DateOnly? to,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // The error from GuardAsync is the whole answer when present; the principal is not needed
        // here.
        var (error, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception, Permission.Management);
        if (error is not null)
        {
            return error;
        }

        var start = from ?? await TodayAsync(businessId, db, cancellationToken);
        var end = to ?? start.AddDays(31);
        // An empty or reversed range is refused, as is one longer than 400 nights. For example,
        // from day 0 to day 401 gives 401 and fails, while 0 to 400 passes.
        if (end <= start || end.DayNumber - start.DayNumber > MaxAvailabilityNights)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["range"] = [$"Aralık en az bir, en çok {MaxAvailabilityNights} gece olmalıdır."]
            });
        }

        return Results.Ok(new ChannelAvailabilityResponse(
            start, end, await ChannelAvailabilityAsync(db, businessId, start, end, cancellationToken)));
    }

    /// <summary>
    /// Combines two database counts, the business's room-type mappings and its open issues, with
    /// the sync figures ChannelSyncState holds for this business.
    /// </summary>
    private static async Task<IResult> GetChannelStatusAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        ChannelSyncState state,
        CancellationToken cancellationToken)
    {
        var (error, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (error is not null)
        {
            return error;
        }

        var mapped = await db.ChannelRoomTypeMaps.AsNoTracking().CountAsync(
            x => x.BusinessId == businessId, cancellationToken);
        var open = await db.ChannelBookingIssues.AsNoTracking().CountAsync(
            x => x.BusinessId == businessId && x.Status == ChannelIssueStatus.Open, cancellationToken);
        // Push, pause and apply times come from ChannelSyncState rather than the database, so they
        // reflect only what that state object has recorded.
        var sync = state.Status(businessId);
        return Results.Ok(new ChannelStatusResponse(
            mapped, open, sync.LastPushAt, sync.LastPushRows, sync.LastFullPushAt, sync.PausedUntil, sync.PauseReason,
            sync.LastApplyAt));
    }

    private static async Task<IResult> GetChannelRoomTypeMapAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (error, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (error is not null)
        {
            return error;
        }

        return Results.Ok(await ChannelRoomTypeMapAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// Lists every active room type in SortOrder then Name order with its channel code, or null
    /// when unmapped. Mappings that belong to inactive types are loaded but not shown.
    /// </summary>
    private static async Task<ChannelRoomTypeMapResponse> ChannelRoomTypeMapAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var codes = await db.ChannelRoomTypeMaps.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .ToDictionaryAsync(x => x.RoomTypeId, x => x.ChannelRoomTypeCode, cancellationToken);
        var roomTypes = await db.RoomTypes.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        return new ChannelRoomTypeMapResponse(roomTypes.Select(x =>
            new ChannelRoomTypeMapItem(x.Id, x.Name, codes.GetValueOrDefault(x.Id))).ToList());
    }

    /// <summary>
    /// Sets the channel code of the listed room types; a blank code removes the type's mapping and
    /// types left out of the list keep theirs. A code may point to one room type only.
    /// </summary>
    private static async Task<IResult> SetChannelRoomTypeMapAsync(
        Guid businessId,
        UpdateChannelRoomTypeMapRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (error, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (error is not null)
        {
            return error;
        }

        // A null Items list counts as empty. Codes are trimmed and a null code becomes empty,
        // which later means "remove this type's mapping".
        var items = (request.Items ?? [])
            .Select(x => (x.RoomTypeId, Code: x.ChannelRoomTypeCode?.Trim() ?? string.Empty))
            .ToList();
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }
        // The items checks are chained, so at most one items error is reported. Length is measured
        // after trimming.
        if (items.Any(x => x.Code.Length > MaxChannelCodeLength))
        {
            errors["items"] = [$"Kanal oda tipi kodu en çok {MaxChannelCodeLength} karakter olabilir."];
        }
        else if (items.Select(x => x.RoomTypeId).Distinct().Count() != items.Count)
        {
            errors["items"] = ["Bir oda tipi listede bir kez yazılır."];
        }
        else if (items.Where(x => x.Code.Length > 0).GroupBy(x => x.Code, StringComparer.Ordinal).Any(x => x.Count() > 1))
        {
            errors["items"] = ["Bir kanal kodu tek bir oda tipine eşlenir."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A repeated command changes nothing and answers with the current map.
        if (await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, ChannelRoomTypesMapped, cancellationToken) is not null)
        {
            return Results.Ok(await ChannelRoomTypeMapAsync(businessId, db, cancellationToken));
        }

        // Duplicate type ids were already refused, so the count matches the list length only when
        // every listed id is an active type of this business. An empty list passes with 0 equal to
        // 0 and writes only the audit row.
        var typeIds = items.Select(x => x.RoomTypeId).ToArray();
        var known = await db.RoomTypes.AsNoTracking()
            .CountAsync(x => x.BusinessId == businessId && x.IsActive && typeIds.Contains(x.Id), cancellationToken);
        if (known != typeIds.Length)
        {
            return Results.Conflict(new { error = "Oda tipi bulunamadı ya da pasif." });
        }

        // Loaded with tracking so the removals and code edits below are saved by the single
        // SaveChangesAsync.
        var maps = await db.ChannelRoomTypeMaps
            .Where(x => x.BusinessId == businessId)
            .ToListAsync(cancellationToken);
        var newCodes = items.Where(x => x.Code.Length > 0).Select(x => x.Code).ToHashSet(StringComparer.Ordinal);
        // A map that IsCodeTakenByOtherType flags ends the request with a conflict before any
        // change is made, so a refused request leaves every mapping as it was.
        if (maps.FirstOrDefault(x => IsCodeTakenByOtherType(x, typeIds, newCodes)) is { } clash)
        {
            return Results.Conflict(new { error = $"{clash.ChannelRoomTypeCode} kodu başka bir oda tipine eşlenmiş." });
        }

        foreach (var (roomTypeId, code) in items)
        {
            // SingleOrDefault throws if more than one stored map matches a type, so the loop
            // relies on each type having at most one map.
            var existing = maps.SingleOrDefault(x => BelongsToRoomType(x, roomTypeId));
            if (code.Length == 0)
            {
                if (existing is not null)
                {
                    db.ChannelRoomTypeMaps.Remove(existing);
                }
            }
            else if (existing is null)
            {
                db.ChannelRoomTypeMaps.Add(new ChannelRoomTypeMap
                {
                    BusinessId = businessId,
                    RoomTypeId = roomTypeId,
                    ChannelRoomTypeCode = code
                });
            }
            else
            {
                existing.ChannelRoomTypeCode = code;
            }
        }

        // The audit row is added to the same context before the one SaveChangesAsync, and it
        // carries the CommandId that the repeat check looks for. After saving, the current map is
        // read back as the answer.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, ChannelRoomTypesMapped, "Business", businessId,
            new { items = items.Select(x => new { x.RoomTypeId, x.Code }) });
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(await ChannelRoomTypeMapAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// One row per active room type and night in [start, end): the type's active rooms, how many
    /// of them no stay or maintenance holds that night, and the plan price of the night.
    /// </summary>
    internal static async Task<List<ChannelAvailabilityRow>> ChannelAvailabilityAsync(
        AlbetroDbContext db,
        Guid businessId,
        DateOnly start,
        DateOnly end,
        CancellationToken cancellationToken)
    {
        // Today is passed to HoldsUntil so that a guest still checked in past their departure date
        // keeps the room.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var codes = await db.ChannelRoomTypeMaps.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .ToDictionaryAsync(x => x.RoomTypeId, x => x.ChannelRoomTypeCode, cancellationToken);
        var types = await db.RoomTypes.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        // All active rooms of the business, with no filter on room type; rooms whose type is
        // inactive or missing match no row.
        var rooms = (await ActiveRoomsAsync(businessId, null, db, cancellationToken))
            .Select(x => x.Room)
            .ToList();
        var roomIds = rooms.Select(x => x.Id).ToList();
        // Only Reserved and CheckedIn stays that arrive before end are read. The query does not
        // filter departure, so stays that ended earlier are loaded, and the per-night test below
        // leaves them out.
        var stays = await db.Reservations.AsNoTracking()
            .Where(x => roomIds.Contains(x.RoomId) && x.ArrivalDate < end
                && (x.Status == ReservationStatus.Reserved || x.Status == ReservationStatus.CheckedIn))
            .Select(x => new { x.RoomId, x.ArrivalDate, x.DepartureDate, x.Status })
            .ToListAsync(cancellationToken);
        // Open maintenances (no EndedAt) overlapping [start, end); a null EndDate means the
        // maintenance has no set end and holds every later night.
        var maintenances = await db.RoomMaintenances.AsNoTracking()
            .Where(x => roomIds.Contains(x.RoomId) && x.EndedAt == null && x.StartDate < end
                && (x.EndDate == null || x.EndDate > start))
            .Select(x => new { x.RoomId, x.StartDate, x.EndDate })
            .ToListAsync(cancellationToken);

        var rows = new List<ChannelAvailabilityRow>();
        foreach (var type in types)
        {
            var typeRooms = rooms.Where(x => x.RoomTypeId == type.Id).Select(x => x.Id).ToHashSet();
            // Plan prices are fetched once per room type; the nights it returns drive the inner
            // loop, so each row's date and price come from PlanPricesAsync.
            var prices = await NightCharges.PlanPricesAsync(db, businessId, type.Id, start, end, cancellationToken);
            foreach (var (date, price) in prices)
            {
                // A guest still staying after the departure day holds the room until tomorrow.
                var busy = stays
                    .Where(x => typeRooms.Contains(x.RoomId) && x.ArrivalDate <= date
                        && date < HoldsUntil(x.Status, x.DepartureDate, today))
                    .Select(x => x.RoomId)
                    .Concat(maintenances
                        .Where(x => typeRooms.Contains(x.RoomId) && x.StartDate <= date
                            && (x.EndDate == null || x.EndDate > date))
                        .Select(x => x.RoomId))
                    .Distinct()
                    .Count();
                // Free rooms are total minus busy, floored at zero. For example, 5 rooms with 2
                // stays and one maintenance on a third room give 2 free; a room that has both a
                // stay and a maintenance counts once because of Distinct.
                rows.Add(new ChannelAvailabilityRow(type.Id, type.Name, codes.GetValueOrDefault(type.Id),
                    date, typeRooms.Count, Math.Max(0, typeRooms.Count - busy), price));
            }
        }

        return rows;
    }

    /// <summary>
    /// Looks up room type names for all issues in one query. The lookup is not limited to active
    /// types or to one business, and a type id with no row gives a null name.
    /// </summary>
    private static async Task<List<ChannelIssueResponse>> ChannelIssueResponsesAsync(
        IReadOnlyList<ChannelBookingIssue> issues,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var typeIds = issues.Where(x => x.RoomTypeId != null).Select(x => x.RoomTypeId!.Value).Distinct().ToList();
        var names = await db.RoomTypes.AsNoTracking()
            .Where(x => typeIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        return issues.Select(x =>
        {
            var typeName = x.RoomTypeId is { } typeId ? names.GetValueOrDefault(typeId) : null;
            return new ChannelIssueResponse(x.Id, x.ChannelName, x.BookingId, x.Revision, x.Kind, x.Reason, x.Status,
                ChannelIssueMessage(x, typeName), x.GuestName, x.ArrivalDate, x.DepartureDate, typeName,
                x.ReservationId, x.CreatedAt, x.ResolvedAt);
        }).ToList();
    }

    /// <summary>
    /// Open issues are always listed. With all=true, issues of any status created in the last 30
    /// days are listed as well. Rows sort by the Status enum value, then newest first, and are
    /// capped at 200.
    /// </summary>
    private static async Task<IResult> GetChannelIssuesAsync(
        Guid businessId,
        bool? all,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (error, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (error is not null)
        {
            return error;
        }

        var since = DateTimeOffset.UtcNow.AddDays(-30);
        var rows = await db.ChannelBookingIssues.AsNoTracking()
            .Where(x => x.BusinessId == businessId && (x.Status == ChannelIssueStatus.Open || (all == true && x.CreatedAt >= since)))
            .OrderBy(x => x.Status).ThenByDescending(x => x.CreatedAt)
            .Take(ChannelIssueListLimit)
            .ToListAsync(cancellationToken);
        return Results.Ok(await ChannelIssueResponsesAsync(rows, db, cancellationToken));
    }

    /// <summary>
    /// Marks an open issue resolved and records who resolved it. An issue that is already resolved
    /// is returned as it is with no audit row, so a repeated request answers the same.
    /// </summary>
    private static async Task<IResult> ResolveChannelIssueAsync(
        Guid businessId,
        Guid issueId,
        ResolveChannelIssueRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (error, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (error is not null)
        {
            return error;
        }

        // commandId is required even though a repeat is detected by the issue's status, not by the
        // audit row.
        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."]
            });
        }
        // Matching on both id and business means an issue id from another business gives 404.
        var issue = await db.ChannelBookingIssues.SingleOrDefaultAsync(
            x => x.Id == issueId && x.BusinessId == businessId, cancellationToken);
        if (issue is null)
        {
            return Results.NotFound();
        }
        if (issue.Status == ChannelIssueStatus.Open)
        {
            issue.Status = ChannelIssueStatus.Resolved;
            issue.ResolvedAt = DateTimeOffset.UtcNow;
            issue.ResolvedByUserId = principal.UserId;
            issue.UpdatedAt = DateTimeOffset.UtcNow;
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, "channel.issue_resolved",
                "ChannelBookingIssue", issue.Id, new { issue.ChannelName, issue.BookingId, issue.Revision, Reason = issue.Reason.ToString() });
            await db.SaveChangesAsync(cancellationToken);
        }

        // The single issue is passed as a one-item list to reuse the same mapping, which adds the
        // room type name and the message.
        var rows = await ChannelIssueResponsesAsync([issue], db, cancellationToken);
        return Results.Ok(rows[0]);
    }

    /// <summary>
    /// Builds the reception message for an issue. The date range is used only when both dates are
    /// known, a missing room type name or channel code has its own fallback text, and any reason
    /// not listed falls to the last branch.
    /// </summary>
    private static string ChannelIssueMessage(ChannelBookingIssue issue, string? roomTypeName)
    {
        var dates = issue.ArrivalDate is { } arrival && issue.DepartureDate is { } departure
            ? Range(arrival, departure) : "bu günler";
        return issue.Reason switch
        {
            ChannelIssueReason.NoRoom
                => $"{roomTypeName ?? "Oda tipi"} için {dates} boş oda yok (fazla satış). Başka bir oda verin, bir rezervasyonu taşıyın ya da kanalda iptal edin.",
            ChannelIssueReason.UnmappedRoomType
                => $"Kanalın oda tipi ({issue.ChannelRoomTypeCode ?? "yok"}) bir oda tipine eşlenmemiş. Eşlemeyi yapın, rezervasyonu elle girin.",
            ChannelIssueReason.StayingGuestChanged
                => issue.Kind == ChannelBookingKind.Cancelled
                    ? "Konaklayan konuğun rezervasyonu kanalda iptal edildi; resepsiyonda denetleyin."
                    : "Konaklayan konuğun rezervasyonu kanalda değişti; resepsiyonda düzenleyin.",
            ChannelIssueReason.ClosedBooking
                => "Kapanmış bir rezervasyon kanalda değişti; gerekirse elle düzenleyin.",
            ChannelIssueReason.UnknownBooking
                => "Kanal burada olmayan bir rezervasyonu değiştirdi ya da iptal etti; kanalın panelinden denetleyin.",
            _ => "Kanalın iletisi eksik ya da geçersiz; kanalın panelinden denetleyin."
        };
    }
}
