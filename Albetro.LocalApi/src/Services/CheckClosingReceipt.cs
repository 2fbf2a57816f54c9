using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Endpoints;
using Albetro.LocalApi.Printing;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The payment part of a check receipt: the payment lines still standing, with the change, tips
/// and refunds of the check, all in kuruş.
/// </summary>
public sealed record CheckReceiptBreakdown(IReadOnlyList<ReceiptPaymentLine> Lines, long Change, long Tip, long Refund);

/// <summary>
/// The receipt printed when a check closes, on the confirmed Adisyon (Check) printer.
/// </summary>
public static class CheckClosingReceipt
{
    /// <summary>
    /// Queues the closing receipt on the caller's context without saving, so it is stored together
    /// with the closed check. Without a confirmed Adisyon printer nothing is queued: closing a
    /// check never depends on a printer.
    /// </summary>
    public static async Task QueueAsync(Guid businessId, SalesCheck check, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var printerId = await db.PrinterRoleAssignments.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Role == PrinterRole.Check && x.Status == PrinterAssignmentStatus.Confirmed)
            .Select(x => (Guid?)x.PrinterId)
            .SingleOrDefaultAsync(cancellationToken);
        if (printerId is null) return;

        var businessName = await db.Businesses.AsNoTracking()
            .Where(x => x.Id == businessId)
            .Select(x => x.Name)
            .SingleAsync(cancellationToken);
        var items = await (
                from item in db.OrderItems.AsNoTracking()
                join order in db.Orders.AsNoTracking() on item.OrderId equals order.Id
                where order.CheckId == check.Id && item.Quantity - item.VoidedQuantity > 0
                orderby order.SequenceNumber, item.CreatedAt, item.Id
                select item)
            .ToListAsync(cancellationToken);
        var breakdown = await BuildBreakdownAsync(check.Id, db, cancellationToken);
        var payload = new ReceiptPayload(
            PrintJobType.CheckReceipt,
            businessName,
            await ResolvePointNameAsync(check, db, cancellationToken),
            check.Number,
            null,
            DateTimeOffset.UtcNow,
            items.Select(item => new ReceiptItem(
                    item.ProductNameSnapshot,
                    item.Quantity - item.VoidedQuantity,
                    item.UnitPriceKurus,
                    item.LineTotalKurus,
                    item.Note,
                    item.CompedQuantity,
                    0m,
                    CafeEndpoints.OptionSummary(item.SelectedOptionsJson)))
                .ToArray(),
            check.GrandTotalKurus,
            Payments: breakdown.Lines,
            ChangeKurus: breakdown.Change,
            SubtotalKurus: check.SubtotalKurus,
            DiscountKurus: check.DiscountKurus,
            TipKurus: breakdown.Tip,
            RefundKurus: breakdown.Refund,
            Footer: await FooterAsync(businessId, db, cancellationToken));
        db.PrintJobs.Add(new PrintJob
        {
            BusinessId = businessId,
            PrinterId = printerId.Value,
            Type = PrintJobType.CheckReceipt,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = Guid.CreateVersion7(),
            PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
        });
    }

    /// <summary>
    /// Reads the check's payments including the ones added or changed on this context and not yet
    /// saved, since the closing payment is usually still pending in the caller's unit of work.
    /// Payments undone by a reversal (PAYMENT_REVERSAL) are left out; refunds are summed apart.
    /// </summary>
    public static async Task<CheckReceiptBreakdown> BuildBreakdownAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // A tracking query returns the context's own (possibly modified) instances; Local then
        // adds the rows that exist only in the context.
        await db.Payments.Where(x => x.CheckId == checkId).LoadAsync(cancellationToken);
        var payments = db.Payments.Local
            .Where(x => x.CheckId == checkId)
            .OrderBy(x => x.StartedAt ?? x.CreatedAt)
            .ToList();
        var reversed = payments
            .Where(x => x.Status == PaymentStatus.Reversed && x.ErrorCode == ReversalPairing.ReversalErrorCode && x.ReversalOfPaymentId is not null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        var standing = payments
            .Where(x => (x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending) && !reversed.Contains(x.Id))
            .ToList();
        var refund = payments
            .Where(x => x.Status == PaymentStatus.Reversed && x.ReversalOfPaymentId is not null && x.ErrorCode != ReversalPairing.ReversalErrorCode)
            .Sum(x => x.AmountKurus);
        return new CheckReceiptBreakdown(
            standing.Select(x => new ReceiptPaymentLine(x.Method.ToString(), x.AmountKurus, x.TipKurus)).ToArray(),
            standing.Sum(x => x.ChangeAmountKurus),
            standing.Sum(x => x.TipKurus),
            refund);
    }

    /// <summary>The business's receipt footer, or null when none is set.</summary>
    public static Task<string?> FooterAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.ReceiptFooter)
            .SingleOrDefaultAsync(cancellationToken);

    /// <summary>Where the check was served, as the check screens name it (room, table, takeaway…).</summary>
    public static Task<string> ResolvePointNameAsync(SalesCheck check, AlbetroDbContext db, CancellationToken cancellationToken) =>
        CafeEndpoints.CheckPlaceNameAsync(check.Channel, check.CustomerName, check.ServicePointId, db, cancellationToken, check.RoomId);
}
