/*
 * Serves the accommodation setup and reception endpoints: turning the module on or off, building
 * the reception board, and creating or editing room blocks and rooms. Every handler first checks
 * the caller against the business's permission policy. The block and room handlers then validate
 * the request and look up whether its command id was already recorded; if it was, they return the
 * stored entity instead of writing again. Each write is paired with an audit entry saved in the
 * same call. Duplicate names or numbers are checked before saving and caught again as unique-index
 * violations when saving, and block edits carry a version so a stale edit gets the current state
 * back.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Konaklama ölçeği: blok → oda, modül anahtarıyla açılır.
/// </summary>
public static partial class AccommodationEndpoints
{
    private static async Task<IResult> SetModuleAsync(
        Guid businessId, AccommodationModuleRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // The business is checked before the session, so an unknown business id yields 404 even
        // for an unauthenticated caller.
        if (!await CafeEndpoints.BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return Results.Unauthorized();

        var policy = await PermissionGate.GetPolicyAsync(db, businessId, cancellationToken);
        if (!policy.Allows(principal.Role, Permission.Management))
            return Results.Json(new { error = "Bu işlem için yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden);

        var settings = await db.BusinessSettings.SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // The "before" snapshot is taken before any change, from a default settings object when no
        // row exists yet, so the audit always has a baseline to compare against.
        var before = SettingsAndTransferEndpoints.SettingsSnapshot.Of(settings ?? new BusinessSettings());
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }

        settings.AccommodationEnabled = request.Enabled;
        // Web-user principals are audited with a null user id, and other principals with their own
        // UserId.
        SettingsAndTransferEndpoints.AddSettingsAudit(db, businessId, principal.IsWebUser ? null : principal.UserId, before,
            SettingsAndTransferEndpoints.SettingsSnapshot.Of(settings));
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(new AccommodationModuleResponse(settings.AccommodationEnabled));
    }

    private static async Task<IResult> GetOverviewAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken)
    {
        // A non-null denied result from the guard is returned unchanged; the permissions passed
        // here are the ones the guard checks this board against.
        var (denied, _) = await GuardAsync(businessId, context, db, auth, cancellationToken,
            Permission.Reception, Permission.Payments, Permission.Management);
        if (denied is not null) return denied;

        return Results.Ok(await BuildOverviewAsync(businessId, db, cancellationToken));
    }

    /// <summary>
    /// The reception board: every block with its rooms (inactive ones too, for editing), each room's
    /// stay, next reservation, housekeeping and maintenance, and the counts the desk works from.
    /// </summary>
    private static async Task<AccommodationResponse> BuildOverviewAsync(
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // The business's notion of today drives which reservations count as upcoming and what
        // arrives, departs or is due for maintenance today.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
        var blocks = await db.RoomBlocks.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        var rooms = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Number)
            .ToListAsync(cancellationToken);
        // The indexer in ToRoom expects this map to hold an entry for every room loaded above,
        // inactive rooms included.
        var views = await HousekeepingViewsAsync(businessId, rooms, today, db, cancellationToken);
        var stays = await db.Reservations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Status == ReservationStatus.CheckedIn)
            .ToListAsync(cancellationToken);
        // Each room's next reservation is the earliest one that has not ended yet.
        var upcoming = (await db.Reservations.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.Status == ReservationStatus.Reserved && x.DepartureDate > today)
                .OrderBy(x => x.ArrivalDate)
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.RoomId)
            .Select(x => x.First())
            .ToList();
        // Grouping by RoomId leaves at most one reservation per room, so ToDictionary cannot meet
        // a duplicate key. For example, a room with reservations arriving on the 3rd and the 7th
        // keeps the 3rd, because GroupBy keeps the arrival order inside each group.
        var next = (await ToResponsesAsync(upcoming, db, cancellationToken)).ToDictionary(x => x.RoomId);
        // Only checked-in stays that have a room account contribute a check id, so rooms without
        // an account get no account data.
        var accountIds = stays.Where(x => x.RoomAccountCheckId != null).Select(x => x.RoomAccountCheckId!.Value).ToList();
        var accounts = (await CafeEndpoints.BuildCheckResponsesAsync(accountIds, db, cancellationToken)).ToDictionary(x => x.Id);
        var deposits = await OpenDepositsAsync(businessId, db, cancellationToken);
        var lateCharges = await LateChargesAsync(db, businessId, cancellationToken);

        RoomResponse ToRoom(Room room)
        {
            var view = views[room.Id];
            var stay = stays.FirstOrDefault(x => x.RoomId == room.Id);
            // With no stay or no account, the stay is still reported but its account fields are
            // null and its balance is 0.
            var account = stay?.RoomAccountCheckId is { } checkId ? accounts.GetValueOrDefault(checkId) : null;
            return new RoomResponse(
                room.Id, room.BlockId, room.Number, room.Name, room.RoomType, room.Capacity, room.SortOrder,
                room.IsActive, room.Version,
                stay is not null ? "Occupied" : view.Status == HousekeepingStatus.Maintenance ? "Maintenance" : "Free",
                view.ArrivesToday,
                view.DepartsToday,
                stay is null ? null : new RoomStayResponse(stay.Id, stay.GuestName, stay.ArrivalDate, stay.DepartureDate,
                    account?.Id, account?.Number, account?.Version, account?.BalanceKurus ?? 0),
                next.GetValueOrDefault(room.Id),
                room.RoomTypeId,
                view.ToResponse(),
                view.MaintenanceResponse(today));
        }

        // Every block is listed even when it has no rooms, and each room is placed under the block
        // whose id it carries.
        return new AccommodationResponse(
            today,
            blocks.Select(block => new RoomBlockResponse(block.Id, block.Name, block.SortOrder, block.IsActive, block.Version,
                rooms.Where(x => x.BlockId == block.Id).Select(ToRoom).ToList())).ToList(),
            settings.NightChargesEnabled,
            settings.CheckOutHour,
            settings.GuestIdentityRequired,
            await KbsNotifications.EnabledAsync(db, businessId, cancellationToken),
            await KbsNotifications.FailedCountAsync(db, businessId, cancellationToken),
            // A deposit left over on a stay that has ended waits to be refunded or kept.
            deposits.Count(x => x.Status is ReservationStatus.Cancelled or ReservationStatus.NoShow or ReservationStatus.CheckedOut),
            deposits.Count,
            await db.ChannelBookingIssues.AsNoTracking()
                .CountAsync(x => x.BusinessId == businessId && x.Status == ChannelIssueStatus.Open, cancellationToken),
            views.Values.Count(x => x.Status is HousekeepingStatus.Dirty or HousekeepingStatus.Inspect),
            views.Values.Count(x => x.Status == HousekeepingStatus.Maintenance),
            lateCharges.Count,
            lateCharges.Sum(x => x.UnpaidKurus));
    }

    private static async Task<IResult> CreateBlockAsync(
        Guid businessId, CreateRoomBlockRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (denied, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (denied is not null) return denied;

        var invalid = ValidateName(request.CommandId, request.Name, MaxNameLength);
        if (invalid.Count > 0) return Results.ValidationProblem(invalid);

        // A replay check runs before the name check, so resending a command that already created a
        // block returns that block instead of a name conflict with itself.
        var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room_block.created", cancellationToken);
        if (replayId is { } saved) return Results.Ok(await BlockResponseAsync(saved, db, cancellationToken));

        // The name is trimmed and its whitespace collapsed before the uniqueness check and the
        // save, so the stored name and the compared name are the same string; validation has
        // already rejected a missing name.
        var name = CafeEndpoints.CollapseWhitespace(request.Name.Trim())!;
        // Passing null as the excluded id means every existing block name counts as taken.
        if (await BlockNameTakenAsync(db, businessId, name, null, cancellationToken) is { } taken) return taken;

        var block = new RoomBlock
        {
            BusinessId = businessId,
            Name = name,
            SortOrder = request.SortOrder,
        };
        db.RoomBlocks.Add(block);
        // The audit entry uses the new block's id, so a later replay with the same CommandId finds
        // this block.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room_block.created", "RoomBlock", block.Id,
            new { block.Name, block.SortOrder });
        Guid? committedId;
        try
        {
            committedId = await CafeEndpoints.SaveSetupCommandAsync(db, request.CommandId, "room_block.created", cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, BlockNameIndex))
        {
            return NameTaken("blok");
        }

        // When the save call returns an id, the Location and the response use that id instead of
        // the block just added.
        var blockId = committedId ?? block.Id;
        var location = $"/api/v1/businesses/{businessId}/accommodation/blocks/{blockId}";
        return Results.Created(location, await BlockResponseAsync(blockId, db, cancellationToken));
    }

    private static async Task<IResult> UpdateBlockAsync(
        Guid businessId, Guid blockId, UpdateRoomBlockRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (denied, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (denied is not null) return denied;

        var invalid = ValidateName(request.CommandId, request.Name, MaxNameLength);
        if (request.ExpectedVersion < 1) invalid["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        if (invalid.Count > 0) return Results.ValidationProblem(invalid);

        // The replay check comes before the version check, so a resent update still returns its
        // result after its own Version increment would otherwise fail the comparison.
        var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room_block.updated", cancellationToken);
        if (replayId is { } saved) return Results.Ok(await BlockResponseAsync(saved, db, cancellationToken));

        var block = await db.RoomBlocks.SingleOrDefaultAsync(x => x.Id == blockId && x.BusinessId == businessId, cancellationToken);
        if (block is null) return Results.NotFound();
        // The block must still be at the version the client last read; otherwise the current block
        // is returned for the client to edit again.
        if (block.Version != request.ExpectedVersion)
        {
            // Arayüz kendi ekranlanmış sürümünü yollayabildiği için eski bir sekme
            // daha yeni bir düzenlemeyi sessizce geri alırdı: güncel hâli verip
            // yeniden düzenletmek yalnızca geçerli sürümle kaydetmeyi geçirir.
            var current = await BlockResponseAsync(block.Id, db, cancellationToken);
            return Changed("Blok", current);
        }

        var name = CafeEndpoints.CollapseWhitespace(request.Name.Trim())!;
        // The block's own id is excluded, so saving a block under its unchanged name is not a
        // clash.
        if (await BlockNameTakenAsync(db, businessId, name, block.Id, cancellationToken) is { } taken) return taken;

        // A block can be deactivated only while none of its rooms is active; reactivating or
        // keeping it active skips this check.
        if (block.IsActive && !request.IsActive)
        {
            var roomNumbers = await db.Rooms.AsNoTracking()
                .Where(x => x.BlockId == block.Id && x.IsActive)
                .Select(x => x.Number)
                .ToListAsync(cancellationToken);
            if (roomNumbers.Count > 0)
            {
                // Numbers are sorted by length first and then ordinally, so numeric strings come
                // out in numeric order, e.g. 9, 10, 101. Only the first
                // MaxListedNumbers of them are named in the message.
                var shown = string.Join(", ", roomNumbers.OrderBy(x => x.Length).ThenBy(x => x, StringComparer.Ordinal).Take(MaxListedNumbers));
                // For example, with a limit of 5 and 7 active rooms, five numbers are listed
                // followed by "ve 2 oda daha".
                var extra = roomNumbers.Count > MaxListedNumbers ? $" ve {roomNumbers.Count - MaxListedNumbers} oda daha" : "";
                return Results.Conflict(new { error = $"Blokta etkin oda var: {shown}{extra}. Önce odaları pasifleştirin ya da başka bloğa taşıyın." });
            }
        }

        block.Name = name;
        block.SortOrder = request.SortOrder;
        block.IsActive = request.IsActive;
        // The version is bumped on every successful update, so any tab still holding the old
        // version will be sent back to re-edit.
        block.Version++;
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room_block.updated", "RoomBlock", block.Id,
            new { block.Name, block.SortOrder, block.IsActive });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, BlockNameIndex))
        {
            return NameTaken("blok");
        }
        catch (DbUpdateConcurrencyException)
        {
            // The tracker is cleared so the reload below reads the stored row rather than this
            // request's modified copy of it.
            db.ChangeTracker.Clear();
            var current = await BlockResponseAsync(blockId, db, cancellationToken);
            return Changed("Blok", current);
        }
        return Results.Ok(await BlockResponseAsync(block.Id, db, cancellationToken));
    }

    private static async Task<IResult> CreateRoomAsync(
        Guid businessId, CreateRoomRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (denied, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (denied is not null) return denied;

        var invalid = ValidateRoom(request.CommandId, request.Number, request.Name, request.RoomType, request.Capacity);
        if (invalid.Count > 0) return Results.ValidationProblem(invalid);

        var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room.created", cancellationToken);
        if (replayId is { } saved) return Results.Ok(await RoomResponseAsync(businessId, saved, db, cancellationToken));

        // A room can only be added to an active block of this business; an inactive or foreign
        // block is a conflict, not a 404.
        if (!await db.RoomBlocks.AnyAsync(x => x.Id == request.BlockId && x.BusinessId == businessId && x.IsActive, cancellationToken))
            return Results.Conflict(new { error = "Blok bulunamadı ya da pasif." });
        // The room number is only trimmed, not whitespace-collapsed as block names are.
        var number = request.Number.Trim();
        if (await RoomNumberTakenAsync(db, businessId, number, null, cancellationToken) is { } taken) return taken;
        // A resolved room type supplies both the room's type name and its id; with no type both
        // stay null, and a failed resolution returns its own error.
        var type = await ResolveRoomTypeAsync(db, businessId, request.RoomTypeId, request.RoomType, null, cancellationToken);
        if (type.Error is not null) return type.Error;

        var room = new Room
        {
            BusinessId = businessId,
            BlockId = request.BlockId,
            Number = number,
            Name = CafeEndpoints.NormalizeOptional(request.Name, MaxNameLength),
            RoomType = type.Item?.Name,
            RoomTypeId = type.Item?.Id,
            Capacity = request.Capacity,
            SortOrder = request.SortOrder,
        };
        db.Rooms.Add(room);
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "room.created", "Room", room.Id,
            new { room.Number, room.BlockId, room.Capacity, room.RoomType });
        Guid? committedId;
        try
        {
            committedId = await CafeEndpoints.SaveSetupCommandAsync(db, request.CommandId, "room.created", cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, RoomNumberIndex))
        {
            return RoomNumberTaken();
        }

        var roomId = committedId ?? room.Id;
        var location = $"/api/v1/businesses/{businessId}/accommodation/rooms/{roomId}";
        return Results.Created(location, await RoomResponseAsync(businessId, roomId, db, cancellationToken));
    }

    /// <summary>
    /// Kat düşürme: aralık hepsi birden eklenir; tek bir numara çakışırsa hiçbiri kaydedilmez.
    /// </summary>
    private static async Task<IResult> CreateRoomRangeAsync(
        Guid businessId, CreateRoomRangeRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (denied, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management);
        if (denied is not null) return denied;

        // The first number is passed as the room number only so the shared validator can run, and
        // its "number" error is removed because the numbers here are generated.
        var invalid = ValidateRoom(request.CommandId, request.FirstNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            null, request.RoomType, request.Capacity);
        invalid.Remove("number");
        // Bounds are 1 to 99999 with the last number not below the first; the size limit is
        // checked only when the bounds are valid. For example, 101 to 110 asks for 10 rooms.
        if (request.FirstNumber < 1 || request.LastNumber > 99999
            || request.LastNumber < request.FirstNumber)
        {
            invalid["lastNumber"] = ["Numaralar 1-99999 arasında olmalı; son numara ilk numaradan küçük olamaz."];
        }
        else if (request.LastNumber - request.FirstNumber + 1 > MaxRoomRange)
        {
            invalid["lastNumber"] = [$"Tek seferde en çok {MaxRoomRange} oda eklenir."];
        }
        if (invalid.Count > 0) return Results.ValidationProblem(invalid);

        // All rooms of a range are audited under one action name, but only the first carries the
        // CommandId, so a replay finds that room and returns its block.
        var replayId = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, "room.created", cancellationToken);
        if (replayId is { } saved)
        {
            var blockId = await db.Rooms.AsNoTracking().Where(x => x.Id == saved).Select(x => x.BlockId).SingleAsync(cancellationToken);
            return Results.Ok(await BlockResponseAsync(blockId, db, cancellationToken));
        }

        if (!await db.RoomBlocks.AnyAsync(x => x.Id == request.BlockId && x.BusinessId == businessId && x.IsActive, cancellationToken))
            return Results.Conflict(new { error = "Blok bulunamadı ya da pasif." });

        // Numbers are generated as invariant-culture strings, so 101 to 103 becomes "101", "102"
        // and "103" with no separators.
        var numbers = Enumerable.Range(request.FirstNumber, request.LastNumber - request.FirstNumber + 1)
            .Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // Existing numbers and generated numbers are compared through the same NameUniqueness key
        // with ordinal comparison, so the check matches numbers the same way on both sides.
        var existing = (await db.Rooms.AsNoTracking().Where(x => x.BusinessId == businessId).Select(x => x.Number).ToListAsync(cancellationToken))
            .Select(NameUniqueness.Key).ToHashSet(StringComparer.Ordinal);
        var clashes = numbers.Where(x => existing.Contains(NameUniqueness.Key(x))).ToList();
        if (clashes.Count > 0)
        {
            // Only the first MaxListedNumbers clashes are listed, and the rest are
            // given as a count. With a limit of 5 and 8 clashes, five are shown followed by "ve 3
            // numara daha".
            var shown = string.Join(", ", clashes.Take(MaxListedNumbers));
            var extra = clashes.Count > MaxListedNumbers ? $" ve {clashes.Count - MaxListedNumbers} numara daha" : "";
            // The message uses the singular noun for one clash and the plural for more.
            var noun = clashes.Count == 1 ? "Bu numara" : "Bu numaralar";
            return Results.Conflict(new { error = $"{noun} zaten var: {shown}{extra}. Hiçbir oda eklenmedi." });
        }

        var type = await ResolveRoomTypeAsync(db, businessId, request.RoomTypeId, request.RoomType, null, cancellationToken);
        if (type.Error is not null) return type.Error;

        var appended = false;
        foreach (var number in numbers)
        {
            // Range rooms get no name and the default sort order, and all of them share one block,
            // type and capacity.
            var room = new Room { BusinessId = businessId, BlockId = request.BlockId, Number = number, RoomType = type.Item?.Name, RoomTypeId = type.Item?.Id, Capacity = request.Capacity };
            db.Rooms.Add(room);
            // The first audit entry takes the CommandId and each later one a fresh version-7 id.
            CafeEndpoints.AddAudit(db, businessId, appended ? Guid.CreateVersion7() : request.CommandId, "room.created", "Room", room.Id,
                new { room.Number, room.BlockId, room.Capacity, room.RoomType });
            appended = true;
        }

        try
        {
            // All rooms are saved in one call, so a unique violation from a concurrent insert
            // leaves none of them saved.
            await CafeEndpoints.SaveSetupCommandAsync(db, request.CommandId, "room.created", cancellationToken);
        }
        catch (DbUpdateException exception) when (CafeEndpoints.IsUniqueViolationOn(exception, RoomNumberIndex))
        {
            return RoomNumberTaken();
        }

        // The answer is the whole block, so the client sees the new rooms alongside the ones
        // already there.
        return Results.Ok(await BlockResponseAsync(request.BlockId, db, cancellationToken));
    }
}
