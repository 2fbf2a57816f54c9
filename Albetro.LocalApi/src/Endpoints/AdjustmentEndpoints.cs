/*
 * Exposes business-scoped check-adjustment routes and carries out the void, comp and uncomp item
 * adjustments. The note, discount, refund and receipt routes are also registered here. Each item
 * handler follows the same order: validate the request, authorize the sensitive operation with the
 * approver's credentials, load the check and item, compare the client's expected check version,
 * check the check status, and bound the quantity. It then changes the item, recalculates line and
 * check totals, bumps the version, adds an audit entry and saves. Void also queues preparation
 * cancellations, cancels emptied preparation tickets and restores recipe stock before saving
 * through StockRowLock.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
namespace Albetro.LocalApi.Endpoints;
public static partial class AdjustmentEndpoints
{
    /// <summary>
    /// Sent as errorCode alongside the conflict message when the requested quantity would reach
    /// units that are already paid, so clients can tell this case apart from other conflicts.
    /// </summary>
    internal const string PaidItemError = "paid_item";
    internal const string CheckChangedError = "check_changed";

    /// <summary>
    /// The guid constraints mean a non-GUID segment does not match these routes, so no handler runs
    /// for it; the builder is returned so registrations can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapAdjustmentEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        group.MapPost("/checks/{checkId:guid}/items/{itemId:guid}/void", VoidItemAsync);
        group.MapPost("/checks/{checkId:guid}/items/{itemId:guid}/comp", CompItemAsync);
        group.MapPost("/checks/{checkId:guid}/items/{itemId:guid}/uncomp", UncompItemAsync);
        group.MapPost("/checks/{checkId:guid}/items/{itemId:guid}/note", UpdateItemNoteAsync);
        group.MapPost("/checks/{checkId:guid}/discount", ApplyDiscountAsync);
        group.MapPost("/checks/{checkId:guid}/refund", RefundAsync);
        group.MapPost("/checks/{checkId:guid}/refunds/{refundId:guid}/receipt", PrintRefundReceiptAsync);
        group.MapGet("/checks/{checkId:guid}/adjustments", GetAdjustmentsAsync);
        return routes;
    }

    /// <summary>
    /// Needs only a signed-in session for the business, not approver credentials; a failed session
    /// check is returned unchanged.
    /// </summary>
    private static async Task<IResult> GetAdjustmentsAsync(Guid businessId, Guid checkId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var session = await auth.RequireSessionAsync(context, businessId, db, cancellationToken);
        if (session.Failure is { } failure) return failure;
        return await RefundAndAdjustmentEndpoints.GetRefundAdjustmentsAsync(businessId, checkId, null, db, cancellationToken);
    }

    private static async Task<IResult> VoidItemAsync(
        Guid businessId,
        Guid checkId,
        Guid itemId,
        VoidOrderItemRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        // Validation comes before approval, so a malformed request is rejected without checking
        // the approver's credentials.
        var validationFailure = ValidateSensitive(request.CommandId, request.ExpectedCheckVersion, request.Quantity, request.Reason);
        if (validationFailure is not null) return validationFailure;
        var approval = await approvalService.AuthorizeSensitiveAsync(context, businessId, SensitiveOperation.VoidItems, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var loaded = await LoadItemContextAsync(businessId, checkId, itemId, db, cancellationToken);
        // A null context means the item was not found on this check for the business; the
        // not-found response is built by ItemNotFoundAsync.
        if (loaded is null) return await ItemNotFoundAsync(businessId, checkId, "İşlem", "ürün işlemini o adisyonda yapın", db, cancellationToken);

        var (check, item) = loaded.Value;
        // The version check acts as optimistic concurrency. On a mismatch, the handler first tests
        // whether the stale request would now touch paid units (the flag is false here and true in
        // the comp handler). If it would not, a generic version conflict is returned.
        if (check.Version != request.ExpectedCheckVersion)
        {
            var staleConflict = await StalePaidItemConflictAsync(check, item, request.Quantity, false, db, cancellationToken);
            return staleConflict ?? ItemVersionConflict(check, item, ItemAdjustment.Void, request.Quantity);
        }

        // A non-null message means the check's status does not allow adjustments, and the request
        // ends as a conflict.
        var statusMessage = AdjustableStatusMessage(check.Status, "ürün iptal edilemez");
        if (statusMessage is not null) return Results.Conflict(new { error = statusMessage });

        // Void is an absolute reduction capped by remaining non-voided,
        // remaining non-comped quantity.
        var available = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
        if (request.Quantity > available)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Quantity"] = ["İptal miktarı kalan ürün miktarını aşamaz."] });

        // Paid units are kept out of reach. For example, with Quantity 5, VoidedQuantity 1 and
        // CompedQuantity 1, available is 3. If 2 of those are paid, only 1 can be voided, so a
        // request for 2 returns paid_item.
        var paidQuantity = await PaidQuantityAsync(check.Id, item.Id, db, cancellationToken);
        if (request.Quantity > available - paidQuantity)
            return Results.Conflict(new { error = PaidItemMessage(item, paidQuantity, available, false), errorCode = PaidItemError });

        // If the total rule fails, the handler returns before the version bump and without calling
        // save, so this request persists none of its changes.
        item.VoidedQuantity += request.Quantity;
        item.LineTotalKurus = CalculateLineTotal(item);
        var totalRuleFailure = await RecalculateCheckAsync(check, db, cancellationToken);
        if (totalRuleFailure is not null) return CheckTotalRuleConflict(totalRuleFailure);
        // The version is bumped only after a successful recalculation, so any client still holding
        // the old version gets a conflict on its next adjustment.
        check.Version++;
        // Print jobs are queued before the audit entry so that the first job's id can be recorded
        // in the audit and returned in the response.
        var printJobs = await QueuePreparationCancellationsAsync(businessId, check, item, request.Quantity, request.Reason, request.CommandId, db, cancellationToken);
        var emptiedTicketIds = await CancelEmptyPreparationTicketsAsync(businessId, item, db, cancellationToken);
        var printJob = printJobs.FirstOrDefault();
        AddAudit(db, businessId, approval, request.CommandId, "order_item.voided", item.Id, request.Reason, new
        {
            checkId,
            quantity = request.Quantity,
            printJobId = printJob?.Id,
            cancelledPreparationTicketIds = emptiedTicketIds
        });
        await RestoreRecipeStockAsync(db, businessId, item, request.Quantity, cancellationToken);
        // Preparation counts as notified if a cancellation print job was queued or the item still
        // has any preparation ticket link.
        var preparationNotified = printJobs.Count > 0 || await db.PreparationTicketItems.AsNoTracking()
            .AnyAsync(link => link.BusinessId == businessId && link.OrderItemId == item.Id, cancellationToken);

        // Of the handlers here, only this one changes stock rows, and only this one saves through
        // StockRowLock instead of db.SaveChangesAsync.
        await StockRowLock.SaveChangesAsync(db, cancellationToken);
        return Results.Ok(ToResponse(check, printJob?.Id, preparationNotified));
    }

    /// <summary>
    /// Adds back ingredient stock for voided units. It returns without changes when the quantity is
    /// not positive, the item has no product, there is no settings row (the default is false) or
    /// recipe or inventory is off, or the product has no recipe lines.
    /// </summary>
    private static async Task RestoreRecipeStockAsync(AlbetroDbContext db, Guid businessId, OrderItem item, decimal quantity, CancellationToken cancellationToken)
    {
        if (quantity <= 0 || item.ProductId is not { } productId) return;
        var enabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.RecipeEnabled && x.InventoryEnabled)
            .SingleOrDefaultAsync(cancellationToken);
        if (!enabled) return;
        var recipeLines = await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.ProductId == productId)
            .ToListAsync(cancellationToken);
        if (recipeLines.Count == 0) return;
        var ids = recipeLines.Select(x => x.StockItemId).ToList();
        // Loaded with tracking, so the quantity changes below are saved by the caller's save.
        var stockItems = await db.StockItems.Where(x => x.BusinessId == businessId && ids.Contains(x.Id)).ToListAsync(cancellationToken);
        var byId = stockItems.ToDictionary(x => x.Id);
        var timestamp = DateTimeOffset.UtcNow;
        foreach (var line in recipeLines)
        {
            // A recipe line whose stock item is not found for this business is skipped.
            if (!byId.TryGetValue(line.StockItemId, out var stockItem)) continue;
            // The restored amount is the per-unit recipe quantity times the voided units. For
            // example, 0.2 per unit with 3 voided gives 0.6.
            var restore = line.Quantity * quantity;
            if (restore == 0) continue;
            stockItem.Quantity += restore; stockItem.UpdatedAt = timestamp;
            // Each movement records both the delta and the resulting quantity, with a fresh
            // command id and the item's order. All movements in one call share a single timestamp.
            db.StockMovements.Add(new StockMovement { Id = Guid.CreateVersion7(), BusinessId = businessId, StockItemId = stockItem.Id, CommandId = Guid.CreateVersion7(), QuantityDelta = restore, QuantityAfter = stockItem.Quantity, MovementType = "void_restore", OrderId = item.OrderId, OccurredAt = timestamp });
        }
    }

    /// <summary>
    /// Works like void but adds to CompedQuantity. It queues no preparation cancellations, touches
    /// no stock, and saves with a plain SaveChangesAsync.
    /// </summary>
    private static async Task<IResult> CompItemAsync(
        Guid businessId,
        Guid checkId,
        Guid itemId,
        CompOrderItemRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        var validationFailure = ValidateSensitive(request.CommandId, request.ExpectedCheckVersion, request.Quantity, request.Reason);
        if (validationFailure is not null) return validationFailure;
        var approval = await approvalService.AuthorizeSensitiveAsync(context, businessId, SensitiveOperation.CompItems, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var loaded = await LoadItemContextAsync(businessId, checkId, itemId, db, cancellationToken);
        if (loaded is null) return await ItemNotFoundAsync(businessId, checkId, "İşlem", "ürün işlemini o adisyonda yapın", db, cancellationToken);

        var (check, item) = loaded.Value;
        if (check.Version != request.ExpectedCheckVersion)
        {
            var staleConflict = await StalePaidItemConflictAsync(check, item, request.Quantity, true, db, cancellationToken);
            return staleConflict ?? ItemVersionConflict(check, item, ItemAdjustment.Comp, request.Quantity);
        }

        var statusMessage = AdjustableStatusMessage(check.Status, "ikram uygulanamaz");
        if (statusMessage is not null) return Results.Conflict(new { error = statusMessage });

        // Comped units are capped by the same remaining quantity as void, so a unit can be either
        // voided or comped, not both.
        var available = item.Quantity - item.VoidedQuantity - item.CompedQuantity;
        if (request.Quantity > available)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Quantity"] = ["İkram miktarı kalan ürün miktarını aşamaz."] });

        var paidQuantity = await PaidQuantityAsync(check.Id, item.Id, db, cancellationToken);
        if (request.Quantity > available - paidQuantity)
            return Results.Conflict(new { error = PaidItemMessage(item, paidQuantity, available, true), errorCode = PaidItemError });

        item.CompedQuantity += request.Quantity;
        item.LineTotalKurus = CalculateLineTotal(item);
        var totalRuleFailure = await RecalculateCheckAsync(check, db, cancellationToken);
        if (totalRuleFailure is not null) return CheckTotalRuleConflict(totalRuleFailure);
        check.Version++;
        AddAudit(db, businessId, approval, request.CommandId, "order_item.comped", item.Id, request.Reason, new { checkId, quantity = request.Quantity });
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToResponse(check));
    }

    /// <summary>
    /// Reverses a comp under the same CompItems permission and reuses the comp request type. On a
    /// version mismatch it returns the version conflict directly, without the paid-unit check that
    /// void and comp perform first.
    /// </summary>
    private static async Task<IResult> UncompItemAsync(
        Guid businessId,
        Guid checkId,
        Guid itemId,
        CompOrderItemRequest request,
        HttpContext context,
        AlbetroDbContext db,
        ActionApprovalService approvalService,
        CancellationToken cancellationToken)
    {
        var validationFailure = ValidateSensitive(request.CommandId, request.ExpectedCheckVersion, request.Quantity, request.Reason);
        if (validationFailure is not null) return validationFailure;
        var approval = await approvalService.AuthorizeSensitiveAsync(context, businessId, SensitiveOperation.CompItems, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var loaded = await LoadItemContextAsync(businessId, checkId, itemId, db, cancellationToken);
        if (loaded is null) return await ItemNotFoundAsync(businessId, checkId, "İşlem", "ürün işlemini o adisyonda yapın", db, cancellationToken);

        var (check, item) = loaded.Value;
        if (check.Version != request.ExpectedCheckVersion)
            return ItemVersionConflict(check, item, ItemAdjustment.Uncomp, request.Quantity);

        var statusMessage = AdjustableStatusMessage(check.Status, "ikram geri alınamaz");
        if (statusMessage is not null) return Results.Conflict(new { error = statusMessage });

        // The bound is the currently comped quantity. For example, with 2 comped, a request for 3
        // fails validation, while a request for 2 returns the item to fully chargeable.
        if (request.Quantity > item.CompedQuantity)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Quantity"] = ["Geri alınacak miktar ikram edilen miktarı aşamaz."] });

        item.CompedQuantity -= request.Quantity;
        // The line total is recalculated after CompedQuantity is reduced, so the uncomped units
        // are charged again in the line and check totals.
        item.LineTotalKurus = CalculateLineTotal(item);
        var totalRuleFailure = await RecalculateCheckAsync(check, db, cancellationToken);
        if (totalRuleFailure is not null) return CheckTotalRuleConflict(totalRuleFailure);
        check.Version++;
        AddAudit(db, businessId, approval, request.CommandId, "order_item.uncomped", item.Id, request.Reason, new { checkId, quantity = request.Quantity });
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToResponse(check));
    }
}
