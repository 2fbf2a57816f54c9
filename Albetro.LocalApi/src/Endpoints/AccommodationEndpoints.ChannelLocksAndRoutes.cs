/*
 * Handles channel booking work and the accommodation routes. It resolves older open channel issues
 * for a booking, shapes reservation data for audit records, and derives repeatable GUIDs from a
 * SHA-256 hash of a text seed, so the same channel message always maps to the same event id.
 * ChannelLockedAsync runs caller work inside one transaction, under room locks and the database
 * execution strategy. MapAccommodationEndpoints registers every accommodation route under one
 * business-scoped group, and GetModuleAsync reports whether the module is enabled.
 */
using Albetro.Relay;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Albetro.BackupCrypto;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Marks as resolved the open issues for this business, channel and booking whose revision is
    /// below the incoming message's revision, and returns how many changed. Example: open issues at
    /// revisions 3 and 5 with a message at revision 5 resolve only the first and return 1. No match
    /// returns 0. Changes are made only to tracked entities, so they persist only when the caller
    /// saves the context.
    /// </summary>
    private static async Task<int> CloseChannelIssuesAsync(
        ChannelContext context,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var open = await db.ChannelBookingIssues.Where(x =>
            x.BusinessId == context.BusinessId
            && x.ChannelName == context.Channel
            && x.BookingId == context.BookingId
            && x.Status == ChannelIssueStatus.Open
            && x.Revision < context.Message.Revision).ToListAsync(cancellationToken);
        // Resolved and updated times both take the context's Now, so every issue closed by one
        // message shares a single timestamp.
        foreach (var issue in open)
        {
            issue.Status = ChannelIssueStatus.Resolved;
            issue.ResolvedAt = context.Now;
            issue.UpdatedAt = context.Now;
        }

        return open.Count;
    }

    /// <summary>
    /// Anonymous object for audit payloads. Room is recorded by its number rather than its id, and
    /// the channel fields identify which booking and revision produced the reservation.
    /// </summary>
    private static object ChannelAuditData(Reservation reservation, Room room)
    {
        return new
        {
            reservation.GuestName,
            room = room.Number,
            reservation.ArrivalDate,
            reservation.DepartureDate,
            reservation.Adults,
            reservation.Children,
            reservation.ChannelName,
            reservation.ChannelBookingId,
            channelRevision = reservation.ChannelRevision
        };
    }

    /// <summary>
    /// The seed joins business, channel, booking, revision and message kind. A redelivered message
    /// gets the same GUID, and a different kind at the same revision gets a different one.
    /// </summary>
    private static Guid ChannelEventGuid(ChannelContext context)
    {
        return ChannelGuid($"event:{context.BusinessId}:{context.Channel}:{context.BookingId}:{context.Message.Revision}:{context.Message.Kind}");
    }

    /// <summary>
    /// The first 16 bytes of the SHA-256 digest become the GUID, so equal seeds give equal GUIDs.
    /// </summary>
    private static Guid ChannelGuid(string seed)
    {
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(Encoding.UTF8.GetBytes(seed), hash);
        var bytes = hash[..16].ToArray();
        // Forces the high four bits of byte 6 to 0101 and the top two bits of byte 8 to 10.
        // Example: 0xA3 becomes 0x53 and 0xFF becomes 0xBF.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes);
    }

    /// <summary>
    /// Runs work in a transaction that first locks the given rooms, and commits only if work
    /// returns without throwing. If work throws, the transaction is disposed without a commit.
    /// </summary>
    private static async Task<T> ChannelLockedAsync<T>(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> roomIds,
        CancellationToken cancellationToken,
        Func<Task<T>> work)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        // The execution strategy may rerun this whole delegate after a transient failure, so work
        // must be safe to run more than once.
        return await strategy.ExecuteAsync(async () =>
        {
            // Drops entities tracked by an earlier attempt or earlier code, so a retry reloads
            // fresh state instead of reusing stale objects.
            db.ChangeTracker.Clear();
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            // An empty room list skips locking but still runs work inside the transaction.
            if (roomIds.Count > 0)
            {
                await LockRoomsAsync(db, roomIds, cancellationToken);
            }

            var result = await work();
            await transaction.CommitAsync(cancellationToken);
            return result;
        });
    }

    public static IEndpointRouteBuilder MapAccommodationEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/accommodation");
        group.MapGet("", GetOverviewAsync);
        group.MapGet("/module", GetModuleAsync);
        group.MapPut("/module", SetModuleAsync);
        group.MapPost("/blocks", CreateBlockAsync);
        group.MapPut("/blocks/{blockId:guid}", UpdateBlockAsync);
        group.MapPost("/rooms", CreateRoomAsync);
        group.MapPost("/rooms/range", CreateRoomRangeAsync);
        group.MapPut("/rooms/{roomId:guid}", UpdateRoomAsync);
        group.MapPost("/rooms/{roomId:guid}/walk-in", WalkInAsync);
        group.MapGet("/reservations", GetReservationsAsync);
        group.MapGet("/reservations/cancelled", GetEndedReservationsAsync);
        group.MapPost("/reservations", CreateReservationAsync);
        MapRoomPaymentEndpoints(group);
        MapLateChargeEndpoints(group);
        group.MapPost("/reservations/quote", QuoteAsync);
        group.MapPut("/reservations/{reservationId:guid}", UpdateReservationAsync);
        group.MapPut("/reservations/{reservationId:guid}/price", SetSpecialPriceAsync);
        group.MapGet("/rates", GetRatesAsync);
        group.MapPut("/night-charges", SetNightChargesAsync);
        group.MapPost("/room-types", CreateRoomTypeAsync);
        group.MapPut("/room-types/{roomTypeId:guid}", UpdateRoomTypeAsync);
        group.MapPost("/rate-periods", CreateRatePeriodAsync);
        group.MapPut("/rate-periods/{periodId:guid}", UpdateRatePeriodAsync);
        group.MapPost("/rate-periods/{periodId:guid}/delete", DeleteRatePeriodAsync);
        group.MapGet("/reservations/{reservationId:guid}/guests", GetGuestsAsync);
        group.MapPut("/reservations/{reservationId:guid}/guests", SetGuestsAsync);
        group.MapPost("/guests/document-check", CheckGuestDocumentAsync);
        group.MapPut("/guest-identity", SetGuestIdentityAsync);
        group.MapGet("/kbs", GetKbsAsync);
        group.MapPut("/kbs", SetKbsAsync);
        group.MapPost("/kbs/test", TestKbsAsync);
        group.MapPost("/kbs/notifications/{notificationId:guid}/retry", RetryKbsAsync);
        group.MapGet("/kbs/notifications", GetFailedKbsAsync);
        group.MapPost("/kbs/notifications/{notificationId:guid}/resolve", ResolveKbsAsync);
        group.MapPost("/reservations/{reservationId:guid}/guests/{sortOrder:int}/departure", DepartGuestAsync);
        group.MapPost("/reservations/{reservationId:guid}/check-in", CheckInAsync);
        group.MapPost("/reservations/{reservationId:guid}/check-out", CheckOutAsync);
        group.MapPost("/reservations/{reservationId:guid}/account", OpenStayAccountAsync);
        // Cancel and no-show share one handler and differ only in the final reservation status
        // they pass.
        group.MapPost("/reservations/{reservationId:guid}/cancel",
            (Guid businessId, Guid reservationId, ReservationCommandRequest request, HttpContext context,
                AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken) =>
                EndWithoutStayAsync(businessId, reservationId, request, ReservationStatus.Cancelled,
                    context, db, auth, cancellationToken));
        group.MapPost("/reservations/{reservationId:guid}/no-show",
            (Guid businessId, Guid reservationId, ReservationCommandRequest request, HttpContext context,
                AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken) =>
                EndWithoutStayAsync(businessId, reservationId, request, ReservationStatus.NoShow,
                    context, db, auth, cancellationToken));
        MapDepositEndpoints(routes, group);
        MapChannelEndpoints(group);
        MapHousekeepingEndpoints(group);
        MapRoomGuestEndpoints(routes, group);
        MapEDocumentEndpoints(group);
        // Returns the original builder rather than the group, so callers can keep chaining from
        // the root.
        return routes;
    }

    private static async Task<IResult> GetModuleAsync(
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Existence is checked before the caller's session, so an unknown business gives 404 even
        // to callers who are not signed in.
        if (!await CafeEndpoints.BusinessExistsAsync(businessId, db, cancellationToken))
        {
            return Results.NotFound();
        }

        if (await auth.GetPrincipalAsync(context, businessId, db, cancellationToken) is null)
        {
            return Results.Unauthorized();
        }

        return Results.Ok(new AccommodationModuleResponse(await ModuleEnabledAsync(businessId, db, cancellationToken)));
    }
}
