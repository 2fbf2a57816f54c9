/*
 * Helpers for the accommodation endpoints that read reservation guests without change tracking.
 * One picks the name a stay is greeted under; the other counts, per reservation, the guests whose
 * identity details are complete.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Who the stay is greeted as: the given guest of the reservation
    /// (name + nationality), falling back to the booking's own guest name.
    /// </summary>
    private static async Task<string?> GuestWelcomeNameAsync(
        Reservation stay,
        Guid? guestId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // The guest must belong to this stay, so an id from another reservation finds nothing and
        // falls back to the booking name.
        var raw = guestId.HasValue
            ? await (
                from g in db.ReservationGuests.AsNoTracking()
                where g.Id == guestId.Value
                    && g.ReservationId == stay.Id
                select new { g.FirstName, g.LastName, g.Nationality }
            ).FirstOrDefaultAsync(cancellationToken)
            : null;

        if (raw is not null)
        {
            // Trim covers a missing half, e.g. an empty first name with last name "Smith" gives
            // "Smith"; both empty gives "", which falls through.
            var full = $"{raw.FirstName} {raw.LastName}".Trim();
            if (full.Length > 0) return WelcomeName(full, raw.Nationality);
        }
        // A blank booking name yields null rather than an empty greeting.
        return string.IsNullOrWhiteSpace(stay.GuestName) ? null : stay.GuestName.Trim();
    }

    private static async Task<Dictionary<Guid, int>> CompleteIdentityCountsAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> reservationIds,
        CancellationToken cancellationToken)
    {
        // A guest with a Turkish ID document needs no birth date or gender. Reservations without
        // any complete guest are absent from the dictionary, not counted as zero.
        return await (
            from g in db.ReservationGuests.AsNoTracking()
            where reservationIds.Contains(g.ReservationId)
                && g.IdentityPurgedAt == null
                && g.FirstName != ""
                && g.LastName != ""
                && g.DocumentNumber != null
                && g.DocumentNumber != ""
                && (g.DocumentType == GuestDocumentType.TurkishId
                    || (g.BirthDate != null && g.Gender != null))
            group g by g.ReservationId into grp
            select new { ReservationId = grp.Key, Count = grp.Count() }
        ).ToDictionaryAsync(x => x.ReservationId, x => x.Count, cancellationToken);
    }
}
