using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

/// <summary>
/// Direct service mutations on a sent (Ödeme Bekliyor) check and corrective
/// refunds of recorded payments. These are manager-gated, and every
/// adjustment lands in the audit trail (AuditEvent) with both the actor and
/// the verified approver.
/// </summary>
public static partial class AdjustmentEndpoints
{
    // Maps a non-OK ApprovalOutcome back to its error result: the outcome's
    // own status when it names one, 403 otherwise.
    private static IResult ApprovalError(ApprovalOutcome outcome) =>
        Results.Json(new { error = outcome.ErrorMessage }, statusCode: outcome.ErrorStatus ?? StatusCodes.Status403Forbidden);

    // Returns the adjusted check; `kitchenPrintJobId`/`preparationNotified`
    // are echoed for callers that fan out kitchen prints.
    private static AdjustmentResponse ToResponse(SalesCheck check, Guid? kitchenPrintJobId = null, bool? preparationNotified = null) =>
        new(check.Id, check.Version, check.SubtotalKurus, check.DiscountKurus, check.GrandTotalKurus, kitchenPrintJobId, preparationNotified);

    // Builds the stable 409 body keyed by `error`, with a message tailored to
    // the check's current state (CheckConflictMessage.For).
    private static IResult VersionConflict(SalesCheck check) => Results.Conflict(new
    {
        message = CheckConflictMessage.For(check),
        error = CheckChangedError,
        currentVersion = check.Version,
    });

    // Same as VersionConflict, for a conflict that is specific to one order
    // line's own state rather than the check.
    private static IResult ItemVersionConflict(SalesCheck check, OrderItem item, ItemAdjustment action, decimal requested)
    {
        var message = CheckConflictMessage.ForItem(check, item, action, requested);

        // No item-specific explanation applies — reuse the check-level
        // conflict body.
        if (message == null)
        {
            return VersionConflict(check);
        }

        // Carries the same `error` key as the check-level body, so clients can branch on one key
        // and use `conflict.scope` only for wording.
        return Results.Conflict(new
        {
            message,
            error = CheckChangedError,
            currentVersion = check.Version,
            conflict = new { scope = "item" },
        });
    }

    /// <summary>
    /// Callers must pass an approved outcome, since the approver is dereferenced with a
    /// null-forgiving operator. The entity type is inferred from the event-type prefix: "payment…"
    /// maps to Payment, "check…" to SalesCheck, and anything else to OrderItem, so new event names
    /// must keep those prefixes.
    /// </summary>
    private static void AddAudit(AlbetroDbContext db, Guid businessId, ApprovalOutcome approval, Guid commandId, string eventType, Guid entityId, string reason, object data)
    {
        // Only adds to the context; the entry is written when the caller saves, together with the
        // adjustment itself.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval.Actor!.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = commandId,
            EventType = eventType,
            EntityType = eventType.StartsWith("payment") ? "Payment" : eventType.StartsWith("check") ? "SalesCheck" : "OrderItem",
            EntityId = entityId,
            Reason = reason.Trim(),
            DataJson = JsonSerializer.Serialize(data),
        });
    }

    private static async Task<RefundResponse> BuildRefundResponseAsync(Payment refund, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Sums every reversed payment on the same check, not only this refund; the nullable cast
        // makes an empty set yield null, which becomes 0 instead of throwing.
        var reversedKurus = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == refund.CheckId && x.Status == PaymentStatus.Reversed)
            .SumAsync(x => (long?)x.AmountKurus, cancellationToken) ?? 0L;
        // Falls back to UpdatedAt when the refund has no completion time recorded.
        return new RefundResponse(refund.Id, refund.CheckId, refund.AmountKurus, reversedKurus, refund.CompletedAt ?? refund.UpdatedAt, refund.Method);
    }

    private static readonly CultureInfo TurkishCulture = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Holds either the resolved allocations or an error message for a refund request.
    /// </summary>
    private sealed record RefundItemResolution(
        IReadOnlyList<PaymentItemAllocation>? Allocations,
        string? Error);
}
