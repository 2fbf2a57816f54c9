using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Net.WebSockets;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Microsoft.AspNetCore.Http;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    private static async Task<string> GenerateServicePointCodeAsync(
        AlbetroDbContext db,
        Guid businessId,
        Guid? exceptServicePointId,
        string code,
        CancellationToken cancellationToken)
    {
        // Leaving out the excluded service point keeps its own code from counting as taken. Codes
        // are compared ignoring case.
        var existingCodes = (await db.ServicePoints
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.Id, x.Code })
            .ToListAsync(cancellationToken))
            .Where(x => exceptServicePointId is null || x.Id != exceptServicePointId.Value)
            .Select(x => x.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return ExistingCafeBehavior.GenerateUniqueCode(
            code,
            () => ExistingCafeBehavior.NextCafeServicePointCode(existingCodes),
            candidate => !existingCodes.Contains(candidate));
    }

    private static async Task<IReadOnlyList<Guid>> ExpandLinkedCoPreparationGroupsAsync(
        AlbetroDbContext db,
        Guid businessId,
        IReadOnlyList<Guid> requestedIds,
        CancellationToken cancellationToken)
    {
        var includedIds = requestedIds.ToHashSet();
        // Each pass adds groups one inheritance step away, in either direction, that have no
        // recipe lines of their own. The cap of 100 passes bounds the loop.
        for (var depth = 0; depth < 100; depth++)
        {
            var newLinkedIds = await db.PreparationGroups.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.IsActive && !x.IsDeleted &&
                    !db.RecipeLines.Any(line =>
                        line.BusinessId == businessId && line.PreparationGroupId == x.Id))
                .Where(x => includedIds.Contains(x.InheritsRecipeFromGroupId!.Value) ||
                    db.PreparationGroups.Any(parent =>
                        parent.BusinessId == businessId &&
                        parent.InheritsRecipeFromGroupId == x.Id &&
                        includedIds.Contains(parent.Id)))
                .Where(x => !includedIds.Contains(x.Id))
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);

            if (newLinkedIds.Count == 0) break;
            foreach (var id in newLinkedIds) includedIds.Add(id);
        }
        return includedIds.ToList();
    }
    private sealed record RecipeFacts(Dictionary<Guid, int> ProductQuantities, HashSet<Guid> LinkedProductIds);

    private static async Task<RecipeFacts> LoadRecipeFactsAsync(AlbetroDbContext db, Guid businessId, IReadOnlyList<Guid> productIds, CancellationToken cancellationToken)
    {
        var products = new List<Guid>();
        foreach (var id in productIds) if (!products.Contains(id)) products.Add(id);
        var quantities = new Dictionary<Guid, int>();
        var linked = new HashSet<Guid>();
        if (products.Count == 0) return new RecipeFacts(quantities, linked);
        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.InventoryEnabled, x.RecipeEnabled })
            .SingleOrDefaultAsync(cancellationToken);

        var allLines = await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId && products.Contains(x.ProductId))
            .ToListAsync(cancellationToken);
        foreach (var line in allLines) linked.Add(line.ProductId);
        // Linked products are filled before this return, so products are marked as having recipes
        // even when inventory or recipes are off.
        if (settings is null || !settings.InventoryEnabled || !settings.RecipeEnabled || allLines.Count == 0) return new RecipeFacts(quantities, linked);

        var stockIds = allLines.Select(x => x.StockItemId).Distinct().ToList();
        var stock = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && stockIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Quantity, cancellationToken);

        foreach (var group in allLines.GroupBy(x => x.ProductId))
        {
            int? maximum = null;
            foreach (var line in group)
            {
                // Lines with no positive quantity, or whose stock item is deleted or missing,
                // don't limit the product.
                if (line.Quantity <= 0 || !stock.TryGetValue(line.StockItemId, out var available)) continue;
                // Portions from one ingredient round down; for example, 7.5 in stock at 2 per
                // portion gives 3. Empty or negative stock gives 0.
                var producible = available <= 0 ? 0 : (int)Math.Floor(available / line.Quantity);
                // A product is limited by its scarcest ingredient, so the smallest count across
                // its lines wins.
                maximum = maximum is null ? producible : Math.Min(maximum.Value, producible);
            }
            // If every line was skipped, the product gets no quantity entry at all.
            if (maximum is not null) quantities[group.Key] = maximum.Value;
        }
        return new RecipeFacts(quantities, linked);
    }
}
