/*
 * Builds the stock alert list for one business. It first resolves the caller's session, then reads
 * the business settings, which decide whether alerts apply at all. Next it loads the flagged stock
 * items. If recipes are enabled, it also loads the active products whose recipe lines use those
 * items. The products are grouped per item and handed to ToAlertItem to build each response entry.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;
public static partial class StockEndpoints
{
    /// <summary>
    /// Avisos de stock usados pelo sidebar. Não exige gestão de receitas,
    /// mas só mostra alertas se os avisos de stock e o inventário estiverem ligados;
    /// aparecem itens ativos com quantidade zero ou igual/abaixo do mínimo definido.
    /// </summary>
    public static async Task<IResult> GetStockAlertsAsync(Guid businessId, SessionAuthService auth, HttpContext context, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // An unresolved principal stops the request before any business data is read.
        if (principal is null) return Results.Unauthorized();

        // SingleOrDefaultAsync yields null when the business has no settings row, and that case is
        // treated as disabled below.
        var settings = await db.BusinessSettings
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new
            {
                x.StockAlertsEnabled,
                x.InventoryEnabled,
                x.RecipeEnabled
            })
            .SingleOrDefaultAsync(cancellationToken);

        // The timestamp is taken once so that both the disabled and the enabled responses report
        // it.
        var checkedAt = DateTimeOffset.UtcNow;
        if (settings is null || !settings.StockAlertsEnabled || !settings.InventoryEnabled)
        {
            // Disabled alerts are not an error: the response is 200 with the flag false and no
            // items.
            return Results.Ok(new StockAlertsResponse(false, checkedAt, Array.Empty<StockAlertItemResponse>()));
        }

        // An item is flagged at zero or negative quantity, or at or below its minimum when one is
        // set. For example, quantity 3 with minimum 5 is flagged, while quantity 6 with no minimum
        // is not.
        var candidates = await db.StockItems
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId
                && x.IsActive
                && !x.IsDeleted
                && (x.Quantity <= 0m || (x.MinQuantity != null && x.Quantity <= x.MinQuantity)))
            .OrderBy(x => x.Name)
            .Take(MaxStockAlertItems)
            .ToListAsync(cancellationToken);

        var ids = candidates.Select(x => x.Id).ToList();
        var productsByItem = new List<(Guid StockItemId, StockAlertProductResponse Product)>();
        // Without recipes or candidates the query is skipped and every item gets an empty product
        // group.
        if (settings.RecipeEnabled && ids.Count > 0)
        {
            // Lista, para cada item, os produtos ativos cuja receita o usa e que podem ser
            // bloqueados por falta de stock.
            var rows = await db.RecipeLines
                .AsNoTracking()
                .Join(
                    db.Products.AsNoTracking(),
                    line => line.ProductId,
                    product => product.Id,
                    (line, product) => new { line, product })
                .Where(x => x.line.BusinessId == businessId
                    && ids.Contains(x.line.StockItemId)
                    && x.product.IsActive)
                .OrderBy(x => x.product.Name)
                .Select(x => new
                {
                    x.line.StockItemId,
                    x.product.Id,
                    x.product.Name,
                    x.product.BlockWhenOutOfStock
                })
                .ToListAsync(cancellationToken);
            productsByItem.AddRange(rows.Select(x =>
                (x.StockItemId, new StockAlertProductResponse(x.Id, x.Name, x.BlockWhenOutOfStock))));
        }

        // Products keep the name order of the query, and items missing from the lookup get an
        // empty sequence.
        var byItem = productsByItem.ToLookup(x => x.StockItemId, x => x.Product);
        var items = candidates
            .Select(x => ToAlertItem(x, byItem))
            .ToArray();

        return Results.Ok(new StockAlertsResponse(true, checkedAt, items));
    }
}
