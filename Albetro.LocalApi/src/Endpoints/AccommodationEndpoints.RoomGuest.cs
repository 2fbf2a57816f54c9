/*
 * Handles a room guest's cleaning request and its cancellation, and builds the guest-facing state
 * that both return. Each handler first resolves a RoomGuestScope that must include a stay, then
 * validates input, then does its reads and writes inside LockedAsync keyed on the room id. Audit
 * events are only added to the context, so the caller's single SaveChangesAsync writes them
 * together with the request and room changes. GuestStateAsync collects this stay's requests, picks
 * the cleaning request to show, and loads orders through GuestOrdersAsync, whose progress comes
 * from GuestOrderProgress.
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
    /// Idempotent on CommandId. If the same command already exists for this stay as a cleaning
    /// request, nothing is written. If the command id was used for another stay or another request
    /// kind, the result is Conflict. If the room already has an open cleaning request from any
    /// stay, no second one is created. In every success case the response is the current guest
    /// state.
    /// </summary>
    private static async Task<IResult> RoomGuestCleaningAsync(System.Guid businessId, RoomGuestCleaningRequest request, HttpContext context, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var (failure, scope) = await RoomGuestScopeAsync(businessId, context, db, requireStay: true, cancellationToken);
        if (failure is not null)
        {
            return failure;
        }
        // The on/off switch is checked before the input, so a closed service answers 409 with a
        // code clients can match, even when the body is also invalid.
        if (!scope!.CleaningEnabled)
        {
            return Results.Conflict(new { error = "Temizlik isteği şu an kapalı. Resepsiyona başvurun.", code = "room_guest_cleaning_closed" });
        }

        // Whitespace is trimmed and collapsed before the length check, so the limit counts the
        // normalized text, not what was typed.
        var note = CafeEndpoints.CollapseWhitespace(request.Note?.Trim());
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == System.Guid.Empty)
        {
            errors["commandId"] = ["commandId zorunludur."];
        }
        if (note is not null && note.Length > RoomGuestNoteMaxLength)
        {
            errors["note"] = [$"Not en çok {RoomGuestNoteMaxLength} karakter olabilir."];
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }
        // A note that normalizes to an empty string is stored as null, so the audit's hasNote is
        // false for it.
        note = string.IsNullOrEmpty(note) ? null : note;

        var room = scope.Room;
        var stay = scope.Stay;
        return await LockedAsync(db, [room.Id], cancellationToken, async () =>
        {
            // SingleOrDefaultAsync throws if more than one row matches, so the (business, command
            // id) pair is expected to be unique.
            var replay = await db.RoomGuestRequests.AsNoTracking()
                .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.CommandId == request.CommandId, cancellationToken);
            if (replay is not null && (replay.ReservationId != stay.Id || replay.Kind != RoomGuestRequestKind.Cleaning))
            {
                return Results.Conflict(new { error = "İstek gönderilemedi. Yeniden deneyin." });
            }

            // This check spans every reservation of the room, not only this stay, so a request
            // left open by an earlier stay also blocks a new one.
            var cleaningAlreadyOpen = await db.RoomGuestRequests.AnyAsync(x => x.RoomId == room.Id && x.Kind == RoomGuestRequestKind.Cleaning && x.Status == RoomGuestRequestStatus.Open, cancellationToken);
            if (replay is null && !cleaningAlreadyOpen)
            {
                var guestRequest = new RoomGuestRequest
                {
                    BusinessId = businessId,
                    RoomId = room.Id,
                    ReservationId = stay.Id,
                    Kind = RoomGuestRequestKind.Cleaning,
                    Status = RoomGuestRequestStatus.Open,
                    Note = note,
                    CommandId = request.CommandId
                };
                db.RoomGuestRequests.Add(guestRequest);
                // The room is read again inside the lock. Clearing do-not-disturb and bumping
                // HousekeepingVersion are then saved in the same SaveChangesAsync as the new
                // request.
                var liveRoom = await db.Rooms.SingleAsync(x => x.Id == room.Id, cancellationToken);
                liveRoom.DoNotDisturbDate = null;
                liveRoom.HousekeepingVersion++;
                AddRoomGuestAudit(db, businessId, request.CommandId, "room_guest.cleaning_requested", "RoomGuestRequest", guestRequest.Id, scope.Label,
                    new { roomNumber = room.Number, hasNote = note is not null });
                await db.SaveChangesAsync(cancellationToken);
            }

            return Results.Ok(await GuestStateAsync(businessId, scope, db, cancellationToken));
        });
    }

    /// <summary>
    /// Cancels every open cleaning request of this room that belongs to this stay, and writes a
    /// single audit row pointing at the first one. When nothing is open, nothing is saved and the
    /// current state is returned, so repeating a cancel is harmless. An open request from another
    /// stay of the same room stays open.
    /// </summary>
    private static async Task<IResult> RoomGuestCancelCleaningAsync(System.Guid businessId, RoomGuestCancelCleaningRequest request, HttpContext context, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var (failure, scope) = await RoomGuestScopeAsync(businessId, context, db, requireStay: true, cancellationToken);
        if (failure is not null)
        {
            return failure;
        }
        if (request.CommandId == System.Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = ["commandId zorunludur."] });
        }

        var room = scope!.Room;
        var stay = scope.Stay;
        return await LockedAsync(db, [room.Id], cancellationToken, async () =>
        {
            var open = await db.RoomGuestRequests
                .Where(x => x.RoomId == room.Id && x.ReservationId == stay.Id
                    && x.Kind == RoomGuestRequestKind.Cleaning && x.Status == RoomGuestRequestStatus.Open)
                .ToListAsync(cancellationToken);
            if (open.Count > 0)
            {
                // One timestamp is shared by all cancelled rows, so ClosedAt and UpdatedAt match
                // across them.
                var now = DateTimeOffset.UtcNow;
                foreach (var guestRequest in open)
                {
                    guestRequest.Status = RoomGuestRequestStatus.Cancelled;
                    guestRequest.ClosedAt = now;
                    guestRequest.UpdatedAt = now;
                }
                var liveRoom = await db.Rooms.SingleAsync(x => x.Id == room.Id, cancellationToken);
                // Each cancellation that changes something bumps HousekeepingVersion once, however
                // many requests it closes.
                liveRoom.HousekeepingVersion++;
                AddRoomGuestAudit(db, businessId, request.CommandId, "room_guest.cleaning_cancelled", "RoomGuestRequest", open[0].Id, scope.Label,
                    new { roomNumber = room.Number });
                await db.SaveChangesAsync(cancellationToken);
            }

            return Results.Ok(await GuestStateAsync(businessId, scope, db, cancellationToken));
        });
    }

    private static IResult RoomGuestOrdersClosed()
        => Results.Conflict(new { error = "Odaya sipariş şu an kapalı. Resepsiyona başvurun.", code = "room_guest_orders_closed" });

    /// <summary>Confirmation after an accepted room order: the full guest state (so the active-orders list refreshes)
    /// plus this order's own progress.</summary>
    private static async Task<IResult> OrderPlacedAsync(System.Guid businessId, RoomGuestScope scope, System.Guid orderId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var state = await GuestStateAsync(businessId, scope, db, cancellationToken);
        // The order is normally found in the stay's state. If no request of this stay links to it,
        // the order is loaded directly, and Single throws if that id is not in Orders.
        var order = state.Orders.FirstOrDefault(x => x.Id == orderId) ?? (await GuestOrdersAsync([orderId], db, cancellationToken)).Single();
        return Results.Ok(new RoomGuestOrderPlacedResponse(order, state));
    }

    private static RoomGuestCleaningResponse ToCleaningResponse(RoomGuestRequest request) =>
        new(request.Status.ToString(), request.CreatedAt, request.Note, request.ClosedAt);

    /// <summary>
    /// The guest's view of the given orders, newest first: the lines as ordered, with voided
    /// quantities beside them, and a progress read from the order's preparation tickets.
    /// </summary>
    private static async Task<List<RoomGuestOrderResponse>> GuestOrdersAsync(
        IReadOnlyCollection<System.Guid> orderIds, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Three queries, each filtered by the same ids. Lines are sorted by CreatedAt so they
        // appear in the order they were added. Tickets are cut down to order id and status, which
        // is all that progress needs.
        var orders = await db.Orders.AsNoTracking().Where(x => orderIds.Contains(x.Id)).ToListAsync(cancellationToken);
        var items = await db.OrderItems.AsNoTracking()
            .Where(x => orderIds.Contains(x.OrderId))
            .OrderBy(x => x.CreatedAt)
            .ToListAsync(cancellationToken);
        var tickets = await db.PreparationTickets.AsNoTracking()
            .Where(x => orderIds.Contains(x.OrderId))
            .Select(x => new { x.OrderId, x.Status })
            .ToListAsync(cancellationToken);
        // Newest first by SubmittedAt, or by CreatedAt for orders never submitted.
        return orders.OrderByDescending(x => x.SubmittedAt ?? x.CreatedAt).Select(order =>
        {
            var lines = items.Where(x => x.OrderId == order.Id).ToList();
            // An order whose every line is voided reads Cancelled even without tickets.
            var allVoided = lines.Count > 0 && lines.All(x => x.VoidedQuantity >= x.Quantity);
            // An order with no lines gets a total of 0, and allVoided is false for it, so its
            // progress comes from tickets alone.
            return new RoomGuestOrderResponse(
                order.Id,
                order.SequenceNumber,
                order.SubmittedAt ?? order.CreatedAt,
                lines.Sum(x => x.LineTotalKurus),
                GuestOrderProgress(tickets.Where(x => x.OrderId == order.Id).Select(x => x.Status).ToList(), allVoided),
                lines.Select(x => new RoomGuestOrderLineResponse(
                    x.ProductNameSnapshot,
                    x.Quantity,
                    CafeEndpoints.OptionSummary(x.SelectedOptionsJson),
                    x.Note,
                    x.VoidedQuantity,
                    x.LineTotalKurus)).ToList());
        }).ToList();
    }

    /// <summary>
    /// SingleAsync throws if the business row is missing. Only requests of this stay are read, so
    /// the cleaning card and the order list both start empty for a new stay in the same room.
    /// </summary>
    private static async Task<RoomGuestStateResponse> GuestStateAsync(System.Guid businessId, RoomGuestScope scope, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var stay = scope.Stay;
        var businessName = await db.Businesses.AsNoTracking().Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);
        var requests = await db.RoomGuestRequests.AsNoTracking().Where(x => x.ReservationId == stay.Id).ToListAsync(cancellationToken);
        // An open request wins over newer closed ones. With an open request from Monday and a
        // cancelled one from Tuesday, Monday's is shown. The value is null when the stay has no
        // cleaning request.
        var cleaning = requests.Where(x => x.Kind == RoomGuestRequestKind.Cleaning)
            .OrderByDescending(x => x.Status == RoomGuestRequestStatus.Open).ThenByDescending(x => x.CreatedAt).Select(ToCleaningResponse).FirstOrDefault();
        // This stay's records only: a history of another guest of this room is never exposed.
        var recentOrderIds = requests.Where(x => x.Kind == RoomGuestRequestKind.Order && x.OrderId is not null)
            .Select(x => x.OrderId!.Value).ToList();
        var orders = await GuestOrdersAsync(recentOrderIds, db, cancellationToken);
        var guestWelcomeName = await GuestWelcomeNameAsync(stay, scope.GuestId, db, cancellationToken);

        return new RoomGuestStateResponse(
            businessName,
            scope.Room.Number,
            scope.Room.Name,
            scope.CleaningEnabled,
            scope.OrdersEnabled,
            cleaning,
            orders,
            guestWelcomeName);
    }

    /// <summary>Mixed-case input and input without letters are kept as typed; single-case input is
    /// title-cased, with Turkish casing rules only for Turkish nationals.</summary>
    internal static string WelcomeName(string name, string? nationality)
    {
        // Only space characters split the name, so runs of spaces collapse: "  ilker   su "
        // becomes "ilker su". Tabs are left in place.
        var trimmed = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (!trimmed.Any(char.IsLetter) || (trimmed.Any(char.IsUpper) && trimmed.Any(char.IsLower)))
        {
            return trimmed; // trust deliberate casing: mixed case and letterless input stay as typed
        }
        // For "ilker su" with nationality " tr ", the Turkish culture gives "İlker Su". Any other
        // value uses the invariant culture and gives "Ilker Su".
        var culture = string.Equals(nationality?.Trim(), "TR", StringComparison.OrdinalIgnoreCase) ? Turkish : System.Globalization.CultureInfo.InvariantCulture;
        return culture.TextInfo.ToTitleCase(trimmed.ToLower(culture));
    }

    internal static string GuestOrderProgress(IReadOnlyCollection<Albetro.LocalApi.Domain.PreparationTicketStatus> tickets, bool allVoided)
    {
        // A voided ticket carries no progress.
        var live = tickets.Where(x => x != Albetro.LocalApi.Domain.PreparationTicketStatus.Cancelled).ToList();
        // Examples: [Cancelled, Cancelled] gives Cancelled. An empty list with allVoided false
        // skips this check and gives Received below.
        if (allVoided || tickets.Count > 0 && live.Count == 0)
        {
            return "Cancelled";
        }
        if (live.Count == 0)
        {
            return "Received";
        }
        // Progress follows the slowest live ticket: Served only when all are served, Ready only
        // when all are Ready.
        if (live.All(x => x == Albetro.LocalApi.Domain.PreparationTicketStatus.Served))
        {
            return "Served";
        }
        // [Ready, Cancelled] leaves one live Ready ticket and gives Ready. [Ready, Served] fails
        // both the all-Served and the all-Ready checks.
        if (live.All(x => x is Albetro.LocalApi.Domain.PreparationTicketStatus.Ready))
        {
            return "Ready";
        }
        // A mix such as one Served and one Submitted ticket reads Preparing; it reads Received only
        // while every live ticket is still Submitted.
        return live.Any(x => x != Albetro.LocalApi.Domain.PreparationTicketStatus.Submitted)
            ? "Preparing"
            : "Received";
    }

    /// <summary>
    /// The data object is serialized with default JsonSerializer options, so anonymous property
    /// names such as roomNumber and hasNote keep their written casing. Nothing is saved here: the
    /// caller's SaveChangesAsync writes the row.
    /// </summary>
    private static void AddRoomGuestAudit(AlbetroDbContext db, System.Guid businessId, System.Guid commandId, string eventType, string entityType, System.Guid entityId, string label, object data)
        => db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            CommandId = commandId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            ActorLabel = label,
            DataJson = System.Text.Json.JsonSerializer.Serialize(data)
        });

    /// <summary>
    /// Management and Reception are passed to GuardAsync. Any failure it returns is sent back
    /// unchanged, before the QR response is built.
    /// </summary>
    private static async Task<IResult> GetRoomQrAsync(System.Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (failure, _) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Management, Permission.Reception);
        if (failure is not null)
        {
            return failure;
        }

        return Results.Ok(await RoomQrResponseAsync(businessId, db, cancellationToken));
    }
}
