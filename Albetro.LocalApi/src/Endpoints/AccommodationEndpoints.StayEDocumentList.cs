/*
 * Returns a business's stay e-document requests, each paired with its reservation, after an access
 * guard has passed. The query keeps open requests plus recently issued or cancelled ones, newest
 * first and capped in number. Room and total facts for those reservations are then loaded in one
 * batch, and each row is shaped without buyer details.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    private static async Task<IResult> ListStayEDocumentRequestsAsync(Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // When the guard yields a result it is returned unchanged, so a denied caller triggers no
        // query.
        var (denied, _) = await EDocumentGuardAsync(businessId, context, db, auth, cancellationToken);
        if (denied is not null) return denied;

        // Cards in these two statuses are listed only while they changed within the issue window.
        var issuedSince = DateTimeOffset.UtcNow - StayIssuedListWindow;
        // The inner join drops requests whose ReservationId is null or matches no reservation.
        // Issued requests are aged by IssuedAt, cancelled ones by UpdatedAt. Take runs after the
        // descending sort, so the cap keeps the newest rows.
        var rows = await (
                from request in db.EDocumentRequests.AsNoTracking()
                join reservation in db.Reservations.AsNoTracking() on request.ReservationId equals (Guid?)reservation.Id
                where request.BusinessId == businessId
                    && ((request.Status != EDocumentRequestStatus.Issued && request.Status != EDocumentRequestStatus.Cancelled)
                        || (request.Status == EDocumentRequestStatus.Issued && request.IssuedAt >= issuedSince)
                        || (request.Status == EDocumentRequestStatus.Cancelled && request.UpdatedAt >= issuedSince))
                orderby request.CreatedAt descending
                select new { Request = request, Reservation = reservation })
            .Take(StayRequestListLimit)
            .ToListAsync(cancellationToken);

        // Facts are fetched once for all listed reservations rather than per request. With no
        // rows, the response is an empty array.
        var (rooms, totals) = await StayFactsAsync(rows.Select(x => x.Reservation).ToArray(), db, cancellationToken);
        return Results.Ok(rows.Select(x => StayRequestResponse(x.Request, x.Reservation, rooms, totals, withBuyer: false)).ToArray());
    }
}
