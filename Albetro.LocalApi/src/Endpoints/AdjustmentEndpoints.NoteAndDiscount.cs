/*
 * Handles two check adjustments: editing an order item's note and setting a check-level discount.
 * It also holds helpers shared with other adjustment handlers. Both handlers follow the same path:
 * validate the request, load the check, reject blocked statuses and stale versions, change the
 * entities, increment check.Version, add an audit event, and save once. Kitchen slips for note
 * changes and cancellations go through QueueKitchenSlipsAsync. That method only adds PrintJob rows
 * to the context, so they are persisted by the caller's SaveChangesAsync together with the rest.
 * The remaining helpers build conflict messages, compute line totals and cancel preparation
 * tickets that are left empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AdjustmentEndpoints
{
    // --- "Bu Ürüne Not Ekle" -----------------------------------------------

    private static async Task<IResult> UpdateItemNoteAsync(
        Guid businessId,
        Guid checkId,
        Guid itemId,
        UpdateOrderItemNoteRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // All field errors are collected before returning, so the client sees every invalid field
        // at once. The note length is measured after trimming, and a null note counts as length 0,
        // which is the way to clear it.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = new[] { "commandId zorunludur." };
        if (request.ExpectedCheckVersion < 1) errors["ExpectedCheckVersion"] = new[] { "Adisyon sürümü geçersizdir." };
        if ((request.Note?.Trim().Length ?? 0) > 500) errors["Note"] = new[] { "Not en fazla 500 karakter olabilir." };
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // A null result means the item is not on this check; ItemNotFoundAsync then decides
        // between a plain 404 and a merged-check conflict.
        var loaded = await LoadItemContextAsync(businessId, checkId, itemId, db, cancellationToken);
        if (loaded is null)
            return await ItemNotFoundAsync(businessId, checkId, "Not",
                "notu o adisyonda yazın", db, cancellationToken);
        var (check, item) = loaded.Value;

        // PaymentPending is accepted here, unlike ApplyDiscountAsync, which blocks it through
        // AdjustableStatusMessage. The status and voided checks run before the version check, so a
        // closed check reports its status even when the request version is stale.
        if (check.Status is not (CheckStatus.Open or CheckStatus.PaymentPending or CheckStatus.PartiallyPaid))
            return Results.Conflict(new
            {
                message = check.Status is CheckStatus.Paid or CheckStatus.Cancelled
                    ? "Adisyon kapandı; kapanmış adisyonda ürün notu düzenlenemez."
                    : "Yalnızca açık adisyonda ürün notu düzenlenebilir.",
                checkVersion = check.Version
            });
        // Tamamen iptal edilmiş bir kalemin notu düzenlenmez.
        if (item.Quantity - item.VoidedQuantity <= 0)
            return Results.Conflict(new
            {
                message = $"{item.ProductNameSnapshot} iptal edildi; iptal edilmiş üründe not düzenlenemez.",
                checkVersion = check.Version
            });
        // Versiyon eşleşmezse, başkasının yaptığı değişikliği ezmeden önce kasiyere
        // "yenile ve tekrar bak" der.
        if (check.Version != request.ExpectedCheckVersion)
            return VersionConflict(check);

        // A whitespace-only note is stored as null, which clears the note; any other note is
        // stored trimmed.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        item.Note = note;
        // Incrementing the version makes any other request still carrying the old version fail
        // with VersionConflict.
        check.Version++;

        // An item that never reached a kitchen printer yields an empty list. Queued jobs are only
        // added to the context here and are saved at the SaveChangesAsync below.
        var notifiedJobs = request.NotifyKitchen
            ? await QueueNoteUpdateAsync(businessId, check, item, note, db, cancellationToken)
            : Array.Empty<PrintJob>();

        // The principal may be null, in which case the audit event is written with a null
        // ActorUserId.
        var actor = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        db.AuditEvents.Add(new Albetro.LocalApi.Domain.AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = actor?.UserId,
            CommandId = request.CommandId,
            EventType = "order_item.note_updated",
            EntityType = nameof(OrderItem),
            EntityId = item.Id,
            Reason = "Ürün notu güncellendi",
            DataJson = JsonSerializer.Serialize(new
            {
                checkId,
                note,
                request.NotifyKitchen,
                printJobIds = notifiedJobs.Select(x => x.Id).ToArray()
            })
        });
        // One save persists the note, the version bump, any print jobs and the audit event
        // together.
        await db.SaveChangesAsync(cancellationToken);

        // Kalemin bir hazırlık biletine bağlı olup olmadığı yanıtta işaretlenir.
        var linkedToTicket = await db.PreparationTicketItems
            .AsNoTracking()
            .AnyAsync(link => link.BusinessId == businessId && link.OrderItemId == item.Id, cancellationToken);

        // When the item was sent to several printers, only the first queued job's id is returned.
        return Results.Ok(ToResponse(check, notifiedJobs.FirstOrDefault()?.Id, linkedToTicket));
    }

    // --- İndirim -----------------------------------------------------------

    private static async Task<IResult> ApplyDiscountAsync(
        Guid businessId,
        Guid checkId,
        ApplyDiscountRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // A DiscountKurus of 0 is valid and removes the discount, because the value replaces the
        // previous discount rather than adding to it.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = new[] { "commandId zorunludur." };
        if (request.ExpectedCheckVersion < 1) errors["ExpectedCheckVersion"] = new[] { "Adisyon sürümü geçersizdir." };
        if (request.DiscountKurus < 0) errors["DiscountKurus"] = new[] { "İndirim negatif olamaz." };
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length > 500)
            errors["Reason"] = new[] { "Neden 1-500 karakter olmalıdır." };
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Approval is checked before the check is loaded, so a failed approval returns through
        // ApprovalError without touching the check.
        var approval = await approvalService.AuthorizeSensitiveAsync(
            context, businessId, SensitiveOperation.Discounts, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var check = await db.Checks.SingleOrDefaultAsync(
            x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        // Here the version check comes before the status check, the reverse of the note handler.
        if (check.Version != request.ExpectedCheckVersion)
            return VersionConflict(check);

        if (AdjustableStatusMessage(check.Status, "indirim uygulanamaz") is { } blockMessage)
            return Results.Conflict(new { message = blockMessage });

        // Capping the discount at the subtotal keeps GrandTotalKurus from going negative.
        if (request.DiscountKurus > check.SubtotalKurus)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["DiscountKurus"] = new[] { $"İndirim ara toplamı aşamaz." }
            });
        // Example: subtotal 10000, paid 7000, discount 4000 gives 6000, which is below 7000, so
        // the request is rejected and the message offers at most 3000. Math.Max keeps that
        // suggested maximum at 0 when payments exceed the subtotal.
        var paidTotal = await SucceededPaymentTotalAsync(checkId, db, cancellationToken);
        // Net toplam, alınmış ödemelerin toplamının altına inemez.
        if (check.SubtotalKurus - request.DiscountKurus < paidTotal)
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["DiscountKurus"] = new[]
                {
                    $"İndirim adisyonu alınan ödemelerin ({Money(paidTotal)}) altına " +
                    $"düşüremez; en çok {Money(Math.Max(0, check.SubtotalKurus - paidTotal))} " +
                    $"indirim yapılabilir."
                }
            });
        // A null limit, either from no settings row or no configured value, means no percentage
        // cap applies.
        var limit = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId).Select(x => x.MaxDiscountPercent)
            .SingleOrDefaultAsync(cancellationToken);
        // The percentage is computed in decimal so it is not truncated. Example: 1500 of 10000 is
        // 15, which exceeds a limit of 10 and is rejected unless the approver is an Owner. A zero
        // subtotal skips the check, which avoids dividing by zero. The null-forgiving operator
        // relies on an approved result carrying an Approver.
        if (limit.HasValue && check.SubtotalKurus > 0
            && approval.Approver!.Role != UserRole.Owner
            && (decimal)request.DiscountKurus * 100 / check.SubtotalKurus > limit.Value)
            return Results.Json(new
            {
                message = $"İndirim üst sınırı %{limit.Value}; bunu aşan indirimi " +
                          "yalnız işletme sahibi onaylayabilir."
            }, statusCode: StatusCodes.Status403Forbidden);

        // The previous discount is kept only for the audit payload.
        var previousDiscount = check.DiscountKurus;
        check.DiscountKurus = request.DiscountKurus;
        // The grand total is rebuilt from the subtotal, so discounts replace each other instead of
        // stacking.
        check.GrandTotalKurus = check.SubtotalKurus - check.DiscountKurus;
        check.Version++;

        AddAudit(db, businessId, approval, request.CommandId, "check.discount_applied", check.Id,
            request.Reason, new { discountKurus = request.DiscountKurus, previousDiscountKurus = previousDiscount });
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(ToResponse(check));
    }

    // Kalem bulunamadığında adisyon başka bir adisyonla birleştirildiyse 404 yerine 409 döner.
    private static async Task<IResult> ItemNotFoundAsync(
        Guid businessId, Guid checkId, string operation, string instruction,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // If the check itself does not exist the result is 404. Otherwise MergeTargetAsync
        // supplies the check it was merged into, and the CheckMergedError code lets the client
        // tell that case apart.
        var check = await db.Checks.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        var target = check is null ? null : await CafeEndpoints.MergeTargetAsync(check, db, cancellationToken);
        return target is null
            ? Results.NotFound()
            : Results.Conflict(new
            {
                message = $"{operation} kaydedilmedi: adisyon bu arada başka bir kasada " +
                          $"{target.Name} adisyonuyla (#{target.Number}) birleştirildi; {instruction}.",
                errorCode = PaymentEndpoints.CheckMergedError
            });
    }

    /// <summary>
    /// Returns a conflict only when the requested quantity fits within the non-voided, non-comped
    /// quantity but exceeds the unpaid part of it. It returns null for other statuses or an
    /// oversized request, leaving those cases to the caller's own checks. Example: quantity 5,
    /// voided 1, comped 0 gives available 4; with 3 paid, a request of 2 exceeds 1 and conflicts.
    /// The comp flag picks comp or void wording.
    /// </summary>
    private static async Task<IResult?> StalePaidItemConflictAsync(
        SalesCheck check, OrderItem item, decimal requested, bool comp,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid)) return null;
        var available = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
        if (requested > available) return null;
        var paid = await PaidQuantityAsync(check.Id, item.Id, db, cancellationToken);
        return requested > available - paid
            ? Results.Conflict(new
            {
                message = PaidItemMessage(item, paid, available, comp),
                errorCode = PaidItemError,
                checkVersion = check.Version
            })
            : null;
    }

    /// <summary>
    /// Gives every total-rule violation the same conflict shape with a fixed errorCode.
    /// </summary>
    private static IResult CheckTotalRuleConflict(string message) =>
        Results.Conflict(new { message, errorCode = "check_total_rule" });

    /// <summary>
    /// Null means the check can be adjusted; the action text is inserted into the blocking message.
    /// </summary>
    internal static string? AdjustableStatusMessage(CheckStatus status, string action) => status switch
    {
        CheckStatus.Open or CheckStatus.PartiallyPaid => null,
        CheckStatus.PaymentPending =>
            $"Adisyonda sonuçlanmamış bir ödeme var (ör. bekleyen havale); {action}. " +
            "Önce o ödemeyi tamamlayın ya da iptal edin.",
        _ => $"Kapanmış ya da iptal edilmiş adisyonda {action}."
    };

    /// <summary>
    /// payableLeft is clamped at 0. Example: available 4 and paid 3 leave 1 payable unit. The
    /// "0.###" format prints up to three decimals and drops trailing zeros.
    /// </summary>
    internal static string PaidItemMessage(OrderItem item, decimal paidQuantity, decimal available, bool comp)
    {
        var payableLeft = Math.Max(0, available - paidQuantity);
        if (payableLeft <= 0)
            return comp
                ? $"{item.ProductNameSnapshot} ödendi; ödenmiş ürüne ikram yapılamaz. Önce o ödemeyi geri alın."
                : $"{item.ProductNameSnapshot} ödendi; ödenmiş ürün iptal edilemez. Önce o ödemeyi geri alın.";
        var payableLabel = payableLeft.ToString("0.###", TurkishCulture);
        return comp
            ? $"{item.ProductNameSnapshot} için yalnız ödenmemiş {payableLabel} adede ikram yapılabilir."
            : $"{item.ProductNameSnapshot} için yalnız ödenmemiş {payableLabel} adet iptal edilebilir.";
    }

    /// <summary>
    /// Converts kuruş to lira before formatting; 12345 becomes 123.45 with two decimals in
    /// TurkishCulture, followed by ₺.
    /// </summary>
    private static string Money(long kurus) => $"{(kurus / 100m).ToString("N2", TurkishCulture)} ₺";

    /// <summary>
    /// Enum values without a label fall back to their member name.
    /// </summary>
    private static string MethodLabel(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "nakit",
        PaymentMethod.Card => "kart",
        PaymentMethod.BankTransfer => "havale",
        PaymentMethod.Deposit => "kapora",
        _ => method.ToString()
    };

    /// <summary>
    /// Only quantity that is neither voided nor comped is charged. The product is rounded to whole
    /// kuruş away from zero; for example, 333 × 0.5 = 166.5 becomes 167.
    /// </summary>
    internal static long CalculateLineTotal(OrderItem item)
    {
        var payableQuantity = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
        return (long)decimal.Round(item.UnitPriceKurus * payableQuantity, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Joins the option summary and the note ahead of the cancellation marker; with neither present
    /// the slip carries only the marker and the trimmed reason.
    /// </summary>
    private static string CancellationNote(OrderItem item, string reason)
    {
        var option = CafeEndpoints.OptionSummary(item.SelectedOptionsJson);
        var combined = CafeEndpoints.CombineOptionAndNote(option, item.Note);
        return combined is null ? $"İPTAL • {reason.Trim()}" : $"{combined} • İPTAL • {reason.Trim()}";
    }

    /// <summary>
    /// Queues one kitchen cancellation slip per printer the item was sent to. An item that never
    /// reached a kitchen printer queues nothing.
    /// </summary>
    private static Task<IReadOnlyList<PrintJob>> QueuePreparationCancellationsAsync(
        Guid businessId, SalesCheck check, OrderItem item, decimal quantity, string reason, Guid commandId,
        AlbetroDbContext db, CancellationToken cancellationToken) =>
        QueueKitchenSlipsAsync(businessId, check, item, PrintJobType.KitchenCancellation,
            new ReceiptItem(item.ProductNameSnapshot, quantity, 0, 0, CancellationNote(item, reason)),
            db, cancellationToken);

    /// <summary>
    /// Queues the changed note to every printer the item was sent to; a cleared note is sent as
    /// an item without a note.
    /// </summary>
    private static Task<IReadOnlyList<PrintJob>> QueueNoteUpdateAsync(
        Guid businessId, SalesCheck check, OrderItem item, string? note,
        AlbetroDbContext db, CancellationToken cancellationToken) =>
        QueueKitchenSlipsAsync(businessId, check, item, PrintJobType.KitchenNoteUpdate,
            new ReceiptItem(item.ProductNameSnapshot, item.Quantity - item.VoidedQuantity, 0, 0, note, 0m, 0m,
                CafeEndpoints.OptionSummary(item.SelectedOptionsJson)),
            db, cancellationToken);

    /// <summary>
    /// Builds one job per distinct printer, each with a fresh IdempotencyKey. The jobs are added to
    /// the context but not saved.
    /// </summary>
    private static async Task<IReadOnlyList<PrintJob>> QueueKitchenSlipsAsync(
        Guid businessId, SalesCheck check, OrderItem item, PrintJobType type, ReceiptItem line,
        AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // The destinations recorded when the order was printed name the printers and groups.
        var destinations = await db.OrderItemPrintDestinations.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.OrderItemId == item.Id)
            .ToListAsync(cancellationToken);
        // Returning early skips the lookups below for items that were never routed to a printer.
        if (destinations.Count == 0) return [];

        var groupIds = destinations.Select(x => x.PreparationGroupId).Distinct().ToList();
        var groupNames = await db.PreparationGroups.AsNoTracking()
            .Where(x => groupIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken);
        // SingleAsync throws if the order or business row is absent.
        var sequence = await db.Orders.AsNoTracking().Where(x => x.Id == item.OrderId)
            .Select(x => x.SequenceNumber).SingleAsync(cancellationToken);
        var businessName = await db.Businesses.AsNoTracking().Where(x => x.Id == businessId)
            .Select(x => x.Name).SingleAsync(cancellationToken);
        var pointName = await CheckClosingReceipt.ResolvePointNameAsync(check, db, cancellationToken);

        var jobs = new List<PrintJob>();
        // Grouping by printer means an item routed through two groups to the same printer gets a
        // single slip, whose OutputGroupName joins both group names with " + ". A group id with no
        // matching group contributes an empty name.
        foreach (var printer in destinations.GroupBy(x => x.PrinterId))
        {
            var payload = new ReceiptPayload(type, businessName, pointName, check.Number, sequence,
                DateTimeOffset.UtcNow, [line], 0,
                OutputGroupName: string.Join(" + ", printer.Select(x => groupNames.GetValueOrDefault(x.PreparationGroupId, "")).Distinct()));
            var job = new PrintJob
            {
                BusinessId = businessId,
                PrinterId = printer.Key,
                SalesOrderId = item.OrderId,
                Type = type,
                Status = PrintJobStatus.Queued,
                IdempotencyKey = Guid.CreateVersion7(),
                PayloadJson = JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
            };
            db.PrintJobs.Add(job);
            jobs.Add(job);
        }
        return jobs;
    }

    /// <summary>
    /// Cancels the open preparation tickets of the item whose every line is now fully voided and
    /// returns their ids. The item's unsaved voided quantity counts, since it is read tracked.
    /// </summary>
    private static async Task<List<Guid>> CancelEmptyPreparationTicketsAsync(
        Guid businessId, OrderItem item, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Tickets are read tracked, so the status changes below are saved by the caller. Served
        // and already cancelled tickets are left alone.
        var tickets = await db.PreparationTickets
            .Where(ticket => ticket.BusinessId == businessId
                && ticket.Status != PreparationTicketStatus.Served
                && ticket.Status != PreparationTicketStatus.Cancelled
                && db.PreparationTicketItems.Any(link => link.PreparationTicketId == ticket.Id && link.OrderItemId == item.Id))
            .ToListAsync(cancellationToken);
        var cancelled = new List<Guid>();
        foreach (var ticket in tickets)
        {
            // Runs one query per ticket and loads every item line on that ticket, not just this
            // item.
            var lines = await (
                    from link in db.PreparationTicketItems
                    join line in db.OrderItems on link.OrderItemId equals line.Id
                    where link.PreparationTicketId == ticket.Id
                    select line)
                .ToListAsync(cancellationToken);
            // Only voided quantity empties a line; a fully comped line still keeps its ticket
            // open.
            if (lines.Any(line => line.Quantity - line.VoidedQuantity > 0m)) continue;
            ticket.Status = PreparationTicketStatus.Cancelled;
            ticket.CancelledAt = DateTimeOffset.UtcNow;
            ticket.Version++;
            cancelled.Add(ticket.Id);
        }
        return cancelled;
    }

    /// <summary>
    /// Unlike the handlers above, this uses lowercase error keys and requires a quantity strictly
    /// greater than zero.
    /// </summary>
    private static IResult? ValidateSensitive(
        Guid commandId,
        int expectedVersion,
        decimal quantity,
        string reason)
    {
        var errors = new Dictionary<string, string[]>();
        if (commandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        if (expectedVersion < 1) errors["expectedVersion"] = ["Adisyon sürümü geçersizdir."];
        if (quantity <= 0) errors["quantity"] = ["Miktar sıfırdan büyük olmalıdır."];
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > 500)
            errors["reason"] = ["Neden 1-500 karakter olmalıdır."];
        return errors.Count == 0 ? null : Results.ValidationProblem(errors);
    }

    /// <summary>
    /// The paid total comes from CheckPaymentTotals.EffectivePaidAsync, the same figure the
    /// discount floor above is compared against.
    /// </summary>
    private static Task<long> SucceededPaymentTotalAsync(
        Guid checkId,
        AlbetroDbContext db,
        CancellationToken cancellationToken) =>
        CheckPaymentTotals.EffectivePaidAsync(checkId, db, cancellationToken);
}
