/*
 * Acknowledges an unpaid amount that landed on a check after checkout, and provides helpers that
 * list rooms with their blocks and test block and room-type names for uniqueness. The acknowledge
 * endpoint guards access and refuses web users. A repeated command id replays the earlier result
 * from its audit event. Otherwise it finds the check's current late charge and records the
 * acknowledgement as an audit event. The name checks load every other row in the business, compare
 * NameUniqueness keys in memory, and pass the matches' active flags to NameUniqueness.Taken.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    public static async Task<IResult> AcknowledgeLateChargeAsync(
        Guid businessId,
        Guid checkId,
        LateChargeAcknowledgeRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Requires Reception permission; a non-null failure result is returned as is and stops the
        // request.
        var (failure, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception);
        if (failure is not null) return failure;
        if (request.CommandId == Guid.Empty)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["commandId"] = ["commandId zorunludur."] });
        if (principal.IsWebUser)
            return Forbidden("Uyarıyı resepsiyon ekranından kapatın.");

        // Makes the call idempotent. An audit event with this CommandId and event type means the
        // command already ran, so the response is rebuilt from it and no second event is written.
        var existing = await db.AuditEvents.AsNoTracking()
            .Where(x => x.CommandId == request.CommandId && x.EventType == LateChargeAcknowledgedEvent)
            .Select(x => new { x.EntityId, x.DataJson })
            .FirstOrDefaultAsync(cancellationToken);
        if (existing is not null)
        {
            // Uses the route checkId when the stored entity id is null, and reads the unpaid
            // amount back from the saved event JSON.
            return Results.Ok(new LateChargeAcknowledgeResponse(existing.EntityId ?? checkId, AcknowledgedUnpaid(existing.DataJson)));
        }

        // SingleOrDefault throws if LateChargesAsync returns more than one entry for the same
        // check, and yields null when there is none.
        var current = (await LateChargesAsync(db, businessId, cancellationToken)).SingleOrDefault(x => x.CheckId == checkId);
        if (current is null)
        {
            return Results.Conflict(new { error = "Bu hesapta çıkıştan sonra düşen ödenmemiş tutar yok.", code = "late_charge_not_found" });
        }

        // The audit row itself is the acknowledgement record. Its payload snapshots the guest,
        // reservation, room and unpaid amount as they stood at this moment.
        CafeEndpoints.AddAudit(
            db,
            businessId,
            request.CommandId,
            LateChargeAcknowledgedEvent,
            nameof(SalesCheck),
            checkId,
            new
            {
                guestName = current.GuestName,
                reservationId = current.ReservationId,
                checkId,
                roomNumber = current.RoomNumber,
                unpaidKurus = current.UnpaidKurus,
            });
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(new LateChargeAcknowledgeResponse(checkId, current.UnpaidKurus));
    }

    /// <summary>
    /// With roomId null, returns only active rooms in active blocks. With a roomId, returns that
    /// room whatever its or its block's active flags. The inner join drops rooms whose block is
    /// missing, and the anonymous rows become tuples only after they are loaded.
    /// </summary>
    private static async Task<List<(Room Room, RoomBlock Block)>> ActiveRoomsAsync(
        Guid businessId,
        Guid? roomId,
        AlbetroDbContext db,
        CancellationToken cancellationToken) =>
        (await db.Rooms.AsNoTracking()
            .Join(db.RoomBlocks.AsNoTracking(), room => room.BlockId, block => block.Id,
                (room, block) => new { room, block })
            .Where(x => x.room.BusinessId == businessId
                && (roomId == null ? x.room.IsActive && x.block.IsActive : x.room.Id == roomId))
            .Select(x => new { x.room, x.block })
            .ToListAsync(cancellationToken))
            .Select(x => (x.room, x.block))
            .ToList();

    private static async Task<IResult?> BlockNameTakenAsync(
        AlbetroDbContext db,
        Guid businessId,
        string name,
        Guid? exceptId,
        CancellationToken cancellationToken)
    {
        // exceptId leaves out the block being renamed; when it is null, every block in the
        // business is compared. Matching by key happens in memory, after all names are loaded.
        var key = NameUniqueness.Key(name);
        var taken = (await db.RoomBlocks.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Id != exceptId)
            .Select(x => new { x.Name, x.IsActive })
            .ToListAsync(cancellationToken))
            .Where(x => NameUniqueness.Key(x.Name) == key)
            .Select(x => x.IsActive)
            .ToArray();
        return NameUniqueness.Taken("blok", taken);
    }

    // Room-type name uniqueness within a business. Inactive (soft-deleted)
    // rows are included too — they are not shown on the form, but they
    // still occupy their name.
    private static async Task<IResult?> RoomTypeNameTakenAsync(
        AlbetroDbContext db, Guid businessId, string name, Guid? exceptId, CancellationToken cancellationToken)
    {
        // Same pattern as the block check, with room types and the "oda tipi" label passed to
        // Taken.
        var key = NameUniqueness.Key(name);
        return NameUniqueness.Taken("oda tipi", (await db.RoomTypes.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Id != exceptId)
            .Select(x => new { x.Name, x.IsActive })
            .ToListAsync(cancellationToken))
            .Where(x => NameUniqueness.Key(x.Name) == key)
            .Select(x => x.IsActive)
            .ToArray());
    }
}
