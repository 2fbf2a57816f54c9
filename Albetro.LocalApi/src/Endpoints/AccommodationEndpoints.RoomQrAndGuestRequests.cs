/*
 * Handlers for a business's room guest QR settings, per-room QR codes and room guest requests,
 * plus helpers that close open guest requests. Each write handler checks the caller with
 * GuardAsync, rejects an empty CommandId, and then works inside LockedAsync over the affected room
 * ids. Inside the lock it changes tracked entities, adds an audit row keyed by the CommandId and
 * saves once. It then returns the current state read back from the database. For settings and
 * renewals, an existing audit row for the CommandId makes a repeated command return current state
 * without changing anything. QR codes are random strings from RoomQrCodeAlphabet and are kept
 * unique per business through a set of taken codes.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using UglyToad.PdfPig;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    private static async Task<IResult> SetRoomQrAsync(
        Guid businessId,
        SetRoomQrSettingsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(
            businessId,
            context,
            db,
            auth,
            cancellationToken,
            Permission.Management);
        if (guard is not null)
        {
            return guard;
        }

        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });
        }

        // This duplicate check runs before the lock. A CommandId that already has a RoomQrChanged
        // audit row returns current settings without writing anything.
        if ((await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, RoomQrChanged, cancellationToken)) is not null)
        {
            return Results.Ok(await RoomQrResponseAsync(businessId, db, cancellationToken));
        }

        // Loads every room id of the business so the lock covers all rooms, because enabling can
        // assign codes to any of them.
        var roomIds = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        return await LockedAsync(db, roomIds, cancellationToken, async () =>
        {
            // SingleAsync throws unless exactly one settings row exists for the business.
            var settings = await db.BusinessSettings.SingleAsync(x => x.BusinessId == businessId, cancellationToken);
            // An audit row is written only when at least one flag differs. A request that repeats
            // the stored flags writes no audit and leaves settings unchanged.
            var changed = settings.RoomQrEnabled != request.Enabled
                || settings.RoomQrCleaningEnabled != request.CleaningEnabled
                || settings.RoomQrOrdersEnabled != request.OrdersEnabled;
            if (changed)
            {
                settings.RoomQrEnabled = request.Enabled;
                settings.RoomQrCleaningEnabled = request.CleaningEnabled;
                settings.RoomQrOrdersEnabled = request.OrdersEnabled;
                settings.UpdatedAt = DateTimeOffset.UtcNow;
                CafeEndpoints.AddAudit(
                    db,
                    businessId,
                    request.CommandId,
                    RoomQrChanged,
                    "BusinessSettings",
                    settings.Id,
                    new
                    {
                        settings.RoomQrEnabled,
                        settings.RoomQrCleaningEnabled,
                        settings.RoomQrOrdersEnabled,
                    });
            }

            // Runs whenever Enabled is true, even if nothing changed, so active rooms still
            // lacking a code get one on the next call.
            if (request.Enabled)
            {
                await AssignMissingRoomQrCodesAsync(db, businessId, cancellationToken);
            }

            // A single save commits the settings, the audit row and any new room codes together.
            await db.SaveChangesAsync(cancellationToken);
            return Results.Ok(await RoomQrResponseAsync(businessId, db, cancellationToken));
        });
    }

    private static async Task<IResult> AssignRoomQrCodesAsync(
        Guid businessId,
        RoomQrCommandRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(
            businessId,
            context,
            db,
            auth,
            cancellationToken,
            Permission.Management);
        if (guard is not null)
        {
            return guard;
        }

        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });
        }

        var roomIds = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken);
        return await LockedAsync(db, roomIds, cancellationToken, async () =>
        {
            // Returns the numbers of the rooms that just received a code, in the order produced by
            // AssignMissingRoomQrCodesAsync.
            var assigned = await AssignMissingRoomQrCodesAsync(db, businessId, cancellationToken);
            // When every active room already has a code, nothing is audited or saved, so repeating
            // this command only returns current settings. The audit row uses businessId as its
            // entity id.
            if (assigned.Count > 0)
            {
                CafeEndpoints.AddAudit(
                    db,
                    businessId,
                    request.CommandId,
                    RoomQrCodesAssigned,
                    "BusinessSettings",
                    businessId,
                    new { assigned });
                await db.SaveChangesAsync(cancellationToken);
            }

            return Results.Ok(await RoomQrResponseAsync(businessId, db, cancellationToken));
        });
    }

    private static async Task<IResult> RenewRoomQrAsync(
        Guid businessId,
        Guid roomId,
        RoomQrCommandRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, _) = await GuardAsync(
            businessId,
            context,
            db,
            auth,
            cancellationToken,
            Permission.Management);
        if (guard is not null)
        {
            return guard;
        }

        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });
        }

        // Only this room is locked, and the duplicate-command check runs inside the lock.
        return await LockedAsync(db, [roomId], cancellationToken, async () =>
        {
            if ((await CafeEndpoints.FindAuditEntityAsync(db, request.CommandId, RoomQrRenewed, cancellationToken)) is not null)
            {
                return Results.Ok(await RoomQrResponseAsync(businessId, db, cancellationToken));
            }

            var room = await db.Rooms.SingleOrDefaultAsync(
                x => x.Id == roomId && x.BusinessId == businessId,
                cancellationToken);
            if (room is null)
            {
                return Results.NotFound();
            }
            if (!room.IsActive)
            {
                // Inactive rooms cannot get a new code and return 409 with the room number.
                return Results.Conflict(new { detail = $"Oda {room.Number} pasif." });
            }

            // The taken set includes this room's current code, so the new code always differs from
            // the old one.
            var taken = await TakenRoomQrCodesAsync(db, businessId, cancellationToken);
            room.GuestQrCode = NewRoomQrCode(taken);
            room.UpdatedAt = DateTimeOffset.UtcNow;
            CafeEndpoints.AddAudit(
                db,
                businessId,
                request.CommandId,
                RoomQrRenewed,
                "Room",
                room.Id,
                new { room.Number });
            await db.SaveChangesAsync(cancellationToken);
            return Results.Ok(await RoomQrResponseAsync(businessId, db, cancellationToken));
        });
    }

    private static async Task<IResult> GetGuestRequestsAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Reading the list is guarded with both Reception and Housekeeping, while closing below is
        // guarded with Reception alone.
        var (guard, _) = await GuardAsync(
            businessId,
            context,
            db,
            auth,
            cancellationToken,
            Permission.Reception,
            Permission.Housekeeping);
        if (guard is not null)
        {
            return guard;
        }
        return Results.Ok(await GetRoomGuestRequestsAsync(businessId, db, cancellationToken));
    }

    private static async Task<IResult> CloseGuestRequestAsync(
        Guid businessId,
        Guid requestId,
        CloseRoomGuestRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var (guard, principal) = await GuardAsync(
            businessId,
            context,
            db,
            auth,
            cancellationToken,
            Permission.Reception);
        if (guard is not null)
        {
            return guard;
        }

        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["commandId"] = ["commandId zorunludur."],
            });
        }

        // This untracked read runs before the lock only to learn which room to lock. It returns
        // 404 when the request is missing or belongs to another business.
        var probe = await db.RoomGuestRequests.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == requestId && x.BusinessId == businessId, cancellationToken);
        if (probe is null)
        {
            return Results.NotFound();
        }

        return await LockedAsync(db, [probe.RoomId], cancellationToken, async () =>
        {
            // The request is reloaded as a tracked entity inside the lock so the status check sees
            // the latest state. SingleAsync throws if the row vanished after the probe.
            var guestRequest = await db.RoomGuestRequests.SingleAsync(x => x.Id == requestId, cancellationToken);
            // A request that is no longer Open is left as is and the list is returned, so
            // repeating a close is harmless.
            if (guestRequest.Status == RoomGuestRequestStatus.Open)
            {
                var now = DateTimeOffset.UtcNow;
                guestRequest.Status = RoomGuestRequestStatus.Done;
                guestRequest.ClosedAt = now;
                // The closer is recorded only for non-web principals; web users and a missing
                // principal leave it null.
                guestRequest.ClosedByUserId = principal is null || principal.IsWebUser
                    ? null
                    : principal.UserId;
                guestRequest.UpdatedAt = now;
                var room = await db.Rooms.SingleAsync(x => x.Id == guestRequest.RoomId, cancellationToken);
                // Only closing a Cleaning request bumps HousekeepingVersion, in the same save as
                // the status change.
                if (guestRequest.Kind == RoomGuestRequestKind.Cleaning)
                {
                    room.HousekeepingVersion++;
                }

                CafeEndpoints.AddAudit(
                    db,
                    businessId,
                    request.CommandId,
                    GuestRequestClosed,
                    "RoomGuestRequest",
                    guestRequest.Id,
                    new { room.Number, Kind = guestRequest.Kind.ToString() });
                await db.SaveChangesAsync(cancellationToken);
            }

            return Results.Ok(await GetRoomGuestRequestsAsync(businessId, db, cancellationToken));
        });
    }

    /// <summary>
    /// A thin alias over GetRoomQrSettingsAsync, used by every QR handler to build its response
    /// after changes or on a repeat.
    /// </summary>
    private static async Task<RoomQrSettingsResponse> RoomQrResponseAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        return await GetRoomQrSettingsAsync(businessId, db, cancellationToken);
    }

    private static async Task<List<string>> AssignMissingRoomQrCodesAsync(
        AlbetroDbContext db,
        Guid businessId,
        CancellationToken cancellationToken)
    {
        // Selects active rooms without a code, ordered by SortOrder then Number. The rooms are
        // tracked so the caller's SaveChanges persists the new codes; this method itself never
        // saves.
        var rooms = await db.Rooms
            .Where(x => x.BusinessId == businessId && x.IsActive && x.GuestQrCode == null)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Number)
            .ToListAsync(cancellationToken);
        // Returns an empty list without querying taken codes when no room needs one.
        if (rooms.Count == 0)
        {
            return [];
        }

        // The set starts with codes already saved in the database. NewRoomQrCode adds each new
        // code to it, so rooms in this loop cannot receive the same code.
        var taken = await TakenRoomQrCodesAsync(db, businessId, cancellationToken);
        var now = DateTimeOffset.UtcNow;
        foreach (var room in rooms)
        {
            // All rooms share one timestamp. For example, three rooms sorted 1, 2, 3 get three
            // distinct codes and the result is their numbers in that order.
            room.GuestQrCode = NewRoomQrCode(taken);
            room.UpdatedAt = now;
        }
        return rooms.Select(x => x.Number).ToList();
    }

    private static async Task<HashSet<string>> TakenRoomQrCodesAsync(
        AlbetroDbContext db,
        Guid businessId,
        CancellationToken cancellationToken)
    {
        // The query reads saved codes of inactive rooms too, so their codes are not handed out
        // again.
        var codes = await db.Rooms.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.GuestQrCode != null)
            .Select(x => x.GuestQrCode!)
            .ToListAsync(cancellationToken);
        // Ordinal comparison makes the check case-sensitive and culture-independent.
        return codes.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Generates candidates until one is new to the set. Because the set's Add both tests and
    /// inserts, the returned code is already recorded in the caller's set.
    /// </summary>
    internal static string NewRoomQrCode(ISet<string> taken)
    {
        string code;
        do
        {
            // GetItems picks RoomQrCodeLength characters independently from the alphabet using the
            // cryptographic random generator, so characters may repeat within a code.
            var chars = RandomNumberGenerator.GetItems(
                RoomQrCodeAlphabet.AsSpan(),
                RoomQrCodeLength);
            code = new string(chars);
        }
        while (!taken.Add(code));
        return code;
    }

    /// <summary>
    /// The caller chooses the final status. All of the room's open Cleaning requests get one shared
    /// timestamp. Nothing is saved here and HousekeepingVersion is not touched, so the caller must
    /// save.
    /// </summary>
    internal static async Task CloseCleaningRequestsAsync(
        AlbetroDbContext db,
        Guid roomId,
        RoomGuestRequestStatus status,
        SessionPrincipal? principal,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        var open = await db.RoomGuestRequests
            .Where(x => x.RoomId == roomId
                && x.Kind == RoomGuestRequestKind.Cleaning
                && x.Status == RoomGuestRequestStatus.Open)
            .ToListAsync(cancellationToken);
        foreach (var request in open)
        {
            request.Status = status;
            request.ClosedAt = now;
            // This uses the same closer rule as CloseGuestRequestAsync: null for web users or no
            // principal.
            request.ClosedByUserId = principal is null || principal.IsWebUser
                ? null
                : principal.UserId;
            request.UpdatedAt = now;
        }
    }

    /// <summary>
    /// Every open request of the reservation, whatever its kind, becomes Cancelled with one shared
    /// timestamp. The caller must save.
    /// </summary>
    private static async Task CloseStayRequestsAsync(
        AlbetroDbContext db,
        Guid reservationId,
        SessionPrincipal? principal,
        CancellationToken cancellationToken)
    {
        var open = await db.RoomGuestRequests
            .Where(x => x.ReservationId == reservationId && x.Status == RoomGuestRequestStatus.Open)
            .ToListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        foreach (var request in open)
        {
            request.Status = RoomGuestRequestStatus.Cancelled;
            request.ClosedAt = now;
            request.ClosedByUserId = principal is null || principal.IsWebUser
                ? null
                : principal.UserId;
            request.UpdatedAt = now;
        }
    }
    /// <summary>
    /// Turkish culture resolved once and cached by GetCultureInfo.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// The two reservation statuses grouped as holding.
    /// </summary>
    private static readonly ReservationStatus[] HoldingStatuses =
    [
        ReservationStatus.Reserved, ReservationStatus.CheckedIn];
    /// <summary>
    /// These windows are each seven days; EDocumentSendWait is twenty seconds.
    /// </summary>
    private static readonly TimeSpan EndedListWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// Event type strings grouped as ended outcomes: cancelled, no-show and channel-cancelled.
    /// </summary>
    private static readonly string[] EndedEventTypes =
    [
        "reservation.cancelled", "reservation.no_show", "reservation.channel_cancelled",
    ];
    /// <summary>
    /// DepositMethods and RoomPaymentMethods list the same three payment methods.
    /// </summary>
    private static readonly PaymentMethod[] DepositMethods =
    [PaymentMethod.Cash, PaymentMethod.Card, PaymentMethod.BankTransfer];
    private static readonly TimeSpan EDocumentSendWait = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan StayIssueWindow = TimeSpan.FromDays(7);
    private static readonly TimeSpan StayIssuedListWindow = TimeSpan.FromDays(7);
    private static readonly PaymentMethod[] RoomPaymentMethods =
    [
        PaymentMethod.Cash,
        PaymentMethod.Card,
        PaymentMethod.BankTransfer,
    ];
    /// <summary>
    /// Matches 1 to 30 characters of uppercase ASCII letters, digits, slash or hyphen. For example,
    /// "AB-12/3" matches, while "ab12" and a 31-character value do not, since no IgnoreCase is set.
    /// A match that runs past 100 ms throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex GuestDocument = new(
        "^[A-Z0-9/-]{1,30}$",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

}
