/*
 * Reconciles a reservation's stored guest rows with a submitted guest list, reads those rows back
 * with their KBS statuses, and serves the housekeeping routes. ReplaceGuestsAsync edits tracked
 * entities and leaves its final changes unsaved; it saves early only when a kept row must move to
 * a new position. GuestsResponseAsync reads saved rows only, so it reflects changes after they are
 * saved. The housekeeping GET lists rooms waiting for cleaning or inspection in work order. The
 * PUT is idempotent by command id, checks the room's expected version, rejects maintenance and
 * invalid "do not disturb" changes, then updates the room, bumps its version and writes an audit
 * entry in one save.
 */
using Microsoft.AspNetCore.Http.HttpResults;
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
    /// Replaces a reservation's guest list: rows no longer present are deleted, new positions get
    /// fresh rows and kept rows are overwritten in place. Returns the inserted rows and the kept
    /// rows whose identity changed.
    /// </summary>
    private static async Task<(List<ReservationGuest> Inserted, List<ReservationGuest> Changed)> ReplaceGuestsAsync(
        AlbetroDbContext db, Reservation reservation, IReadOnlyCollection<ReservationGuest> existing,
        IReadOnlyList<ReservationGuest?> rows, IReadOnlyList<ReservationGuest> guests, CancellationToken cancellationToken)
    {
        // One timestamp is shared by every row written in this call.
        var now = DateTimeOffset.UtcNow;
        // rows is read by the same index as guests, so it needs at least guests.Count entries; a
        // null entry means a new guest goes at that position.
        var kept = rows.OfType<ReservationGuest>().ToHashSet();
        // Existing rows that no position reuses are deleted; membership uses the hash set's
        // default equality for ReservationGuest.
        var removed = existing.Where(x => !kept.Contains(x)).ToList();
        // Spill to the spare block first when a kept row moves: the fresh inserts below could
        // otherwise SortOrder-collide with it. Paid for only when a kept row moves.
        var movers = rows.Select((row, index) => (Row: row, Index: index))
            .Where(x => x.Row is not null && x.Row.SortOrder != x.Index).ToList();
        if (movers.Count > 0)
        {
            // Deletes go into the intermediate save, so a deleted row's SortOrder is released
            // before the kept rows take their final positions.
            db.ReservationGuests.RemoveRange(removed);
            foreach (var (row, index) in movers)
            {
                // GuestIdentity.MaxGuests plus the index is unique per mover and lies outside
                // 0..guests.Count-1; for example, index 2 goes to GuestIdentity.MaxGuests + 2 until
                // the loop below sets it back to 2.
                row!.SortOrder = GuestIdentity.MaxGuests + index;
            }

            // This save runs before the moved rows get their final positions, so deletes and the
            // GuestIdentity.MaxGuests offsets are written before any kept row takes an index that a
            // deleted or moved row still held.
            await db.SaveChangesAsync(cancellationToken);
            // Already deleted and saved, so clearing stops the RemoveRange below from removing
            // these rows a second time.
            removed.Clear();
        }

        // With no movers, the deletes wait for the caller's save together with the updates and
        // inserts; with movers, this list is empty here.
        db.ReservationGuests.RemoveRange(removed);
        var inserted = new List<ReservationGuest>();
        // Kept rows whose identity changed.
        var changed = new List<ReservationGuest>();
        // Position i in the submitted list becomes SortOrder i, so the saved order always runs
        // 0..guests.Count-1 without gaps.
        for (var i = 0; i < guests.Count; i++)
        {
            var guest = guests[i];
            var row = rows[i];
            if (row is null)
            {
                // New rows take their business and reservation from the reservation; the loop then
                // fills every other field.
                row = new ReservationGuest { BusinessId = reservation.BusinessId, ReservationId = reservation.Id };
                db.ReservationGuests.Add(row);
                inserted.Add(row);
            }
            else if (!SameIdentity(row, guest))
            {
                // Only kept rows are checked; a purged row counts as changed even when every field
                // matches, because SameIdentity fails on IdentityPurgedAt.
                changed.Add(row);
            }

            row.SortOrder = i;
            row.FirstName = guest.FirstName;
            row.LastName = guest.LastName;
            row.DocumentType = guest.DocumentType;
            row.Nationality = guest.Nationality;
            row.DocumentNumber = guest.DocumentNumber;
            row.FatherName = guest.FatherName;
            row.MotherName = guest.MotherName;
            row.BirthDate = guest.BirthDate;
            row.BirthPlace = guest.BirthPlace;
            row.Gender = guest.Gender;
            // All identity fields were just rewritten from the request, so the purge marker no
            // longer applies.
            row.IdentityPurgedAt = null;
            row.UpdatedAt = now;
        }

        // Nothing after the intermediate save is written here; the caller must call
        // SaveChangesAsync.
        return (inserted, changed);
    }

    /// <summary>True when a kept row is not purged and its identity fields are unchanged.</summary>
    private static bool SameIdentity(ReservationGuest row, ReservationGuest guest) =>
        row.IdentityPurgedAt is null
        && row.FirstName == guest.FirstName && row.LastName == guest.LastName
        && row.DocumentType == guest.DocumentType && row.Nationality == guest.Nationality
        && row.DocumentNumber == guest.DocumentNumber
        && row.FatherName == guest.FatherName && row.MotherName == guest.MotherName
        && row.BirthDate == guest.BirthDate && row.BirthPlace == guest.BirthPlace
        && row.Gender == guest.Gender;

    private static async Task<ReservationGuestsResponse> GuestsResponseAsync(
        Reservation reservation, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // No-tracking read of the database, so it returns saved state, not entities changed but
        // still unsaved in this context.
        var guests = await db.ReservationGuests.AsNoTracking()
            .Where(x => x.ReservationId == reservation.Id)
            .OrderBy(x => x.SortOrder)
            .ToListAsync(cancellationToken);
        // Statuses are keyed by guest Id; a guest with no entry gets the dictionary's default
        // value in its response.
        var kbs = await KbsNotifications.GuestStatusesAsync(db, reservation.Id, guests, cancellationToken);
        // The third value is adults plus children, the guest count the reservation expects.
        return new ReservationGuestsResponse(
            reservation.Id, reservation.Version, reservation.Adults + reservation.Children,
            guests.Select(x => GuestIdentity.ToResponse(x) with { Kbs = kbs.GetValueOrDefault(x.Id) }).ToList());
    }

    private static void MapHousekeepingEndpoints(RouteGroupBuilder group)
    {
        group.MapGet("/housekeeping", GetHousekeepingAsync);
        group.MapPut("/rooms/{roomId:guid}/housekeeping", SetHousekeepingAsync);
        group.MapPost("/rooms/{roomId:guid}/maintenance", StartMaintenanceAsync);
        group.MapPost("/rooms/{roomId:guid}/maintenance/end", EndMaintenanceAsync);
    }

    private static async Task<IResult> GetHousekeepingAsync(
        Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // The guard gets both Housekeeping and Reception; any problem it returns is sent back
        // unchanged.
        var (problem, _) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Housekeeping, Permission.Reception);
        if (problem is not null)
        {
            return problem;
        }

        // Today is the business's own day, used for arrivals and occupancy in the views.
        var today = await TodayAsync(businessId, db, cancellationToken);
        var rooms = await ActiveRoomsAsync(businessId, null, db, cancellationToken);
        var views = await HousekeepingViewsAsync(
            businessId, rooms.Select(x => x.Room).ToList(), today, db, cancellationToken);
        // Only Dirty and Inspect rooms are listed. Rooms with a guest request sort first because
        // false sorts before true, then by earliest request, then rule priority, then block and
        // room order; a room requested at 09:00 comes before one requested at 10:00, and both come
        // before any room without a request.
        var items = rooms.Where(x =>
                views[x.Room.Id].Status is HousekeepingStatus.Dirty or HousekeepingStatus.Inspect)
            .OrderBy(x => views[x.Room.Id].GuestRequestedAt is null)
            .ThenBy(x => views[x.Room.Id].GuestRequestedAt)
            .ThenBy(x => HousekeepingRules.Priority(views[x.Room.Id].ArrivesToday, views[x.Room.Id].Occupied))
            .ThenBy(x => x.Block.SortOrder)
            .ThenBy(x => x.Block.Name)
            .ThenBy(x => x.Room.SortOrder)
            .ThenBy(x => x.Room.Number)
            .Select(x => ToHousekeepingRoom(x.Room, x.Block, views[x.Room.Id]))
            .ToList();
        // The maintenance count covers every active room's view, not just the listed items.
        return TypedResults.Ok(new HousekeepingResponse(
            today, items, views.Values.Count(x => x.Status == HousekeepingStatus.Maintenance)));
    }

    private static async Task<IResult> SetHousekeepingAsync(
        Guid businessId, Guid roomId, SetHousekeepingRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (problem, principal) = await GuardAsync(
            businessId, context, db, auth, cancellationToken, Permission.Housekeeping, Permission.Reception);
        if (problem is not null)
        {
            return problem;
        }

        // Errors are gathered so every invalid field is reported in one validation response.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }

        if (request.ExpectedVersion < 1)
        {
            errors["expectedVersion"] = ["Kayıt sürümü geçersizdir."];
        }

        if (request.Status is null && request.DoNotDisturb is null)
        {
            errors["status"] = ["Temizlik durumu ya da \"Rahatsız etmeyin\" gönderilmelidir."];
        }

        // Maintenance has its own start and end routes and cannot be set through this status
        // change.
        if (request.Status == HousekeepingStatus.Maintenance)
        {
            errors["status"] = ["Bakım için odayı bakıma alın."];
        }

        if (errors.Count > 0)
        {
            return TypedResults.ValidationProblem(errors);
        }

        // An audit entry with this command id means the command already ran; the reply shows the
        // current state of the room recorded in that entry, not the route's roomId.
        var replayed = await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, HousekeepingChanged, cancellationToken);
        if (replayed is { } replayedRoomId)
        {
            return TypedResults.Ok(await HousekeepingRoomAsync(businessId, replayedRoomId, db, cancellationToken));
        }

        var room = await db.Rooms.SingleOrDefaultAsync(
            x => x.Id == roomId && x.BusinessId == businessId, cancellationToken);
        if (room is null)
        {
            return TypedResults.NotFound();
        }

        // The version is checked before the active flag, so a stale client always gets the room's
        // current state back.
        if (room.HousekeepingVersion != request.ExpectedVersion)
        {
            return Changed("Odanın temizlik durumu",
                await HousekeepingRoomAsync(businessId, room.Id, db, cancellationToken));
        }

        if (!room.IsActive)
        {
            return TypedResults.Conflict(new { Detail = $"Oda {room.Number} pasif." });
        }

        var today = await TodayAsync(businessId, db, cancellationToken);
        // The effective status comes from the view, which can report maintenance even when the
        // stored housekeeping status differs.
        var view = (await HousekeepingViewsAsync(businessId, [room], today, db, cancellationToken))[room.Id];
        if (view.Status == HousekeepingStatus.Maintenance)
        {
            return TypedResults.Conflict(new
            {
                Detail = $"Oda {room.Number} bakımda: {MaintenanceSummary(view.Maintenance!)}. Önce bakımı bitirin.",
                Code = "room_maintenance"
            });
        }

        // Only setting the flag needs a guest in the room; clearing it is allowed for any room.
        if (request.DoNotDisturb == true && !view.Occupied)
        {
            return TypedResults.Conflict(new
            {
                Detail = $"Oda {room.Number}'de konaklayan yok; \"Rahatsız etmeyin\" konaklayan odada işaretlenir."
            });
        }

        // Changes are judged against the view's effective values; a request that changes nothing
        // skips the version bump, audit and save, and still returns Ok.
        var statusChanged = request.Status is { } newStatus && newStatus != view.Status;
        var doNotDisturbChanged = request.DoNotDisturb is { } newDnd && newDnd != view.DoNotDisturb;
        if (statusChanged || doNotDisturbChanged)
        {
            var now = DateTimeOffset.UtcNow;
            if (statusChanged)
            {
                room.HousekeepingStatus = request.Status!.Value;
                room.HousekeepingChangedAt = now;
                // A web user or a missing principal is recorded with no user id.
                room.HousekeepingChangedByUserId = principal is null || principal.IsWebUser ? null : principal.UserId;
                // Marking a room clean closes its cleaning requests as Done in the same save.
                if (request.Status == HousekeepingStatus.Clean)
                {
                    await CloseCleaningRequestsAsync(
                        db, room.Id, RoomGuestRequestStatus.Done, principal, now, cancellationToken);
                }
            }

            if (doNotDisturbChanged)
            {
                // The flag is stored as the business day it was set, not as a boolean.
                room.DoNotDisturbDate = request.DoNotDisturb!.Value ? today : null;
            }

            // The version bump and audit entry are saved with the room change, so a replay with
            // the same command id finds the audit entry.
            room.HousekeepingVersion++;
            CafeEndpoints.AddAudit(db, businessId, request.CommandId, HousekeepingChanged, "Room", room.Id,
                new
                {
                    Room = room.Number,
                    Was = view.Status.ToString(),
                    Status = statusChanged ? request.Status!.Value.ToString() : null,
                    DoNotDisturb = doNotDisturbChanged ? request.DoNotDisturb : null
                });
            try
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateConcurrencyException)
            {
                // Clearing the tracker drops the unsaved room change and audit entry, so the
                // reload reads fresh values and nothing stale is saved later.
                db.ChangeTracker.Clear();
                return Changed("Odanın temizlik durumu",
                    await HousekeepingRoomAsync(businessId, roomId, db, cancellationToken));
            }
        }

        // Returns the room's state as reread after the save, or the current state when nothing
        // changed.
        return TypedResults.Ok(await HousekeepingRoomAsync(businessId, room.Id, db, cancellationToken));
    }
}
