/*
 * Adds, edits and reorders a business's service points, product categories, products within a
 * category and service areas. Each handler first runs RequireManagerIfConfiguredAsync and returns
 * its result unchanged when it is not null. Each then checks its input and uses
 * FindAuditEntityAsync with the request's CommandId and an action name to spot a repeated command.
 * A repeat is answered from the stored data rather than applied again. Real changes are queued
 * with AddAudit next to the entity edits, so a single save writes the change and its audit entry
 * together.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    private static async Task<IResult> CreateServicePointAsync(
        Guid businessId,
        CreateServicePointRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var denied = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        // Errors from ValidateCommandAndName go into the same dictionary as the Code and Capacity
        // checks, so the client gets every field error in one response. The Code check trims
        // first, so "  A1  " counts as 2 characters, and IsNullOrWhiteSpace also rejects null
        // before Trim is called.
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 100);
        if (string.IsNullOrWhiteSpace(request.Code) || request.Code.Trim().Length > 32)
        {
            errors["Code"] = new[] { "Kod 1-32 karakter olmalıdır." };
        }

        // Both ends are allowed: 1 and 999 pass, while 0 and 1000 fail.
        if (request.Capacity is < 1 or > 999)
        {
            errors["Capacity"] = new[] { "Kapasite 1-999 aralığında olmalıdır." };
        }
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A non-null id here means this command id already produced a service point. The stored
        // point is returned with 200, so a retried request does not create a duplicate.
        var replayId = await FindAuditEntityAsync(db, request.CommandId, "service_point.created", cancellationToken);
        if (replayId is not null)
        {
            var existing = await db.ServicePoints.AsNoTracking().SingleAsync(x => x.Id == replayId.Value, cancellationToken);
            return Results.Ok(ToServicePointResponse(existing));
        }

        // The area must belong to this business and be active. An inactive area or another
        // business's area gives the same validation error as a missing one.
        if (!await db.ServiceAreas.AnyAsync(x => x.Id == request.AreaId && x.BusinessId == businessId && x.IsActive, cancellationToken))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["AreaId"] = new[] { "Etkin alan bulunamadı." } });
        }

        // The trimmed code is checked, matching what is stored. Null is passed because there is no
        // existing point to exclude from the conflict check.
        var conflict = await ServicePointCodeConflictAsync(db, businessId, request.Code.Trim(), null, cancellationToken);
        if (conflict is not null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Code"] = new[] { conflict } });
        }

        // A SortOrder of 0 means "append to the end of the area". For example, if the area's
        // highest SortOrder is 4, the new point gets 5. If the area has no points, MaxAsync
        // returns null, which becomes 0, so the point gets 1. Any other value is used as given.
        var sortOrder = request.SortOrder == 0
            ? (await db.ServicePoints.Where(x => x.BusinessId == businessId && x.AreaId == request.AreaId)
                .MaxAsync(x => (int?)x.SortOrder, cancellationToken) ?? 0) + 1
            : request.SortOrder;

        var point = new ServicePoint
        {
            BusinessId = businessId,
            AreaId = request.AreaId,
            Code = request.Code.Trim(),
            Name = request.Name.Trim(),
            Type = request.Type,
            Capacity = request.Capacity,
            SortOrder = sortOrder
        };

        db.ServicePoints.Add(point);
        // The audit entry is queued in the same context as the new point. The save below therefore
        // writes both or neither.
        AddAudit(db, businessId, request.CommandId, "service_point.created", "ServicePoint",
            point.Id, new { point.AreaId, point.Code, point.Name, Type = point.Type.ToString(), point.Capacity });

        // A non-null id from SaveSetupCommandAsync is handled like a replay. That stored point is
        // loaded and returned with 200 instead of 201.
        var savedId = await SaveSetupCommandAsync(db, request.CommandId, "service_point.created", cancellationToken);
        if (savedId is not null)
        {
            var saved = await db.ServicePoints.AsNoTracking().SingleAsync(x => x.Id == savedId.Value, cancellationToken);
            return Results.Ok(ToServicePointResponse(saved));
        }

        return Results.Created($"/api/v1/businesses/{businessId}/service-areas", ToServicePointResponse(point));
    }

    internal static async Task<IResult> UpdateCategoryAsync(
        Guid businessId,
        Guid categoryId,
        UpdateCategoryRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var denied = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        // Only the name and command id are validated. SortOrder is stored as sent, with no range
        // check.
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 100);
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // A repeated command returns the category as it is stored now. The request body is not
        // reapplied.
        var updatedId = await FindAuditEntityAsync(db, request.CommandId, "category.updated", cancellationToken);
        if (updatedId is not null)
        {
            var replayed = await db.ProductCategories.AsNoTracking()
                .SingleAsync(x => x.Id == updatedId.Value, cancellationToken);
            return Results.Ok(new CategoryResponse(replayed.Id, replayed.Name, replayed.SortOrder, replayed.IsActive));
        }

        var category = await db.ProductCategories.SingleOrDefaultAsync(
            x => x.Id == categoryId && x.BusinessId == businessId, cancellationToken);
        if (category is null)
        {
            return Results.NotFound();
        }

        // Deactivating is refused while any active product is in the category. An update that
        // keeps a category active, or one already inactive, skips this query.
        if (category.IsActive && !request.IsActive &&
            await db.Products.AnyAsync(x => x.CategoryId == categoryId && x.IsActive, cancellationToken))
        {
            return Results.Conflict(new { Message = CategoryHasActiveProductsMessage });
        }

        var categoryName = request.Name.Trim();
        // The uniqueness query runs only when the trimmed name differs from the stored one by
        // exact string comparison. A change from "Drinks" to "drinks" therefore still triggers the
        // check.
        if (categoryName != category.Name)
        {
            var nameTaken = await CategoryNameTakenAsync(db, businessId, categoryName, categoryId, cancellationToken);
            if (nameTaken is not null)
            {
                return nameTaken;
            }
        }

        // The old values are captured before the entity is changed. The audit record can then show
        // OldName and OldActive only when they actually changed, and null otherwise.
        var oldName = category.Name;
        var oldActive = category.IsActive;
        category.Name = categoryName;
        category.SortOrder = request.SortOrder;
        category.IsActive = request.IsActive;
        AddAudit(db, businessId, request.CommandId, "category.updated", "ProductCategory", category.Id, new
        {
            category.Name,
            OldName = oldName != category.Name ? oldName : null,
            category.SortOrder,
            category.IsActive,
            OldActive = oldActive != category.IsActive ? oldActive : (bool?)null
        });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (IsUniqueViolationOn(exception, CategoryNameIndex))
        {
            return NameTaken("kategori", true);
        }

        return Results.Ok(new CategoryResponse(category.Id, category.Name, category.SortOrder, category.IsActive));
    }

    private static async Task<IResult> ArchiveCategoryAsync(
        Guid businessId,
        Guid categoryId,
        [FromBody] ArchiveRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var denied = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        // Unlike the other handlers, archive has no name to validate, so the empty command id is
        // checked directly.
        if (request.CommandId == Guid.Empty)
        {
            return MissingCommandId();
        }

        // A repeated archive command returns 204 straight away. The category is not looked up
        // again.
        if (await FindAuditEntityAsync(db, request.CommandId, "category.archived", cancellationToken) is not null)
        {
            return Results.NoContent();
        }

        var category = await db.ProductCategories.SingleOrDefaultAsync(
            x => x.Id == categoryId && x.BusinessId == businessId, cancellationToken);
        if (category is null)
        {
            return Results.NotFound();
        }

        // Archiving is refused while the category holds any active product. An already inactive
        // category that passes this check is set inactive again, and a new audit entry is written.
        if (await db.Products.AnyAsync(x => x.CategoryId == categoryId && x.IsActive, cancellationToken))
        {
            return Results.Conflict(new { Message = CategoryHasActiveProductsMessage });
        }

        category.IsActive = false;
        AddAudit(db, businessId, request.CommandId, "category.archived", "ProductCategory", category.Id, new { category.Name });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    // Kategori ürün sırası.
    internal static async Task<IResult> ReorderCategoryProductsAsync(
        Guid businessId,
        Guid categoryId,
        ReorderCategoryProductsRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var denied = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        if (request.CommandId == Guid.Empty)
        {
            return MissingCommandId();
        }

        // A missing list counts as empty. Both an empty list and one with repeated ids are
        // rejected before any database work.
        var productIds = request.ProductIds ?? Array.Empty<Guid>();
        if (productIds.Count == 0 || productIds.Distinct().Count() != productIds.Count)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["ProductIds"] = new[] { "Ürün listesi boş olamaz; her ürün listede bir kez geçer." }
            });
        }

        // The category is loaded without tracking because it is only read. Its SortOrder and
        // fields are never changed here.
        var category = await db.ProductCategories.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == categoryId && x.BusinessId == businessId, cancellationToken);
        if (category is null)
        {
            return Results.NotFound();
        }

        var replayed = await FindAuditEntityAsync(db, request.CommandId, "product.order_changed", cancellationToken);
        if (replayed is not null)
        {
            // A replay returns the current stored order, sorted by SortOrder with Name breaking
            // ties. This may differ from the order in the repeated request.
            var ordered = await db.Products.AsNoTracking()
                .Where(x => x.BusinessId == businessId && x.CategoryId == category.Id)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
            return Results.Ok(new CategoryProductOrderResponse(category.Id, ordered));
        }

        // The query does not filter on IsActive, so the client's list must name every product in
        // the category, inactive ones included.
        var categoryProducts = await db.Products
            .Where(x => x.BusinessId == businessId && x.CategoryId == category.Id)
            .ToListAsync(cancellationToken);
        // The request must hold exactly the same set of ids as the category. A missing, extra or
        // foreign id gives 409, so the client must reload before sorting. This also ensures every
        // byId lookup below finds its product.
        if (!categoryProducts.Select(x => x.Id).ToHashSet().SetEquals(productIds))
        {
            return Results.Conflict(new { Message = "Kategorinin ürünleri bu arada değişti; listeyi yenileyip yeniden sıralayın." });
        }

        var byId = categoryProducts.ToDictionary(x => x.Id);
        var changed = false;
        // Positions are numbered from 1 in list order. For example, with stored A=1, B=2, C=3 and
        // the list [C, A, B], the result is C=1, A=2, B=3, and changed becomes true.
        for (var index = 0; index < productIds.Count; index++)
        {
            var product = byId[productIds[index]];
            if (product.SortOrder != index + 1)
            {
                product.SortOrder = index + 1;
                changed = true;
            }
        }

        // When the order already matches, nothing is saved and no audit is written. A later retry
        // with the same command id then recomputes the order instead of replaying it.
        if (changed)
        {
            AddAudit(db, businessId, request.CommandId, "product.order_changed", "ProductCategory", category.Id,
                new { category.Name, Products = productIds.Select(id => byId[id].Name).ToArray() });
            await db.SaveChangesAsync(cancellationToken);
        }

        return Results.Ok(new CategoryProductOrderResponse(category.Id, productIds));
    }

    // Alan (masa bölgesi) sırası.
    internal static async Task<IResult> ReorderAreasAsync(
        Guid businessId,
        ReorderAreasRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        var denied = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (denied is not null)
        {
            return denied;
        }

        if (request.CommandId == Guid.Empty)
        {
            return MissingCommandId();
        }

        var areaIds = request.AreaIds ?? Array.Empty<Guid>();
        if (areaIds.Count == 0 || areaIds.Distinct().Count() != areaIds.Count)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["AreaIds"] = new[] { "Alan listesi boş olamaz; her alan listede bir kez geçer." }
            });
        }

        // Without this check, an unknown business id would have an empty area set and could only
        // fail the set comparison with 409, not 404.
        if (!await BusinessExistsAsync(businessId, db, cancellationToken))
        {
            return Results.NotFound();
        }

        var replayed = await FindAuditEntityAsync(db, request.CommandId, "service_area.order_changed", cancellationToken);
        if (replayed is not null)
        {
            var ordered = await db.ServiceAreas.AsNoTracking()
                .Where(x => x.BusinessId == businessId)
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.Id)
                .ToListAsync(cancellationToken);
            return Results.Ok(new AreaOrderResponse(ordered));
        }

        // All of the business's areas are loaded, active or not. The client's list must therefore
        // cover every one of them for the set comparison to pass.
        var areas = await db.ServiceAreas.Where(x => x.BusinessId == businessId).ToListAsync(cancellationToken);
        if (!areas.Select(x => x.Id).ToHashSet().SetEquals(areaIds))
        {
            return Results.Conflict(new { Message = "Alanlar bu arada değişti; listeyi yenileyip yeniden sıralayın." });
        }

        var byId = areas.ToDictionary(x => x.Id);
        var changed = false;
        // Numbering works the same way as for products: the first id in the list gets SortOrder 1.
        // Only areas whose position changes are modified.
        for (var index = 0; index < areaIds.Count; index++)
        {
            var area = byId[areaIds[index]];
            if (area.SortOrder != index + 1)
            {
                area.SortOrder = index + 1;
                changed = true;
            }
        }

        if (changed)
        {
            // The reorder covers every area of the business, so the audit entity id is the
            // business id rather than any single area id.
            AddAudit(db, businessId, request.CommandId, "service_area.order_changed", "ServiceArea", businessId,
                new { Areas = areaIds.Select(id => byId[id].Name).ToArray() });
            await db.SaveChangesAsync(cancellationToken);
        }

        return Results.Ok(new AreaOrderResponse(areaIds));
    }
}
