/*
 * Applies an update command to an existing reservation after checking the caller's access and the
 * request, confirming the reservation belongs to the business, then running the command under a
 * lock keyed by its room.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
namespace Albetro.LocalApi.Endpoints;
public static partial class AccommodationEndpoints {
private static async Task<IResult> UpdateReservationAsync(
Guid reservationId,
Guid businessId,
AlbetroDbContext db,
ReservationCommandRequest request,
CancellationToken cancellationToken,
LicenseService licenses,
HttpContext context,
SessionAuthService auth) {
// A non-null guard is an error result returned as-is.
var (guard, principal) = await GuardAsync(businessId, context, db, auth, cancellationToken, Permission.Reception, Permission.Payments);
if (guard is not null) return guard;
var invalid = ValidateCommand(request);
if (invalid is not null) return invalid;
// Filtering on businessId too makes another business's reservation answer 404.
var reservation = await db.Reservations.AsNoTracking().SingleOrDefaultAsync(x => x.Id == reservationId && x.BusinessId == businessId, cancellationToken);
if (reservation is null) return Results.NotFound();
// Only the room id is taken from this read.
return await LockedAsync(db, reservation.RoomId, cancellationToken, () => ApplyReservationCommandAsync(reservationId, businessId, db, request, principal, licenses, cancellationToken));
}
}
