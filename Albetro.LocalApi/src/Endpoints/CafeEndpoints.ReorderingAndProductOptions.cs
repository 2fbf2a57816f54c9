/*
 * Handlers for four manager actions: setting the order of one area's service points, setting the
 * order of a business's categories, replacing all option groups of a product, and archiving a
 * product. Each handler runs the same pipeline: authorize, require a CommandId, look for an audit
 * entry with that CommandId and action name, and only then change data, add the audit entry and
 * save in one SaveChangesAsync call. The audit entry is what makes a repeated command
 * recognizable, so a replay returns the current state instead of applying the change again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Albetro.LocalApi;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    internal static async Task<IResult> ReorderAreaServicePointsAsync(Guid businessId, Guid areaId, ReorderServicePointsRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var authorized = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        // A non-null result is the authorization failure response and is returned unchanged.
        if (authorized is not null) return authorized;
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        // A missing list is treated as empty, so it fails the check below instead of throwing.
        var pointIds = request.ServicePointIds ?? Array.Empty<Guid>();
        // Duplicates are caught by comparing counts: [A, B, A] has 3 items but 2 distinct, so it
        // is rejected.
        if (pointIds.Count == 0 || pointIds.Distinct().Count() != pointIds.Count)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["ServicePointIds"] = ["Masa listesi boş olamaz; her masa listede bir kez geçer."] });
        }
        // The area must belong to this business; an area id from another business gives 404.
        var area = await db.ServiceAreas.AsNoTracking().SingleOrDefaultAsync(x => x.Id == areaId && x.BusinessId == businessId, cancellationToken);
        if (area is null) return Results.NotFound();
        // A replayed command is answered with the area's order as it is stored now. That can
        // differ from the replayed request if later commands changed it.
        var existing = await FindAuditEntityAsync(db, request.CommandId, "service_point.order_changed", cancellationToken);
        if (existing is not null)
        {
            // The Name tie-break keeps the replayed order stable when sort orders are equal.
            var previous = await db.ServicePoints.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.AreaId == area.Id)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
                .Select(x => x.Id).ToListAsync(cancellationToken);
            return Results.Ok(new ServicePointOrderResponse(area.Id, previous));
        }
        // These entities are tracked, unlike the read above, so the SortOrder changes below are
        // saved.
        var points = await db.ServicePoints
            .Where(x => x.BusinessId == businessId && x.AreaId == area.Id)
            .ToListAsync(cancellationToken);
        // Reordering while a table is added/removed/moved must not silently drop or invent
        // one: the submitted list has to name exactly the area's current tables.
        if (!points.Select(x => x.Id).ToHashSet().SetEquals(pointIds))
        {
            return Results.Conflict(new { message = "Alanın masaları bu arada değişti; listeyi yenileyip yeniden sıralayın." });
        }
        // Every requested id is in this dictionary because the set-equality check passed.
        var byId = points.ToDictionary(x => x.Id);
        var changed = false;
        // Positions are 1-based: [C, A, B] gives C=1, A=2 and B=3. Points already at their
        // position are not touched.
        for (var index = 0; index < pointIds.Count; index++)
        {
            var point = byId[pointIds[index]];
            if (point.SortOrder != index + 1) { point.SortOrder = index + 1; changed = true; }
        }
        // When the order is unchanged, no audit entry is written. A resend with the same CommandId
        // then does not take the replay path; it repeats this comparison and again changes
        // nothing.
        if (changed)
        {
            // The audit entry points at the area and records the point names in their new order.
            AddAudit(db, businessId, request.CommandId, "service_point.order_changed", "ServiceArea", area.Id, new { area.Name, PointNames = pointIds.Select(id => byId[id].Name).ToArray() });
            await db.SaveChangesAsync(cancellationToken);
        }
        // The submitted list is returned because, after the loop, it matches the stored order.
        return Results.Ok(new ServicePointOrderResponse(area.Id, pointIds));
    }

    /// <summary>
    /// Follows the same steps as the service-point reorder, but the list must cover every category
    /// of the business.
    /// </summary>
    internal static async Task<IResult> ReorderCategoriesAsync(Guid businessId, ReorderCategoriesRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var authorized = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (authorized is not null) return authorized;
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        var categoryIds = request.CategoryIds ?? Array.Empty<Guid>();
        if (categoryIds.Count == 0 || categoryIds.Distinct().Count() != categoryIds.Count)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["CategoryIds"] = ["Kategori listesi boş olamaz; her kategori listede bir kez geçer."] });
        }
        // Unlike the area check, only the business is looked up, because categories are scoped to
        // the business alone.
        if (!await BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();
        var existing = await FindAuditEntityAsync(db, request.CommandId, "category.order_changed", cancellationToken);
        if (existing is not null)
        {
            var previous = await db.ProductCategories.AsNoTracking()
                .Where(x => x.BusinessId == businessId)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
                .Select(x => x.Id).ToListAsync(cancellationToken);
            return Results.Ok(new CategoryOrderResponse(previous));
        }
        var categories = await db.ProductCategories.Where(x => x.BusinessId == businessId).ToListAsync(cancellationToken);
        if (!categories.Select(x => x.Id).ToHashSet().SetEquals(categoryIds))
        {
            return Results.Conflict(new { message = "Kategoriler bu arada değişti; listeyi yenileyip yeniden sıralayın." });
        }
        var byId = categories.ToDictionary(x => x.Id);
        var changed = false;
        for (var index = 0; index < categoryIds.Count; index++)
        {
            var category = byId[categoryIds[index]];
            if (category.SortOrder != index + 1) { category.SortOrder = index + 1; changed = true; }
        }
        if (changed)
        {
            // The business id is the audited entity id because the order applies to the whole
            // business.
            AddAudit(db, businessId, request.CommandId, "category.order_changed", "ProductCategory", businessId, new { Names = categoryIds.Select(id => byId[id].Name).ToArray() });
            await db.SaveChangesAsync(cancellationToken);
        }
        return Results.Ok(new CategoryOrderResponse(categoryIds));
    }

    /// <summary>
    /// exceptProductId keeps one product out of the maximum, so a product already in the category
    /// does not count its own position.
    /// </summary>
    private static async Task<int> AppendedProductSortOrderAsync(AlbetroDbContext db, Guid businessId, Guid categoryId, Guid exceptProductId = default, CancellationToken cancellationToken = default)
    {
        // Append after the category's current maximum; a category without positive sort
        // orders yields 0.
        var currentMax = (await db.Products.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.CategoryId == categoryId && x.Id != exceptProductId)
            .MaxAsync(x => (int?)x.SortOrder, cancellationToken)).GetValueOrDefault();
        // Example: stored orders 1, 2 and 4 give 5; a category whose orders are all 0, or that has
        // no products, gives 0.
        return currentMax > 0 ? currentMax + 1 : 0;
    }

    internal static async Task<IResult> ReplaceProductOptionsAsync(Guid businessId, Guid productId, ReplaceProductOptionsRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var authorized = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (authorized is not null) return authorized;
        // Errors are collected, not returned at the first one, so the client gets every problem,
        // keyed by group and option index.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["commandId zorunludur."];
        if (request.Groups.Count > 20) errors["Groups"] = ["Bir üründe en fazla 20 seçenek grubu olabilir."];
        for (var groupIndex = 0; groupIndex < request.Groups.Count; groupIndex++)
        {
            var group = request.Groups[groupIndex];
            if (string.IsNullOrWhiteSpace(group.Name) || group.Name.Trim().Length > 100) errors[$"groups[{groupIndex}].name"] = ["Grup adı 1-100 karakter olmalıdır."];
            // Example: minimum 2 with maximum 1 fails; minimum 0 with maximum 1 passes.
            if (group.MinimumSelection < 0 || group.MaximumSelection < 1 || group.MaximumSelection < group.MinimumSelection) errors[$"groups[{groupIndex}].maximumSelection"] = ["Seçim sınırlarını kontrol edin."];
            // A required group with minimum 0 could be left empty, so it is rejected.
            if (group.IsRequired && group.MinimumSelection == 0) errors[$"groups[{groupIndex}].minimumSelection"] = ["Zorunlu grupta en az seçim 1 olmalıdır."];
            if (group.Options.Count == 0 || group.Options.Count > 50) errors[$"groups[{groupIndex}].options"] = ["Her grupta 1-50 seçenek olmalıdır."];
            for (var optionIndex = 0; optionIndex < group.Options.Count; optionIndex++)
                if (string.IsNullOrWhiteSpace(group.Options[optionIndex].Name) || group.Options[optionIndex].Name.Trim().Length > 100)
                    errors[$"groups[{groupIndex}].options[{optionIndex}].name"] = ["Seçenek adı 1-100 karakter olmalıdır."];
        }
        if (errors.Count > 0) return Results.ValidationProblem(errors);
        // The duplicate check runs only after validation succeeds, and it compares
        // NameUniqueness.Key values rather than the raw names.
        var normalizedGroupNames = request.Groups.Select(x => NameUniqueness.Key(x.Name)).ToList();
        if (normalizedGroupNames.Distinct().Count() != normalizedGroupNames.Count) return Results.Conflict(new { message = "Bu adla bir seçenek grubu zaten var." });
        // On a replay, the product id comes from the audit entry, not from the route, and the
        // response is built from the groups stored now.
        var existing = await FindAuditEntityAsync(db, request.CommandId, "product.options_replaced", cancellationToken);
        if (existing is not null)
        {
            var replacedId = existing.Value;
            var replaced = await db.Products.AsNoTracking().SingleAsync(x => x.Id == replacedId, cancellationToken);
            var replacedGroups = await BuildOptionGroupsAsync([replacedId], db, cancellationToken);
            return Results.Ok(ToProductResponse(replaced, replacedGroups.GetValueOrDefault(replacedId) ?? [], null));
        }
        var product = await db.Products.SingleOrDefaultAsync(x => x.Id == productId && x.BusinessId == businessId, cancellationToken);
        if (product is null) return Results.NotFound();
        // Replacement is whole-sale: every existing group of the product is removed, and the
        // request's groups are added in the same save.
        var all = await db.ProductOptionGroups.Where(x => x.ProductId == productId).ToListAsync(cancellationToken);
        db.ProductOptionGroups.RemoveRange(all);
        for (var groupIndex = 0; groupIndex < request.Groups.Count; groupIndex++)
        {
            var group = request.Groups[groupIndex];
            // Group SortOrder is 0-based list position, unlike the 1-based positions used by the
            // reorder handlers.
            var domainGroup = new ProductOptionGroup { BusinessId = businessId, ProductId = productId, Name = group.Name.Trim(), IsRequired = group.IsRequired, MinimumSelection = group.MinimumSelection, MaximumSelection = group.MaximumSelection, SortOrder = groupIndex };
            db.ProductOptionGroups.Add(domainGroup);
            for (var optionIndex = 0; optionIndex < group.Options.Count; optionIndex++)
            {
                var option = group.Options[optionIndex];
                // The option is linked through domainGroup.Id, which is read after the group is
                // added but before anything is saved.
                db.ProductOptionValues.Add(new ProductOptionValue { BusinessId = businessId, GroupId = domainGroup.Id, Name = option.Name.Trim(), PriceDeltaKurus = option.PriceDeltaKurus, SortOrder = optionIndex });
            }
        }
        // The audit entry keeps the full trimmed structure, including price deltas, not just a
        // count.
        AddAudit(db, businessId, request.CommandId, "product.options_replaced", "Product", product.Id, new { product.Name, GroupCount = request.Groups.Count, Groups = request.Groups.Select(group => new { Name = group.Name.Trim(), group.IsRequired, group.MinimumSelection, group.MaximumSelection, Options = group.Options.Select(option => new { Name = option.Name.Trim(), PriceDeltaKurus = option.PriceDeltaKurus }) }) });
        await db.SaveChangesAsync(cancellationToken);
        // The groups are read back after saving, so the response shows the stored rows rather than
        // the request.
        var groupResponses = await BuildOptionGroupsAsync([productId], db, cancellationToken);
        return Results.Ok(ToProductResponse(product, groupResponses.GetValueOrDefault(productId) ?? [], null));
    }

    /// <summary>
    /// Archiving is a soft removal: the product row stays, and only IsActive is cleared.
    /// </summary>
    private static async Task<IResult> ArchiveProductAsync(Guid businessId, Guid productId, [FromBody] ArchiveRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var authorized = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (authorized is not null) return authorized;
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        var existing = await FindAuditEntityAsync(db, request.CommandId, "product.archived", cancellationToken);
        // A repeated command returns 204 without looking up the product again.
        if (existing is not null) return Results.NoContent();
        var product = await db.Products.SingleOrDefaultAsync(x => x.Id == productId && x.BusinessId == businessId, cancellationToken);
        if (product is null) return Results.NotFound();
        product.IsActive = false;
        AddAudit(db, businessId, request.CommandId, "product.archived", "Product", product.Id, new { product.Name });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }
}
