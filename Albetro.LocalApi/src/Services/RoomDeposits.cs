using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Advance payments (kapora) on the stay, mirrored into the booking so cash goes through the
/// kasa and the binder while a competing direct room record cannot occupy the same room.
///
/// Resolution of a deposit when the stay settles:
///  • Drawn down on the guest bill: a deposit payment settles the bill, so nothing is collected
///    again at the counter.
///  • Kept portion: swept into an income check (Kapora geliri), so the slip lists it and the
///    close batch sums it.
///  • Refund and card received (the card was charged by the external POS): nothing busted.
/// </summary>
internal static class RoomDeposits
{
    internal const string IncomeLineName = "Kapora geliri";

    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The kapora received on several reservations at once, in one batch read. A per-reservation
    /// lookup is an N+1 that can stall a whole-day pull for some clients; the batch does it in
    /// two queries however many stays are read.
    /// </summary>
    public static async Task<Dictionary<Guid, Totals>> TotalsAsync(
        IReadOnlyCollection<Guid> reservationIds,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Duplicates are removed so each reservation appears once as a dictionary key; every id
        // given gets an entry, zeros when it has no deposit rows.
        var ids = reservationIds.Distinct().ToArray();
        var entries = await db.ReservationDeposits.AsNoTracking()
            .Where(x => ids.Contains(x.ReservationId))
            .Select(x => new { x.ReservationId, x.Type, x.AmountKurus })
            .ToListAsync(cancellationToken);

        // Only stays with deposit entries are queried for deposit payments, which keeps the second
        // query small.
        var withDeposit = entries.Select(x => x.ReservationId).Distinct().ToArray();

        var payments = await db.Payments.AsNoTracking()
            .Where(x => x.Method == PaymentMethod.Deposit
                && x.Status == PaymentStatus.Succeeded)
            .Join(db.Checks.AsNoTracking()
                    .Where(x => x.ReservationId != null && withDeposit.Contains(x.ReservationId.Value)),
                x => x.CheckId, x => x.Id, (x, check) => new { ReservationId = check.ReservationId!.Value, Payment = x })
            .ToListAsync(cancellationToken);

        var applied = payments
            .GroupBy(x => x.ReservationId)
            .ToDictionary(
                g => g.Key,
                g => CheckPaymentTotals.EffectivePaid(g.Select(x => x.Payment)));

        return ids.ToDictionary(id => id, id =>
        {
            long Sum(DepositEntryType type) =>
                entries.Where(x => x.ReservationId == id && x.Type == type).Sum(x => x.AmountKurus);

            return new Totals(
                ReceivedKurus: Sum(DepositEntryType.Received),
                RefundedKurus: Sum(DepositEntryType.Refunded),
                KeptKurus: Sum(DepositEntryType.Kept),
                AppliedKurus: applied.GetValueOrDefault(id));
        });
    }

    /// <summary>Kapora book for one stay.</summary>
    public static async Task<Totals> TotalsAsync(
        Guid reservationId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var byReservation = await TotalsAsync([reservationId], db, cancellationToken);
        return byReservation.GetValueOrDefault(reservationId) ?? Totals.Empty;
    }

    /// <summary>
    /// Draws the stay's remaining kapora down on a closing guest bill, as a manual deposit
    /// payment — a sales check paid with a kapora collects nothing at the POS: the guest walks
    /// out owing nothing and the money was accounted for when it came in. Returns the applied
    /// amount (0 outside the draw rules).
    /// </summary>
    public static async Task<long> ApplyAsync(
        SalesCheck check,
        AlbetroDbContext db,
        DateTimeOffset now,
        bool queueClosingReceipt,
        Guid commandId,
        CancellationToken cancellationToken)
    {
        // Only open or partially paid room bills tied to a stay take a draw; anything else returns
        // 0 without touching the database.
        if (check.Channel != SalesChannel.Room || check.ReservationId is not { } reservationId
            || check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
            return 0;

        var remaining = (await TotalsAsync(reservationId, db, cancellationToken)).RemainingKurus;
        if (remaining <= 0)
            return 0;

        var paid = await CheckPaymentTotals.EffectivePaidAsync(check.Id, db, cancellationToken);
        var due = check.GrandTotalKurus - paid;
        if (due <= 0)
            return 0;

        // The draw is capped at both the kapora left and the bill's balance. Example: 500.00 left
        // and a 320.00 balance applies 320.00 and closes the bill; 200.00 left applies 200.00 and
        // leaves it partially paid.
        var amount = Math.Min(remaining, due);
        var payment = DepositPayment(check, amount, now, commandId);
        db.Payments.Add(payment);

        var newBalance = due - amount;
        // ClosedAt is cleared when the bill stays partially paid so an earlier close time does not
        // survive.
        check.Status = newBalance == 0 ? CheckStatus.Closed : CheckStatus.PartiallyPaid;
        check.ClosedAt = newBalance == 0 ? now : null;
        // The version bump marks the check as changed for clients holding an older copy.
        check.Version += 1;

        // The same guest-bill receipt the cash-register path queues: the guest walks out of a
        // kapora-settled stay holding a record of it — settled, the kapora drawn on the folio —
        // rather than none at all.
        if (newBalance == 0 && queueClosingReceipt)
            await CheckClosingReceipt.QueueAsync(check.BusinessId, check, db, cancellationToken);

        CafeEndpoints.AddAudit(db, check.BusinessId, payment.CommandId,
            "payment.deposit_applied", "Payment", payment.Id,
            new { check.Id, reservationId, payment.AmountKurus, balanceKurus = newBalance });
        AddPaymentOutbox(db, payment);

        return amount;
    }

    /// <summary>
    /// Settlement preflight on the deposit path: returns a conflict when the stay's kapora
    /// blocks the chosen payment method, otherwise null.
    /// </summary>
    public static async Task<IResult?> ApplyBeforePaymentAsync(
        SalesCheck check,
        PaymentMethod method,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Methods other than cash and the register POS are refused while the stay holds kapora.
        if (method is not (PaymentMethod.Cash or PaymentMethod.Card))
        {
            if (await HasDepositAsync(check, db, cancellationToken))
                return FiscalBlocked();
        }
        else if (method != PaymentMethod.Cash)
            await ApplyAsync(check, db, DateTimeOffset.Now, queueClosingReceipt: false, Guid.Empty, cancellationToken);

        return null;
    }

    /// <summary>
    /// True when the room check already carries a deposit payment or its stay still has kapora
    /// left to draw down.
    /// </summary>
    public static async Task<bool> HasDepositAsync(SalesCheck check, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        if (check.Channel != SalesChannel.Room || check.ReservationId is not { } reservationId)
            return false;

        // An earlier deposit payment on this check counts even after the stay's kapora is used up.
        if (await db.Payments.AsNoTracking().AnyAsync(
            x => x.CheckId == check.Id && x.Method == PaymentMethod.Deposit, cancellationToken))
            return true;

        var totals = await TotalsAsync(reservationId, db, cancellationToken);
        return totals.RemainingKurus > 0;
    }

    /// <summary>
    /// Conflict returned when a stay carrying kapora would be paid through the cash register's POS.
    /// </summary>
    public static IResult FiscalBlocked() => Results.Conflict(new
    {
        error = "Kaporalı oda hesabı yazarkasa POS'tan ödenmez: kartı harici POS'tan çekip ödemeyi kart olarak kaydedin.",
        code = "deposit_fiscal_unsupported",
    });

    internal sealed record Totals(long ReceivedKurus, long RefundedKurus, long KeptKurus, long AppliedKurus)
    {
        internal static readonly Totals Empty = new(0, 0, 0, 0);

        /// <summary>
        /// Kept kapora is not subtracted here; it is counted in Applied through the income check's
        /// deposit payment. Example: 1,000 received, 200 refunded, 300 kept and 500 drawn on bills
        /// gives Applied 800 and Remaining 0.
        /// </summary>
        public long RemainingKurus => ReceivedKurus - RefundedKurus - AppliedKurus;
        /// <summary>
        /// Kept portions are swept through income checks, so subtracting them leaves only what went
        /// onto guest bills; with the numbers above, 800 − 300 = 500.
        /// </summary>
        public long AppliedToStayKurus => AppliedKurus - KeptKurus;
    }

    /// <summary>True when the check is a kapora income check recorded on a reservation deposit.</summary>
    public static Task<bool> IsIncomeCheckAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        db.ReservationDeposits.AsNoTracking().AnyAsync(x => x.IncomeCheckId == checkId, cancellationToken);

    /// <summary>
    /// A closed income check for kapora kept by the business: one order line paid with a deposit
    /// payment, so the slip lists it and the close batch sums it.
    /// </summary>
    public static SalesCheck AddIncomeCheck(
        AlbetroDbContext db,
        Reservation reservation,
        Room room,
        BusinessSettings settings,
        long amountKurus,
        string reason,
        DateTimeOffset now)
    {
        // The check is created already closed with subtotal equal to grand total, since the kept
        // sum carries no discount or service charge.
        var check = new SalesCheck
        {
            BusinessId = reservation.BusinessId,
            CommandId = Guid.CreateVersion7(),
            Channel = SalesChannel.Room,
            RoomId = room.Id,
            ReservationId = reservation.Id,
            CustomerName = reservation.GuestName,
            Status = CheckStatus.Closed,
            SubtotalKurus = amountKurus,
            GrandTotalKurus = amountKurus,
            ClosedAt = now,
        };
        db.Checks.Add(check);

        var order = new SalesOrder
        {
            BusinessId = reservation.BusinessId,
            CheckId = check.Id,
            CommandId = Guid.CreateVersion7(),
            SequenceNumber = 1,
            Status = OrderStatus.Submitted,
            SubmittedAt = now,
        };
        db.Orders.Add(order);
        db.OrderItems.Add(new OrderItem
        {
            BusinessId = reservation.BusinessId,
            OrderId = order.Id,
            ProductId = null,
            ProductNameSnapshot = IncomeLineName,
            UnitPriceKurus = amountKurus,
            Quantity = 1,
            TaxRateBasisPoints = settings.AccommodationVatBasisPoints,
            IsAccommodation = false,
            AccommodationTaxRateBasisPoints = 0,
            LineTotalKurus = amountKurus,
            Note = $"Oda {room.Number} • {reason}",
        });

        // The deposit payment settles the income check in full, so nothing reaches the drawer and
        // the close batch sums it as income.
        var payment = DepositPayment(check, amountKurus, now, Guid.CreateVersion7());
        db.Payments.Add(payment);
        AddPaymentOutbox(db, payment);

        return check;
    }

    // A deposit payment walks no drawer at the counter: the money was accounted for when the
    // kapora came in.
    private static Payment DepositPayment(SalesCheck check, long amountKurus, DateTimeOffset now, Guid commandId) => new()
    {
        BusinessId = check.BusinessId,
        CheckId = check.Id,
        CommandId = commandId,
        Method = PaymentMethod.Deposit,
        Status = PaymentStatus.Succeeded,
        AmountKurus = amountKurus,
        TenderedAmountKurus = amountKurus,
        ChangeAmountKurus = 0,
        StartedAt = now,
        CompletedAt = now,
    };

    /// <summary>
    /// Each deposit payment gets a payment.succeeded event just as other payments do, so downstream
    /// consumers see kapora settlements.
    /// </summary>
    private static void AddPaymentOutbox(AlbetroDbContext db, Payment payment) =>
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = payment.BusinessId,
            AggregateType = "Payment",
            AggregateId = payment.Id,
            EventType = "payment.succeeded",
            PayloadJson = JsonSerializer.Serialize(new { payment.Id, payment.CheckId, Method = payment.Method.ToString(), payment.AmountKurus }),
        });

    /// <summary>
    /// Kuruş are hundredths of a lira; 123456 is shown as "1.234,56 ₺" in Turkish formatting.
    /// </summary>
    internal static string Money(long kurus) => ((decimal)kurus / 100).ToString("N2", Turkish) + " ₺";
}
