/*
 * Records one guest's early departure from a checked-in reservation and returns the reservation's
 * guest list. A command id that was already audited skips all checks and returns the current list
 * again. Otherwise the guest is stamped as departed, a departure notice is queued, the version is
 * raised and an audit row is added, all saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    // Konaklama sürerken tek bir kişinin erken ayrılışı. Aynı komut kimliğiyle tekrar
    // gelen istek, kayıtlı konaklamanın güncel kişi listesini yeniden döndürür.
    private static async Task<IResult> DepartGuestAsync(
        AlbetroDbContext db, Guid businessId, Guid reservationId, int sortOrder,
        GuestDepartureRequest request, CancellationToken cancellationToken)
    {
        // A non-null result is used as the reservation id, so a repeated command gets the same
        // response shape as the first call.
        if (await CafeEndpoints.FindAuditEntityAsync(
                db, request.CommandId, "reservation.guest_departed", cancellationToken) is { } replayId)
        {
            // The replay only reads data, so tracking is not needed.
            var replayed = await db.Reservations.AsNoTracking()
                .SingleAsync(x => x.Id == replayId, cancellationToken);
            return Results.Ok(await GuestsResponseAsync(replayed, db, cancellationToken));
        }

        var reservation = await db.Reservations
            .SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
        if (reservation is null) return Results.NotFound();
        if (reservation.Status != ReservationStatus.CheckedIn)
            return Results.Conflict(new { error = "Kişi yalnız konaklama sürerken erken ayrılabilir." });

        // This runs before the guests are loaded, so the departed checks below read the list only
        // after it.
        await KbsNotifications.LockReservationGuestsAsync(db, reservation.Id, cancellationToken);
        var guests = await db.ReservationGuests
            .Where(x => x.ReservationId == reservation.Id)
            .ToListAsync(cancellationToken);
        // Throws rather than picking one if two guests share a sort order.
        var guest = guests.SingleOrDefault(x => x.SortOrder == sortOrder);
        if (guest is null) return Results.NotFound();
        if (guest.DepartedAt is not null)
            return Results.Conflict(new { error = "Bu kişinin ayrılışı zaten yazıldı." });
        // Son kalan kişi için konaklamanın kendisi kapatılır.
        if (!guests.Any(x => x.Id != guest.Id && x.DepartedAt is null))
            return Results.Conflict(new
            {
                error = "Son kalan konaklayan ayrılırken konaklamanın çıkışı yapılır.",
                code = "last_guest_departure"
            });

        // One timestamp is used for both the guest row and the queued notice, so they agree.
        var departedAt = DateTimeOffset.UtcNow;
        guest.DepartedAt = departedAt;
        await KbsNotifications.EnqueueDepartureAsync(
            db, reservation, guest.Id, departedAt, cancellationToken);
        reservation.Version++;
        // The guest count is adults plus children, not the number still staying.
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.guest_departed",
            "Reservation", reservation.Id,
            new { sortOrder, guestCount = reservation.Adults + reservation.Children });
        // The departure, version bump and audit row are only stored here; nothing above is written
        // earlier.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(await GuestsResponseAsync(reservation, db, cancellationToken));
    }
}
