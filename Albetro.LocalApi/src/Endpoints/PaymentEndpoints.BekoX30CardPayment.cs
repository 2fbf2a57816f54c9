/*
 * Takes a card payment for a check through a Beko X30 TR device. It validates the request, then
 * checks entitlement, replays of the same command, approval, settings and device readiness. It
 * then confirms the check is payable at the expected version and that the amount equals the
 * remaining balance. It builds a basket from live order lines, the non-reversed succeeded payments
 * plus this card payment, and an optional info receipt. A Pending payment is saved with the check
 * moved to PaymentPending before the device is contacted. The device result then closes the check,
 * marks the payment failed, or leaves it OutcomeUnknown.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class PaymentEndpoints
{
    private static async Task<IResult> CreateBekoX30CardPaymentAsync(
        HttpContext context,
        Guid businessId,
        Guid checkId,
        CreatePaymentRequest request,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        LicenseService licenseService,
        IBekoX30Service bekoX30,
        CancellationToken cancellationToken)
    {
        // Field checks collect every problem into one dictionary, so the client gets all errors
        // together rather than one per round trip.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors[nameof(request.CommandId)] = ["commandId zorunludur."];
        if (request.ExpectedCheckVersion < 1) errors[nameof(request.ExpectedCheckVersion)] = ["Adisyon sürümü geçersizdir."];
        if (request.Method != PaymentMethod.Card) errors[nameof(request.Method)] = ["Bu uç nokta yalnızca kart ödemesi içindir."];
        if (request.AmountKurus <= 0) errors[nameof(request.AmountKurus)] = ["Ödeme tutarı sıfırdan büyük olmalıdır."];
        // A card charges exactly what is tendered, so no change is ever given; the saved payment
        // later stores ChangeAmountKurus as zero.
        if (request.TenderedAmountKurus != request.AmountKurus) errors[nameof(request.TenderedAmountKurus)] = ["Kart ödemesinde alınan ve ödeme tutarı aynı olmalıdır."];
        if (string.IsNullOrWhiteSpace(request.ActorLabel) || request.ActorLabel.Trim().Length > 120)
            errors[nameof(request.ActorLabel)] = ["İşlemi yapan adı 1-120 karakter olmalıdır."];

        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Entitlement is checked before the replay lookup, so a business without the feature gets
        // 403 even for a command it already sent.
        if (!await licenseService.HasEntitlementAsync(businessId, "bekoX30", cancellationToken))
            return Results.Json(new { Message = "Beko X30 TR özelliği bu işletme için açık değil." }, statusCode: StatusCodes.Status403Forbidden);

        // Replays are keyed by CommandId within the business; SingleOrDefaultAsync throws if more
        // than one row matches.
        var existing = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (existing is not null)
        {
            // A replay of a succeeded command returns the stored result with 200 instead of
            // charging the card again.
            if (existing.Status == PaymentStatus.Succeeded) return Results.Ok(await BuildGeneralResponseAsync(existing, db, cancellationToken));
            // Any other earlier status, including Pending and OutcomeUnknown, is refused so the
            // card is not charged twice.
            return Results.Conflict(new
            {
                Message = existing.Status == PaymentStatus.OutcomeUnknown
                    ? "Bu Beko X30 işleminin sonucu belirsiz. Cihaz fişi ve banka hareketi doğrulanmadan tekrar göndermeyin."
                    : "Bu Beko X30 ödeme komutu daha önce işlendi.",
                existing.Status
            });
        }

        // Approval comes after the replay lookup, so replaying a succeeded command needs no new
        // approval.
        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var settings = await db.BusinessSettings.AsNoTracking().SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // A missing settings row gives null here and is treated the same as the integration being
        // switched off.
        if (settings?.BekoX30Enabled != true)
            return Results.Conflict(new { Message = "Önce Ayarlar bölümünden Beko X30 TR kart entegrasyonunu açın." });

        // This status snapshot is reused later for the department sections in the basket and the
        // fiscal id in the audit and external reference.
        var deviceStatus = bekoX30.GetStatus();
        if (!deviceStatus.IsReady)
            return Results.Conflict(new { Message = deviceStatus.LastError ?? "Beko X30 TR satışa hazır değil.", Status = deviceStatus });

        // The check is loaded with tracking because its status and version are changed and saved
        // below.
        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
            return await NotPayableConflictAsync(check, PaymentMethod.Card, db, cancellationToken, true);

        // Optimistic concurrency: the response carries the current version so the client can
        // reload and retry.
        if (check.Version != request.ExpectedCheckVersion)
            return Results.Conflict(new
            {
                Message = VersionConflictMessage(
                    check.GrandTotalKurus,
                    await EffectivePaidTotalAsync(checkId, db, cancellationToken),
                    PaymentMethod.Card,
                    true),
                check.Version
            });

        if (await RoomDeposits.HasDepositAsync(check, db, cancellationToken))
            return RoomDeposits.FiscalBlocked();

        var paid = await EffectivePaidTotalAsync(checkId, db, cancellationToken);
        // The card must clear the whole balance; for example a grand total of 10000 with 4000
        // already paid gives amountDue 6000, and any other amount is rejected, so mixed payments
        // must record cash or transfer first.
        var amountDue = check.GrandTotalKurus - paid;
        if (request.AmountKurus != amountDue)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                [nameof(request.AmountKurus)] = ["Beko X30 kart ödemesi kalan bakiyenin tamamı olmalıdır. Karma ödemede nakit veya havaleyi önce kaydedip kalan tutarı karta gönderin."]
            });

        var resolved = await ResolveAllocationsAsync(
            businessId, checkId, request.AmountKurus,
            request.ItemAllocations,
            db, cancellationToken);
        if (resolved.Error is not null)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                [nameof(request.ItemAllocations)] = [resolved.Error]
            });

        var checkPayments = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId)
            .ToListAsync(cancellationToken);
        // Collects the ids of payments undone by a reversal record, identified by Reversed status,
        // the reversal error code and a ReversalOfPaymentId.
        var reversedIds = checkPayments
            .Where(x => x.Status == PaymentStatus.Reversed
                && x.ErrorCode == ReversalPairing.ReversalErrorCode
                && x.ReversalOfPaymentId.HasValue)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        // Succeeded payments that were not reversed, with the new card line appended last, make up
        // the payment lines the basket must account for.
        var paymentLines = checkPayments
            .Where(x => x.Status == PaymentStatus.Succeeded)
            .Where(x => !reversedIds.Contains(x.Id))
            .Select(x => new BekoX30PaymentLine(x.Method, x.AmountKurus))
            .Append(new BekoX30PaymentLine(PaymentMethod.Card, request.AmountKurus))
            .ToArray();

        // Ordering by order sequence, creation time and id keeps the basket line order stable
        // between calls.
        var items = await (
                from item in db.OrderItems.AsNoTracking()
                join order in db.Orders.AsNoTracking() on item.OrderId equals order.Id
                where order.CheckId == checkId && item.BusinessId == businessId
                orderby order.SequenceNumber, item.CreatedAt, item.Id
                select item)
            .ToListAsync(cancellationToken);
        // Lines whose live quantity or prorated total is zero, such as fully voided or comped
        // items, are left out of the basket.
        var orderLines = items
            .Select(item =>
            {
                // Live quantity excludes voided and comped units.
                var quantity = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
                // The line total is prorated by live quantity; for example Quantity 3,
                // LineTotalKurus 3000 and one voided unit give 3000 * 2 / 3 = 2000. The guard
                // avoids dividing by a zero quantity.
                var lineTotal = item.Quantity <= 0
                    ? 0
                    : (long)Math.Round(item.LineTotalKurus * quantity / item.Quantity, MidpointRounding.AwayFromZero);
                return new BekoX30OrderLine(item.ProductNameSnapshot, item.UnitPriceKurus, quantity, lineTotal, item.TaxRateBasisPoints);
            })
            .Where(item => item.Quantity > 0 && item.LineTotalKurus > 0)
            .ToArray();

        // An info receipt is attached only when a waiting e-document request with a buyer tax id
        // exists for the check; more than one such request makes SingleOrDefaultAsync throw.
        var infoReceipt = await db.EDocumentRequests.AsNoTracking()
            .Where(x => x.CheckId == checkId && x.Status == EDocumentRequestStatus.Waiting && x.BuyerTaxId != null)
            .Select(x => new BekoX30InfoReceipt(x.BuyerIsEInvoiceUser == true, x.BuyerTaxId!, "FSD"))
            .SingleOrDefaultAsync(cancellationToken);

        // The basket id ties together the device basket, the audit entries and the payment's
        // external reference.
        var basketId = Guid.CreateVersion7().ToString();
        string basket;
        try
        {
            // Build can reject the data with BekoX30Exception; that is returned as a validation
            // problem before anything is saved.
            basket = BekoX30BasketBuilder.Build(
                basketId,
                check.Number,
                orderLines,
                paymentLines,
                check.SubtotalKurus,
                check.DiscountKurus,
                check.GrandTotalKurus,
                deviceStatus.Sections,
                infoReceipt);
        }
        catch (BekoX30Exception exception)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["bekoX30"] = [exception.Message]
            });
        }

        var startedAt = DateTimeOffset.UtcNow;
        var payment = new Payment
        {
            BusinessId = businessId,
            CheckId = checkId,
            CommandId = request.CommandId,
            Method = PaymentMethod.Card,
            Status = PaymentStatus.Pending,
            AmountKurus = request.AmountKurus,
            TenderedAmountKurus = request.AmountKurus,
            ChangeAmountKurus = 0,
            ExternalReference = "BEKO:BASKET:" + basketId,
            StartedAt = startedAt
        };
        // The payment starts as Pending; the allocations below are linked to it through
        // payment.Id.
        db.Payments.Add(payment);

        foreach (var allocation in resolved.Allocations)
        {
            allocation.PaymentId = payment.Id;
            db.PaymentItemAllocations.Add(allocation);
        }

        // Moving the check to PaymentPending and bumping its version makes concurrent requests
        // with the old version, or on a no longer payable check, fail while the device is busy.
        check.Status = CheckStatus.PaymentPending;
        check.Version++;
        AddAudit(db, businessId, request.CommandId, "payment.beko_x30_started", "Payment", payment.Id,
            new
            {
                CheckId = checkId,
                BasketId = basketId,
                request.AmountKurus,
                deviceStatus.FiscalId,
                DocumentType = infoReceipt?.DocumentType,
                ActorLabel = request.ActorLabel.Trim()
            }, approval);
        // State is saved before the device call, so an interrupted sale leaves a Pending record
        // and replays of the command are refused.
        await db.SaveChangesAsync(cancellationToken);

        try
        {
            // The sale waits up to three minutes and honours request cancellation, which is
            // handled in the catch below.
            var sale = await bekoX30.SendBasketAsync(basketId, basket, TimeSpan.FromMinutes(3), cancellationToken);
            if (!sale.Succeeded)
            {
                // The device answered with a definite failure; the helper is given the paid total
                // from before this sale along with a code built from the device status.
                await MarkBekoPaymentFailedAsync(
                    payment, check, paid,
                    $"BEKO_STATUS_{sale.Status}",
                    sale.Message ?? "Beko X30 TR kart ödemesini tamamlamadı.",
                    db, approval);
                return Results.UnprocessableEntity(new { Message = sale.Message ?? "Beko X30 TR kart ödemesi tamamlanmadı.", sale.Status });
            }

            var completedAt = DateTimeOffset.UtcNow;
            payment.Status = PaymentStatus.Succeeded;
            payment.CompletedAt = completedAt;
            // The reference records the fiscal id, the receipt UUID (or the basket id when
            // absent), the Z number and the receipt number.
            payment.ExternalReference = $"BEKO:{deviceStatus.FiscalId}:{sale.ReceiptUuid ?? basketId}:Z{sale.ZNo}:F{sale.ReceiptNo}";
            payment.ErrorCode = null;
            check.Status = CheckStatus.Closed;
            check.ClosedAt = completedAt;
            check.Version++;
            // From here on CancellationToken.None is used, so recording a completed sale is not
            // abandoned if the client disconnects.
            await CheckClosingReceipt.QueueAsync(businessId, check, db, CancellationToken.None);
            AddAudit(db, businessId, request.CommandId, "payment.beko_x30_succeeded", "Payment", payment.Id,
                new
                {
                    CheckId = checkId,
                    BasketId = basketId,
                    sale.ReceiptUuid,
                    sale.ReceiptNo,
                    sale.ZNo,
                    payment.AmountKurus,
                    ActorLabel = request.ActorLabel.Trim()
                }, approval);
            // The outbox event is saved in the same SaveChangesAsync call as the closed check and
            // succeeded payment.
            db.OutboxEvents.Add(new OutboxEvent
            {
                BusinessId = businessId,
                AggregateType = "Payment",
                AggregateId = payment.Id,
                EventType = "payment.beko_x30_succeeded",
                PayloadJson = JsonSerializer.Serialize(new
                {
                    PaymentId = payment.Id,
                    CheckId = checkId,
                    BasketId = basketId,
                    sale.ReceiptUuid,
                    payment.AmountKurus
                })
            });
            await db.SaveChangesAsync(CancellationToken.None);

            return Results.Created(
                $"/api/v1/businesses/{businessId}/checks/{checkId}",
                await BuildGeneralResponseAsync(payment, db, CancellationToken.None));
        }
        catch (BekoX30Exception exception)
        {
            // When the device may or may not have charged the card, the payment is marked
            // OutcomeUnknown and the check is not changed here, so replays get the warning not to
            // resend.
            if (exception.OutcomeUnknown)
            {
                payment.Status = PaymentStatus.OutcomeUnknown;
                payment.ErrorCode = "BEKO_OUTCOME_UNKNOWN";
                AddAudit(db, businessId, request.CommandId, "payment.beko_x30_outcome_unknown", "Payment", payment.Id,
                    new { CheckId = checkId, BasketId = basketId, Error = exception.Message }, approval);
                await db.SaveChangesAsync(CancellationToken.None);
                return Results.Conflict(new { Message = exception.Message, OutcomeUnknown = true });
            }

            // Any other device exception is treated as a definite failure.
            await MarkBekoPaymentFailedAsync(payment, check, paid, "BEKO_SEND_FAILED", exception.Message, db, approval);
            return Results.Conflict(new { Message = exception.Message });
        }
        catch (OperationCanceledException)
        {
            // Cancellation while waiting on the device is also recorded as OutcomeUnknown, since
            // the sale may have gone through, and the exception is rethrown after saving.
            payment.Status = PaymentStatus.OutcomeUnknown;
            payment.ErrorCode = "BEKO_REQUEST_CANCELLED";
            AddAudit(db, businessId, request.CommandId, "payment.beko_x30_outcome_unknown", "Payment", payment.Id,
                new { CheckId = checkId, BasketId = basketId, Error = "İstek beklerken kesildi." }, approval);
            await db.SaveChangesAsync(CancellationToken.None);
            throw;
        }
    }
}
