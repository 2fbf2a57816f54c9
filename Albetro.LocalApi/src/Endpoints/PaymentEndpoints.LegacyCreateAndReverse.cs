/*
 * Records a payment against a closed check, or reverses an earlier cash or card payment, and keeps
 * the check's paid state in step with the payments that still count. CreateAsync hands off to
 * ReverseAsync when the request names a payment to reverse. Both methods rebuild the set of live
 * payments the same way: Succeeded rows minus any payment that a Reversed row marked
 * "PAYMENT_REVERSAL" points back to. Under FiscalMode.BekoX30 both methods need an action approval
 * and call the bekoX30 service before saving. A failed device call is still saved as a Failed
 * payment and then answered with a conflict.
 */
using Microsoft.AspNetCore.Http;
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
    /// <summary>
    /// Result of ResolveItemAllocationsAsync. CreateAsync checks Error first and answers 400 with
    /// it; otherwise it attaches Allocations to the new payment when they are non-null.
    /// </summary>
    private sealed record AllocationResolution(
        IReadOnlyList<PaymentItemAllocation>? Allocations,
        string? Error);

    /// <summary>
    /// Validates license, check state, method and amount, then returns a stored payment for a
    /// repeated RequestId or builds a new one. It checks the remaining balance, records the payment
    /// with any device receipt, and marks the check Paid once live payments reach GrandTotalKurus.
    /// </summary>
    public static async Task<IResult> CreateAsync(
        CreatePaymentRequest request,
        Guid businessId,
        Guid checkId,
        AlbetroDbContext db,
        LicenseService licenseService,
        ActionApprovalService approvalService,
        HttpContext context,
        IBekoX30Service bekoX30,
        CancellationToken cancellationToken)
    {
        if (!await licenseService.CanUseAsync(cancellationToken))
            return Results.Json(new { error = "LICENSE_INACTIVE" }, statusCode: StatusCodes.Status402PaymentRequired);

        var check = await db.Checks.FirstOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);

        if (check is null) return Results.NotFound();
        // The check must be past Open and must be neither Cancelled nor Paid before any payment,
        // including a reversal, is accepted.
        if (check.Status == SalesCheckStatus.Open) return Results.Conflict(new { error = "CHECK_NOT_CLOSED" });

        if (check.Status == SalesCheckStatus.Cancelled) return Results.Conflict(new { error = "CHECK_CANCELLED" });

        if (check.Status == SalesCheckStatus.Paid) return Results.Conflict(new { error = "CHECK_ALREADY_PAID" });

        if (request.Method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.MealCard))
            return Results.BadRequest(new { error = "INVALID_PAYMENT_METHOD" });

        // A reversal sent through this route has already passed the check status gates above. It
        // carries only RequestId and Reason into ReverseAsync.
        if (request.ReversalOfPaymentId.HasValue)
            return await ReverseAsync(
                new ReversePaymentRequest(request.RequestId, request.Reason),
                businessId,
                request.ReversalOfPaymentId.Value,
                db,
                bekoX30,
                approvalService,
                context,
                cancellationToken);

        // A meal card always pays the whole check: a 5000 request on a 12000 check becomes 12000,
        // and the remaining-balance test below is skipped for it.
        var effectiveAmount = request.Method == PaymentMethod.MealCard ? check.GrandTotalKurus : request.AmountKurus;

        if (effectiveAmount <= 0) return Results.BadRequest(new { error = "INVALID_AMOUNT" });

        // FirstAsync throws when no settings row exists, so a settings row is a precondition of
        // every payment.
        var settings = await db.Settings.FirstAsync(cancellationToken);

        // Idempotency: a RequestId already used on this check returns the stored payment as 200,
        // whatever its status, and nothing new is written.
        var duplicate = await db.Payments.FirstOrDefaultAsync(
            x => x.BusinessId == businessId &&
                 x.CheckId == checkId &&
                 x.RequestId == request.RequestId,
            cancellationToken);

        if (duplicate is not null) return Results.Ok(ToResult(duplicate, settings));

        // Ids of payments that a successful reversal points to. Failed reversal rows carry a
        // different ErrorCode, so they do not cancel anything.
        var reversedIds = await db.Payments
            .Where(x => x.BusinessId == businessId &&
                        x.CheckId == checkId &&
                        x.Status == PaymentStatus.Reversed &&
                        x.ErrorCode == "PAYMENT_REVERSAL" &&
                        x.ReversalOfPaymentId != null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSetAsync(cancellationToken);

        var succeeded = await db.Payments
            .Where(x => x.BusinessId == businessId &&
                        x.CheckId == checkId &&
                        x.Status == PaymentStatus.Succeeded)
            .ToListAsync(cancellationToken);

        // Example: Succeeded payments A=4000 and B=6000, with B reversed, leave only A live, so
        // paidBefore is 4000.
        var liveSales = succeeded
            .Where(x => !reversedIds.Contains(x.Id))
            .ToList();

        // The approval is required before any device call. Its Error result is returned unchanged
        // to the caller.
        if (settings.FiscalMode == FiscalMode.BekoX30 && request.Method != PaymentMethod.MealCard)
        {
            var approval = await approvalService.RequireAsync(
                businessId,
                context,
                ApprovalActionTypes.FiscalSaleRetry,
                ActionApprovalTargetTypes.Payment,
                checkId.ToString(),
                new
                {
                    checkId,
                    request.Method,
                    request.AmountKurus
                },
                $"Fiscal sale retry for check {check.CheckNo}.",
                cancellationToken);
            if (approval.Error is not null)
                return approval.Error;
        }

        var paidBefore = liveSales.Sum(x => x.AmountKurus);

        // Example: grand total 10000 with 6000 already live leaves 4000, so a 5000 cash or card
        // payment is rejected.
        var remaining = check.GrandTotalKurus - paidBefore;

        if (request.Method != PaymentMethod.MealCard && effectiveAmount > remaining)
            return Results.BadRequest(new { error = "PAYMENT_EXCEEDS_REMAINING" });

        var allocation = await ResolveItemAllocationsAsync(
            businessId,
            checkId,
            request.Allocations,
            request.Method,
            effectiveAmount,
            db,
            cancellationToken);

        if (allocation.Error is not null) return Results.BadRequest(new { error = allocation.Error });

        // The payment is built from request fields; the stored amount is effectiveAmount, not the
        // requested one, which matters for meal cards.
        var payment = new Payment
        {
            CheckId = checkId,
            BusinessId = businessId,
            RequestId = request.RequestId,
            Method = request.Method,
            AmountKurus = effectiveAmount,
            TransactionRef = request.TransactionRef,
            PostUrl = request.PostUrl,
            ReceiptNo = request.ReceiptNo,
            PaymentTimeRaw = request.PaymentTime,
            ApprovalCode = request.ApprovalCode
        };

        if (allocation.Allocations is not null)
        {
            // Each allocation takes payment.Id as it stands before saving and is added to the
            // payment's collection, so both are tracked together.
            foreach (var item in allocation.Allocations)
            {
                item.PaymentId = payment.Id;
                payment.Allocations.Add(item);
            }
        }

        BekoX30SaleResult? fiscal = null;
        BekoX30Exception? fiscalException = null;
        // Only cash and card go to the device; meal card payments under BekoX30 are saved without
        // a fiscal receipt.
        if (settings.FiscalMode == FiscalMode.BekoX30 && request.Method is PaymentMethod.Cash or PaymentMethod.Card)
            try
            {
                // The sale is sent with every live payment plus the new one. Example: live cash
                // 4000 plus a new card 6000 gives two lines.
                var bekoPayments = liveSales
                    .Select(x => new BekoX30PaymentLine(x.Method, x.AmountKurus))
                    .Concat([new BekoX30PaymentLine(request.Method, effectiveAmount)])
                    .ToArray();
                var orderLines = (await db.OrderItems
                        .Where(x => x.CheckId == checkId)
                        .ToListAsync(cancellationToken))
                    .Select(item =>
                    {
                        // Sellable quantity excludes voided and comped units, and the line total
                        // is scaled to that share. Example: 3 units totalling 900 with 1 voided
                        // gives quantity 2 and 900*2/3 = 600.
                        var quantity = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
                        var lineTotalKurus = item.Quantity <= 0
                            ? 0
                            : (long)Math.Round(item.LineTotalKurus * quantity / item.Quantity, MidpointRounding.AwayFromZero);
                        return new BekoX30OrderLine(
                            item.ProductNameSnapshot,
                            item.UnitPriceKurus,
                            quantity,
                            lineTotalKurus,
                            item.TaxRateBasisPoints);
                    })
                    .Where(item => item.Quantity > 0 && item.LineTotalKurus > 0)
                    .ToArray();
                if (duplicate is null && orderLines.Length == 0)
                    return Results.Conflict(new { error = "FISCAL_ORDER_LINES_MISSING" });
                // The check id in "N" format is the sale id and, when the request has no
                // ReceiptNo, also the receipt number.
                fiscal = await bekoX30.SaleAsync(
                    checkId.ToString("N"),
                    payment.ReceiptNo ?? checkId.ToString("N"),
                    payment.Method == PaymentMethod.Cash ? "CASH" : "CARD",
                    bekoPayments,
                    orderLines,
                    duplicate is null,
                    cancellationToken, businessId);
                // After a new sale the device's last receipt and Z numbers must match the ones
                // just returned; otherwise the request ends here and no payment is stored.
                if (duplicate is null)
                {
                    var status = await bekoX30.StatusAsync(cancellationToken);
                    if (status.LastReceiptNo != fiscal.ReceiptNo || status.LastZNumber != fiscal.ZNumber)
                        return Results.Conflict(new { error = "FISCAL_RECEIPT_SEQUENCE_CONFLICT" });
                }

                payment.FiscalState = fiscal.RobotState;
                payment.FiscalReceiptNo = fiscal.ReceiptNo;
                payment.FiscalReceiptDateTime = fiscal.ReceiptDateTime;
                payment.FiscalReceiptType = fiscal.ReceiptType;
                payment.FiscalZNumber = fiscal.ZNumber;
            }
            catch (BekoX30Exception exception)
            {
                fiscalException = exception;
                payment.FiscalState = exception.RobotState;
                payment.ErrorCode = exception.Code;
                payment.Status = PaymentStatus.Failed;
                payment.FailedAt = DateTimeOffset.UtcNow;
            }

        db.Payments.Add(payment);

        // A failed fiscal attempt adds nothing, so PaidAt stays null and the check is not marked
        // Paid.
        var paidAfter = paidBefore + (fiscalException is null ? effectiveAmount : 0);

        check.PaidAt = paidAfter >= check.GrandTotalKurus ? DateTimeOffset.UtcNow : null;

        var completedReceiptNo = payment.ReceiptNo;
        var completedPostUrl = payment.PostUrl;

        // A fiscal receipt number replaces the request's receipt number, and the POS URL is then
        // dropped from the check.
        if (payment.FiscalReceiptNo is not null)
        {
            completedReceiptNo = payment.FiscalReceiptNo;
            completedPostUrl = null;
        }

        // ??= keeps the first reference and receipt written to the check; later partial payments
        // do not overwrite them.
        check.ExternalPaymentRef ??= request.ExternalPaymentRef;
        check.PaymentReceiptNo ??= completedReceiptNo;
        check.PaymentPostUrl ??= completedPostUrl;

        if (paidAfter >= check.GrandTotalKurus)
        {
            check.Status = SalesCheckStatus.Paid;
            check.ClosedAt ??= check.PaidAt;
            check.Version++;
        }

        try
        {
            // The table list passed to the save depends on fiscal mode; under BekoX30 the list is
            // empty.
            var mirrorOwnedTables = settings.FiscalMode == FiscalMode.None
                ? new[] { "checks", "payments", "eodocument" }
                : settings.FiscalMode == FiscalMode.TremolZ60
                    ? new[] { "checks", "payments", "eod" }
                    : Array.Empty<string>();
            await db.SaveChangesWithLocalSequenceMirrorProtectionAsync(cancellationToken, mirrorOwnedTables);
            // The save runs before this return, so the failed payment row is persisted even though
            // the caller gets a conflict.
            if (fiscalException is not null)
                return Results.Conflict(ToFiscalErrorResponse(fiscalException));
            return Results.Ok(AttachFiscal(ToResult(payment, settings), fiscal));
        }
        catch (DbUpdateException)
        {
            // Any DbUpdateException from the save becomes PAYMENT_CONFLICT, and nothing from this
            // request is reported as stored.
            return Results.Conflict(new { error = "PAYMENT_CONFLICT" });
        }
    }

    /// <summary>
    /// Reverses one Succeeded cash or card payment. It checks the payment is still live and covered
    /// by live sale payments, needs the fiscal sale record in fiscal modes, and under BekoX30 sends
    /// a negative receipt. It then writes a reversal row and recomputes what the check still owes.
    /// </summary>
    public static async Task<IResult> ReverseAsync(
        ReversePaymentRequest request,
        Guid businessId,
        Guid paymentId,
        AlbetroDbContext db,
        IBekoX30Service bekoX30,
        ActionApprovalService approvalService,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        // The lookup is scoped to the business, so a payment id from another business is answered
        // with 404.
        var original = await db.Payments.FirstOrDefaultAsync(x => x.Id == paymentId && x.BusinessId == businessId, cancellationToken);
        if (original is null)
            return Results.NotFound();
        if (original.Status != PaymentStatus.Succeeded)
            return Results.Conflict(new { error = "PAYMENT_NOT_REVERSIBLE" });
        if (original.Method is not (PaymentMethod.Cash or PaymentMethod.Card))
            return Results.BadRequest(new { error = "MEAL_PAYMENT_NOT_REVERSIBLE" });

        // FirstAsync throws if the payment's check is gone; the payment's CheckId is assumed to
        // resolve.
        var check = await db.Checks.FirstAsync(x => x.Id == original.CheckId, cancellationToken);
        var settings = await db.Settings.FirstAsync(cancellationToken);

        // A repeated RequestId on the same check returns the stored row, which may be an earlier
        // reversal or an earlier payment.
        var duplicate = await db.Payments.FirstOrDefaultAsync(
            x => x.BusinessId == businessId &&
                 x.CheckId == original.CheckId &&
                 x.RequestId == request.RequestId,
            cancellationToken);
        if (duplicate is not null)
            return Results.Ok(ToResult(duplicate, settings));

        var earlierReversedIds = await db.Payments
            .Where(x => x.BusinessId == businessId &&
                        x.CheckId == original.CheckId &&
                        x.Status == PaymentStatus.Reversed &&
                        x.ErrorCode == "PAYMENT_REVERSAL" &&
                        x.ReversalOfPaymentId != null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToListAsync(cancellationToken);
        // A payment that already has a successful reversal cannot be reversed again.
        if (earlierReversedIds.Contains(original.Id))
            return Results.Conflict(new { error = "PAYMENT_NOT_REVERSIBLE" });

        var activeSalePayments = await db.Payments
            .Where(x => x.BusinessId == businessId &&
                        x.CheckId == original.CheckId &&
                        x.Method != PaymentMethod.MealCard &&
                        x.Status == PaymentStatus.Succeeded)
            .ToListAsync(cancellationToken);
        var effectiveSalePayments = activeSalePayments
            .Where(x => !earlierReversedIds.Contains(x.Id) &&
                        x.Method is PaymentMethod.Cash or PaymentMethod.Card)
            .ToList();
        // Live cash and card payments must at least cover the original amount. Example: live total
        // 4000 against an original of 6000 is refused.
        var paidBefore = effectiveSalePayments.Sum(x => x.AmountKurus);
        if (paidBefore < original.AmountKurus)
            return Results.Conflict(new { error = "PAYMENT_NOT_REVERSIBLE" });

        if (settings.FiscalMode == FiscalMode.BekoX30)
        {
            var approval = await approvalService.RequireAsync(
                businessId,
                context,
                ApprovalActionTypes.FiscalSaleRetry,
                ActionApprovalTargetTypes.Payment,
                paymentId.ToString(),
                new
                {
                    paymentId,
                    request.Reason
                },
                "Fiscal reversal retry.",
                cancellationToken);
            if (approval.Error is not null)
                return approval.Error;
        }

        FiscalSaleState? fiscalState = null;
        BekoX30SaleResult? fiscal = null;
        BekoX30Exception? fiscalException = null;
        // Both fiscal modes need the stored FiscalSaleState for this payment. Without it the
        // reversal is refused before any device call, and under TremolZ60 nothing further goes to
        // a device here.
        if (settings.FiscalMode is FiscalMode.TremolZ60 or FiscalMode.BekoX30)
        {
            fiscalState = await db.FiscalSaleStates.FirstOrDefaultAsync(x =>
                x.BusinessId == businessId &&
                x.CheckId == original.CheckId &&
                x.PaymentId == paymentId,
                cancellationToken);
        }
        if (settings.FiscalMode is FiscalMode.TremolZ60 or FiscalMode.BekoX30 &&
            fiscalState is null)
            return Results.Conflict(new { error = "FISCAL_ORIGINAL_NOT_KNOWN", message = "Fiscal sale has not been confirmed." });

        if (settings.FiscalMode == FiscalMode.BekoX30)
        {
            try
            {
                var originalPayments = await db.Payments
                    .Where(x => x.BusinessId == businessId &&
                                x.CheckId == original.CheckId &&
                                x.Status == PaymentStatus.Succeeded &&
                                x.Method != PaymentMethod.MealCard)
                    .ToArrayAsync(cancellationToken);
                var transactionPayments = originalPayments
                    .Where(payment => !earlierReversedIds.Contains(payment.Id))
                    .ToArray();
                // The negative payment line is the whole check total, not the original payment's
                // amount. Example: cash 4000 and card 6000 on a 10000 check, reversing the card,
                // gives lines cash 4000, card 6000, card -10000.
                var reversalTotalKurus = check.GrandTotalKurus;
                if (reversalTotalKurus <= 0) throw new BekoX30ValidationException(nameof(check.GrandTotalKurus), "Fiscal reversal amount is invalid.");
                var bekoPayments = transactionPayments
                    .Select(x => new BekoX30PaymentLine(x.Method, x.AmountKurus))
                    .Concat([new BekoX30PaymentLine(original.Method, -reversalTotalKurus)])
                    .ToArray();
                var originalOrderLines = (await db.OrderItems.Where(x => x.CheckId == original.CheckId).ToListAsync(cancellationToken))
                    .Select(item =>
                    {
                        var quantity = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
                        var lineTotalKurus = item.Quantity <= 0
                            ? 0
                            : (long)Math.Round(item.LineTotalKurus * quantity / item.Quantity, MidpointRounding.AwayFromZero);
                        return new BekoX30OrderLine(
                            item.ProductNameSnapshot,
                            item.UnitPriceKurus,
                            quantity,
                            lineTotalKurus,
                            item.TaxRateBasisPoints);
                    })
                    .Where(item => item.Quantity > 0 && item.LineTotalKurus > 0)
                    .ToArray();
                // Each surviving order line is mirrored with negated unit price, quantity and
                // total, keeping its tax rate.
                var reverseOrderLines = originalOrderLines
                    .Select(item => new BekoX30OrderLine(
                        item.Name,
                        -item.UnitPriceKurus,
                        -item.Quantity,
                        -item.LineTotalKurus,
                        item.TaxRateBasisPoints))
                    .ToArray();
                fiscal = await bekoX30.ReverseSaleAsync(
                    fiscalState!.ReceiptId,
                    fiscalState.ExtendedReceiptNo,
                    fiscalState.FiscalReceiptNo,
                    fiscalState.FiscalReceiptDateTime,
                    original.Method == PaymentMethod.Cash ? "CASH" : "CARD",
                    bekoPayments,
                    reverseOrderLines,
                    cancellationToken,
                    businessId);
                // On success the sale record is marked COMPLETED with no error; it is saved
                // together with the reversal below.
                fiscalState.LastError = null;
                fiscalState.LastRecoveryStep = "COMPLETED";
            }
            catch (BekoX30Exception exception)
            {
                // The error text is capped at 500 characters and saved right away, so the failed
                // step is recorded before the reversal row is written.
                if (fiscalState is not null)
                {
                    fiscalState.LastError = $"{exception.Code}: {exception.Message}"[..Math.Min(500, $"{exception.Code}: {exception.Message}".Length)];
                    fiscalState.LastRecoveryStep = "REVERSAL_FAILED";
                    fiscalState.UpdatedAt = DateTimeOffset.UtcNow;
                    await db.SaveChangesAsync(cancellationToken);
                }
                fiscalException = exception;
            }
        }

        // A successful reversal gets Status Reversed and ErrorCode "PAYMENT_REVERSAL", exactly the
        // pair that the reversed-id queries match. A failed one gets Failed and the device code,
        // so the original stays live.
        var reversal = new Payment
        {
            CheckId = original.CheckId,
            BusinessId = businessId,
            RequestId = request.RequestId,
            Method = original.Method,
            AmountKurus = original.AmountKurus,
            Description = request.Reason,
            Status = fiscalException is null
                ? PaymentStatus.Reversed
                : PaymentStatus.Failed,
            FailedAt = fiscalException is null
                ? null
                : DateTimeOffset.UtcNow,
            ErrorCode = fiscalException?.Code ?? "PAYMENT_REVERSAL",
            FiscalState = fiscalException?.RobotState ?? BekoX30RobotState.ReceiptOpen,
            ReversalOfPaymentId = paymentId
        };
        if (fiscal is not null)
        {
            reversal.ReceiptNo = fiscal.ReceiptNo;
            reversal.FiscalReceiptNo = fiscal.ReceiptNo;
            reversal.FiscalReceiptDateTime = fiscal.ReceiptDateTime;
            reversal.FiscalReceiptType = fiscal.ReceiptType;
            reversal.FiscalZNumber = fiscal.ZNumber;
            reversal.FiscalState = fiscal.RobotState;
        }
        db.Payments.Add(reversal);
        // The original counts as reversed in the totals below only when the device step did not
        // fail.
        var reversedPayments = earlierReversedIds.ToHashSet();
        if (fiscalException is null)
            reversedPayments.Add(paymentId);
        var succeeded = await db.Payments
            .Where(x => x.BusinessId == businessId &&
                        x.CheckId == original.CheckId &&
                        x.Method != PaymentMethod.MealCard &&
                        x.Status == PaymentStatus.Succeeded)
            .Select(x => new
            {
                x.Id,
                x.AmountKurus
            })
            .ToListAsync(cancellationToken);
        // Example: live cash 4000 and card 6000 on a 10000 check; after reversing the card, 4000
        // is paid and remainingKurus is 6000.
        var totalPaidAfter = succeeded.Where(x => !reversedPayments.Contains(x.Id)).Sum(x => x.AmountKurus);
        var remainingKurus = check.GrandTotalKurus - totalPaidAfter;
        check.PaidAt = remainingKurus <= 0 ? check.PaidAt : null;
        // A check that now owes money drops from Paid back to Closed and loses its PaidAt.
        if (remainingKurus > 0 && check.Status == SalesCheckStatus.Paid)
        {
            check.Status = SalesCheckStatus.Closed;
            check.Version++;
        }
        // Every row passed here is given the original's method; only the status name from the
        // result is used, in the response.
        var (_, initialPaymentStatusName) = ResolveCheckPaymentStatus(
            succeeded.Select(x => new Payment { Id = x.Id, AmountKurus = x.AmountKurus, Method = original.Method }).ToList(),
            check,
            reversedPayments);
        check.Version++;
        try
        {
            var mirrorOwnedTables = settings.FiscalMode == FiscalMode.None
                ? new[] { "checks", "payments", "eodocument" }
                : settings.FiscalMode == FiscalMode.TremolZ60
                    ? new[] { "checks", "payments", "eod" }
                    : Array.Empty<string>();
            // This save also persists the failed reversal row when the device step failed; a
            // DbUpdateException discards the response and answers PAYMENT_CONFLICT.
            await db.SaveChangesWithLocalSequenceMirrorProtectionAsync(cancellationToken, mirrorOwnedTables);
        }
        catch (DbUpdateException)
        {
            return Results.Conflict(new { error = "PAYMENT_CONFLICT" });
        }
        if (fiscalException is not null)
            return Results.Conflict(ToFiscalErrorResponse(fiscalException));
        // Amounts are integer hundredths; each is divided by 100m for its decimal field, and the
        // raw integer is sent alongside. base64Response falls back to an empty string when no
        // device result exists.
        return Results.Ok(AttachFiscal(new
        {
            status = "PAYMENT_REVERSED",
            previousPayment = new
            {
                id = original.Id.ToString("D"),
                requestId = original.RequestId,
                method = ToStatusString(original.Method),
                amount = original.AmountKurus / 100m,
                amountKurus = original.AmountKurus,
                tip = (original.TipKurus ?? 0) / 100m,
                tipKurus = original.TipKurus ?? 0,
                reference = original.TransactionRef is null ? null : new
                {
                    postUrl = original.PostUrl,
                    receiptNo = original.ReceiptNo,
                    paymentTime = original.PaymentTimeRaw,
                    approvalCode = original.ApprovalCode,
                    description = original.Description
                },
                robotState = ToStatusString(original.FiscalState),
                receiptNo = original.FiscalReceiptNo,
                receiptDateTime = original.FiscalReceiptDateTime
            },
            payment = ToResult(reversal, settings),
            checkId = check.Id.ToString("D"),
            checkStatus = ToStatusString(check.Status),
            paymentStatus = initialPaymentStatusName,
            isPaid = check.Status == SalesCheckStatus.Paid,
            version = check.Version,
            dueBeforeTip = remainingKurus / 100m,
            dueAfterTip = 0,
            paid = totalPaidAfter / 100m,
            base64Response = fiscal?.Base64Response ?? ""
        }, fiscal));
    }
}
