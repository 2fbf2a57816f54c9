/*
 * Reverses a succeeded payment by adding a new Reversed payment row that points at the original,
 * reopening its check, and staging an audit event and an outbox event that are written in one
 * SaveChanges call. The handler validates the request and replays an earlier result for a repeated
 * command. It then requires sensitive-operation approval and runs conflict checks on the original
 * payment, earlier reversals, the check version, other active checks at the same service point
 * and, for cash, the shift's expected cash. Writes are staged only once every check has passed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class PaymentEndpoints
{
    public static async Task<IResult> ReversePaymentAsync(
        Guid paymentId,
        ReversePaymentRequest request,
        Guid businessId,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CashShiftService cashShiftService,
        CancellationToken cancellationToken)
    {
        // Any failed field returns one validation error under the "Reason" key. The trimmed reason
        // may be at most 500 characters, and the expected version must be at least 1.
        if (request.CommandId == Guid.Empty ||
            request.ExpectedCheckVersion < 1 ||
            string.IsNullOrWhiteSpace(request.Reason) ||
            request.Reason.Trim().Length > 500 ||
            string.IsNullOrWhiteSpace(request.ActorLabel))
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["Reason"] = ["Komut, güncel adisyon sürümü, işlem yapan ve neden zorunludur."]
            });

        // CommandId, scoped to the business, acts as an idempotency key. If it already belongs to
        // a reversal row, the earlier result is rebuilt and returned with 200 and nothing is
        // written again.
        var replay = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (replay?.ReversalOfPaymentId is not null)
            return Results.Ok(await BuildReverseResponseAsync(replay, db, cancellationToken));

        // Approval runs before the payment is loaded, so an unapproved caller gets the approval
        // error status, 403 by default, even for an unknown payment id.
        var approval = await approvalService.AuthorizeSensitiveAsync(context, businessId, SensitiveOperation.Refunds, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return Results.Json(new { message = approval.ErrorMessage }, statusCode: approval.ErrorStatus ?? StatusCodes.Status403Forbidden);
        var actor = approval.Actor!;

        var original = await db.Payments.SingleOrDefaultAsync(x => x.Id == paymentId && x.BusinessId == businessId, cancellationToken);
        if (original is null) return Results.NotFound();
        // Only a succeeded payment that is not itself a reversal can be reversed.
        if (original.Status != PaymentStatus.Succeeded || original.ReversalOfPaymentId is not null)
            return Results.Conflict(new { message = "Yalnızca tamamlanmış bir ödeme geri alınabilir." });
        // A card payment whose reference starts with "BEKO:", compared case-insensitively, is
        // refused because it must be voided on the device first.
        if (original.Method == PaymentMethod.Card && original.ExternalReference?.StartsWith("BEKO:", StringComparison.OrdinalIgnoreCase) == true)
            return Results.Conflict(new { message = "Beko X30 TR kart iptali entegrasyon üzerinden başlatılamaz. İptali önce cihazın kendi menüsünden tamamlayın." });
        if (original.Method == PaymentMethod.Deposit && await RoomDeposits.IsIncomeCheckAsync(original.CheckId, db, cancellationToken))
            return Results.Conflict(new { message = "Kapora geliri kasada geri alınmaz; kaporayı resepsiyon rezervasyondan kapattı." });

        // Existing Reversed rows that point at this payment. Rows with the reversal error code
        // mean the payment was already reversed. Any other Reversed rows are treated as refunds,
        // and their summed amount goes into the conflict message.
        var reversalRows = await db.Payments.AsNoTracking()
            .Where(x => x.ReversalOfPaymentId == original.Id && x.Status == PaymentStatus.Reversed)
            .Select(x => new { x.ErrorCode, x.AmountKurus })
            .ToListAsync(cancellationToken);
        if (reversalRows.Any(x => x.ErrorCode == ReversalPairing.ReversalErrorCode)) return Results.Conflict(new { message = "Bu ödeme daha önce geri alınmış." });
        if (reversalRows.Count > 0)
            return Results.Conflict(new { message = RefundedReversalMessage(reversalRows.Sum(x => x.AmountKurus)) });

        // SingleAsync throws rather than returning 404 if the check is missing.
        var check = await db.Checks.SingleAsync(x => x.Id == original.CheckId && x.BusinessId == businessId, cancellationToken);
        // This is an optimistic concurrency check. The current version is returned so the client
        // can refresh and retry.
        if (check.Version != request.ExpectedCheckVersion)
            return Results.Conflict(new
            {
                message = "İşlem kaydedilmedi: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip kontrol edin, sonra yeniden deneyin.",
                currentVersion = check.Version
            });
        // A closed check is not reopened while another Open, PartiallyPaid or PaymentPending check
        // exists at the same service point.
        if (check.ServicePointId is { } servicePointId &&
            check.Status == CheckStatus.Closed &&
            await db.Checks.AnyAsync(x => x.Id != check.Id && x.BusinessId == businessId && x.ServicePointId == servicePointId && (x.Status == CheckStatus.Open || x.Status == CheckStatus.PartiallyPaid || x.Status == CheckStatus.PaymentPending), cancellationToken))
            return Results.Conflict(new { message = "Masada yeni bir adisyon açık olduğu için eski ödeme geri alınamaz." });

        // A shift is resolved only for cash. For other methods shiftResult stays null and the
        // shift checks are skipped.
        var shiftResult = original.Method == PaymentMethod.Cash
            ? await cashShiftService.ResolveForCashOperationAsync(context, businessId, db, cancellationToken)
            : null;
        if (shiftResult is not null && !shiftResult.IsAllowed)
            return Results.Json(new { message = shiftResult.ErrorMessage }, statusCode: shiftResult.ErrorStatus);
        var shift = shiftResult?.Shift;
        if (shift is not null)
        {
            var shiftTotals = await CashShiftService.CalculateTotalsAsync(shift, db, cancellationToken);
            // For example, an amount of 10000 with a tip of 1500 and IncludeTip set gives 11500,
            // which must not exceed the shift's expected cash.
            var reversalCash = original.AmountKurus + (request.IncludeTip ? original.TipKurus : 0);
            if (reversalCash > shiftTotals.ExpectedCashKurus)
                return Results.Conflict(new { message = "Nakit ters işlem tutarı kasadaki beklenen tutarı aşamaz." });
        }

        var now = DateTimeOffset.UtcNow;
        // The reversal row mirrors the original's method and amount. A cash reversal is booked to
        // the currently resolved shift, while other methods keep the original's shift. The error
        // code marks the row as a reversal, which the duplicate check and the earlier-reversal
        // query rely on.
        var reversal = new Payment
        {
            BusinessId = businessId,
            CheckId = check.Id,
            CashShiftId = original.Method == PaymentMethod.Cash ? shiftResult?.Shift?.Id : original.CashShiftId,
            CommandId = request.CommandId,
            ReversalOfPaymentId = original.Id,
            Method = original.Method,
            Status = PaymentStatus.Reversed,
            AmountKurus = original.AmountKurus,
            TenderedAmountKurus = original.AmountKurus,
            TipKurus = request.IncludeTip ? original.TipKurus : 0,
            StartedAt = now,
            CompletedAt = now,
            ExternalReference = $"TERS-{original.Id:N}",
            ErrorCode = ReversalPairing.ReversalErrorCode
        };
        // Add only stages the row. The queries below are no-tracking database reads, so they do
        // not include it.
        db.Payments.Add(reversal);

        // paid sums the other succeeded payments on the check. The originals of earlier reversals
        // are then subtracted. For example, with payments A of 10000 and B of 20000 and A already
        // reversed, reversing B gives 10000 − 10000 = 0, so the check becomes Open.
        var paid = await db.Payments.AsNoTracking().Where(x => x.CheckId == check.Id && x.Status == PaymentStatus.Succeeded && x.Id != original.Id).SumAsync(x => (long?)x.AmountKurus, cancellationToken) ?? 0;
        var earlierReversedIds = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == check.Id && x.Status == PaymentStatus.Reversed && x.ErrorCode == ReversalPairing.ReversalErrorCode && x.ReversalOfPaymentId != null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToListAsync(cancellationToken);
        var earlierReversedAmount = await db.Payments.AsNoTracking()
            .Where(x => earlierReversedIds.Contains(x.Id))
            .SumAsync(x => (long?)x.AmountKurus, cancellationToken) ?? 0;
        // Both values are floored at zero; with nothing left paid the bill goes back to Open,
        // otherwise PartiallyPaid.
        var paidAmount = Math.Max(0, paid - earlierReversedAmount);
        var remaining = Math.Max(0, check.GrandTotalKurus - paidAmount);
        check.Status = paidAmount == 0 ? CheckStatus.Open : CheckStatus.PartiallyPaid;
        // FirstClosedAt keeps the first close time across reopenings. The version bump makes
        // clients holding the old version hit the conflict check.
        check.FirstClosedAt ??= check.ClosedAt;
        check.ClosedAt = null;
        check.Version++;
        // The audit entry stores the trimmed reason, the actor label and the payment figures as
        // JSON.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = actor.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = request.CommandId,
            EventType = "payment.reversed",
            EntityType = "Payment",
            EntityId = reversal.Id,
            Reason = request.Reason.Trim(),
            DataJson = JsonSerializer.Serialize(new { originalPaymentId = original.Id, checkId = check.Id, amountKurus = original.AmountKurus, method = original.Method.ToString(), tipKurus = original.TipKurus, includeTip = request.IncludeTip && original.TipKurus > 0, reason = request.Reason.Trim(), actor = request.ActorLabel.Trim(), approverUserId = actor.UserId })
        });
        // The outbox event is saved in the same SaveChanges call as the reversal, the check update
        // and the audit entry.
        db.OutboxEvents.Add(new OutboxEvent { BusinessId = businessId, AggregateType = "Payment", AggregateId = reversal.Id, EventType = "payment.reversed", PayloadJson = JsonSerializer.Serialize(new { reversalPaymentId = reversal.Id, checkId = check.Id, amountKurus = original.AmountKurus }) });
        await db.SaveChangesAsync(cancellationToken);
        // The response carries the new check version plus the paid and remaining amounts computed
        // above.
        return Results.Ok(new ReversePaymentResponse(reversal.Id, original.Id, check.Id, check.Version, check.Status, reversal.AmountKurus, paidAmount, remaining, now));
    }
}
