/*
 * Reads database state for the cafe endpoints, with every query scoped to one business id and run
 * without change tracking. It picks unique service point codes and expands a set of preparation
 * groups along recipe-inheritance links until no new group turns up. It builds the order-submit
 * response from order totals and item rows, and gathers recipe facts for products through a raw
 * SQL query. It also checks whether a category or area name is already used, looking at active
 * rows before inactive ones.
 */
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
    /// <summary>
    /// Pass the id of the service point being edited so that it can keep its own code. Pass null
    /// when creating one, so that every code in the business counts as taken.
    /// </summary>
    private static async Task<string> GenerateServicePointCodeAsync(
        AlbetroDbContext db,
        Guid businessId,
        Guid? exceptServicePointId,
        string code,
        CancellationToken cancellationToken)
    {
        // Loads all codes of the business and drops the excluded point in memory. The set ignores
        // case, so "A1" and "a1" collide.
        var existingCodes = (await db.ServicePoints
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.Id, x.Code })
            .ToListAsync(cancellationToken))
            .Where(x => exceptServicePointId is null || x.Id != exceptServicePointId.Value)
            .Select(x => x.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Hands the requested code to GenerateUniqueCode along with a generator for the next code
        // and a predicate that accepts only candidates not in the set. Both lambdas share the same
        // captured set.
        return ExistingCafeBehavior.GenerateUniqueCode(
            code,
            () => ExistingCafeBehavior.NextCafeServicePointCode(existingCodes),
            candidate => !existingCodes.Contains(candidate));
    }

    /// <summary>
    /// Expands the requested groups to a fixed point, stopping after at most 100 rounds. For
    /// example, take requested {A}, where B inherits from A and C inherits from B, and neither has
    /// recipe lines. Round one adds B, round two adds C, and round three finds nothing and breaks.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> ExpandLinkedCoPreparationGroupsAsync(
        AlbetroDbContext db,
        Guid businessId,
        IReadOnlyList<Guid> requestedIds,
        CancellationToken cancellationToken)
    {
        // Requested ids stay in the result even if they are inactive, and duplicate ids collapse.
        var includedIds = requestedIds.ToHashSet();
        for (var depth = 0; depth < 100; depth++)
        {
            // A candidate must be active, not deleted and have no recipe lines of its own. It must
            // also either inherit from an included group or be the group an included group
            // inherits from. A group with its own lines is never added, so the chain stops there.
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

            // An empty round means the set is closed, so later rounds would repeat the same query.
            if (newLinkedIds.Count == 0) break;
            foreach (var id in newLinkedIds) includedIds.Add(id);
        }
        return includedIds.ToList();
    }
    /// <summary>
    /// Recipe facts grouped as a map from product id to an integer and a set of product ids.
    /// </summary>
    private sealed record RecipeFacts(Dictionary<Guid, int> ProductQuantities, HashSet<Guid> LinkedProductIds);

    /// <summary>
    /// The response carries two derived totals. The first is the subtotal minus the discount. The
    /// second is the subtotal plus service charge plus VAT, which is computed separately from
    /// GrandTotalKurus. For example, subtotal 10000, discount 500, service 1000 and VAT 900 give
    /// 9500 and 11900.
    /// </summary>
    private static async Task<SubmitOrderResponse> BuildSubmitOrderResponseAsync(
        SalesOrder order,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only lines with a positive unordered quantity are reported.
        var unordered = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == order.Id && x.UnorderedQuantity > 0)
            .Select(x => new UnorderedDetailResponse(
                x.ProductId,
                x.ProductNameSnapshot,
                x.UnorderedQuantity,
                x.UnorderedReason))
            .ToListAsync(cancellationToken);
        // Sorts newest first, breaking ties by descending Id, so that First below picks each
        // product's latest price.
        var orderedUnitPrices = await db.OrderItems.AsNoTracking()
            .Where(x => x.OrderId == order.Id && x.ProductId != null)
            .OrderByDescending(x => x.CreatedAt)
            .ThenByDescending(x => x.Id)
            .Select(x => new { productId = x.ProductId!.Value, price = x.UnitPriceKurus })
            .ToListAsync(cancellationToken);
        // If product P was added at 5000 and later at 5500, the map holds 5500.
        var units = orderedUnitPrices
            .GroupBy(x => x.productId)
            .ToDictionary(x => x.Key, x => x.First().price);
        return new SubmitOrderResponse(
            order.Id,
            order.CheckId,
            order.CheckNumber,
            order.Status,
            order.SubtotalKurus,
            order.SubtotalKurus - order.DiscountKurus,
            order.ServiceChargeKurus,
            order.VatKurus,
            order.GrandTotalKurus,
            order.SubtotalKurus + order.ServiceChargeKurus + order.VatKurus,
            unordered,
            units);
    }

    /// <summary>
    /// Computes margins for products that have a positive cost. It finds products with recipe
    /// ingredients, or products used as ingredients in recipes whose products sold recently, and
    /// then names the recipe products without a positive cost.
    /// </summary>
    internal static async Task<RecipeFacts> RecipeFactsAsync(AlbetroDbContext db, Guid businessId, IReadOnlyList<Guid> productIds, CancellationToken cancellationToken)
    {
        // Numbering starts at 2 because {0} is the business id and {1} is the window in days.
        // Three ids give "{2}, {3}, {4}".
        var placeholders = string.Join(", ", Enumerable.Range(2, productIds.Count).Select(i => "{" + i + "}"));
        // The order of the parameters must match the placeholder indices.
        var parameters = new object[] { businessId, BusinessRules.RecipeSoldUnitsWindowDays }.Concat(productIds).ToArray();
        // The margin is a percentage of the price. Price 200 and cost 150 give 25.
        var saleableMargins = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id) && x.CostKurus > 0)
            .Select(x => new { productId = x.Id, margin = (decimal)(x.PriceKurus - x.CostKurus) * 100 / x.PriceKurus })
            .ToListAsync(cancellationToken);
        // The raw string uses $$, so {{placeholders}} inserts text while single-brace markers stay
        // as SqlQueryRaw parameters. The "Value" alias is the column name EF Core maps for a
        // scalar Guid query. The second branch counts only order lines that are not fully voided,
        // on orders with a succeeded payment that closes the check. It reaches back (window − 1)
        // days from now, so a window of 7 means now minus 6 days.
        var recipedProductIds = (await db.Database.SqlQueryRaw<Guid>($$"""
                                                                      SELECT DISTINCT product_id AS "Value"
                                                                      FROM recipe_ingredients
                                                                      WHERE business_id = {0} AND archived_at IS NULL
                                                                        AND product_id IN ({{placeholders}})
                                                                        AND (ingredient_kind = 'Preparation'
                                                                             OR (ingredient_kind = 'Stock' AND stock_item_id IS NOT NULL
                                                                                 AND stock_item_id IN (SELECT id FROM stock_items WHERE business_id = {0})))
                                                                      UNION
                                                                      SELECT DISTINCT r.product_id AS "Value"
                                                                      FROM order_items oi
                                                                      JOIN orders o ON o.id = oi.order_id
                                                                      JOIN payments p ON p.order_id = o.id AND p.status = 'Succeeded' AND p.closes_check
                                                                      JOIN products prep ON prep.id = oi.product_id AND prep.skips_preparation = false
                                                                      JOIN recipe_ingredients r ON r.business_id = {0} AND r.ingredient_kind = 'Product' AND r.archived_at IS NULL
                                                                        AND r.ingredient_product_id IN ({{placeholders}})
                                                                      WHERE oi.business_id = {0} AND oi.product_id IS NOT NULL
                                                                        AND o.submitted_at >= now() - (({1} - 1) * interval '1 day') AND oi.voided_quantity < oi.quantity
                                                                      """, parameters, cancellationToken)).ToHashSet();
        // Covers recipe products whose cost is zero or lower, or which were not in the requested
        // list.
        var zeroCostRecipedProductIds = recipedProductIds.Except(saleableMargins.Select(x => x.productId)).ToHashSet();
        var zeroCostProducts = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && zeroCostRecipedProductIds.Contains(x.Id))
            .Select(x => new { productId = x.Id, name = x.Name })
            .ToListAsync(cancellationToken);
        // For each product, the margins keep the minimum of their entries.
        return new RecipeFacts(recipedProductIds,
            (await db.Products.AsNoTracking()
                .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id) && x.SkipsPreparation).Select(x => x.Id)
                .ToListAsync(cancellationToken)).ToHashSet(),
            saleableMargins.GroupBy(x => x.productId).ToDictionary(x => x.Key, x => x.Min(margin => margin.margin)),
            null,
            zeroCostProducts);
    }

    /// <summary>
    /// ILIKE with a backslash escape pre-filters rows whose name contains the input. An exact
    /// comparison then runs in memory on the trimmed name, ignoring case by the current culture.
    /// Passing exceptId skips the row being renamed.
    /// </summary>
    private static async Task<IResult?> CategoryNameTakenAsync(AlbetroDbContext db, Guid businessId, string name, Guid? exceptId, CancellationToken cancellationToken)
    {
        var active = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        // An active match wins and is reported with true. Inactive rows are only queried when no
        // active match exists.
        if (active.Contains(name.Trim(), StringComparer.CurrentCultureIgnoreCase)) return NameTaken("kategori", true);

        var inactive = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        // Returns null when the name is free.
        return inactive.Contains(name.Trim(), StringComparer.CurrentCultureIgnoreCase) ? NameTaken("kategori", false) : null;
    }

    /// <summary>
    /// Works the same as the category check, but the exact match uses ordinal ignore-case
    /// comparison.
    /// </summary>
    private static async Task<IResult?> AreaNameTakenAsync(AlbetroDbContext db, Guid businessId, string name, Guid? exceptId, CancellationToken cancellationToken)
    {
        var active = await db.Areas.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        // An active match is reported with true before any inactive rows are read.
        if (active.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase)) return NameTaken("salon", true);

        var inactive = await db.Areas.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsActive
                && EF.Functions.ILike(x.Name, $"%{EscapeLike(name)}%", @"\") && (exceptId == null || x.Id != exceptId))
            .Select(x => x.Name)
            .ToListAsync(cancellationToken);
        // Returns null when neither active nor inactive areas match.
        return inactive.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase) ? NameTaken("salon", false) : null;
    }
}
