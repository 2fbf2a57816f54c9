/*
 * Exposes business-scoped payment HTTP endpoints: approval checks, status and reconnect for the
 * Beko X30 terminal, and a card payment sent through a fiscal POS device. The fiscal POS flow
 * validates the request and answers replays by CommandId. It then authorizes the approver, checks
 * settings, licence, check state, version and balance, and saves a Pending payment with the check
 * set to PaymentPending. Only after that save does it call the device, and it records the outcome
 * as Succeeded, Failed or OutcomeUnknown. Two failure helpers reset the check to Open or
 * PartiallyPaid and write an audit entry.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class PaymentEndpoints
{
    /// <summary>
    /// Declared internal, so other code in the same assembly can use this error code.
    /// </summary>
    internal const string CheckMergedError = "check_merged";

    /// <summary>
    /// Every route takes a guid businessId, and most also take a guid checkId or paymentId; the
    /// guid constraint stops non-guid segments from matching these routes.
    /// </summary>
    public static IEndpointRouteBuilder MapPaymentEndpoints(this IEndpointRouteBuilder routes)
    {
        routes.MapPost("/api/v1/businesses/{businessId:guid}/checks/{checkId:guid}/cash-payment-and-close", CashPaymentAndCloseAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/checks/{checkId:guid}/payments", CreatePaymentAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/checks/{checkId:guid}/beko-x30/card-payment", CreateBekoX30CardPaymentAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/checks/{checkId:guid}/fiscal-pos/card-payment", CreateFiscalPosCardPaymentAsync);
        routes.MapGet("/api/v1/businesses/{businessId:guid}/beko-x30/status", GetBekoX30StatusAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/beko-x30/reconnect", ReconnectBekoX30Async);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/payments/{paymentId:guid}/reverse", ReversePaymentAsync);
        routes.MapPost("/api/v1/businesses/{businessId:guid}/payments/approval-check", CheckPaymentApprovalAsync);
        return routes;
    }

    /// <summary>
    /// Only checks that the given approver and PIN would authorize a payment for this business, and
    /// records no payment. Returns 204 when approved, otherwise the ApprovalError result.
    /// </summary>
    private static async Task<IResult> CheckPaymentApprovalAsync(
        Guid businessId,
        PaymentApprovalCheckRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        var approval = await approvalService.AuthorizePaymentAsync(
            context,
            businessId,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);

        return approval.IsApproved ? TypedResults.NoContent() : ApprovalError(approval);
    }

    /// <summary>
    /// Returns the terminal's current status after two gates. An inactive or unknown business and a
    /// business without the "bekoX30" entitlement both get 404, so a caller cannot tell them apart.
    /// </summary>
    private static async Task<IResult> GetBekoX30StatusAsync(
        Guid businessId,
        AlbetroDbContext db,
        IBekoX30Service bekoX30,
        LicenseService licenseService,
        CancellationToken cancellationToken)
    {
        var businessExists = await db.Businesses.AsNoTracking()
            .AnyAsync(business => business.Id == businessId && business.IsActive, cancellationToken);
        if (!businessExists)
        {
            return TypedResults.NotFound();
        }

        var allowed = await licenseService.HasEntitlementAsync(businessId, "bekoX30", cancellationToken);
        if (!allowed)
        {
            return TypedResults.NotFound();
        }

        return TypedResults.Ok(bekoX30.GetStatus());
    }

    /// <summary>
    /// Uses the same business and entitlement gates as the status endpoint. It then awaits a
    /// reconnect and returns the status read after it, so the response shows the state after the
    /// reconnect attempt.
    /// </summary>
    private static async Task<IResult> ReconnectBekoX30Async(
        Guid businessId,
        AlbetroDbContext db,
        IBekoX30Service bekoX30,
        LicenseService licenseService,
        CancellationToken cancellationToken)
    {
        var businessExists = await db.Businesses.AsNoTracking()
            .AnyAsync(business => business.Id == businessId && business.IsActive, cancellationToken);
        if (!businessExists)
        {
            return TypedResults.NotFound();
        }

        var allowed = await licenseService.HasEntitlementAsync(businessId, "bekoX30", cancellationToken);
        if (!allowed)
        {
            return TypedResults.NotFound();
        }

        await bekoX30.ReconnectAsync(cancellationToken);
        return TypedResults.Ok(bekoX30.GetStatus());
    }

    /// <summary>
    /// Marks a Beko X30 payment Failed and returns its check to a payable state. The caller passes
    /// paidTotal, the amount paid before this attempt, so the failed payment is not counted. For
    /// example, 4000 kuruş already paid gives PartiallyPaid, and 0 gives Open.
    /// </summary>
    private static async Task MarkBekoPaymentFailedAsync(
        Payment payment,
        SalesCheck check,
        long paidTotal,
        string errorCode,
        string message,
        AlbetroDbContext db,
        ApprovalOutcome approval)
    {
        payment.Status = PaymentStatus.Failed;
        payment.ErrorCode = errorCode;
        payment.CompletedAt = DateTimeOffset.UtcNow;
        check.Status = paidTotal > 0 ? CheckStatus.PartiallyPaid : CheckStatus.Open;
        check.ClosedAt = null;
        // The version is bumped so that clients holding the PaymentPending version must reload
        // before paying again.
        check.Version++;
        AddAudit(db, payment.BusinessId, payment.CommandId, "payment.beko_x30_failed",
            "Payment", payment.Id,
            new { checkId = payment.CheckId, errorCode, message }, approval);
        // Saved with CancellationToken.None so the failure is stored even if the request was
        // cancelled while waiting on the terminal.
        await db.SaveChangesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Takes a card payment for the whole remaining balance through the configured fiscal POS. The
    /// order of steps matters: the Pending payment is saved before the device call, so a crash or
    /// timeout leaves a record under this CommandId, and any later replay hits the conflict branch
    /// instead of charging twice.
    /// </summary>
    private static async Task<IResult> CreateFiscalPosCardPaymentAsync(
        Guid businessId,
        Guid checkId,
        CreatePaymentRequest request,
        HttpContext context,
        AlbetroDbContext db,
        Albetro.LocalApi.Services.Fiscal.IFiscalPosService fiscalPos,
        ActionApprovalService approvalService,
        LicenseService licenseService,
        CancellationToken cancellationToken)
    {
        // Collects every field error before returning, so the client gets all failing fields in
        // one 400 response.
        var validationErrors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty)
        {
            validationErrors["CommandId"] = ["commandId zorunludur."];
        }

        if (request.ExpectedCheckVersion < 1)
        {
            validationErrors["ExpectedCheckVersion"] = ["Adisyon sürümü geçersizdir."];
        }

        if (request.Method != PaymentMethod.Card)
        {
            validationErrors["Method"] = ["Bu uç nokta yalnızca kart ödemesi içindir."];
        }

        if (request.AmountKurus <= 0)
        {
            validationErrors["AmountKurus"] = ["Ödeme tutarı sıfırdan büyük olmalıdır."];
        }

        if (request.TenderedAmountKurus != request.AmountKurus)
        {
            validationErrors["TenderedAmountKurus"] = ["Kart ödemesinde alınan ve ödeme tutarı aynı olmalıdır."];
        }

        // The label is trimmed before its length is checked; null, empty or whitespace-only labels
        // fail, and so does one longer than 120 characters after trimming.
        if (string.IsNullOrWhiteSpace(request.ActorLabel) || request.ActorLabel.Trim().Length > 120)
        {
            validationErrors["ActorLabel"] = ["İşlemi yapan adı 1-120 karakter olmalıdır."];
        }

        if (validationErrors.Count > 0)
        {
            return TypedResults.ValidationProblem(validationErrors);
        }

        // Idempotency check keyed on CommandId within the business. A replay of a
        // succeeded command returns the original result. Any other prior status is a conflict, so
        // a failed or uncertain command is never retried under the same id.
        var existing = await db.Payments.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        // A Pending record also counts as not succeeded, so a replay during or after an
        // interrupted device call is rejected, not resent.
        if (existing is not null)
        {
            if (existing.Status == PaymentStatus.Succeeded)
            {
                return TypedResults.Ok(await BuildGeneralResponseAsync(existing, db, cancellationToken));
            }

            return TypedResults.Conflict(new
            {
                error = existing.Status == PaymentStatus.OutcomeUnknown
                    ? "Bu yazarkasa POS işleminin sonucu belirsiz. Cihaz fişi ve banka hareketi doğrulanmadan tekrar göndermeyin."
                    : "Bu yazarkasa POS ödeme komutu daha önce işlendi.",
                existing.Status
            });
        }

        // Approval is checked only after the replay lookup, so a replayed success is returned
        // without asking for the PIN again.
        var approval = await approvalService.AuthorizePaymentAsync(
            context,
            businessId,
            request.ApproverUserId,
            request.ApproverPin,
            db,
            cancellationToken);
        if (!approval.IsApproved)
        {
            return ApprovalError(approval);
        }

        var settings = await db.BusinessSettings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // Covers both a business with no settings row and one where FiscalPosEnabled is false.
        if (settings?.FiscalPosEnabled != true)
        {
            return TypedResults.Conflict(new { error = "Önce Ayarlar bölümünden Yazarkasa POS entegrasyonunu açın." });
        }

        // Any device id other than albetro-sim needs the fiscalPos entitlement. That id is exempt
        // from the licence check.
        var isRealDevice = settings.FiscalPosDeviceId != "albetro-sim";
        if (isRealDevice &&
            !await licenseService.HasEntitlementAsync(businessId, "fiscalPos", cancellationToken))
        {
            return TypedResults.Json(
                new { error = "Yazarkasa POS entegrasyonu bu işletme için açık değil." },
                statusCode: StatusCodes.Status403Forbidden);
        }

        var check = await db.Checks.SingleOrDefaultAsync(
            x => x.Id == checkId && x.BusinessId == businessId,
            cancellationToken);
        if (check is null)
        {
            return TypedResults.NotFound();
        }

        // Closed, PaymentPending or any other state cannot take a new payment; the helper builds a
        // card-specific, device-aware conflict message.
        if (check.Status != CheckStatus.Open && check.Status != CheckStatus.PartiallyPaid)
        {
            return await NotPayableConflictAsync(check, PaymentMethod.Card, db, cancellationToken, integratedDevice: true);
        }

        // Optimistic concurrency check: the client must send the version it last read. The
        // conflict reply includes the live total, the amount already paid and currentVersion so
        // the client can refresh.
        if (check.Version != request.ExpectedCheckVersion)
        {
            var liveTotal = check.GrandTotalKurus;
            var livePaid = await EffectivePaidTotalAsync(checkId, db, cancellationToken);
            return TypedResults.Conflict(new
            {
                error = VersionConflictMessage(liveTotal, livePaid, PaymentMethod.Card, integratedDevice: true),
                currentVersion = check.Version
            });
        }

        if (await RoomDeposits.HasDepositAsync(check, db, cancellationToken))
        {
            return RoomDeposits.FiscalBlocked();
        }

        var paidTotal = await EffectivePaidTotalAsync(checkId, db, cancellationToken);
        // The device call must settle the check in full. For example, a grand total of 10000 kuruş
        // with 4000 already paid gives a due of 6000; a request for 6000 passes, while 5000 is
        // rejected here.
        var due = check.GrandTotalKurus - paidTotal;
        if (request.AmountKurus != due)
        {
            return TypedResults.ValidationProblem(new Dictionary<string, string[]>
            {
                ["AmountKurus"] = ["Yazarkasa POS kart ödemesi kalan bakiyenin tamamı olmalıdır. Karma ödemede nakit veya havaleyi önce kaydedip kalan tutarı karta gönderin."]
            });
        }

        // Per-item allocations are resolved against the full amount; any error they report becomes
        // a 400 on ItemAllocations and stops the payment before anything is saved.
        var resolvedAllocations = await ResolveAllocationsAsync(
            businessId, checkId, request.AmountKurus, request.ItemAllocations, db, cancellationToken);
        if (resolvedAllocations.Error is not null)
        {
            return TypedResults.ValidationProblem(new Dictionary<string, string[]>
            {
                ["ItemAllocations"] = [resolvedAllocations.Error]
            });
        }

        // The label is used only in audit entries. It is the catalog brand and model when the
        // device is known, otherwise the raw device id, or "GMP-3" when the id is null.
        var catalogEntry = Albetro.LocalApi.Services.Fiscal.FiscalPosCatalog.Find(settings.FiscalPosDeviceId);
        var deviceLabel = catalogEntry is null
            ? settings.FiscalPosDeviceId ?? "GMP-3"
            : catalogEntry.Brand + " " + catalogEntry.Model;

        var pendingPayment = new Payment
        {
            BusinessId = businessId,
            CheckId = checkId,
            CommandId = request.CommandId,
            Method = PaymentMethod.Card,
            Status = PaymentStatus.Pending,
            AmountKurus = request.AmountKurus,
            TenderedAmountKurus = request.AmountKurus,
            ChangeAmountKurus = 0,
            ExternalReference = $"GMP3:PENDING:{settings.FiscalPosDeviceId}",
            StartedAt = DateTimeOffset.UtcNow
        };
        db.Payments.Add(pendingPayment);
        foreach (var allocation in resolvedAllocations.Allocations)
        {
            allocation.PaymentId = pendingPayment.Id;
            db.PaymentItemAllocations.Add(allocation);
        }

        // From here the check cannot be paid through another route until this attempt is resolved.
        // Starting at version 5, this save leaves 6, and success or failure later leaves 7.
        check.Status = CheckStatus.PaymentPending;
        check.Version++;
        AddAudit(db, businessId, request.CommandId, "payment.fiscal_pos_started",
            "Payment", pendingPayment.Id,
            new { checkId, deviceLabel, request.AmountKurus, ActorLabel = request.ActorLabel.Trim() }, approval);
        // This save uses the request token, since nothing has been sent to the device yet; every
        // later save uses CancellationToken.None so the device outcome is always recorded.
        await db.SaveChangesAsync(cancellationToken);

        try
        {
            // The two-minute limit is passed to the device service together with the request's
            // cancellation token.
            var result = await fiscalPos.SendPaymentAsync(request.AmountKurus, TimeSpan.FromMinutes(2), cancellationToken);
            if (!result.Approved)
            {
                // A decline is a definite outcome, so the payment is marked Failed and the check
                // becomes payable again. The error code adds the device response code to a fixed
                // prefix, so response code 12 gives FISCAL_DECLINE_12.
                await MarkFiscalPaymentFailedAsync(
                    pendingPayment, check,
                    paidTotal,
                    "FISCAL_DECLINE_" + result.ResponseCode,
                    result.Message ?? "Yazarkasa POS kart ödemesini reddetti.",
                    db,
                    approval);
                // A decline returns 422 along with the device message and response code.
                return TypedResults.UnprocessableEntity(new
                {
                    error = result.Message ?? "Yazarkasa POS kart ödemesi reddedildi.",
                    statusCode = result.ResponseCode
                });
            }

            // A single timestamp is used for both the payment completion and the check closing
            // time.
            var now = DateTimeOffset.UtcNow;
            pendingPayment.Status = PaymentStatus.Succeeded;
            pendingPayment.CompletedAt = now;
            // Keeps the device id, authorization code, STAN and batch number, which identify the
            // charge on the device side.
            pendingPayment.ExternalReference =
                $"GMP3:{settings.FiscalPosDeviceId}:AUTH{result.AuthCode}:STAN{result.Stan}:B{result.BatchNo}";
            pendingPayment.ErrorCode = null;
            check.Status = CheckStatus.Closed;
            check.ClosedAt = now;
            check.Version++;
            // The receipt, audit entry, outbox event and status changes are all tracked first and
            // then written by the one SaveChanges call below.
            await CheckClosingReceipt.QueueAsync(businessId, check, db, CancellationToken.None);
            AddAudit(db, businessId, request.CommandId, "payment.fiscal_pos_succeeded",
                "Payment", pendingPayment.Id,
                new
                {
                    checkId,
                    deviceLabel,
                    result.AuthCode,
                    result.Stan,
                    result.BatchNo,
                    pendingPayment.AmountKurus,
                    ActorLabel = request.ActorLabel.Trim()
                }, approval);
            db.OutboxEvents.Add(new OutboxEvent
            {
                BusinessId = businessId,
                AggregateType = "Payment",
                AggregateId = pendingPayment.Id,
                EventType = "payment.fiscal_pos_succeeded",
                PayloadJson = JsonSerializer.Serialize(new
                {
                    paymentId = pendingPayment.Id,
                    checkId,
                    authCode = result.AuthCode,
                    stan = result.Stan,
                    pendingPayment.AmountKurus
                })
            });
            await db.SaveChangesAsync(CancellationToken.None);
            // The Location header points to the check, and the body is built from the stored
            // payment.
            return TypedResults.Created($"/api/v1/businesses/{businessId}/checks/{checkId}", await BuildGeneralResponseAsync(pendingPayment, db, CancellationToken.None));
        }
        catch (Albetro.LocalApi.Services.Fiscal.FiscalPosException exception)
        {
            // When the device cannot say whether the card was charged, the payment becomes
            // OutcomeUnknown without CompletedAt. The check is left in PaymentPending, and a
            // replay of this CommandId gets the "result uncertain" conflict message.
            if (exception.OutcomeUnknown)
            {
                pendingPayment.Status = PaymentStatus.OutcomeUnknown;
                pendingPayment.ErrorCode = "FISCAL_OUTCOME_UNKNOWN";
                AddAudit(db, businessId, request.CommandId, "payment.fiscal_pos_outcome_unknown",
                    "Payment", pendingPayment.Id,
                    new { checkId, exception.Message }, approval);
                await db.SaveChangesAsync(CancellationToken.None);
                return TypedResults.Conflict(new { error = exception.Message, outcomeUnknown = true });
            }

            // Any other device error means no charge was made, so the payment is marked Failed and
            // the check reopened.
            await MarkFiscalPaymentFailedAsync(
                pendingPayment, check,
                paidTotal,
                "FISCAL_SEND_FAILED",
                exception.Message,
                db,
                approval);
            return TypedResults.Conflict(new { error = exception.Message });
        }
        catch (OperationCanceledException)
        {
            // Cancellation while waiting on the device is treated as an uncertain outcome, as
            // above. The record is saved with CancellationToken.None, and the exception is then
            // rethrown so the cancellation still propagates.
            pendingPayment.Status = PaymentStatus.OutcomeUnknown;
            pendingPayment.ErrorCode = "FISCAL_REQUEST_CANCELLED";
            AddAudit(db, businessId, request.CommandId, "payment.fiscal_pos_outcome_unknown",
                "Payment", pendingPayment.Id,
                new { checkId, message = "İstek beklerken kesildi." }, approval);
            await db.SaveChangesAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Matches the Beko X30 failure helper except for the audit action name. It works from the
    /// payment's own BusinessId, CommandId and CheckId, and from the paid total the caller read
    /// before the Pending payment was added.
    /// </summary>
    private static async Task MarkFiscalPaymentFailedAsync(
        Payment payment,
        SalesCheck check,
        long paidTotal,
        string errorCode,
        string message,
        AlbetroDbContext db,
        ApprovalOutcome approval)
    {
        payment.Status = PaymentStatus.Failed;
        payment.ErrorCode = errorCode;
        payment.CompletedAt = DateTimeOffset.UtcNow;
        check.Status = paidTotal > 0 ? CheckStatus.PartiallyPaid : CheckStatus.Open;
        check.ClosedAt = null;
        check.Version++;
        AddAudit(db, payment.BusinessId, payment.CommandId, "payment.fiscal_pos_failed",
            "Payment", payment.Id,
            new { checkId = payment.CheckId, errorCode, message }, approval);
        // Saved with CancellationToken.None so the Failed status and reopened check are stored
        // even when the request has already been cancelled.
        await db.SaveChangesAsync(CancellationToken.None);
    }
}
