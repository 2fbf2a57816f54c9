using Microsoft.AspNetCore.Mvc;

using Microsoft.EntityFrameworkCore;

using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class AccommodationEndpoints
{
    /// <summary>
    /// Oda QR menüsü — konaklama ürünleri dışındaki aktif ürünler ve seçenekleri.
    /// </summary>
    public static async Task<IResult> RoomGuestMenuAsync(Guid businessId,
        HttpContext context, AlbetroDbContext db, MenuSnapshotService snapshots,
        CancellationToken cancellationToken)
    {
        var (scopeFailure, scope) = await RoomGuestScopeAsync(businessId, context, db, true,
            cancellationToken);
        if (scopeFailure is not null)
            return scopeFailure;
        // The scope is non-null whenever no failure is returned. A closed ordering state returns
        // before any menu data is read.
        if (!scope!.OrdersEnabled)
            return RoomGuestOrdersClosed();

        var categories = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive)
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => new { x.Id, x.Name })
            .ToListAsync(cancellationToken);
        var categoryIds = categories.Select(x => x.Id).ToList();
        // Only products in the active categories above are listed, so a product in an inactive
        // category stays hidden even if the product itself is active. Accommodation products are
        // excluded.
        var products = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.IsActive && !x.IsAccommodation
                        && categoryIds.Contains(x.CategoryId))
            .OrderBy(x => x.SortOrder)
            .ThenBy(x => x.Name)
            .Select(x => new
            {
                x.Id, x.CategoryId, x.Name, x.Description, x.PriceKurus, x.IsAvailable,
                x.BlockWhenOutOfStock
            })
            .ToListAsync(cancellationToken);

        var productIds = products.Select(x => x.Id).ToList();

        // Yalnızca gerçekten stok düşülen (BlockWhenOutOfStock) ürünlerin porsiyonu okunur;
        // hiçbiri yoksa reçete sorgusu hiç çalışmaz.
        var trackedIds = products.Where(x => x.BlockWhenOutOfStock).Select(x => x.Id).ToList();
        var portions = trackedIds.Count == 0
            ? new Dictionary<Guid, int>()
            : (await CafeEndpoints.RecipeFactsAsync(db, businessId, trackedIds, cancellationToken))
                .Portions;

        // Option groups and their values come in SortOrder, and both lookups keep that order in
        // the response.
        var groups = await db.ProductOptionGroups.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .OrderBy(x => x.SortOrder)
            .ToListAsync(cancellationToken);
        var groupIds = groups.Select(x => x.Id).ToList();
        var options = await db.ProductOptionValues.AsNoTracking()
            .Where(x => groupIds.Contains(x.GroupId))
            .OrderBy(x => x.SortOrder)
            .ToListAsync(cancellationToken);

        var optionsByGroup = options.ToLookup(x => x.GroupId);
        var groupsByProduct = groups.ToLookup(x => x.ProductId);
        var images = await snapshots.PublishedImageHashesAsync(productIds, cancellationToken);
        // This set holds the category IDs that have at least one listed product. Categories left
        // with no listed product are dropped from the response.
        var listedCategoryIds = products.Select(x => x.CategoryId).ToHashSet();

        // A product is sold out when it is marked unavailable, or when it blocks when out of stock
        // and its recipe leaves no portion; a tracked product without a recipe entry is not
        // limited. A lookup with no entry for a key yields an empty sequence, so a product without
        // groups gets an empty list. A product without a published image gets null.
        var response = new RoomGuestMenuResponse(
            categories.Where(x => listedCategoryIds.Contains(x.Id))
                .Select(x => new RoomGuestMenuCategory(x.Id, x.Name))
                .ToList(),
            products.Select(x => new RoomGuestMenuProduct(
                    x.Id,
                    x.CategoryId,
                    x.Name,
                    x.Description,
                    x.PriceKurus,
                    images.TryGetValue(x.Id, out var img) ? img : null,
                    !x.IsAvailable || x.BlockWhenOutOfStock && portions.TryGetValue(x.Id, out var p) && p <= 0,
                    groupsByProduct[x.Id].Select(gr => new RoomGuestMenuOptionGroup(
                        gr.Id,
                        gr.Name,
                        gr.IsRequired,
                        gr.MinimumSelection,
                        gr.MaximumSelection,
                        optionsByGroup[gr.Id]
                            .Select(o => new RoomGuestMenuOption(o.Id, o.Name,
                                o.PriceDeltaKurus)).ToList()))
                        .ToList()))
                .ToList());
        return Results.Ok(response);
    }
}
