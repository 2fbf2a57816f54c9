/*
 * Serves product images and applies manager edits to products, bulk prices, service areas and
 * service points. Each write runs in the same order: manager gate, validation into a
 * field-to-messages dictionary, replay lookup of the CommandId in the audit log, load scoped to
 * the business, rule checks, field assignment, AddAudit, one SaveChanges, then a response re-read
 * from the database. The audit row is written in the same save as the change, so a command counts
 * as repeated only once that save has succeeded. Unique violations caught on save map to the same
 * answers as the pre-checks, covering edits made at the same moment on two terminals.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    /// <summary>
    /// Compared by IsUniqueViolationOn with the constraint name the database reports. If the index
    /// is renamed in the schema, the violation is no longer mapped and the exception propagates.
    /// </summary>
    private const string ServicePointCodeIndex = "IX_service_points_BusinessId_Code";
    /// <summary>
    /// Shared by UpdateServicePointAsync and ArchiveServicePointAsync.
    /// </summary>
    private const string ServicePointHasOpenCheckMessage = "Masada açık adisyon varken masa pasifleştirilemez; önce adisyonu kapatın ya da başka masaya taşıyın.";

    /// <summary>
    /// Has no manager gate; the product only has to belong to the business.
    /// </summary>
    public static async Task<IResult> GetProductImageAsync(
        Guid productId,
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Only the three image columns are projected, so the rest of the product row is not
        // loaded.
        var product = await db.Products
            .AsNoTracking()
            .Where(x => x.Id == productId && x.BusinessId == businessId)
            .Select(x => new { x.ImageBytes, x.ImageContentType, x.ImageUpdatedAt })
            .SingleOrDefaultAsync(cancellationToken);

        // A missing product, a null image and an empty byte array all answer 404.
        if (product?.ImageBytes is not { Length: > 0 })
            return Results.NotFound();

        // A blank stored content type falls back to image/jpeg. Passing lastModified lets
        // Results.File answer conditional requests with 304.
        return Results.File(
            product.ImageBytes,
            string.IsNullOrWhiteSpace(product.ImageContentType) ? "image/jpeg" : product.ImageContentType,
            lastModified: product.ImageUpdatedAt);
    }

    /// <summary>
    /// Every field of the request overwrites the stored one, except the nullable ones: a null
    /// description, stock block, skip flag, preparation group list or sold-out flag keeps what is
    /// stored. A product moved to another category is appended to the end of that category.
    /// </summary>
    internal static async Task<IResult> UpdateProductAsync(
        Guid businessId,
        Guid productId,
        UpdateProductRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // The manager gate runs before validation, so a caller who is denied learns nothing about
        // field errors.
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 160);
        if (request.PriceKurus < 0) errors["PriceKurus"] = ["Satış fiyatı negatif olamaz."];
        // 10_000 basis points is 100%, so for example 1_800 means an 18% rate.
        if (request.TaxRateBasisPoints is < 0 or > 10_000)
            errors["TaxRateBasisPoints"] = ["Vergi oranı 0-10000 baz puan aralığında olmalıdır."];
        ValidateAccommodationTax(request.IsAccommodation, request.AccommodationTaxRateBasisPoints, errors);
        // The description is validated only when it is sent; null leaves the stored one and adds
        // no error.
        var description = request.Description is null ? null : ProductDescription(request.Description, errors);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // A repeated command answers with the product as it is now, without applying anything.
        if (await FindAuditEntityAsync(db, request.CommandId, "product.updated", cancellationToken) is { } replayId)
            return Results.Ok(await ProductResponseAsync(replayId, db, cancellationToken));

        // Loaded with tracking, because the changes below are saved through it.
        var product = await db.Products.SingleOrDefaultAsync(x => x.Id == productId && x.BusinessId == businessId, cancellationToken);
        if (product is null) return Results.NotFound();

        // Only a move needs an active target category; a product may keep its current category
        // while that category is inactive.
        if (request.CategoryId != product.CategoryId
            && !await db.ProductCategories.AnyAsync(x => x.Id == request.CategoryId && x.BusinessId == businessId && x.IsActive, cancellationToken))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["CategoryId"] = ["Etkin kategori bulunamadı."] });
        }

        // The current links are tracked so that unwanted ones can be removed from this list.
        var links = await db.ProductPreparationGroups.Where(x => x.ProductId == product.Id).ToListAsync(cancellationToken);
        var linkedGroupIds = links.Select(x => x.PreparationGroupId).ToArray();
        // A null list keeps the current groups. Otherwise the requested ids are resolved with the
        // current links passed alongside.
        var preparationGroupIds = request.PreparationGroupIds is null
            ? linkedGroupIds
            : await ResolveProductPreparationGroupIdsAsync(businessId, request.PreparationGroupIds, db, cancellationToken, linkedGroupIds);

        if (request.CategoryId != product.CategoryId)
        {
            // The new sort order is computed in the target category before CategoryId is
            // reassigned.
            product.SortOrder = await AppendedProductSortOrderAsync(db, businessId, request.CategoryId, product.Id, cancellationToken);
            product.CategoryId = request.CategoryId;
        }
        product.Name = request.Name.Trim();
        product.PriceKurus = request.PriceKurus;
        // A negative cost is stored as 0 rather than rejected, unlike a negative price.
        product.CostKurus = request.CostKurus < 0 ? 0 : request.CostKurus;
        product.TaxRateBasisPoints = request.TaxRateBasisPoints;
        product.KitchenRoutingKey = NormalizeOptional(request.KitchenRoutingKey, 64);
        product.IsActive = request.IsActive;
        product.IsAccommodation = request.IsAccommodation;
        // A product that is not accommodation has its accommodation rate reset to 0, so an earlier
        // rate does not linger.
        product.AccommodationTaxRateBasisPoints = request.IsAccommodation ? request.AccommodationTaxRateBasisPoints : 0;
        // As on create, a product routed to a preparation group always goes through preparation.
        product.SkipsPreparation = (request.SkipsPreparation ?? product.SkipsPreparation) && preparationGroupIds.Count == 0;
        if (request.Description is not null) product.Description = description;
        if (request.BlockWhenOutOfStock is { } block) product.BlockWhenOutOfStock = block;
        // "Sold out today" marks the product unavailable until the next local midnight, when
        // SoldOutResetWorker makes it available again. Making a product available drops the mark.
        product.IsAvailable = request.IsAvailable && request.SoldOutToday != true;
        // When the flag is null, an available product has its sold-out time cleared, while an
        // unavailable one keeps the stored time. Example: IsAvailable true with SoldOutToday null
        // gives IsAvailable true and SoldOutUntil null.
        product.SoldOutUntil = request.SoldOutToday switch
        {
            true => await NextLocalMidnightAsync(businessId, db, cancellationToken),
            false => null,
            null => product.IsAvailable ? null : product.SoldOutUntil
        };

        // Links are diffed: those missing from the new list are deleted, new group ids get new
        // links, and unchanged links are left alone.
        db.ProductPreparationGroups.RemoveRange(links.Where(x => !preparationGroupIds.Contains(x.PreparationGroupId)));
        db.ProductPreparationGroups.AddRange(preparationGroupIds.Where(x => !linkedGroupIds.Contains(x)).Select(groupId =>
            new ProductPreparationGroup { BusinessId = businessId, ProductId = product.Id, PreparationGroupId = groupId }));
        // The audit payload holds the values after the update, including the final preparation
        // group list.
        AddAudit(db, businessId, request.CommandId, "product.updated", "Product", product.Id, new
        {
            product.CategoryId,
            product.Name,
            product.PriceKurus,
            product.CostKurus,
            product.TaxRateBasisPoints,
            product.IsActive,
            product.IsAvailable,
            product.SoldOutUntil,
            product.IsAccommodation,
            product.AccommodationTaxRateBasisPoints,
            product.KitchenRoutingKey,
            product.SkipsPreparation,
            product.Description,
            product.BlockWhenOutOfStock,
            PreparationGroupIds = preparationGroupIds
        });
        // The field changes, link changes and audit row are saved together.
        await db.SaveChangesAsync(cancellationToken);
        // The product is re-read, so the response includes its option groups and the saved links.
        return Results.Ok(await ProductResponseAsync(product.Id, db, cancellationToken));
    }

    /// <summary>
    /// Changes many prices in one save. Each line carries the price the caller last saw; if any of
    /// them no longer matches, nothing is changed and the current prices are returned.
    /// </summary>
    private static async Task<IResult> UpdateProductPricesAsync(
        Guid businessId,
        UpdateProductPricesRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        // Same gate as the single-product update.
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["commandId"] = ["commandId zorunludur."];
        // A null item list is treated as empty and refused by the count rule.
        var items = request.Items ?? [];
        // The else-if chain reports only the first problem in the list. Duplicate product ids are
        // refused, because the dictionary below is keyed by id.
        if (items.Count == 0 || items.Count > MaxBulkPriceItems)
            errors["Items"] = [$"Fiyat listesi 1-{MaxBulkPriceItems} ürün içermelidir."];
        else if (items.Select(x => x.ProductId).Distinct().Count() != items.Count)
            errors["Items"] = ["Her ürün listede bir kez geçer."];
        else if (items.Any(x => x.PriceKurus < 0))
            errors["Items"] = ["Satış fiyatı negatif olamaz."];
        // The label's length is measured untrimmed; it is trimmed only when stored in the audit.
        if (request.Label is { Length: > 120 }) errors["Label"] = ["Açıklama en çok 120 karakter olabilir."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        var productIds = items.Select(x => x.ProductId).ToList();
        // A repeated command answers with the listed products' current prices.
        if (await FindAuditEntityAsync(db, request.CommandId, "product.prices_changed", cancellationToken) is not null)
        {
            // A replay always reports 0 changes, whatever the first run changed. Products that are
            // not of this business are left out.
            var current = await db.Products.AsNoTracking()
                .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id))
                .Select(x => new ProductPriceResult(x.Id, x.PriceKurus))
                .ToListAsync(cancellationToken);
            return Results.Ok(new UpdateProductPricesResponse(0, current));
        }

        var products = await db.Products
            .Where(x => x.BusinessId == businessId && productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Because duplicates were refused, a count shortfall means some id is missing or belongs
        // to another business.
        if (products.Count != productIds.Count)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Items"] = ["Bir veya daha fazla ürün bulunamadı."] });

        // All lines are compared first, so a stale list changes no price at all.
        if (items.Any(x => products[x.ProductId].PriceKurus != x.ExpectedPriceKurus))
        {
            // The conflict answer lists the current price of every line, so the caller can refresh
            // the whole list and retry.
            return Results.Conflict(new
            {
                error = "Fiyatlar bu arada başka bir kasada değişti; listeyi yenileyip yeniden deneyin.",
                code = PricesChangedError,
                products = items.Select(x => new ProductPriceResult(x.ProductId, products[x.ProductId].PriceKurus)).ToArray()
            });
        }

        // Lines whose new price equals the current one are skipped, so the returned count covers
        // only real changes. Example: three lines with one unchanged price gives 2.
        var changed = items.Where(x => products[x.ProductId].PriceKurus != x.PriceKurus).ToList();
        // The audit is filed under the business id because it spans many products. OldPriceKurus
        // is the expected price, which matched the stored price after the stale check.
        foreach (var line in changed) products[line.ProductId].PriceKurus = line.PriceKurus;
        // The audit row is written even when no price moved, so a repeat is recognised either way.
        AddAudit(db, businessId, request.CommandId, "product.prices_changed", "Product", businessId, new
        {
            Label = request.Label?.Trim(),
            Changes = changed.Select(x => new { x.ProductId, products[x.ProductId].Name, OldPriceKurus = x.ExpectedPriceKurus, x.PriceKurus }).ToArray()
        });
        await db.SaveChangesAsync(cancellationToken);
        // Every line is returned with its price as it now stands, changed or not.
        return Results.Ok(new UpdateProductPricesResponse(
            changed.Count,
            items.Select(x => new ProductPriceResult(x.ProductId, products[x.ProductId].PriceKurus)).ToArray()));
    }

    /// <summary>
    /// Same rules as the category update: name, order and active flag are overwritten together,
    /// and an area is not deactivated while it still holds active service points.
    /// </summary>
    private static async Task<IResult> UpdateAreaAsync(
        Guid businessId,
        Guid areaId,
        UpdateAreaRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        // Area names are limited to 100 characters after validation of the command id.
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 100);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // A replay answers with the area as it is now, without applying anything.
        if (await FindAuditEntityAsync(db, request.CommandId, "service_area.updated", cancellationToken) is { } replayId)
            return Results.Ok(await AreaResponseAsync(replayId, db, cancellationToken));

        var area = await db.ServiceAreas.SingleOrDefaultAsync(x => x.Id == areaId && x.BusinessId == businessId, cancellationToken);
        if (area is null) return Results.NotFound();

        // Only a change from active to inactive is checked; an area that is already inactive may
        // stay inactive.
        if (area.IsActive && !request.IsActive
            && await db.ServicePoints.AnyAsync(x => x.AreaId == areaId && x.IsActive, cancellationToken))
        {
            return Results.Conflict(new { Message = AreaHasActivePointsMessage });
        }

        var areaName = request.Name.Trim();
        // The name is checked only when it changes, and the area's own id is passed in. A taken
        // name returns the prepared answer.
        if (areaName != area.Name
            && await AreaNameTakenAsync(db, businessId, areaName, areaId, cancellationToken) is { } nameTaken)
        {
            return nameTaken;
        }

        // The old values are kept, so the audit records OldName and OldActive only when they
        // changed and null otherwise.
        var oldName = area.Name;
        var oldActive = area.IsActive;
        area.Name = areaName;
        area.SortOrder = request.SortOrder;
        area.IsActive = request.IsActive;
        AddAudit(db, businessId, request.CommandId, "service_area.updated", "ServiceArea", area.Id, new
        {
            area.Name,
            OldName = oldName != area.Name ? oldName : null,
            area.SortOrder,
            area.IsActive,
            OldActive = oldActive != area.IsActive ? oldActive : (bool?)null
        });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (IsUniqueViolationOn(exception, AreaNameIndex))
        {
            // A name claimed by another request after the pre-check hits the unique index here,
            // and gets the same answer as the pre-check.
            return NameTaken("alan", true);
        }

        return Results.Ok(await AreaResponseAsync(area.Id, db, cancellationToken));
    }

    /// <summary>
    /// Marks an area inactive. Refused while any of its service points is still active.
    /// </summary>
    private static async Task<IResult> ArchiveAreaAsync(
        Guid businessId,
        Guid areaId,
        [FromBody] ArchiveRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        // A replay answers 204 without loading the area again.
        if (await FindAuditEntityAsync(db, request.CommandId, "service_area.archived", cancellationToken) is not null) return Results.NoContent();

        var area = await db.ServiceAreas.SingleOrDefaultAsync(x => x.Id == areaId && x.BusinessId == businessId, cancellationToken);
        if (area is null) return Results.NotFound();
        // Checked whatever the area's current state, so archiving an area that is already inactive
        // is still refused while it has active points.
        if (await db.ServicePoints.AnyAsync(x => x.AreaId == areaId && x.IsActive, cancellationToken))
            return Results.Conflict(new { Message = AreaHasActivePointsMessage });

        // An area that is already inactive is set again, and the archive is still audited.
        area.IsActive = false;
        AddAudit(db, businessId, request.CommandId, "service_area.archived", "ServiceArea", area.Id, new { area.Name });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Every field of the request overwrites the stored one. A point can move to another active
    /// area of the business; its code stays unique within the business.
    /// </summary>
    private static async Task<IResult> UpdateServicePointAsync(
        Guid businessId,
        Guid servicePointId,
        UpdateServicePointRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 100);
        // The code is validated after trimming and must be 1 to 32 characters.
        if (string.IsNullOrWhiteSpace(request.Code) || request.Code.Trim().Length > 32) errors["Code"] = ["Kod 1-32 karakter olmalıdır."];
        if (request.Capacity is < 1 or > 999) errors["Capacity"] = ["Kapasite 1-999 aralığında olmalıdır."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        if (await FindAuditEntityAsync(db, request.CommandId, "service_point.updated", cancellationToken) is { } replayId)
        {
            // A replay loads the point by the id stored in the audit and returns its current
            // state.
            var replay = await db.ServicePoints.AsNoTracking().SingleAsync(x => x.Id == replayId, cancellationToken);
            return Results.Ok(ToServicePointResponse(replay));
        }

        var point = await db.ServicePoints.SingleOrDefaultAsync(x => x.Id == servicePointId && x.BusinessId == businessId, cancellationToken);
        if (point is null) return Results.NotFound();

        // Only a move needs an active target area; a point may stay in its current area while that
        // area is inactive.
        if (request.AreaId != point.AreaId
            && !await db.ServiceAreas.AnyAsync(x => x.Id == request.AreaId && x.BusinessId == businessId && x.IsActive, cancellationToken))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["AreaId"] = ["Etkin alan bulunamadı."] });
        }

        var code = request.Code.Trim();
        // The point's own id is passed, so keeping its current code is not reported as a conflict.
        if (await ServicePointCodeConflictAsync(db, businessId, code, point.Id, cancellationToken) is { } conflict)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Code"] = [conflict] });

        // Only a change from active to inactive is blocked while the point holds an active check.
        if (point.IsActive && !request.IsActive && await HasActiveCheckAsync(point.Id, db, cancellationToken))
            return Results.Conflict(new { Message = ServicePointHasOpenCheckMessage });

        // Every field is overwritten, including the sort order and type.
        point.AreaId = request.AreaId;
        point.Code = code;
        point.Name = request.Name.Trim();
        point.Type = request.Type;
        point.Capacity = request.Capacity;
        point.SortOrder = request.SortOrder;
        point.IsActive = request.IsActive;
        AddAudit(db, businessId, request.CommandId, "service_point.updated", "ServicePoint", point.Id,
            new { point.AreaId, point.Code, point.Name, Type = point.Type.ToString(), point.Capacity, point.SortOrder, point.IsActive });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (IsUniqueViolationOn(exception, ServicePointCodeIndex))
        {
            // The code was taken by another request after the pre-check; the answer matches the
            // pre-check.
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["Code"] = [$"\"{code}\" kısa kodu başka bir servis noktasında kullanılıyor. Başka bir kod yazın."] });
        }

        return Results.Ok(ToServicePointResponse(point));
    }

    /// <summary>
    /// Archiving only sets IsActive to false. Refused while the point holds an active check.
    /// </summary>
    private static async Task<IResult> ArchiveServicePointAsync(
        Guid businessId,
        Guid servicePointId,
        [FromBody] ArchiveRequest request,
        HttpContext context,
        AlbetroDbContext db,
        SessionAuthService auth,
        CancellationToken cancellationToken)
    {
        if (await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken) is { } denied) return denied;
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        // A replay answers 204 before the point is loaded.
        if (await FindAuditEntityAsync(db, request.CommandId, "service_point.archived", cancellationToken) is not null) return Results.NoContent();

        var point = await db.ServicePoints.SingleOrDefaultAsync(x => x.Id == servicePointId && x.BusinessId == businessId, cancellationToken);
        if (point is null) return Results.NotFound();
        // Checked whatever the point's current state, like the area archive.
        if (await HasActiveCheckAsync(point.Id, db, cancellationToken))
            return Results.Conflict(new { Message = ServicePointHasOpenCheckMessage });

        point.IsActive = false;
        AddAudit(db, businessId, request.CommandId, "service_point.archived", "ServicePoint", point.Id, new { point.Code, point.Name });
        await db.SaveChangesAsync(cancellationToken);
        return Results.NoContent();
    }

    /// <summary>
    /// Uses AnyAsync, so unlike ActiveCheckIdAsync it does not throw if several active checks
    /// exist.
    /// </summary>
    private static Task<bool> HasActiveCheckAsync(Guid servicePointId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        db.Checks.AnyAsync(x => x.ServicePointId == servicePointId && ActiveCheckStatuses.Contains(x.Status), cancellationToken);

    /// <summary>
    /// Option groups come from BuildOptionGroupsAsync, and the preparation group ids are read
    /// separately.
    /// </summary>
    private static async Task<ProductResponse> ProductResponseAsync(Guid productId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var product = await db.Products.AsNoTracking().SingleAsync(x => x.Id == productId, cancellationToken);
        var groups = await BuildOptionGroupsAsync([productId], db, cancellationToken);
        var groupIds = await db.ProductPreparationGroups.AsNoTracking()
            .Where(x => x.ProductId == productId)
            .Select(x => x.PreparationGroupId)
            .ToListAsync(cancellationToken);
        return ToProductResponse(product, groups[productId], groupIds);
    }

    /// <summary>
    /// The area with its active points, in the order of the area list.
    /// </summary>
    private static async Task<AreaResponse> AreaResponseAsync(Guid areaId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Inactive points are left out and the rest are sorted by SortOrder, then by Name.
        var area = await db.ServiceAreas.AsNoTracking().SingleAsync(x => x.Id == areaId, cancellationToken);
        var points = await db.ServicePoints.AsNoTracking()
            .Where(x => x.AreaId == areaId && x.IsActive)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync(cancellationToken);
        return new AreaResponse(area.Id, area.Name, area.SortOrder, area.IsActive, points.Select(ToServicePointResponse).ToList());
    }

    /// <summary>
    /// The start of the next day in the business's time zone, as a UTC instant.
    /// </summary>
    private static async Task<DateTimeOffset> NextLocalMidnightAsync(Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // SingleAsync throws if the business row does not exist.
        var timeZone = await db.Businesses.AsNoTracking()
            .Where(x => x.Id == businessId)
            .Select(x => x.TimeZone)
            .SingleAsync(cancellationToken);
        var zone = CashManagementEndpoints.FindTimeZone(timeZone);
        // Today is the date on the business's local wall clock, not the UTC date.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
        // Local midnight of the next day is converted to UTC. Example: in a UTC+3 zone at 22:30
        // UTC, the local time is 01:30 of the next day. Today is that next local day, so the
        // result is 21:00 UTC, later on the same UTC day.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(today.AddDays(1).ToDateTime(TimeOnly.MinValue), zone), TimeSpan.Zero);
    }
}
