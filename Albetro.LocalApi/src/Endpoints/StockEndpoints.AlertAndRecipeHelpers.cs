/*
 * Builds stock-alert and recipe response shapes for the stock endpoints, and runs a recipe update
 * under a product row lock. Alert rows are grouped by stock item into a lookup that ToAlertItem
 * reads per item. The update wrapper opens a transaction inside the database execution strategy,
 * locks the product row, delegates to UpdateLockedRecipeAsync, and then commits.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    private static ILookup<Guid, StockAlertProductResponse> GroupAlertProducts(
        IEnumerable<(Guid StockItemId, Guid Id, string Name, bool BlockWhenOutOfStock)> rows)
        => rows
            .Select(x => (x.StockItemId, new StockAlertProductResponse(x.Id, x.Name, x.BlockWhenOutOfStock)))
            .ToLookup(x => x.Item1, x => x.Item2);

    /// <summary>
    /// A lookup gives an empty sequence for a missing key, so an item with no linked products gets
    /// an empty array. An item counts as out of stock at zero or negative quantity.
    /// </summary>
    private static StockAlertItemResponse ToAlertItem(StockItem item, ILookup<Guid, StockAlertProductResponse> byItem) => new StockAlertItemResponse(
        item.Id, item.Name, item.Unit, item.Quantity, item.MinQuantity,
        StockAlertSummary(item.Quantity, item.Unit),
        item.MinQuantity is { } minQuantity ? StockAlertSummary(minQuantity, item.Unit) : null,
        item.Quantity <= 0,
        byItem[item.Id].ToArray());

    private static bool MatchesNameAndUnit(string name, string unit, string nameKey, string unitKey)
        => NameUniqueness.Key(name) == nameKey && NameUniqueness.Key(unit) == unitKey;

    /// <summary>
    /// For example, a group keyed "Tea" with quantities 1 and 2 yields the formatted sum 3 followed
    /// by "× Tea".
    /// </summary>
    private static string FormatProductGroup<T>(IGrouping<string, T> group, Func<T, decimal> quantity)
        => FormatQuantity(group.Sum(quantity)) + "× " + group.Key;

    private static bool HasNonPositiveQuantity(IEnumerable<RecipeLineInput> lines)
        => lines.Any(line => line.Quantity <= 0);

    private static RecipeLineResponse ToRecipeLineResponse(RecipeLine line, StockItem item)
        => new RecipeLineResponse(item.Id, item.Name, item.Unit, line.Quantity, item.CostKurus);

    /// <summary>
    /// Cost scales linearly with quantity: 0.5 of an item costing 200 kuruş gives 100.
    /// </summary>
    private static decimal RecipeLineCost(RecipeLine line, StockItem item)
        => line.Quantity * item.CostKurus;

    /// <summary>
    /// A stock item id missing from lineItems yields null Name and Unit instead of throwing.
    /// </summary>
    private static object DescribeRecipeLine(Dictionary<Guid, (string Name, string Unit)> lineItems, Guid stockItemId, decimal quantity)
        => new
        {
            Name = lineItems.TryGetValue(stockItemId, out var named) ? named.Name : null,
            Quantity = quantity,
            Unit = lineItems.TryGetValue(stockItemId, out var withUnit) ? withUnit.Unit : null,
        };

    private static Task<IResult> UpdateRecipeInTransactionAsync(
        Guid businessId,
        Guid productId,
        UpdateRecipeRequest request,
        SessionPrincipal principal,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        return strategy.ExecuteAsync(async () =>
        {
            // Clearing tracked entities lets a retried attempt start from database state rather
            // than from entities left by a failed attempt.
            db.ChangeTracker.Clear();
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            // FOR NO KEY UPDATE holds the product row until commit, so concurrent recipe updates
            // for one product run one after another. The interpolated id is sent as a parameter.
            await db.Database.ExecuteSqlAsync(
                $"SELECT \"Id\" FROM albetro.products WHERE \"Id\" = {productId} FOR NO KEY UPDATE",
                cancellationToken);
            var result = await UpdateLockedRecipeAsync(businessId, productId, request, principal, db, cancellationToken);
            // If UpdateLockedRecipeAsync throws, the commit is skipped and disposing the
            // transaction rolls it back.
            await transaction.CommitAsync(cancellationToken);
            return result;
        });
    }
}
