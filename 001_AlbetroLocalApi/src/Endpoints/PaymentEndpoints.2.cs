using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class PaymentEndpoints
{
    private static async Task<IResult> CashPaymentAndCloseAsync(
        Guid businessId,
        Guid checkId,
        CashPaymentAndCloseRequest request,
        HttpContext context,
        AlbetroDbContext db,
        CashShiftService cashShiftService,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        var validation = Validate(request);
        if (validation.Count > 0)
            return Results.ValidationProblem(validation);

        // A payment with this CommandId already exists, so this is a retry. It is answered from
        // the stored row before staff approval is checked, so a replay needs no PIN.
        var replay = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (replay is not null)
        {
            // If the CommandId was used for a different business or check, the request is
            // rejected. That id must never return another bill's payment.
            return replay.BusinessId == businessId && replay.CheckId == checkId
                ? Results.Ok(await BuildResponseAsync(replay, db, cancellationToken))
                : Results.Conflict(new { error = "commandId daha önce farklı bir ödeme için kullanılmış." });
        }

        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved)
            return ApprovalError(approval);

        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
        {
            // A merge target, when found, is named in the message and tagged with CheckMergedError
            // so the client can move to that bill.
            var notice = await CafeEndpoints.MergeTargetAsync(check, db, cancellationToken);
            return notice is null
                ? Results.Conflict(new { error = NotPayableMessage(check.Status, PaymentMethod.Cash), status = check.Status, version = check.Version })
                : Results.Conflict(new { error = NotPayableMessage(check.Status, PaymentMethod.Cash, mergeTarget: notice), code = CheckMergedError, status = check.Status, version = check.Version });
        }

        // The version is checked only after the status. A closed or merged bill gets the state
        // message rather than a version conflict.
        if (check.Version != request.ExpectedCheckVersion)
        {
            var paid = await EffectivePaidTotalAsync(checkId, db, cancellationToken);
            return Results.Conflict(new
            {
                error = VersionConflictMessage(check.GrandTotalKurus, paid, PaymentMethod.Cash),
                version = check.Version
            });
        }

        // Oda depozitosu nakit ödemeden önce düşülür.
        var depositAck = await RoomDeposits.ApplyBeforePaymentAsync(check, PaymentMethod.Cash, db, cancellationToken);
        // A non-null result means the deposit step already answered the request, and nothing is
        // written here.
        if (depositAck is not null)
            return depositAck;

        var allPayments = await db.Payments.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.CheckId == checkId)
            .ToListAsync(cancellationToken);
        // Reversal rows (Reversed with ErrorCode "PAYMENT_REVERSAL") point at the payment they
        // undo. Those originals are left out of the paid sum below, while the reversal rows
        // themselves add nothing because of their status.
        var reversedPaymentIds = allPayments
            .Where(x => x.Status == PaymentStatus.Reversed && x.ErrorCode == "PAYMENT_REVERSAL" && x.ReversalOfPaymentId is not null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        // ReversalPending still counts as paid until its reversal row exists. For example,
        // Succeeded 10000 plus a reversed 5000 gives paidKurus 10000.
        var paidKurus = allPayments
            .Where(x => x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending)
            .Where(x => !reversedPaymentIds.Contains(x.Id))
            .Sum(x => x.AmountKurus);
        // Any unfinished payment (pending, pending withdrawal, pending refund) is handed to the
        // rules so the bill cannot be closed on top of it.
        var hasActivePayment = allPayments.Any(x => x.Status is PaymentStatus.Pending or PaymentStatus.PendingWithdrawal or PaymentStatus.PendingRefund);

        var decision = CashPaymentRules.EvaluateAndClose(check.GrandTotalKurus, paidKurus, hasActivePayment, request.TenderedAmountKurus);
        if (!decision.Accepted)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["TenderedAmountKurus"] = [decision.Error]
            });
        }

        // Ödemenin düştüğü kasa vardiyası. Vardiya nakit ölçtüğünden sadece Nakit ödemelere
        // bağlanır; kapalı kasaya düşmek yerine ödeme reddedilir.
        var shiftResult = await cashShiftService.ResolveForCashOperationAsync(
            context, businessId, db, cancellationToken,
            forceStaffName: approval.Actor.Role == UserRole.Waiter);
        if (!shiftResult.IsAllowed)
            return Results.Json(new { error = shiftResult.ErrorMessage }, statusCode: shiftResult.ErrorStatus);

        // One timestamp is shared by StartedAt, CompletedAt, ClosedAt, the audits, the outbox
        // payloads and the response.
        var now = DateTimeOffset.UtcNow;
        var payment = new Payment
        {
            BusinessId = businessId,
            CheckId = checkId,
            CommandId = request.CommandId,
            CashShiftId = shiftResult.Shift?.Id,
            Method = PaymentMethod.Cash,
            Status = PaymentStatus.Succeeded,
            AmountKurus = decision.AppliedAmountKurus,
            TenderedAmountKurus = request.TenderedAmountKurus,
            ChangeAmountKurus = decision.ChangeAmountKurus,
            StartedAt = now,
            CompletedAt = now
        };
        db.Payments.Add(payment);
        // The check is closed in the same save as the payment, so a partial payment never reaches
        // this point. The rules either accept an amount that closes the bill or reject it.
        check.Status = CheckStatus.Closed;
        check.ClosedAt = now;
        // Sürüm, düzenlemeyle aynı ritim: ödemede de artar — ödeme alınırken gelen başka bir
        // düzenleme eski sürümü görmez, kendi yazımında 409 alır.
        check.Version++;
        await CheckClosingReceipt.QueueAsync(businessId, check, db, cancellationToken);

        // Both audit rows carry the same CommandId and approval, so payment and closing can be
        // traced to one request.
        AddAudit(db, businessId, request.CommandId, "payment.cash_succeeded", nameof(Payment), payment.Id,
            new { checkId, amountKurus = payment.AmountKurus, tenderedAmountKurus = payment.TenderedAmountKurus, changeAmountKurus = payment.ChangeAmountKurus, actorLabel = request.ActorLabel.Trim() }, approval);
        AddAudit(db, businessId, request.CommandId, "check.closed", nameof(SalesCheck), check.Id,
            new { paymentId = payment.Id, closedAt = now, totalPaidKurus = check.GrandTotalKurus, actorLabel = request.ActorLabel.Trim() }, approval);
        // Outbox rows are saved in the same SaveChanges as the payment. Events exist only if the
        // payment was stored.
        db.OutboxEvents.AddRange(
            new OutboxEvent
            {
                BusinessId = businessId,
                AggregateType = nameof(Payment),
                AggregateId = payment.Id,
                EventType = "payment.cash_succeeded",
                PayloadJson = JsonSerializer.Serialize(new { payment.Id, checkId, payment.AmountKurus })
            },
            new OutboxEvent
            {
                BusinessId = businessId,
                AggregateType = nameof(SalesCheck),
                AggregateId = check.Id,
                EventType = "check.closed",
                PayloadJson = JsonSerializer.Serialize(new { checkId = check.Id, paymentId = payment.Id, closedAt = now })
            });

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The tracker still holds the added payment, audits and outbox rows. It is cleared so
            // the lookup and response below do not mix with the failed, unsaved state.
            db.ChangeTracker.Clear();
            // If the CommandId row now exists, a parallel request with the same command won, and
            // its result is returned as success. Otherwise the bill itself changed underneath and
            // the client must re-check the amount.
            var winning = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
            return winning is not null
                ? Results.Ok(await BuildResponseAsync(winning, db, cancellationToken))
                : Results.Conflict(new { error = "Ödeme kaydedilmedi: adisyon bu arada değişti. Tutarı kontrol edip yeniden deneyin." });
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException ex && ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Aynı commandId ile iki istek aynı anda geldiyse kazanan kaydın sonucu döner.
            db.ChangeTracker.Clear();
            // The unique violation may come from the CommandId index or from another save on the
            // same check. Only a found CommandId row is treated as success.
            var winning = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
            return winning is not null
                ? Results.Ok(await BuildResponseAsync(winning, db, cancellationToken))
                : Results.Conflict(new { error = "Adisyon başka bir kasa tarafından kapatıldı. Adisyonu yenileyin." });
        }

        // 201 is returned only on a first write. Replays and lost races return 200 with the stored
        // payment.
        return Results.Created($"/api/v1/businesses/{businessId}/checks/{checkId}",
            new CashPaymentAndCloseResponse(payment.Id, check.Id, check.Version, check.Status, payment.AmountKurus, payment.TenderedAmountKurus, payment.ChangeAmountKurus, now));
    }

    private static async Task<CashPaymentAndCloseResponse> BuildResponseAsync(
        Payment payment, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == payment.CheckId, cancellationToken);
        return new CashPaymentAndCloseResponse(
            payment.Id,
            check.Id,
            check.Version,
            check.Status,
            payment.AmountKurus,
            payment.TenderedAmountKurus,
            payment.ChangeAmountKurus,
            check.ClosedAt ?? payment.CompletedAt ?? payment.UpdatedAt);
    }

    // Genel ödeme yanıtı: adisyonda ödenen ve kalan tutarla birlikte.
    private static async Task<PaymentResultResponse> BuildGeneralResponseAsync(
        Payment payment, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == payment.CheckId, cancellationToken);
        var paidKurus = await EffectivePaidTotalAsync(check.Id, db, cancellationToken);
        return new PaymentResultResponse(
            payment.Id, check.Id, check.Version, check.Status, payment.Method,
            payment.AmountKurus, payment.TenderedAmountKurus, payment.ChangeAmountKurus,
            paidKurus, Math.Max(0, check.GrandTotalKurus - paidKurus),
            payment.CompletedAt ?? payment.UpdatedAt);
    }

    /// <summary>
    /// Adisyonda şu an ödenmiş tutar.
    /// Ana sayım <see cref="CheckPaymentTotals"/>; bu, yanıt/hata mesajı için ince sarmal.
    /// </summary>
    private static Task<long> EffectivePaidTotalAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
        => CheckPaymentTotals.EffectivePaidAsync(checkId, db, cancellationToken);

    private static async Task<ReversePaymentResponse> BuildReverseResponseAsync(
        Payment reversal, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == reversal.CheckId, cancellationToken);
        var paidKurus = await EffectivePaidTotalAsync(check.Id, db, cancellationToken);
        return new ReversePaymentResponse(
            reversal.Id,
            reversal.ReversalOfPaymentId!.Value,
            check.Id,
            check.Version,
            check.Status,
            reversal.AmountKurus,
            paidKurus,
            Math.Max(0, check.GrandTotalKurus - paidKurus),
            reversal.CompletedAt ?? reversal.UpdatedAt);
    }

    private static Dictionary<string, string[]> Validate(CashPaymentAndCloseRequest request)
    {
        var errors = new Dictionary<string, string[]>();
        // Each failing field gets its own entry. An empty dictionary means the request is valid.
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["commandId zorunludur."];
        // The version must be positive, which rules out an unset 0.
        if (request.ExpectedCheckVersion <= 0) errors["ExpectedCheckVersion"] = ["Adisyon sürümü geçersizdir."];
        if (request.TenderedAmountKurus <= 0) errors["TenderedAmountKurus"] = ["Alınan nakit sıfırdan büyük olmalıdır."];
        // The length is checked after trimming, matching the trimmed label written to the audits.
        // A label of 1 to 120 visible characters passes.
        if (string.IsNullOrWhiteSpace(request.ActorLabel) || request.ActorLabel.Trim().Length > 120)
            errors["ActorLabel"] = ["İşlemi yapan adı 1-120 karakter olmalıdır."];
        return errors;
    }

    private static void AddAudit(AlbetroDbContext db, Guid businessId, Guid commandId, string eventType, string entityType, Guid entityId, object data, ApprovalOutcome? approval = null)
        => db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval?.Actor?.UserId,
            ApproverUserId = approval?.Approver?.Id,
            CommandId = commandId,
            EventType = eventType,
            EntityType = entityType,
            EntityId = entityId,
            DataJson = JsonSerializer.Serialize(data)
        });

    /// <summary>
    /// Adisyon ödeme almaya uygun değilse kullanıcı-dostu açıklama: hangi işlem yapıldığı ve
    /// sıradaki adımın ne olduğu söylenir, ham durum kelimesi gösterilmez.
    /// </summary>
    /// <param name="integratedDevice">true: kart ödemesi entegre POS'a gönderilmeden önce reddedildi;
    /// "iade/iptal et" uyarısı ve "POS'tan" dili çıkarılır.</param>
    internal static string NotPayableMessage(CheckStatus status, PaymentMethod method, bool integratedDevice = false, CheckMergeTargetResponse? mergeTarget = null)
    {
        var stateMessage = status switch
        {
            CheckStatus.Closed => "adisyon başka bir kasada kapatıldı.",
            CheckStatus.Merged => mergeTarget is not null
                ? $"adisyon bu arada başka bir kasada {mergeTarget.Name} adisyonuyla (#{mergeTarget.Number}) birleştirildi; ödemeyi o adisyondan alın."
                : "adisyon bu arada başka bir adisyonla birleştirildi; ödemeyi birleştirilen adisyondan alın.",
            CheckStatus.Cancelled => "adisyon bu arada iptal edildi.",
            CheckStatus.PaymentPending => "adisyonda sonuçlanmamış bir ödeme var (ör. bekleyen havale); önce o ödemeyi tamamlayın ya da iptal edin.",
            _ => "bu adisyona şu anda ödeme alınamaz."
        };

        // Card requests that never reached the device get only the state message, without the
        // refund or return hint.
        if (integratedDevice)
            return $"Kart ödemesi başlatılmadı: {stateMessage}";

        // Only Cash and Card get a hint. Other methods end after the state message.
        var hint = method switch
        {
            PaymentMethod.Cash => " Alınan nakdi müşteriye geri verin.",
            PaymentMethod.Card => " Kart POS'tan çekildiyse POS'tan iptal ya da iade edin.",
            _ => ""
        };
        return $"Ödeme kaydedilmedi: {stateMessage}{hint}";
    }

    private static async Task<IResult> NotPayableConflictAsync(
        SalesCheck check, PaymentMethod method, AlbetroDbContext db, CancellationToken cancellationToken,
        bool integratedDevice = false)
    {
        var mergeTarget = await CafeEndpoints.MergeTargetAsync(check, db, cancellationToken);
        var message = NotPayableMessage(check.Status, method, integratedDevice, mergeTarget);
        return mergeTarget is null
            ? Results.Conflict(new { error = message })
            : Results.Conflict(new { error = message, code = CheckMergedError });
    }

    /// <summary>
    /// The amount is shown in lira with Turkish grouping. For example, 1234567 kuruş becomes
    /// "12.345,67 ₺".
    /// </summary>
    internal static string RefundedReversalMessage(long refundedKurus)
        => $"Bu ödemeden {(refundedKurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺ iade yapıldı; iade görmüş ödeme ters işlemle geri alınamaz. Kalan tutarı geri vermek için İade'yi kullanın.";

    /// <summary>
    /// Adisyon sürümü bu arada değiştiğinde kalan tutarla birlikte sıradaki adımı söyleyen açıklama.
    /// </summary>
    internal static string VersionConflictMessage(long grandTotalKurus, long paidKurus, PaymentMethod method, bool integratedDevice = false)
    {
        // The remaining amount is clamped at zero. For example, a total of 15000 with 5000 paid
        // gives 10000, shown as "100,00 ₺".
        var remainingKurus = Math.Max(0, grandTotalKurus - paidKurus);
        var stateMessage = $"adisyon bu arada başka bir işlemle değişti (kalan {(remainingKurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺)";
        if (integratedDevice)
            return $"Kart ödemesi başlatılmadı: {stateMessage}. Tutarı kontrol edip yeniden deneyin.";
        // Every non-card method gets the plain retry text. Only card payments get the device
        // cancel or refund advice.
        if (method != PaymentMethod.Card)
            return $"Ödeme kaydedilmedi: {stateMessage}. Tutarı kontrol edip yeniden deneyin.";
        return $"Ödeme kaydedilmedi: {stateMessage}. Kart POS'tan çekildiyse ve kalan tutar yetiyorsa ödemeyi yeniden kaydedin; yetmiyorsa POS'tan iptal ya da iade edin.";
    }

    private static IResult ApprovalError(ApprovalOutcome approval)
        => Results.Json(new { error = approval.ErrorMessage }, statusCode: approval.ErrorStatus);

    private sealed partial record AllocationResolution(
        IReadOnlyList<PaymentItemAllocation> Allocations,
        string? Error);
}
