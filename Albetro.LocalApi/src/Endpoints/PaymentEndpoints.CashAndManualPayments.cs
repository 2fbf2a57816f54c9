/*
 * Records payments taken at the counter against a check. One path takes cash and closes the check.
 * The other records a cash or card amount that may leave the check partially paid and may split
 * the amount across items. Both run the same sequence: validate the input, answer a reused
 * commandId from the stored row, authorize the approver, reload the check and match its status and
 * version, apply a room deposit, total what is already effectively paid, and resolve the cash
 * shift. Only then do they add the payment, audit rows and outbox events, which are persisted by a
 * final SaveChangesAsync. A concurrency or unique-key failure on save is resolved by looking up
 * whichever row holds the same commandId, and the remaining helpers build responses and the
 * Turkish user messages for conflicts.
 */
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
    /// <summary>
    /// Takes tendered cash, lets CashPaymentRules decide the applied amount and the change, and
    /// closes the check in the same save. A replayed commandId is answered before approval is
    /// called, so a retry does not depend on the approver being accepted a second time.
    /// </summary>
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

        // The commandId lookup is not filtered by business or check, so a commandId already used
        // anywhere else returns 409 instead of creating a second payment.
        var replay = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (replay is not null)
        {
            return replay.BusinessId == businessId && replay.CheckId == checkId
                ? Results.Ok(await BuildResponseAsync(replay, db, cancellationToken))
                : Results.Conflict(new { error = "commandId daha önce farklı bir ödeme için kullanılmış." });
        }

        // approval.Actor is read later with the null-forgiving operator to choose the waiter rule
        // for the shift, and the whole outcome feeds the audit rows.
        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved)
            return ApprovalError(approval);

        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        // Only Open or PartiallyPaid checks accept payment. For any other status, a found merge
        // target adds CheckMergedError to the 409 so the client can move to the merged check.
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
        {
            var mergeTarget = await CafeEndpoints.MergeTargetAsync(check, db, cancellationToken);
            return mergeTarget is null
                ? Results.Conflict(new { error = NotPayableMessage(check.Status, PaymentMethod.Cash), status = check.Status, version = check.Version })
                : Results.Conflict(new { error = NotPayableMessage(check.Status, PaymentMethod.Cash, mergeTarget: mergeTarget), code = CheckMergedError, status = check.Status, version = check.Version });
        }

        // Optimistic version check: the client sends the version it last saw, and on a mismatch
        // the 409 carries the live remaining amount and the current version.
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
        // A non-null result from RoomDeposits ends the request with that result; null means the
        // flow continues.
        if (depositAck is not null)
            return depositAck;

        var allPayments = await db.Payments.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.CheckId == checkId)
            .ToListAsync(cancellationToken);
        // A Reversed row with the reversal error code points through ReversalOfPaymentId at the
        // payment it undoes. Those originals are left out of the paid sum, so a succeeded 5000
        // with its reversal pair counts as 0.
        var reversedPaymentIds = allPayments
            .Where(x => x.Status == PaymentStatus.Reversed && x.ErrorCode == ReversalPairing.ReversalErrorCode && x.ReversalOfPaymentId is not null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        // Only Succeeded and ReversalPending rows that are not reversed count toward what is
        // already paid.
        var paidKurus = allPayments
            .Where(x => x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending)
            .Where(x => !reversedPaymentIds.Contains(x.Id))
            .Sum(x => x.AmountKurus);
        // Any unfinished payment (pending or with an unknown outcome) is handed to the rules so the
        // bill cannot be closed on top of it.
        var hasActivePayment = allPayments.Any(x => x.Status is PaymentStatus.Pending or PaymentStatus.OutcomeUnknown);

        // When the decision is rejected, its Error is reported under TenderedAmountKurus. When it
        // is accepted, AppliedAmountKurus and ChangeAmountKurus become the stored amount and
        // change.
        var decision = CashPaymentRules.EvaluateAndClose(check.GrandTotalKurus, paidKurus, hasActivePayment, request.TenderedAmountKurus);
        if (!decision.Accepted)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["TenderedAmountKurus"] = [decision.Error!]
            });
        }

        // Ödemenin düştüğü kasa vardiyası. Vardiya nakit ölçtüğünden sadece Nakit ödemelere
        // bağlanır; kapalı kasaya düşmek yerine ödeme reddedilir.
        var shiftResult = await cashShiftService.ResolveForCashOperationAsync(
            context, businessId, db, cancellationToken,
            forceStaffName: approval.Actor!.Role == UserRole.Waiter);
        // A refused shift ends the request with the service's own message and HTTP status.
        if (!shiftResult.IsAllowed)
            return Results.Json(new { error = shiftResult.ErrorMessage }, statusCode: shiftResult.ErrorStatus);

        // One timestamp is shared by StartedAt, CompletedAt, ClosedAt, the audit data and the
        // event payloads, so they all agree.
        var now = DateTimeOffset.UtcNow;
        // Shift is nullable, so CashShiftId stays null when an allowed result carries no shift.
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
        // The check is a tracked entity, so its status, closing time and version changes are saved
        // together with the new payment, audit rows and outbox events.
        db.Payments.Add(payment);
        check.Status = CheckStatus.Closed;
        check.ClosedAt = now;
        // Sürüm, düzenlemeyle aynı ritim: ödemede de artar — ödeme alınırken gelen başka bir
        // düzenleme eski sürümü görmez, kendi yazımında 409 alır.
        check.Version++;
        // The closing receipt is queued here on every successful cash close.
        await CheckClosingReceipt.QueueAsync(businessId, check, db, cancellationToken);

        // Two audit rows are written, one for the payment and one for the close. Both store the
        // trimmed actor label and the approver through the approval outcome.
        AddAudit(db, businessId, request.CommandId, "payment.cash_succeeded", nameof(Payment), payment.Id,
            new { checkId, amountKurus = payment.AmountKurus, tenderedAmountKurus = payment.TenderedAmountKurus, changeAmountKurus = payment.ChangeAmountKurus, actorLabel = request.ActorLabel.Trim() }, approval);
        AddAudit(db, businessId, request.CommandId, "check.closed", nameof(SalesCheck), check.Id,
            new { paymentId = payment.Id, closedAt = now, totalPaidKurus = check.GrandTotalKurus, actorLabel = request.ActorLabel.Trim() }, approval);
        // The outbox events sit in the same unit of work as the payment, so an event is stored
        // only when the payment is.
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
            // A concurrent version change or a duplicate commandId surfaces here as one of the
            // exceptions handled below.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Clearing the tracker drops the pending payment, check changes, audit rows and events
            // that failed to save before the lookup runs.
            db.ChangeTracker.Clear();
            // If a request with the same commandId saved first, its result is returned as 200;
            // otherwise the check changed underneath and the client must reload it.
            var winning = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
            return winning is not null
                ? Results.Ok(await BuildResponseAsync(winning, db, cancellationToken))
                : Results.Conflict(new { error = "Ödeme kaydedilmedi: adisyon bu arada değişti. Tutarı kontrol edip yeniden deneyin." });
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException ex && ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // Aynı commandId ile iki istek aynı anda geldiyse kazanan kaydın sonucu döner.
            db.ChangeTracker.Clear();
            // Same lookup as above; a missing row here means the unique violation came from
            // something other than this commandId, reported as the check being closed by another
            // till.
            var winning = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
            return winning is not null
                ? Results.Ok(await BuildResponseAsync(winning, db, cancellationToken))
                : Results.Conflict(new { error = "Adisyon başka bir kasa tarafından kapatıldı. Adisyonu yenileyin." });
        }

        // 201 points at the check, and the body is built from the in-memory values just saved
        // rather than being re-read.
        return Results.Created($"/api/v1/businesses/{businessId}/checks/{checkId}",
            new CashPaymentAndCloseResponse(payment.Id, check.Id, check.Version, check.Status, payment.AmountKurus, payment.TenderedAmountKurus, payment.ChangeAmountKurus, now));
    }

    /// <summary>
    /// Records one cash or card payment taken outside an integrated device. A payment that covers
    /// the remaining balance closes the check; a smaller one leaves it PartiallyPaid.
    /// </summary>
    private static async Task<IResult> CreatePaymentAsync(
        Guid businessId,
        Guid checkId,
        CreatePaymentRequest request,
        HttpContext context,
        AlbetroDbContext db,
        CashShiftService cashShiftService,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // Validation is done inline here rather than through the Validate helper, because the
        // rules depend on the payment method.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["commandId zorunludur."];
        // A version below 1 is rejected, the same bound as <= 0 in Validate.
        if (request.ExpectedCheckVersion < 1) errors["ExpectedCheckVersion"] = ["Adisyon sürümü geçersizdir."];
        // Bank transfers, deposits and the integrated card devices have their own routes.
        if (request.Method is not (PaymentMethod.Cash or PaymentMethod.Card))
            errors["Method"] = ["Bu uç nokta yalnızca nakit ve kart ödemesi içindir."];
        if (request.AmountKurus <= 0) errors["AmountKurus"] = ["Ödeme tutarı sıfırdan büyük olmalıdır."];
        if (request.TipKurus < 0) errors["TipKurus"] = ["Bahşiş negatif olamaz."];
        // Cash may be tendered above amount plus tip and the excess is change; a card is charged
        // exactly. For example, 20000 tendered against 17500 gives 2500 in change.
        var charged = request.AmountKurus + request.TipKurus;
        // A card must be charged exactly amount plus tip. For example, amount 17500 with tip 500
        // needs tendered 18000, and 18100 is rejected.
        if (request.Method == PaymentMethod.Cash ? request.TenderedAmountKurus < charged : request.TenderedAmountKurus != charged)
            errors["TenderedAmountKurus"] = [request.Method == PaymentMethod.Cash
                ? "Alınan nakit ödeme tutarından az olamaz."
                : "Kart ödemesinde alınan ve ödeme tutarı aynı olmalıdır."];
        // The length limit applies to the trimmed label, so padding spaces do not count.
        if (string.IsNullOrWhiteSpace(request.ActorLabel) || request.ActorLabel.Trim().Length > 120)
            errors["ActorLabel"] = ["İşlemi yapan adı 1-120 karakter olmalıdır."];
        // A null reference passes, because the lifted comparison null > 160 is false.
        if (request.ExternalReference?.Trim().Length > 160)
            errors["ExternalReference"] = ["Referans en fazla 160 karakter olabilir."];
        if (errors.Count > 0)
            return Results.ValidationProblem(errors);

        // A retry is answered from the stored row before approval, as on the cash-and-close path.
        var replay = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
        if (replay is not null)
        {
            // A commandId found on another business or check is a conflict and is never treated as
            // a replay.
            return replay.BusinessId == businessId && replay.CheckId == checkId
                ? Results.Ok(await BuildGeneralResponseAsync(replay, db, cancellationToken))
                : Results.Conflict(new { error = "commandId daha önce farklı bir ödeme için kullanılmış." });
        }

        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved)
            return ApprovalError(approval);

        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        // Unlike the cash-and-close path, this 409 carries only the message and the merge code,
        // not the status or version.
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
            return await NotPayableConflictAsync(check, request.Method, db, cancellationToken);

        // On a version mismatch the remaining amount in the message is read live, so the staff
        // member sees the current balance.
        if (check.Version != request.ExpectedCheckVersion)
        {
            var livePaid = await EffectivePaidTotalAsync(checkId, db, cancellationToken);
            return Results.Conflict(new
            {
                error = VersionConflictMessage(check.GrandTotalKurus, livePaid, request.Method),
                version = check.Version
            });
        }

        // A non-null deposit result ends the request. Otherwise the deposit may have added an
        // unsaved payment to the context.
        var depositAck = await RoomDeposits.ApplyBeforePaymentAsync(check, request.Method, db, cancellationToken);
        if (depositAck is not null)
            return depositAck;

        // A kapora drawn just above is still unsaved, so the tracked payments are counted too.
        var payments = await db.Payments.AsNoTracking().Where(x => x.CheckId == checkId).ToListAsync(cancellationToken);
        // The stored rows plus the context's Local payments for this check give the paid total,
        // including anything added earlier in this request.
        var paidKurus = CheckPaymentTotals.EffectivePaid(payments.Concat(db.Payments.Local.Where(x => x.CheckId == checkId)));
        // For example, a total of 30000 with 12000 paid leaves 18000 due, and an amount of 20000
        // is rejected with 180,00 ₺ in the message. Math.Max keeps the shown balance at 0 or more.
        var dueKurus = check.GrandTotalKurus - paidKurus;
        if (request.AmountKurus > dueKurus)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["AmountKurus"] = [$"Ödeme tutarı kalan bakiyeyi ({(Math.Max(0, dueKurus) / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺) aşamaz."]
            });
        }

        // Item shares are optional. When they are given, their rounded amounts must match
        // AmountKurus exactly or the request fails under ItemAllocations.
        var resolved = await ResolveAllocationsAsync(
            businessId, checkId, request.AmountKurus, request.ItemAllocations, db, cancellationToken);
        if (resolved.Error is not null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["ItemAllocations"] = [resolved.Error]
            });
        }

        // Only cash lands in a cash shift; a closed till refuses the payment instead.
        CashShift? shift = null;
        // Card payments skip shift resolution entirely and keep CashShiftId null.
        if (request.Method == PaymentMethod.Cash)
        {
            var shiftResult = await cashShiftService.ResolveForCashOperationAsync(
                context, businessId, db, cancellationToken,
                forceStaffName: approval.Actor!.Role == UserRole.Waiter);
            if (!shiftResult.IsAllowed)
                return Results.Json(new { error = shiftResult.ErrorMessage }, statusCode: shiftResult.ErrorStatus);
            shift = shiftResult.Shift;
        }

        var now = DateTimeOffset.UtcNow;
        // AmountKurus excludes the tip, which is stored in TipKurus. Change is tendered minus
        // amount plus tip: for example 20000 - 17500 = 2500 for cash, and always 0 for card
        // because validation required equality.
        var payment = new Payment
        {
            BusinessId = businessId,
            CheckId = checkId,
            CommandId = request.CommandId,
            CashShiftId = shift?.Id,
            Method = request.Method,
            Status = PaymentStatus.Succeeded,
            AmountKurus = request.AmountKurus,
            TenderedAmountKurus = request.TenderedAmountKurus,
            ChangeAmountKurus = request.TenderedAmountKurus - charged,
            TipKurus = request.TipKurus,
            ExternalReference = string.IsNullOrWhiteSpace(request.ExternalReference) ? null : request.ExternalReference.Trim(),
            StartedAt = now,
            CompletedAt = now
        };
        db.Payments.Add(payment);
        // The allocation rows were built with an empty PaymentId and are linked here to the new
        // payment's Id before being added.
        foreach (var allocation in resolved.Allocations)
        {
            allocation.PaymentId = payment.Id;
            db.PaymentItemAllocations.Add(allocation);
        }

        // Amounts above the due balance were already rejected, so only an exact match closes the
        // check. For example, with 18000 due, 18000 closes it and 10000 leaves it PartiallyPaid
        // with ClosedAt null.
        var closes = request.AmountKurus == dueKurus;
        check.Status = closes ? CheckStatus.Closed : CheckStatus.PartiallyPaid;
        check.ClosedAt = closes ? now : null;
        // Partial payments also bump the version, so another editor holding the old version gets
        // 409 on its own write.
        check.Version++;
        if (closes)
            await CheckClosingReceipt.QueueAsync(businessId, check, db, cancellationToken);

        // The audit data records the method, tender, change and tip alongside the amount, with the
        // trimmed actor label.
        AddAudit(db, businessId, request.CommandId, "payment.succeeded", nameof(Payment), payment.Id,
            new { checkId, method = payment.Method, amountKurus = payment.AmountKurus, tenderedAmountKurus = payment.TenderedAmountKurus, changeAmountKurus = payment.ChangeAmountKurus, tipKurus = payment.TipKurus, actorLabel = request.ActorLabel.Trim() }, approval);
        db.OutboxEvents.Add(new OutboxEvent
        {
            BusinessId = businessId,
            AggregateType = nameof(Payment),
            AggregateId = payment.Id,
            EventType = "payment.succeeded",
            PayloadJson = JsonSerializer.Serialize(new { payment.Id, checkId, payment.Method, payment.AmountKurus })
        });
        // The close audit row and the check.closed event are written only when this payment
        // settles the balance.
        if (closes)
        {
            AddAudit(db, businessId, request.CommandId, "check.closed", nameof(SalesCheck), check.Id,
                new { paymentId = payment.Id, closedAt = now, totalPaidKurus = check.GrandTotalKurus, actorLabel = request.ActorLabel.Trim() }, approval);
            db.OutboxEvents.Add(new OutboxEvent
            {
                BusinessId = businessId,
                AggregateType = nameof(SalesCheck),
                AggregateId = check.Id,
                EventType = "check.closed",
                PayloadJson = JsonSerializer.Serialize(new { checkId = check.Id, paymentId = payment.Id, closedAt = now })
            });
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException e) when (e is DbUpdateConcurrencyException
            || e.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            // As on the cash-and-close path: a parallel request with the same command won, or the
            // check changed underneath and the client must look again.
            db.ChangeTracker.Clear();
            // A found row is answered with 200 as a replay; with none, the client is told to
            // recheck the amount and retry.
            var winning = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId, cancellationToken);
            return winning is not null
                ? Results.Ok(await BuildGeneralResponseAsync(winning, db, cancellationToken))
                : Results.Conflict(new { error = "Ödeme kaydedilmedi: adisyon bu arada değişti. Tutarı kontrol edip yeniden deneyin." });
        }

        // Unlike the cash-and-close path, the 201 body re-reads the check and the paid total from
        // the database.
        return Results.Created($"/api/v1/businesses/{businessId}/checks/{checkId}",
            await BuildGeneralResponseAsync(payment, db, cancellationToken));
    }

    /// <summary>
    /// Reports the check's current version and status, which on a replay may differ from their
    /// values when the payment was taken. SingleAsync throws if the check row is gone. The time
    /// falls back from ClosedAt to CompletedAt to UpdatedAt.
    /// </summary>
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
        // The check is re-read without tracking so the response reflects stored data.
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == payment.CheckId, cancellationToken);
        // The remaining amount is clamped at 0 when the paid total exceeds the grand total.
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

    /// <summary>
    /// Expects a reversal row. Reading ReversalOfPaymentId through ! and .Value throws
    /// InvalidOperationException when it is null.
    /// </summary>
    private static async Task<ReversePaymentResponse> BuildReverseResponseAsync(
        Payment reversal, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Paid and remaining are computed as in the general response, after the reversal has been
        // stored.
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

    /// <summary>
    /// Only shape checks happen here. Whether the tender covers the balance is decided later by
    /// CashPaymentRules.
    /// </summary>
    private static Dictionary<string, string[]> Validate(CashPaymentAndCloseRequest request)
    {
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["commandId zorunludur."];
        if (request.ExpectedCheckVersion <= 0) errors["ExpectedCheckVersion"] = ["Adisyon sürümü geçersizdir."];
        // Tendered cash must be positive; for example 0 or -100 is rejected before any database
        // work.
        if (request.TenderedAmountKurus <= 0) errors["TenderedAmountKurus"] = ["Alınan nakit sıfırdan büyük olmalıdır."];
        if (string.IsNullOrWhiteSpace(request.ActorLabel) || request.ActorLabel.Trim().Length > 120)
            errors["ActorLabel"] = ["İşlemi yapan adı 1-120 karakter olmalıdır."];
        return errors;
    }

    /// <summary>
    /// Only adds the row to the context, so it is persisted by the caller's SaveChangesAsync.
    /// Without an approval outcome, the actor and approver IDs stay null.
    /// </summary>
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
        // A merge target's name and number are included when known; unlisted statuses get a
        // generic refusal.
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

        // Messages for integrated devices carry no hint, because nothing was taken from the
        // customer yet.
        if (integratedDevice)
            return $"Kart ödemesi başlatılmadı: {stateMessage}";

        // Cash gets a give-the-cash-back hint, card gets a cancel-or-refund-at-the-POS hint, and
        // other methods get none.
        var hint = method switch
        {
            PaymentMethod.Cash => " Alınan nakdi müşteriye geri verin.",
            PaymentMethod.Card => " Kart POS'tan çekildiyse POS'tan iptal ya da iade edin.",
            _ => ""
        };
        return $"Ödeme kaydedilmedi: {stateMessage}{hint}";
    }

    /// <summary>
    /// Looks up the merge target so the message can name it and the response can carry
    /// CheckMergedError.
    /// </summary>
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
    /// Kuruş are divided by 100 and shown with tr-TR N2 formatting, so 12550 appears as 125,50 ₺.
    /// </summary>
    internal static string RefundedReversalMessage(long refundedKurus)
        => $"Bu ödemeden {(refundedKurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺ iade yapıldı; iade görmüş ödeme ters işlemle geri alınamaz. Kalan tutarı geri vermek için İade'yi kullanın.";

    /// <summary>
    /// Adisyon sürümü bu arada değiştiğinde kalan tutarla birlikte sıradaki adımı söyleyen açıklama.
    /// </summary>
    internal static string VersionConflictMessage(long grandTotalKurus, long paidKurus, PaymentMethod method, bool integratedDevice = false)
    {
        // The remaining amount is clamped at 0, so an overpaid check shows 0,00 ₺ and never a
        // negative balance.
        var remainingKurus = Math.Max(0, grandTotalKurus - paidKurus);
        var stateMessage = $"adisyon bu arada başka bir işlemle değişti (kalan {(remainingKurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺)";
        if (integratedDevice)
            return $"Kart ödemesi başlatılmadı: {stateMessage}. Tutarı kontrol edip yeniden deneyin.";
        // Only card payments get POS instructions, since the card may already have been charged
        // outside this system.
        if (method != PaymentMethod.Card)
            return $"Ödeme kaydedilmedi: {stateMessage}. Tutarı kontrol edip yeniden deneyin.";
        return $"Ödeme kaydedilmedi: {stateMessage}. Kart POS'tan çekildiyse ve kalan tutar yetiyorsa ödemeyi yeniden kaydedin; yetmiyorsa POS'tan iptal ya da iade edin.";
    }

    /// <summary>
    /// The approval outcome supplies both the message and the HTTP status.
    /// </summary>
    private static IResult ApprovalError(ApprovalOutcome approval)
        => Results.Json(new { error = approval.ErrorMessage }, statusCode: approval.ErrorStatus);

    /// <summary>
    /// Turns the requested item shares of a payment into allocation rows. An empty request gives an
    /// empty list; otherwise every item must be on this check, no item may take more than its
    /// unvoided, uncomped quantity not yet paid, and the rounded shares must add up to the payment.
    /// </summary>
    internal static async Task<AllocationResolution> ResolveAllocationsAsync(
        Guid businessId,
        Guid checkId,
        long amountKurus,
        IReadOnlyList<PaymentItemAllocationRequest>? requests,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // No requested shares is valid and yields no allocation rows, so a payment need not be
        // tied to items.
        if (requests is null || requests.Count == 0)
            return new AllocationResolution([], null);

        // Every row needs a non-empty item ID and a positive quantity, or the whole request fails.
        if (requests.Any(x => x.OrderItemId == Guid.Empty || x.Quantity <= 0))
            return new AllocationResolution([], "Ürün payı geçersiz: her satırda ürün ve sıfırdan büyük miktar olmalıdır.");

        // Repeated rows for one item are summed, so quantities 1 and 2 for the same item are
        // treated as 3.
        var requested = requests
            .GroupBy(x => x.OrderItemId)
            .ToDictionary(x => x.Key, x => x.Sum(value => value.Quantity));
        var itemIds = requested.Keys.ToArray();

        // The join through orders keeps only items belonging to this business and this check.
        var items = await (
                from item in db.OrderItems.AsNoTracking()
                join order in db.Orders.AsNoTracking() on item.OrderId equals order.Id
                where item.BusinessId == businessId && order.CheckId == checkId && itemIds.Contains(item.Id)
                select item)
            .ToListAsync(cancellationToken);
        // Fewer rows than requested IDs means at least one item is not on this check.
        if (items.Count != itemIds.Length)
            return new AllocationResolution([], "Seçilen ürünlerden biri bu adisyonda yok; adisyonu yenileyin.");

        // Units already paid through allocations of effective, not reversed payments reduce what
        // can still be allocated for each item.
        var payments = await db.Payments.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.CheckId == checkId)
            .ToListAsync(cancellationToken);
        // Uses the same reversal pairing as the cash path to find payments that have been undone.
        var reversedIds = payments
            .Where(x => x.Status == PaymentStatus.Reversed &&
                        x.ErrorCode == ReversalPairing.ReversalErrorCode &&
                        x.ReversalOfPaymentId != null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();
        // Allocations of failed, pending or reversed payments do not reduce what is still payable.
        var effectiveIds = payments
            .Where(x => x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending && !reversedIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToList();
        // Quantities already allocated by effective payments are summed per item.
        var allocated = (await db.PaymentItemAllocations.AsNoTracking()
                .Where(x => effectiveIds.Contains(x.PaymentId))
                .ToListAsync(cancellationToken))
            .GroupBy(x => x.OrderItemId)
            .ToDictionary(x => x.Key, x => x.Sum(value => value.Quantity));

        var allocations = new List<(OrderItem Item, decimal Quantity, decimal AmountKurus)>();
        foreach (var item in items)
        {
            var quantity = requested[item.Id];
            // Effective quantity excludes voided and comped units, and remaining subtracts what is
            // already allocated. For example, 5 ordered, 1 voided and 2 already paid leaves 2.
            var effective = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
            var remaining = effective - allocated.GetValueOrDefault(item.Id, decimal.Zero);
            // An item with nothing left to pay fails the whole request.
            if (remaining <= decimal.Zero)
                return new AllocationResolution([], $"{item.ProductNameSnapshot} için ödenecek adet kalmadı.");
            // The limit is shown with up to three decimals because quantities are decimal values.
            if (quantity > remaining)
                return new AllocationResolution([], $"{item.ProductNameSnapshot} için en çok {remaining.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"))} adet ödenebilir.");

            // Each allocation is priced by its share of the line total, which already leaves voided
            // and comped units out, e.g. 9000 for 3 units gives 6000 for 2 units.
            allocations.Add((
                item,
                quantity,
                Math.Round(item.LineTotalKurus * quantity / effective, MidpointRounding.AwayFromZero)));
        }

        // The rounded shares must equal the payment exactly. For example, one unit of a 10000 line
        // for 3 units rounds to 3333, so the payment must be 3333.
        if (allocations.Sum(x => x.AmountKurus) != amountKurus)
            return new AllocationResolution([], "Seçilen ürünlerin tutarı ödeme tutarıyla aynı olmalıdır.");

        // PaymentId is left empty for the caller to set, and each amount is already a whole number
        // after rounding before the cast to long.
        return new AllocationResolution(allocations
            .Select(x => new PaymentItemAllocation
            {
                BusinessId = businessId,
                PaymentId = Guid.Empty,
                OrderItemId = x.Item.Id,
                Quantity = x.Quantity,
                AmountKurus = (long)x.AmountKurus
            })
            .ToArray(), null);
    }

    internal sealed partial record AllocationResolution(
        IReadOnlyList<PaymentItemAllocation> Allocations,
        string? Error);
}
