/*
 * Records a refund against a closed check as a new payment row with status Reversed that points
 * back at one earlier successful payment. The request is checked first, and a repeated CommandId
 * returns the stored result. Only then are approval, the check's version and status, and the
 * refundable amounts checked. A refund always comes from a single payment method, and cash refunds
 * are also limited by the current cash shift. The refund row, its item allocations, the check
 * version bump, an audit entry and an outbox event are all saved in one SaveChangesAsync call, and
 * a concurrency failure there is turned into either the winning request's result or a conflict.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    private static async Task<IResult> RefundAsync(
        Guid businessId,
        Guid checkId,
        RefundRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CashShiftService cashShiftService,
        CancellationToken cancellationToken)
    {
        // All field errors are collected before returning, so the caller sees every problem at
        // once. A Reason made only of whitespace fails, and the 500 limit applies to the trimmed
        // text.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["commandId zorunludur."];
        if (request.AmountKurus <= 0) errors["AmountKurus"] = ["İade tutarı sıfırdan büyük olmalıdır."];
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length > 500) errors["Reason"] = ["Neden 1-500 karakter olmalıdır."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // This runs before approval, so a retry with the same CommandId gets the existing result
        // with 200 and no second approval prompt. It matches any payment row in the business with
        // that CommandId.
        var original = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (original is not null)
        {
            return Results.Ok(await BuildRefundResponseAsync(original, db, cancellationToken));
        }

        var approval = await approvalService.AuthorizeSensitiveAsync(context, businessId, SensitiveOperation.Refunds, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        // The version check runs only when the client sends an expected version.
        if (request.ExpectedCheckVersion is int expectedVersion && check.Version != expectedVersion)
            return Results.Conflict(new
            {
                error = "İşlem kaydedilmedi: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip kontrol edin, sonra yeniden deneyin.",
                code = CheckChangedError,
                currentVersion = check.Version
            });
        if (check.Status != CheckStatus.Closed) return Results.Conflict(new { error = "Yalnızca kapanmış adisyondan iade yapılabilir." });

        var successfulPayments = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId && x.Status == PaymentStatus.Succeeded)
            .OrderBy(x => x.CompletedAt)
            .ToListAsync(cancellationToken);
        // Deposit payments are never refund targets here, and hadDeposit only chooses which
        // conflict message is shown.
        var hadDeposit = successfulPayments.Any(x => x.Method == PaymentMethod.Deposit);
        successfulPayments = successfulPayments.Where(x => x.Method != PaymentMethod.Deposit).ToList();
        if (successfulPayments.Count == 0)
            return Results.Conflict(new { error = hadDeposit
                ? "Bu hesap kaporayla ödendi; kasada iade edilmez. Kapora iadesini resepsiyon rezervasyondan yapar."
                : "İade edilebilir başarılı ödeme bulunamadı." });

        // The cast to long? lets SumAsync return null on an empty set, which becomes 0. Example:
        // paid 10000, already refunded 3000, so a request for 8000 exceeds the 7000 left and is
        // rejected.
        var alreadyRefunded = (await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId && x.Status == PaymentStatus.Reversed && x.Method != PaymentMethod.Deposit)
            .SumAsync(x => (long?)x.AmountKurus, cancellationToken)).GetValueOrDefault();
        var paidTotal = successfulPayments.Sum(x => x.AmountKurus);
        if (request.AmountKurus > paidTotal - alreadyRefunded)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["AmountKurus"] = ["İade tutarı kalan iade edilebilir tutarı aşamaz."] });
        }

        // Payments listed here already have a matching reversal row, so they are skipped when
        // choosing a target.
        var alreadyReversedPaymentIds = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId && x.Status == PaymentStatus.Reversed && x.ErrorCode == ReversalPairing.ReversalErrorCode && x.ReversalOfPaymentId != null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToListAsync(cancellationToken);

        var reversedRows = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId && x.Status == PaymentStatus.Reversed)
            .Select(x => new { x.Method, x.AmountKurus })
            .ToListAsync(cancellationToken);

        // Remaining refundable amount per method is the successful total minus the reversed rows
        // of the same method. Example: cash 6000 and card 4000 with a card refund of 1000 gives
        // cash 6000 and card 3000.
        var remainingByMethod = successfulPayments
            .GroupBy(x => x.Method)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(x => x.AmountKurus)
                         - reversedRows.Where(r => r.Method == group.Key).Sum(r => r.AmountKurus));

        // The target is the earliest-completed successful payment, not yet reversed, whose method
        // still covers the whole amount. The test is against the method's remaining total, not the
        // single payment's amount.
        Payment? target = successfulPayments
            .Where(x => !alreadyReversedPaymentIds.Contains(x.Id))
            .FirstOrDefault(x => remainingByMethod.GetValueOrDefault(x.Method, 0) >= request.AmountKurus);
        if (target is null)
        {
            // Reached when the overall total allows the refund but no single method does. Example:
            // cash 6000 and card 3000 with a request for 8000 passes the total check (9000), yet
            // fails here, and the message offers at most 6000.
            var refundable = remainingByMethod.Where(x => x.Value > 0).ToList();
            var methodSummary = string.Join(", ", refundable.Select(x => $"{MethodLabel(x.Key)} {Money(x.Value)}"));
            var maxRefund = remainingByMethod.Values.DefaultIfEmpty(0).Max();
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["AmountKurus"] =
                [
                    $"Ödemeler ayrı yöntemlerle alındı ({methodSummary}); bir iade tek yöntemden yapılır, bir seferde en çok {Money(maxRefund)} iade edilebilir. Kalanı için ikinci bir iade yapın."
                ]
            });
        }

        // A shift is looked up only for cash refunds. If the lookup allows the operation but
        // returns no shift, the drawer limit is not checked and CashShiftId stays null.
        CashShift? refundShift = null;
        if (target.Method == PaymentMethod.Cash)
        {
            var shiftResult = await cashShiftService.ResolveForCashOperationAsync(context, businessId, db, cancellationToken);
            refundShift = shiftResult.Shift;
            if (!shiftResult.IsAllowed) return Results.Json(new { error = shiftResult.ErrorMessage }, statusCode: shiftResult.ErrorStatus);
            if (refundShift is not null)
            {
                // A cash refund cannot exceed the cash the shift is expected to hold.
                var shiftTotals = await CashShiftService.CalculateTotalsAsync(refundShift, db, cancellationToken);
                if (request.AmountKurus > shiftTotals.ExpectedCashKurus)
                    return Results.ValidationProblem(new Dictionary<string, string[]>
                        { ["AmountKurus"] = ["Nakit iade tutarı kasadaki beklenen tutarı aşamaz."] });
            }
        }

        // When Error is null, Allocations is used below without a null check.
        var itemResolution = await ResolveRefundItemsAsync(businessId, checkId, request.AmountKurus, request.Items, db, cancellationToken);
        if (itemResolution.Error is not null)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Items"] = [itemResolution.Error] });

        var now = DateTimeOffset.UtcNow;
        // The refund takes the target's method, tenders exactly its own amount with zero change,
        // and links back through ReversalOfPaymentId.
        var refund = new Payment
        {
            BusinessId = businessId, CheckId = checkId, CommandId = request.CommandId,
            CashShiftId = refundShift?.Id, Method = target.Method, Status = PaymentStatus.Reversed, AmountKurus = request.AmountKurus,
            TenderedAmountKurus = request.AmountKurus, ChangeAmountKurus = 0, StartedAt = now, CompletedAt = now,
            ReversalOfPaymentId = target.Id
        };
        db.Payments.Add(refund);

        foreach (var allocation in itemResolution.Allocations!)
        {
            allocation.PaymentId = refund.Id;
            db.PaymentItemAllocations.Add(allocation);
        }

        // Bumping the version makes any later request that carries the old expected version fail
        // the version check above.
        check.Version++;
        AddAudit(db, businessId, approval, request.CommandId, "payment.refunded", refund.Id, request.Reason, new { checkId, request.AmountKurus, paymentId = target.Id, refundedItems = await RefundedItemsAsync(checkId, request.Items, db, cancellationToken) });
        // The outbox event is added to the same unit of work, so it is saved together with the
        // refund.
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId, AggregateType = "Payment", AggregateId = refund.Id,
            EventType = "payment.refunded", PayloadJson = System.Text.Json.JsonSerializer.Serialize(new { paymentId = refund.Id, checkId, amountKurus = request.AmountKurus })
        });

        // Clear drops the pending entities so the reads that follow are not mixed with them. If a
        // request with the same CommandId got in first, its result is returned. Otherwise the
        // caller gets a conflict with the current version, which is null if the check is gone.
        try { await db.SaveChangesAsync(cancellationToken); }
        catch (DbUpdateConcurrencyException)
        {
            db.ChangeTracker.Clear();
            var winner = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
            if (winner is not null)
            {
                return Results.Ok(await BuildRefundResponseAsync(winner, db, cancellationToken));
            }
            var current = await db.Checks.AsNoTracking().SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
            return Results.Conflict(new { code = CheckChangedError, error = "İade yapılmadı: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip kontrol edin, sonra yeniden deneyin.", currentVersion = current?.Version });
        }

        // The running refunded total is the earlier reversed sum plus this refund.
        return Results.Created($"/api/v1/businesses/{businessId}/checks/{checkId}", new RefundResponse(refund.Id, checkId, refund.AmountKurus, alreadyRefunded + refund.AmountKurus, now, refund.Method));
    }
}
