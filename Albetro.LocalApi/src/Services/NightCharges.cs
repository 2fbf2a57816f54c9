using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using static Albetro.LocalApi.Endpoints.AccommodationEndpoints;
using static Albetro.LocalApi.Endpoints.CashManagementEndpoints;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Overnight charges for a stay. Each night's price resolves in this order: a night that is already posted keeps
/// its stored price; then the stay's special nightly price; then a manual or channel price stored on the night;
/// else the plan (the room type's rate period price at that night, else the type's own nightly price, else none).
/// Posting charges the due nights of checked-in stays, and each night is posted only once.
/// </summary>
public static partial class NightCharges
{
    internal const string LineName = "Konaklama";
    internal const long MaxNightlyPriceKurus = 100000000L;

    private sealed record PeriodPrice(DateOnly Start, DateOnly End, long Price);

    /// <summary>Per-night plan for `Resolve`: named rate period override, else the type's own nightly
    /// (null = no plan price), over the stay's nights.</summary>
    public static async Task<List<(DateOnly Date, long? PriceKurus)>> PlanPricesAsync(
        AlbetroDbContext db, Guid businessId, Guid? roomTypeId, DateOnly arrival, DateOnly departure, CancellationToken cancellationToken)
    {
        var type = roomTypeId is { } typeId
            ? await db.RoomTypes.AsNoTracking()
                .SingleOrDefaultAsync(x => x.Id == typeId && x.BusinessId == businessId, cancellationToken)
            : null;
        // Departure is exclusive: a stay from the 1st to the 3rd has nights on the 1st and 2nd, so
        // periods are matched through the 2nd.
        var lastNight = departure.AddDays(-1);
        var periods = type is null ? [] : await (
            from period in db.RatePeriods.AsNoTracking()
            join price in db.RatePeriodPrices.AsNoTracking() on period.Id equals price.PeriodId
            where period.BusinessId == businessId && price.RoomTypeId == type.Id
                  && period.StartDate <= lastNight && period.EndDate >= arrival
            select new PeriodPrice(period.StartDate, period.EndDate, price.NightlyPriceKurus))
            .ToListAsync(cancellationToken);
        var plan = new List<(DateOnly Date, long? PriceKurus)>();
        for (var night = arrival; night < departure; night = night.AddDays(1))
        {
            // Where rate periods overlap, the first one the query returns wins; a night with no
            // period falls back to the type's own price.
            var period = periods.FirstOrDefault(x => x.Start <= night && x.End >= night);
            // With no room type both parts are null, so the night has no plan price.
            plan.Add((night, period?.Price ?? type?.NightlyPriceKurus));
        }
        return plan;
    }

    /// <summary>Resolves each planned night's price (see class comment for the order).</summary>
    public static List<NightPrice> Resolve(
        IReadOnlyList<(DateOnly Date, long? PriceKurus)> plan,
        IReadOnlyDictionary<DateOnly, ReservationNight> existing, long? special)
    {
        var nights = new List<NightPrice>(plan.Count);
        foreach (var (date, planPrice) in plan)
        {
            existing.TryGetValue(date, out var stored);
            // A posted night outranks even the special price, so changing the special price later
            // never alters what was already charged.
            if (stored?.PostedAt is not null)
            {
                // Charges are immutable: a posted night keeps its stored price.
                nights.Add(new NightPrice(date, stored.PriceKurus, stored.PriceSource, true));
            }
            else if (special is { } quote)
            {
                // The booking's quoted/confirmed price.
                nights.Add(new NightPrice(date, quote, NightPriceSource.Special));
            }
            else if (stored is { PriceSource: NightPriceSource.ManualNight or NightPriceSource.Channel, PriceKurus: not null })
            {
                // A manual or channel price stored on a night that is not posted yet.
                nights.Add(new NightPrice(date, stored.PriceKurus, stored.PriceSource));
            }
            else
            {
                // The plan price may be null, and such a night is skipped by the posting query,
                // which needs a price.
                nights.Add(new NightPrice(
                    date, planPrice, NightPriceSource.Plan));
            }
        }
        return nights;
    }

    /// <summary>Brings a stay's night rows in line with its dates and plan: unposted nights outside the stay are
    /// removed, unposted nights are repriced, posted nights stay as they are.</summary>
    public static async Task<List<ReservationNight>> SyncAsync(
        AlbetroDbContext db, Reservation reservation, Room room, CancellationToken cancellationToken)
    {
        await db.ReservationNights.Where(x => x.ReservationId == reservation.Id).LoadAsync(cancellationToken);
        // Reads the local tracked set after loading, so rows added or removed earlier in this
        // context are reflected along with the database rows.
        var tracked = db.ReservationNights.Local.Where(x => x.ReservationId == reservation.Id).ToList();
        // Only unposted rows outside the stay are removed; a posted night outside the new dates
        // stays as a charge.
        foreach (var stale in tracked.Where(x => x.PostedAt is null
                     && (x.NightDate < reservation.ArrivalDate || x.NightDate >= reservation.DepartureDate)))
        {
            db.ReservationNights.Remove(stale);
        }
        // Posted nights are kept even when they now fall outside the stay's dates, so they come
        // back in the result while never being repriced.
        var byDate = tracked.Where(x => x.PostedAt is not null
                || x.NightDate >= reservation.ArrivalDate && x.NightDate < reservation.DepartureDate)
            .ToDictionary(x => x.NightDate);

        var plan = await PlanPricesAsync(
            db, reservation.BusinessId, room.RoomTypeId, reservation.ArrivalDate, reservation.DepartureDate, cancellationToken);

        foreach (var night in Resolve(plan, byDate, reservation.SpecialNightlyPriceKurus))
        {
            if (!byDate.TryGetValue(night.Date, out var row))
            {
                row = new ReservationNight
                {
                    BusinessId = reservation.BusinessId,
                    ReservationId = reservation.Id,
                    NightDate = night.Date
                };
                db.ReservationNights.Add(row);
                byDate[night.Date] = row;
            }
            // New rows are always unposted, so they always take the resolved price; posted rows
            // are never overwritten.
            if (row.PostedAt is null)
            {
                row.PriceKurus = night.PriceKurus;
                row.PriceSource = night.Source;
            }
        }
        // The dictionary holds posted out-of-range nights plus one row per stay night, returned in
        // date order.
        return [.. byDate.Values.OrderBy(x => x.NightDate)];
    }

    /// <summary>Unposted nights before today, plus today when <paramref name="includeToday"/>, in date order.</summary>
    public static List<ReservationNight> Due(IEnumerable<ReservationNight> nights, DateOnly today, bool includeToday) =>
        nights.Where(x => x.PostedAt is null && (x.NightDate < today || includeToday && x.NightDate == today))
            .OrderBy(x => x.NightDate).ToList();

    public static async Task<(DateOnly Today, int LocalHour)> LocalNowAsync(
        AlbetroDbContext db, Guid businessId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var timeZone = await db.Businesses.AsNoTracking().Where(x => x.Id == businessId)
            .Select(x => x.TimeZone).SingleAsync(cancellationToken);
        var localNow = TimeZoneInfo.ConvertTime(now, FindTimeZone(timeZone));
        // Uses the local wall-clock date and hour, so a UTC instant just after midnight may still
        // be yesterday for the business.
        return (DateOnly.FromDateTime(localNow.DateTime), localNow.Hour);
    }

    /// <summary>Posts the due nights of every checked-in stay in businesses with accommodation and night charges
    /// enabled; returns the number of nights posted.</summary>
    public static async Task<int> PostDueForAllAsync(AlbetroDbContext db, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var enabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.AccommodationEnabled && x.NightChargesEnabled)
            .ToListAsync(cancellationToken);
        var posted = 0;
        foreach (var settings in enabled)
        {
            // `today` is the business-local date: today's night is due from the checkout hour on.
            var (today, localHour) = await LocalNowAsync(db, settings.BusinessId, now, cancellationToken);
            // For example, with a check-out hour of 11, at 10:59 local time last night is not yet
            // due and at 11:00 it is.
            var includeToday = localHour >= settings.CheckOutHour;
            var checkedIn = await db.Reservations.AsNoTracking()
                .Where(r => r.BusinessId == settings.BusinessId && r.Status == ReservationStatus.CheckedIn && r.NightChargesActive
                    && db.ReservationNights.Any(n => n.ReservationId == r.Id && n.PostedAt == null && n.PriceKurus != null
                        && (n.NightDate < today || includeToday && n.NightDate == today)))
                .Select(r => new { r.Id, r.RoomId })
                .ToListAsync(cancellationToken);
            foreach (var reservation in checkedIn)
            {
                posted += await PostInLockAsync(db, reservation.Id, reservation.RoomId, settings, today, includeToday, now, cancellationToken);
            }
        }
        return posted;
    }

    private static async Task<int> PostInLockAsync(
        AlbetroDbContext db, Guid reservationId, Guid roomId, BusinessSettings settings,
        DateOnly today, bool includeToday, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Serialized per room: the room row is locked before the stay is read and posted.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync<int>(async () =>
        {
            // Entities tracked by an earlier attempt or an earlier stay would otherwise be reused,
            // so a retried or later run could save stale rows.
            db.ChangeTracker.Clear();
            // The transaction lives inside the strategy callback, so a transient failure retries it whole.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);

            // The room row is locked before the stay is re-read, so a second poster for the same
            // room waits here and then sees the nights already posted, never charging them twice.
            await LockRoomsAsync(db, [roomId], cancellationToken);
            var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId, cancellationToken);
            // The stay may have checked out, stopped night charges or moved rooms between the
            // outer query and taking the lock; if so nothing is posted and the transaction ends
            // without changes.
            if (reservation.Status != ReservationStatus.CheckedIn || !reservation.NightChargesActive || reservation.RoomId != roomId)
            {
                return 0;
            }
            var room = await db.Rooms.AsNoTracking().SingleAsync(x => x.Id == roomId, cancellationToken);
            var nightRows = await db.ReservationNights.Where(x => x.ReservationId == reservationId)
                .ToListAsync(cancellationToken);
            var count = await PostAsync(db, reservation, room, settings,
                Due(nightRows, today, includeToday), now, cancellationToken);
            // Saving only when something was posted avoids a write for stays whose due nights all
            // lacked a price; the commit still ends the transaction.
            if (count > 0)
            {
                await db.SaveChangesAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            return count;
        });
    }

    /// <summary>Posts the given unposted, priced nights onto the stay's open room account as one order of
    /// accommodation lines and marks each night posted; returns the number of nights posted. Nothing is saved
    /// here, the caller saves.</summary>
    public static async Task<int> PostAsync(
        AlbetroDbContext db, Reservation reservation, Room room, BusinessSettings settings,
        IReadOnlyList<ReservationNight> nights, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var priced = nights.Where(x => x.PostedAt is null && x.PriceKurus is not null).ToList();
        // FindAsync also sees an account opened earlier in the same unit of work and not saved yet.
        // Only an account that still takes new lines is charged.
        if (priced.Count == 0 || reservation.RoomAccountCheckId is not { } checkId
            || await db.Checks.FindAsync([checkId], cancellationToken) is not { } account
            || account.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
        {
            return 0;
        }
        var sequence = await db.Orders.Where(x => x.CheckId == checkId)
            .MaxAsync(x => (int?)x.SequenceNumber, cancellationToken) ?? 0;
        var order = new SalesOrder
        {
            BusinessId = reservation.BusinessId,
            CheckId = checkId,
            CommandId = Guid.CreateVersion7(),
            SequenceNumber = sequence + 1,
            Status = OrderStatus.Submitted,
            SubmittedAt = now
        };
        db.Orders.Add(order);
        foreach (var night in priced)
        {
            var price = night.PriceKurus!.Value;
            var item = new OrderItem
            {
                BusinessId = reservation.BusinessId,
                OrderId = order.Id,
                ProductNameSnapshot = LineName,
                UnitPriceKurus = price,
                Quantity = 1,
                TaxRateBasisPoints = settings.AccommodationVatBasisPoints,
                IsAccommodation = true,
                AccommodationTaxRateBasisPoints = settings.AccommodationTaxBasisPoints,
                LineTotalKurus = price,
                Note = $"Oda {room.Number} • {Day(night.NightDate)} gecesi"
            };
            db.OrderItems.Add(item);
            night.OrderItemId = item.Id;
            night.PostedAt = now;
            account.SubtotalKurus += price;
            account.GrandTotalKurus += price;
        }
        account.Version++;
        return priced.Count;
    }
}

/// <summary>One night's resolved price; Posted marks a night already charged to the stay.</summary>
public sealed record NightPrice(DateOnly Date, long? PriceKurus, NightPriceSource Source, bool Posted = false);
