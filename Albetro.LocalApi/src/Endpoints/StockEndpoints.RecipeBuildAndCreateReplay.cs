/*
 * Assembles a product's recipe with its total cost, and checks whether an item-creation command
 * was already handled. Both methods only read, without tracking. A null result from the replay
 * check means the command id is unused.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    public static async Task<RecipeResponse> BuildRecipeAsync(AlbetroDbContext db, Guid businessId, Guid productId, CancellationToken cancellationToken)
    {
        // This is an inner join, so recipe lines whose stock item is absent are left out of both
        // the lines and the total.
        var lines = await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.ProductId == productId)
            .Join(db.StockItems.AsNoTracking(), line => line.StockItemId, item => item.Id, (line, item) => new { line, item })
            .OrderBy(x => x.item.Name)
            .ToListAsync(cancellationToken);
        var lineResponses = lines.Select(x => new RecipeLineResponse(x.item.Id, x.item.Name, x.item.Unit, x.line.Quantity, x.item.CostKurus)).ToList();
        // Each quantity is multiplied by its item's unit cost, and the decimal sum is rounded away
        // from zero. For example, 0.5 × 125 = 62.5 becomes 63.
        var toplamMaliyet = (long)decimal.Round(lines.Sum(x => x.line.Quantity * x.item.CostKurus), MidpointRounding.AwayFromZero);
        // If the business has no settings row, this is false.
        var receteVeStokAcik = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.RecipeEnabled && x.InventoryEnabled)
            .SingleOrDefaultAsync(cancellationToken);
        return new RecipeResponse(productId, lineResponses, toplamMaliyet, receteVeStokAcik);
    }

    public static async Task<IResult?> ReplayCreateItemAsync(Guid commandId, Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // This throws if more than one creation event shares the command id.
        var existing = await db.AuditEvents.AsNoTracking()
            .Where(x => x.CommandId == commandId && x.EventType == ItemCreatedEvent)
            .Select(x => new { x.BusinessId, x.EntityId })
            .SingleOrDefaultAsync(cancellationToken);
        if (existing is not null)
        {
            // A command id recorded under another business, or one whose item is now deleted or
            // missing, counts as taken rather than as a replay.
            var created = existing.BusinessId == businessId
                ? await db.StockItems.AsNoTracking().SingleOrDefaultAsync(x => x.Id == existing.EntityId && x.BusinessId == businessId && !x.IsDeleted, cancellationToken)
                : null;
            return created is null ? CommandIdTaken() : Results.Ok(ToResponse(created));
        }
        // Null tells the caller to go on and create the item.
        return null;
    }
}
