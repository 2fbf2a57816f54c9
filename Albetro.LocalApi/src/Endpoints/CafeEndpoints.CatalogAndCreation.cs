/*
 * Serves a business's product catalog and creates its categories and products, as one part of a
 * partial endpoint class. The catalog read loads categories and products and reorders products to
 * follow their category's position. It then joins option groups, preparation group links, recipe
 * facts, quick notes and a catalog revision into one response. Both create handlers check manager
 * access and validate the request. They return a stored result when FindAuditEntityAsync finds an
 * entity for the command id; otherwise they stage the entity with an audit row and save through
 * SaveSetupCommandAsync, which may hand back another request's saved id instead.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    static async Task<IResult> GetCatalogAsync(
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // An unknown business gets 404 before any catalog query runs.
        if (!await BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();

        var categories = await db.ProductCategories.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .Select(x => new CategoryResponse(x.Id, x.Name, x.SortOrder, x.IsActive))
            .ToListAsync(cancellationToken);
        // Maps each category id to its position in the sorted list, for example categories sorted
        // as Drinks then Food give Drinks→0 and Food→1.
        var categoryIndex = categories
            .Select((category, index) => (category.Id, index))
            .ToDictionary(x => x.Id, x => x.index);
        var productEntities = await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        // Runs in memory, and LINQ to Objects OrderBy is stable, so products keep their
        // SortOrder/Name order within a category. A product whose category is not in the list gets
        // int.MaxValue and lands last: Food item, Drinks item and orphan become Drinks item, Food
        // item, orphan.
        productEntities = productEntities
            .OrderBy(x => categoryIndex.GetValueOrDefault(x.CategoryId, int.MaxValue))
            .ToList();
        var optionGroups = await BuildOptionGroupsAsync(
            productEntities.Select(x => x.Id).ToArray(),
            db,
            cancellationToken);
        // Products with no preparation group links have no key here, so the lookup below falls
        // back to an empty list.
        var productGroupIds = await db.ProductPreparationGroups.AsNoTracking()
            .Where(x => productEntities.Select(product => product.Id).Contains(x.ProductId))
            .GroupBy(x => x.ProductId)
            .ToDictionaryAsync(
                group => group.Key,
                group => (IReadOnlyList<Guid>)group.Select(x => x.PreparationGroupId).ToArray(),
                cancellationToken);
        var recipeFacts = await RecipeFactsAsync(
            db,
            businessId,
            productEntities.Select(x => x.Id).ToArray(),
            cancellationToken);
        var products = productEntities.Select(x =>
        {
            var groups = optionGroups.GetValueOrDefault(x.Id) ?? [];
            var groupIds = productGroupIds.GetValueOrDefault(x.Id) ?? [];
            // No entry gives null portions rather than zero, so "no recipe data" stays distinct
            // from a count of zero.
            int? portions = recipeFacts.Portions.TryGetValue(x.Id, out var count) ? count : null;
            return ToProductResponse(
                x,
                groups,
                groupIds,
                portions,
                recipeFacts.WithRecipe.Contains(x.Id));
        }).ToList();
        var quickNotes = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.QuickNotes)
            .SingleOrDefaultAsync(cancellationToken);
        var version = await CatalogRevision.GetAsync(db, businessId, cancellationToken);

        // A missing settings row gives null quick notes and an empty list; otherwise notes split
        // on newlines with blank lines dropped.
        return Results.Ok(new CatalogResponse(
            categories,
            products,
            version,
            (quickNotes?.Split('\n', StringSplitOptions.RemoveEmptyEntries)) ?? []));
    }

    internal static async Task<IResult> CreateCategoryAsync(
        Guid businessId,
        CreateCategoryRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // A non-null result is the denial response and is returned unchanged.
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 100);
        if (errors.Count > 0) return Results.ValidationProblem(errors);
        // The replay check comes before the business and name checks, so repeating a command
        // returns the stored category with 200 even though its name now counts as taken.
        if (await FindAuditEntityAsync(db, request.CommandId, "category.created", cancellationToken) is { } replayId)
        {
            var replay = await db.ProductCategories.AsNoTracking().SingleAsync(x => x.Id == replayId, cancellationToken);
            return Results.Ok(new CategoryResponse(replay.Id, replay.Name, replay.SortOrder, replay.IsActive));
        }
        if (!await BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();
        var categoryName = request.Name.Trim();
        if (await CategoryNameTakenAsync(
                db,
                businessId,
                categoryName,
                cancellationToken: cancellationToken) is { } nameError) return nameError;
        // SortOrder 0 means append after the highest existing value: a max of 4 gives 5, and no
        // categories gives (-1)+1 = 0. Any nonzero value is used as given.
        var sortOrder = request.SortOrder == 0
            ? (await db.ProductCategories.Where(x => x.BusinessId == businessId)
                .MaxAsync(x => (int?)x.SortOrder, cancellationToken) ?? -1) + 1
            : request.SortOrder;
        var category = new ProductCategory
        {
            BusinessId = businessId,
            Name = categoryName,
            SortOrder = sortOrder
        };
        db.ProductCategories.Add(category);
        // The audit row is staged in the same context as the category before the save, keyed by
        // the command id and action name.
        AddAudit(db, businessId, request.CommandId, "category.created", "ProductCategory", category.Id,
            new { category.Name, category.SortOrder });
        Guid? savedId;
        try
        {
            savedId = await SaveSetupCommandAsync(db, request.CommandId, "category.created", cancellationToken);
        }
        catch (DbUpdateException exception) when (IsUniqueViolationOn(exception, CategoryNameIndex))
        {
            return NameTaken("kategori", true);
        }
        // A returned id means SaveSetupCommandAsync reported an entity saved under the same
        // command id, so that one is returned with 200 rather than 201 for the new category.
        if (savedId is { } concurrentId)
        {
            var acknowledged = await db.ProductCategories.AsNoTracking()
                .SingleAsync(x => x.Id == concurrentId, cancellationToken);
            return Results.Ok(new CategoryResponse(
                acknowledged.Id,
                acknowledged.Name,
                acknowledged.SortOrder,
                acknowledged.IsActive));
        }

        return Results.Created(
            $"/api/v1/businesses/{businessId}/catalog",
            new CategoryResponse(category.Id, category.Name, category.SortOrder, category.IsActive));
    }

    internal static async Task<IResult> CreateProductAsync(
        Guid businessId,
        CreateProductRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied)
            return denied;

        var errors = ValidateCommandAndName(request.CommandId, request.Name, 160);
        // Price must be zero or more. Tax is in basis points, so 0 to 10000 spans 0% to 100%, with
        // 1800 meaning 18%.
        if (request.PriceKurus < 0) errors["PriceKurus"] = ["Satış fiyatı negatif olamaz."];
        if (request.TaxRateBasisPoints is < 0 or > 10_000)
            errors["TaxRateBasisPoints"] = ["Vergi oranı 0-10000 baz puan aralığında olmalıdır."];
        // May add accommodation tax errors to the same dictionary.
        ValidateAccommodationTax(
            request.IsAccommodation,
            request.AccommodationTaxRateBasisPoints,
            errors);
        // Called before the error count check because it can add its own description error while
        // returning the cleaned text.
        var description = ProductDescription(request.Description, errors);
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }
        if (await FindAuditEntityAsync(db, request.CommandId, "product.created", cancellationToken)
            is { } replayId)
        {
            var replay = await db.Products.AsNoTracking()
                .SingleAsync(x => x.Id == replayId, cancellationToken);
            return Results.Ok(ToProductResponse(replay));
        }

        // The category must belong to this business and be active; an inactive or foreign category
        // gives a validation error, not 404.
        var categoryExists = await db.ProductCategories.AnyAsync(
            x => x.Id == request.CategoryId && x.BusinessId == businessId && x.IsActive,
            cancellationToken);
        if (!categoryExists)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["CategoryId"] = ["Etkin kategori bulunamadı."]
            });
        }
        var preparationGroupIds = await ResolveProductPreparationGroupIdsAsync(
            businessId,
            request.PreparationGroupIds ?? [],
            db,
            cancellationToken);
        // A null result is reported as one or more preparation groups that could not be found or
        // are not active.
        if (preparationGroupIds is null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["PreparationGroupIds"] = ["Bir veya daha fazla etkin yazdırma grubu bulunamadı."]
            });
        }

        var sortOrder = await AppendedProductSortOrderAsync(
            db,
            businessId,
            request.CategoryId,
            cancellationToken: cancellationToken);
        // A negative cost is clamped to 0 instead of rejected. Accommodation tax is zeroed for
        // non-accommodation products, and SkipsPreparation holds only when no preparation groups
        // are linked.
        var product = new Product
        {
            BusinessId = businessId,
            CategoryId = request.CategoryId,
            SortOrder = sortOrder,
            Name = request.Name.Trim(),
            PriceKurus = request.PriceKurus,
            CostKurus = request.CostKurus < 0 ? 0 : request.CostKurus,
            TaxRateBasisPoints = request.TaxRateBasisPoints,
            IsAccommodation = request.IsAccommodation,
            AccommodationTaxRateBasisPoints = request.IsAccommodation
                ? request.AccommodationTaxRateBasisPoints
                : 0,
            KitchenRoutingKey = NormalizeOptional(request.KitchenRoutingKey, 64),
            SkipsPreparation = request.SkipsPreparation && preparationGroupIds.Count == 0,
            Description = description,
            BlockWhenOutOfStock = request.BlockWhenOutOfStock
        };
        db.Products.Add(product);
        // One link row per resolved group, each built from product.Id before the save.
        db.ProductPreparationGroups.AddRange(preparationGroupIds.Select(groupId =>
            new ProductPreparationGroup
            {
                BusinessId = businessId,
                ProductId = product.Id,
                PreparationGroupId = groupId
            }));
        AddAudit(db, businessId, request.CommandId, "product.created", "Product", product.Id,
            new
            {
                product.CategoryId,
                product.Name,
                product.PriceKurus,
                product.TaxRateBasisPoints,
                product.IsAccommodation,
                product.AccommodationTaxRateBasisPoints,
                product.KitchenRoutingKey,
                product.SkipsPreparation,
                product.Description,
                product.BlockWhenOutOfStock
            });
        // As with categories, a returned id stands for a product saved under the same command id
        // and is reloaded and returned with 200.
        if (await SaveSetupCommandAsync(db, request.CommandId, "product.created", cancellationToken) is { } concurrentId)
        {
            var acknowledged = await db.Products.AsNoTracking()
                .SingleAsync(x => x.Id == concurrentId, cancellationToken);
            return Results.Ok(ToProductResponse(acknowledged));
        }
        // The resolved group ids are passed in so the response shows the new links without another
        // query.
        return Results.Created($"/api/v1/businesses/{businessId}/catalog", ToProductResponse(
            product,
            preparationGroupIds: preparationGroupIds));
    }
}
