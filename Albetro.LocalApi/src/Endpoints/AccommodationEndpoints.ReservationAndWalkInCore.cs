/*
 * Creates accommodation reservations and walk-ins, and maps reservation, deposit and cash-shift
 * entities into response records. Both creation paths are idempotent on CommandId: a repeated
 * command returns the existing reservation with 200 instead of a duplicate. A walk-in returns
 * early on the first failing check (room, busy, overlap, license, identity, price). It then tracks
 * the reservation, guests, room account, audit, KBS notice and optional night charges, and hands
 * the save to SaveStayAsync. The mapping helpers read lookups that callers build, keyed by
 * reservation id.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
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
    /// Builds the summary of an ended stay with phone and note blanked. canIssue has three cases.
    /// With no keptAt entry, it is true only while some deposit remains. With a kept timestamp, it
    /// is true while now is within StayIssueWindow of it. With an entry whose value is null, it is
    /// true.
    /// </summary>
    private static EndedReservationResponse ToEndedResponse(
        ReservationResponse response,
        Dictionary<Guid, RoomDeposits.Totals> deposits,
        Dictionary<Guid, DateTimeOffset?> keptAt,
        DateTimeOffset now,
        Dictionary<Guid, DateTimeOffset> endedAt,
        Dictionary<Guid, DateTimeOffset> updatedAt)
    {
        // A reservation with no deposit rows gets empty totals, so RemainingKurus and KeptKurus
        // never come from a null.
        var totals = deposits.GetValueOrDefault(response.Id) ?? RoomDeposits.Totals.Empty;
        bool canIssue;
        if (!keptAt.TryGetValue(response.Id, out var kept))
        {
            canIssue = totals.RemainingKurus > 0L;
        }
        else if (kept is { } keptValue)
        {
            canIssue = now - keptValue <= StayIssueWindow;
        }
        else
        {
            canIssue = true;
        }

        return new EndedReservationResponse(
            response with { GuestPhone = null, Note = null },
            endedAt.TryGetValue(response.Id, out var ended) ? ended : updatedAt[response.Id],
            totals.KeptKurus,
            canIssue);
    }

    /// <summary>
    /// Creates a future reservation without checking anyone in. Night charges and the audit row are
    /// tracked before the single SaveChangesAsync, so they are written together.
    /// </summary>
    private static async Task<IResult> CreateReservationCoreAsync(
        AlbetroDbContext db,
        CreateReservationRequest request,
        Guid businessId,
        CancellationToken cancellationToken)
    {
        // The CommandId lookup is not scoped to businessId. SingleOrDefaultAsync throws if more
        // than one row shares the id.
        var existing = await db.Reservations
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (existing != null)
        {
            return Results.Ok(await ToResponseAsync(existing.Id, db, cancellationToken));
        }

        // The room must belong to businessId, so another business's room gets the same 409 as a
        // missing one.
        var room = await db.Rooms
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == request.RoomId && x.BusinessId == businessId, cancellationToken);
        if (room == null || !room.IsActive)
        {
            return Results.Conflict(new { error = "Oda bulunamadı ya da pasif." });
        }

        // A non-null result is a ready-made error response that is returned as is.
        var overlap = await OverlapAsync(room, request.ArrivalDate, request.DepartureDate, null, db, cancellationToken);
        if (overlap != null)
        {
            return overlap;
        }

        // The guest name is trimmed and its inner whitespace collapsed. Phone and note go through
        // NormalizeOptional with limits of 32 and 500.
        var reservation = new Reservation
        {
            BusinessId = businessId,
            RoomId = room.Id,
            CommandId = request.CommandId,
            GuestName = CafeEndpoints.CollapseWhitespace(request.GuestName.Trim())!,
            GuestPhone = CafeEndpoints.NormalizeOptional(request.GuestPhone, 32),
            Adults = request.Adults,
            Children = request.Children,
            ArrivalDate = request.ArrivalDate,
            DepartureDate = request.DepartureDate,
            Note = CafeEndpoints.NormalizeOptional(request.Note, 500),
            SpecialNightlyPriceKurus = request.SpecialNightlyPriceKurus
        };
        db.Reservations.Add(reservation);
        await NightCharges.SyncAsync(db, reservation, room, cancellationToken);
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.created", "Reservation", reservation.Id, AuditData(reservation, room));
        await db.SaveChangesAsync(cancellationToken);

        // The Created location points at this reservation under the business's accommodation
        // routes.
        var location = $"/api/v1/businesses/{businessId}/accommodation/reservations/{reservation.Id}";
        return Results.Created(location, await ToResponseAsync(reservation.Id, db, cancellationToken));
    }

    /// <summary>
    /// Registers a guest who arrives without a booking. The stay runs from today to departure, is
    /// marked CheckedIn and gets a room account at once.
    /// </summary>
    private static async Task<IResult> WalkInCoreAsync(
        AlbetroDbContext db,
        WalkInRequest request,
        Guid roomId,
        Guid businessId,
        DateOnly today,
        DateOnly departure,
        LicenseService licenses,
        List<ReservationGuest> guests,
        SessionPrincipal principal,
        CancellationToken cancellationToken)
    {
        var existing = await db.Reservations
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (existing != null)
        {
            return Results.Ok(await ToResponseAsync(existing.Id, db, cancellationToken));
        }

        var room = await db.Rooms
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == roomId && x.BusinessId == businessId, cancellationToken);
        if (room == null || !room.IsActive)
        {
            return Results.Conflict(new { error = "Oda bulunamadı ya da pasif." });
        }

        // The busy check comes before the date-range overlap check for today to departure, and
        // either one stops the walk-in.
        var busy = await RoomBusyAsync(room, null, db, cancellationToken);
        if (busy != null)
        {
            return busy;
        }

        var overlap = await OverlapAsync(room, today, departure, null, db, cancellationToken);
        if (overlap != null)
        {
            return overlap;
        }

        // License is checked only after the room passes, so a blocked license is reported only for
        // a usable room.
        if (!await licenses.CanStartNewSaleAsync(businessId, cancellationToken))
        {
            return CafeEndpoints.LicenseBlocked();
        }

        var reservation = new Reservation
        {
            BusinessId = businessId,
            RoomId = room.Id,
            CommandId = request.CommandId,
            GuestName = CafeEndpoints.CollapseWhitespace(request.GuestName.Trim())!,
            GuestPhone = CafeEndpoints.NormalizeOptional(request.GuestPhone, 32),
            Adults = request.Adults,
            Children = request.Children,
            ArrivalDate = today,
            DepartureDate = departure,
            Note = CafeEndpoints.NormalizeOptional(request.Note, 500),
            Status = ReservationStatus.CheckedIn,
            CheckedInAt = DateTimeOffset.UtcNow,
            SpecialNightlyPriceKurus = request.SpecialNightlyPriceKurus
        };

        // Identity data is required only when the business setting asks for it. This check runs
        // before anything is added to the context.
        if (await GuestIdentityRequiredAsync(businessId, db, cancellationToken))
        {
            var missingIdentity = MissingIdentity(reservation, guests);
            if (missingIdentity != null)
            {
                return missingIdentity;
            }
        }

        db.Reservations.Add(reservation);
        // Guests are stamped with the business and the reservation id. Reservation.Id must already
        // be set before saving for this link to hold.
        foreach (var guest in guests)
        {
            guest.BusinessId = businessId;
            guest.ReservationId = reservation.Id;
            db.ReservationGuests.Add(guest);
        }

        // The synced nights are kept for the price check and for posting charges below.
        var nights = await NightCharges.SyncAsync(db, reservation, room, cancellationToken);
        var settings = await NightChargeSettingsAsync(businessId, db, cancellationToken);
        if (settings.NightChargesEnabled)
        {
            // This early return happens after the reservation and guests were added to the context
            // but before SaveStayAsync.
            var missingPrice = MissingPrice(nights, room);
            if (missingPrice != null)
            {
                return missingPrice;
            }
        }

        // The account gets a fresh version-7 id and is linked back through RoomAccountCheckId.
        var account = OpenAccount(db, businessId, room, reservation, Guid.CreateVersion7(), principal);
        reservation.RoomAccountCheckId = account.Id;
        // The stay records whether night charges were on at check-in, and that flag decides the
        // posting below.
        reservation.NightChargesActive = settings.NightChargesEnabled;
        CafeEndpoints.AddAudit(db, businessId, request.CommandId, "reservation.walk_in", "Reservation", reservation.Id, AuditData(reservation, room));
        await KbsNotifications.EnqueueCheckInAsync(db, reservation, guests, DateTimeOffset.UtcNow, cancellationToken);
        if (reservation.NightChargesActive)
        {
            // Posts the nights that NightCharges.Due selects for today, with true as its last
            // argument.
            await NightCharges.PostAsync(db, reservation, room, settings, NightCharges.Due(nights, today, true), DateTimeOffset.UtcNow, cancellationToken);
        }

        return await SaveStayAsync(db, reservation.Id, cancellationToken);
    }

    private static bool HasNameKey(string name, string key) => NameUniqueness.Key(name) == key;

    /// <summary>
    /// True when another room type (one not in typeIds) already uses one of the channel codes being
    /// assigned.
    /// </summary>
    private static bool IsCodeTakenByOtherType(ChannelRoomTypeMap map, Guid[] typeIds, HashSet<string> newCodes)
        => !typeIds.Contains(map.RoomTypeId) && newCodes.Contains(map.ChannelRoomTypeCode);

    private static bool BelongsToRoomType(ChannelRoomTypeMap map, Guid roomTypeId) => map.RoomTypeId == roomTypeId;

    private static ReservationResponse MapReservation(
        Reservation reservation,
        Dictionary<Guid, Room> rooms,
        Dictionary<Guid, string> blocks,
        Dictionary<Guid, CheckResponse> accounts,
        ILookup<Guid, ReservationNight> nights,
        Dictionary<Guid, int> identities,
        Dictionary<Guid, (int, int, int)> kbs,
        Dictionary<Guid, RoomDeposits.Totals> deposits,
        Dictionary<Guid, CheckEDocumentResponse> invoices)
    {
        // Attaches the room account only when the reservation has one and the caller loaded it;
        // otherwise it is null.
        var account = reservation.RoomAccountCheckId is { } checkId && accounts.TryGetValue(checkId, out var found)
            ? found
            : null;

        // Missing keys yield an empty night list, zero identities, a (0, 0, 0) KBS tuple, empty
        // deposit totals and a null invoice.
        return ToResponse(
            reservation,
            rooms,
            blocks,
            account,
            nights[reservation.Id].ToList(),
            identities.GetValueOrDefault(reservation.Id),
            kbs.GetValueOrDefault(reservation.Id),
            deposits.GetValueOrDefault(reservation.Id) ?? RoomDeposits.Totals.Empty,
            invoices.GetValueOrDefault(reservation.Id));
    }

    /// <summary>
    /// Hands out the request's command id on the first call and a new version-7 id on each later
    /// call. Each returned function keeps its own flag.
    /// </summary>
    private static Func<Guid> CommandIds(Guid firstCommandId)
    {
        var first = true;
        return () =>
        {
            if (!first)
            {
                return Guid.CreateVersion7();
            }

            first = false;
            return firstCommandId;
        };
    }

    /// <summary>
    /// The totals indexer throws unless deposits were loaded for this reservation. A room with no
    /// name yields an empty string.
    /// </summary>
    private static OpenDepositResponse ToOpenDeposit(
        Reservation reservation,
        Dictionary<Guid, string> rooms,
        Dictionary<Guid, RoomDeposits.Totals> totals)
        => new OpenDepositResponse(
            reservation.Id,
            reservation.GuestName,
            rooms.GetValueOrDefault(reservation.RoomId, string.Empty),
            reservation.ArrivalDate,
            reservation.DepartureDate,
            reservation.Status,
            reservation.Version,
            totals[reservation.Id].RemainingKurus);

    /// <summary>
    /// The opener's name is empty when the user id is not in names.
    /// </summary>
    private static DepositCashRegisterResponse ToDepositCashRegister(CashShift shift, Dictionary<Guid, string> names)
        => new DepositCashRegisterResponse(
            shift.Id,
            shift.RegisterName,
            shift.OpenedAt,
            names.GetValueOrDefault(shift.OpenedByUserId) ?? string.Empty);
}
