/*
 * Records one stock movement for an item in a business. It loads the item and, when asked to,
 * finds an earlier movement to undo. A command id that was already applied is answered from the
 * stored state. Otherwise it works out the signed quantity change for the movement type and
 * refuses any result below zero. It then updates the item and adds a movement row and an audit
 * event, which are saved together. On the reverse path the type argument is replaced from the
 * reversed row, so the idempotency check compares against that derived type.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    /// <summary>
    /// The switch below handles "purchase", "waste" and "adjustment" by name, and any other type
    /// string is treated as a count.
    /// </summary>
    public static async Task<IResult> RecordStockMovementAsync(
        Guid itemId,
        Guid businessId,
        StockMovementRequest request,
        string type,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Deleted items and items of another business both give 404, so neither can be told apart
        // from a missing id.
        var item = await db.StockItems.SingleOrDefaultAsync(
            x => x.Id == itemId && x.BusinessId == businessId && !x.IsDeleted,
            cancellationToken);
        if (item is null)
        {
            return Results.NotFound();
        }

        // Reverse path: an earlier entry is undone.
        StockMovement? reversed = null;
        if (request.ReversesMovementId is { } reversedId)
        {
            reversed = await db.StockMovements.AsNoTracking().SingleOrDefaultAsync(
                x => x.Id == reversedId && x.StockItemId == item.Id && x.BusinessId == businessId,
                cancellationToken);
            if (reversed is null)
            {
                return Results.NotFound(new { error = "Geri alınacak hareket bulunamadı." });
            }
            // A reversal always applies the negated stored delta, so undoing a count is labelled
            // as the relative change it really is.
            type = reversed.MovementType == "count"
                ? "adjustment"
                : reversed.MovementType;
        }

        // Idempotency: a command id already applied answers with the current state, not a second
        // movement. This is how a retried offline queue item is confirmed safely.
        var previous = await db.StockMovements.AsNoTracking()
            .Where(x => x.CommandId == request.CommandId)
            .Select(x => new { x.StockItemId, x.MovementType })
            .SingleOrDefaultAsync(cancellationToken);
        // A stored movement with the same command id but a different item or type gives a
        // conflict, and nothing is saved in either case.
        if (previous is not null)
        {
            return previous.StockItemId == item.Id && previous.MovementType == type
                ? Results.Ok(ToResponse(item))
                : Results.Conflict(new { error = "Bu komut kimliği başka bir işlem için kullanıldı." });
        }

        // This check runs after the idempotency check, so a retry of a command that was already
        // applied still succeeds after the item is deactivated.
        if (!item.IsActive)
        {
            return Results.Conflict(new { error =
                "Pasif malzemeye stok hareketi girilemez. Önce malzemeyi etkinleştirin." });
        }

        decimal delta;
        if (reversed is not null)
        {
            // Only types in ManualMovementTypes can be undone, and a count carrying
            // OpeningBalanceReason never can.
            if (!ManualMovementTypes.Contains(reversed.MovementType)
                || (reversed.MovementType == "count" && reversed.Reason == OpeningBalanceReason))
            {
                return Results.Conflict(new { error = "Bu hareket geri alınamaz." });
            }
            // Only the item's latest movement can be undone. Any other movement at or after its
            // time blocks the reversal, including one with the same timestamp.
            var laterMovement = await db.StockMovements.AsNoTracking()
                .AnyAsync(
                    x => x.StockItemId == item.Id
                        && x.Id != reversed.Id
                        && x.OccurredAt >= reversed.OccurredAt,
                    cancellationToken);
            if (laterMovement)
            {
                return Results.Conflict(new { error =
                    "Bu hareketten sonra başka hareket var; geri alınamaz. Düzeltmeyle değiştirin." });
            }
            // Example: a waste of 4 was stored with delta -4, so its reversal adds +4.
            delta = -reversed.QuantityDelta;
        }
        else
        {
            switch (type)
            {
                case "purchase":
                    if (request.Quantity <= 0)
                    {
                        return QuantityError("Alım miktarı sıfırdan büyük olmalıdır.");
                    }
                    delta = request.Quantity;
                    break;
                case "waste":
                    if (request.Quantity <= 0)
                    {
                        return QuantityError("Fire miktarı sıfırdan büyük olmalıdır.");
                    }
                    delta = -request.Quantity;
                    break;
                case "adjustment":
                    // Adjustments may go either way. Only zero is refused.
                    if (request.Quantity == 0)
                    {
                        return QuantityError("Düzeltme miktarı sıfır olamaz.");
                    }
                    delta = request.Quantity;
                    break;
                default: // count: absolute "there are this many"
                    if (request.Quantity < 0)
                    {
                        return QuantityError("Sayım miktarı negatif olamaz.");
                    }
                    // Example: with 12 on hand and 9 counted, delta is -3. A count equal to the
                    // current quantity still records a movement with delta 0.
                    delta = request.Quantity - item.Quantity;
                    break;
            }
        }

        var after = item.Quantity + delta;
        // Example: with 2 on hand, a waste of 5 gives -3 and is refused before any change is made.
        // A count can never fail here, because after equals the counted quantity.
        if (after < 0)
        {
            return Results.Conflict(new { error = "Bu hareket stoğu negatife düşürür." });
        }

        // One timestamp is shared by the item, the movement and the audit event. Web users are
        // stored by label, and other users by id.
        var now = DateTimeOffset.UtcNow;
        item.Quantity = after;
        item.UpdatedAt = now;

        db.StockMovements.Add(new StockMovement
        {
            Id = Guid.CreateVersion7(),
            BusinessId = businessId,
            StockItemId = item.Id,
            CommandId = request.CommandId,
            QuantityDelta = delta,
            QuantityAfter = after,
            MovementType = type,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim(),
            ActorUserId = principal.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            OccurredAt = now
        });

        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            CommandId = request.CommandId,
            EventType = $"stock.{type}",
            EntityType = "StockItem",
            EntityId = item.Id,
            Reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim(),
            DataJson = System.Text.Json.JsonSerializer.Serialize(new { item.Name, delta, after, unit = item.Unit }),
            OccurredAt = now
        });

        // A single save writes the item update, the movement and the audit event in one
        // transaction.
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(ToResponse(item));
    }
}
