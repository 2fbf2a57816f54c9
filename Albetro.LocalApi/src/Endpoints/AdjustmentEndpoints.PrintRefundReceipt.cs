/*
 * Queues a refund-receipt print job on the printer that holds the business's Check role. A job
 * already stored under the same command id for this business is returned as is, so a repeated
 * request does not queue a second job. Otherwise the handler loads the refund payment, the printer
 * assignment, the check, the business name and the refund's audit event. It builds a receipt
 * payload from them and saves it as JSON in a new queued PrintJob. The replies are 400 for an
 * empty command id, 404 for no matching refund and 409 when no Check printer is assigned.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    private static async Task<IResult> PrintRefundReceiptAsync(
        PrintRefundReceiptRequest request, Guid businessId, Guid refundId, Guid checkId,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // The command id becomes the job's idempotency key, so an empty id would make every such
        // request match the same stored job.
        if (request.CommandId == Guid.Empty)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["CommandId"] = ["Komut kimliği zorunludur."],
            });
        }

        // The lookup is scoped to the business, so the same command id used by another business
        // does not count as a replay.
        var existing = await db.PrintJobs.AsNoTracking()
            .SingleOrDefaultAsync(x => x.IdempotencyKey == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (existing != null)
        {
            return Results.Ok(PrinterEndpoints.ToPrintJobResponse(existing));
        }

        // The payment must be a refund row (Reversed, pointing at another payment), belong to this
        // check and business, and not carry the PAYMENT_REVERSAL error code of a full reversal;
        // anything else answers 404.
        var refund = await db.Payments
            .AsNoTracking()
            .SingleOrDefaultAsync(x =>
                x.Id == refundId
                && x.CheckId == checkId
                && x.BusinessId == businessId
                && x.Status == PaymentStatus.Reversed
                && x.ReversalOfPaymentId != null
                && x.ErrorCode != ReversalPairing.ReversalErrorCode,
                cancellationToken);

        if (refund is null) return Results.NotFound();

        var checkPrinter = await db.PrinterRoleAssignments
            .AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId && x.Role == PrinterRole.Check, cancellationToken);
        if (checkPrinter is null)
        {
            return Results.Conflict(new { message = "Adisyon yazıcısı seçilmemiş; Yazıcılar ekranından Adisyon yazıcısını seçin." });
        }

        // SingleAsync throws instead of returning null when no check row has this id.
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == checkId, cancellationToken);
        var businessName = await db.Businesses.Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);

        // İade kaydının audit verisindeki iade edilen ürünler
        var refundAudit = await db.AuditEvents.AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && x.EventType == "payment.refunded"
                && x.EntityId == refund.Id)
            .Select(x => new { x.Reason, x.DataJson })
            .FirstOrDefaultAsync(cancellationToken);
        // Only the first matching audit event is read; without one, the receipt has no item lines
        // and no reason footer.
        var refundedItems = new List<ReceiptItem>();
        if (refundAudit != null)
        {
            using var doc = JsonDocument.Parse(refundAudit.DataJson);
            if (doc.RootElement.TryGetProperty("refundedItems", out var itemsEl) && itemsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in itemsEl.EnumerateArray())
                {
                    var name = it.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // A missing or non-numeric quantity becomes 0, so the next check drops that
                    // entry along with blank names; for example {"name":"Tea","quantity":2} gives
                    // one line with quantity 2.
                    var qty = it.TryGetProperty("quantity", out var q) && q.ValueKind == JsonValueKind.Number ? q.GetDecimal() : 0m;
                    if (!string.IsNullOrWhiteSpace(name) && qty > 0)
                    {
                        // Price fields are zero, so each line shows only a name and quantity; the
                        // amount comes from the refund payment.
                        refundedItems.Add(new ReceiptItem(name!, qty, 0, 0, null, 0, 0, null));
                    }
                }
            }
        }

        var pointName = await CheckClosingReceipt.ResolvePointNameAsync(check, db, cancellationToken);
        // CreatedAt falls back to UpdatedAt when the refund has no CompletedAt. The grand total
        // and the single payment line both carry the refund amount.
        var payload = new ReceiptPayload(
            PrintJobType.RefundReceipt,
            BusinessName: businessName!,
            ServicePointName: pointName,
            CheckNumber: check.Number,
            OrderSequenceNumber: null,
            CreatedAt: refund.CompletedAt ?? refund.UpdatedAt,
            Items: refundedItems,
            GrandTotalKurus: refund.AmountKurus,
            Payments: [new ReceiptPaymentLine(refund.Method.ToString(), refund.AmountKurus, 0)],
            Footer: string.IsNullOrWhiteSpace(refundAudit?.Reason) ? null : $"Neden: {refundAudit!.Reason!.Trim()}",
            IsRefund: true);

        var job = new PrintJob
        {
            BusinessId = businessId,
            PrinterId = checkPrinter.PrinterId,
            Type = PrintJobType.RefundReceipt,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = request.CommandId,
            PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options),
        };

        db.PrintJobs.Add(job);
        await db.SaveChangesAsync(cancellationToken);

        // This is the same response shape as the replay branch, so a retried request cannot tell a
        // new job from a stored one.
        return Results.Ok(PrinterEndpoints.ToPrintJobResponse(job));
    }
}
