/*
 * Replaces every recipe line of one product in a business and records the change in a single save,
 * using the command id to make repeated requests idempotent. Earlier "recipe.updated" audit events
 * are checked first. The request is then validated: the product must belong to the business,
 * quantities must be positive and within limits, and stock items must be unique, owned and, for an
 * active product, active. Old rows are removed, new rows and an audit event with before and after
 * snapshots are added, and the rebuilt recipe from BuildRecipeAsync is returned.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    private static async Task<IResult> UpdateLockedRecipeAsync(Guid businessId, Guid productId, UpdateRecipeRequest request, SessionPrincipal principal, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // The audit event is saved together with the lines, so its presence marks the command as
        // already applied. SingleOrDefaultAsync throws if more than one such event shares the id.
        var existingCommand = await db.AuditEvents.AsNoTracking()
            .Where(x => x.CommandId == request.CommandId && x.EventType == "recipe.updated")
            .Select(x => new { x.EntityId })
            .SingleOrDefaultAsync(cancellationToken);

        if (existingCommand is not null)
        {
            // A replay for the same product returns the current recipe without changing anything,
            // while reuse of the id for another product is refused.
            if (existingCommand.EntityId == productId)
            {
                return Results.Ok(await BuildRecipeAsync(db, businessId, productId, cancellationToken));
            }

            return CommandIdTaken();
        }

        // Projecting to bool? lets null mean the product is missing from this business, which is
        // kept apart from an inactive product (false).
        var productIsActive = await db.Products.AsNoTracking()
            .Where(x => x.Id == productId && x.BusinessId == businessId)
            .Select(x => (bool?)x.IsActive)
            .SingleOrDefaultAsync(cancellationToken);
        if (productIsActive is null)
        {
            return Results.NotFound();
        }

        // The sign check runs over all lines before the per-line limit check, so a non-positive
        // quantity always gets this error first.
        if (request.Lines.Any(line => line.Quantity <= 0))
        {
            return QuantityError("Reçete miktarları sıfırdan büyük olmalıdır.");
        }

        foreach (var line in request.Lines)
        {
            var quantityError = QuantityLimitError(line.Quantity);
            if (quantityError is not null)
            {
                return quantityError;
            }
        }

        var stockItemIds = request.Lines.Select(line => line.StockItemId).ToList();
        // For ids [A, B, A], Distinct gives 2 against a count of 3, so the request is rejected.
        if (stockItemIds.Distinct().Count() != stockItemIds.Count)
        {
            return Results.Conflict(new { error = "Aynı malzeme birden çok kez eklenemez." });
        }

        if (stockItemIds.Count > 0)
        {
            // Duplicates are already excluded, so the count equals the list length only when each
            // id is an undeleted item of this business.
            var ownedStockCount = await db.StockItems.AsNoTracking().CountAsync(x => x.BusinessId == businessId && !x.IsDeleted && stockItemIds.Contains(x.Id), cancellationToken);

            if (ownedStockCount != stockItemIds.Count)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["Lines"] = new[] { "Geçersiz malzeme seçildi." }
                });
            }

            if (productIsActive == true)
            {
                // At most four inactive names, sorted by name, go into the message.
                var inactiveStockNames = await db.StockItems.AsNoTracking()
                    .Where(x => x.BusinessId == businessId && stockItemIds.Contains(x.Id) && !x.IsActive)
                    .OrderBy(x => x.Name)
                    .Select(x => x.Name)
                    .Take(4)
                    .ToListAsync(cancellationToken);

                if (inactiveStockNames.Count > 0)
                {
                    return Results.Conflict(new
                    {
                        error = $"Reçetedeki {string.Join(", ", inactiveStockNames)} pasif; etkin üründe kullanılamaz. Önce malzemeyi etkinleştirin."
                    });
                }
            }
        }

        // These rows are loaded with tracking because RemoveRange needs tracked entities to delete
        // them.
        var existingRows = await db.RecipeLines.Where(x => x.BusinessId == businessId && x.ProductId == productId).ToListAsync(cancellationToken);
        // Names cover both old and new items, with no deleted filter, so the before snapshot can
        // name removed items; an id not found gives a null name.
        var stockItemIdsForNames = existingRows.Select(x => x.StockItemId).Concat(stockItemIds).Distinct().ToList();
        var stockNames = await db.StockItems
            .AsNoTracking()
            .Where(x => stockItemIdsForNames.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => new { x.Name, x.Unit }, cancellationToken);
        var beforeDetailed = existingRows.Select(row => new { row.StockItemId, row.Quantity, name = stockNames.GetValueOrDefault(row.StockItemId)?.Name }).ToList();
        db.RecipeLines.RemoveRange(existingRows);

        foreach (var line in request.Lines)
        {
            db.RecipeLines.Add(new RecipeLine
            {
                Id = Guid.CreateVersion7(),
                BusinessId = businessId,
                ProductId = productId,
                StockItemId = line.StockItemId,
                Quantity = line.Quantity,
            });
        }

        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            CommandId = request.CommandId,
            EventType = "recipe.updated",
            EntityType = "Product",
            EntityId = productId,
            DataJson = JsonSerializer.Serialize(new
            {
                lineCount = request.Lines.Count,
                productName = await db.Products.AsNoTracking().Where(x => x.Id == productId).Select(x => x.Name).SingleOrDefaultAsync(cancellationToken),
                stockItemNames = await db.StockItems.AsNoTracking().Where(x => stockItemIds.Contains(x.Id)).OrderBy(x => x.Name).Select(x => x.Name).ToListAsync(cancellationToken),
                after = request.Lines.Select(line => new { line.StockItemId, line.Quantity, name = stockNames.GetValueOrDefault(line.StockItemId)?.Name }).ToList(),
                before = beforeDetailed,
            }),
            OccurredAt = DateTimeOffset.UtcNow,
        });

        // Deletes, inserts and the audit event are committed together in this one call.
        await db.SaveChangesAsync(cancellationToken);

        return Results.Ok(await BuildRecipeAsync(db, businessId, productId, cancellationToken));
    }
}
