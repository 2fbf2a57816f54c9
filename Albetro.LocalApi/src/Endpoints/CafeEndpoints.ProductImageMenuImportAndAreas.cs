/*
 * Serves a business's product images, a two-step menu PDF import, and its service areas, plus
 * helpers that total payments for closing. Every write endpoint first calls
 * RequireManagerIfConfiguredAsync and returns its result unchanged when that result is non-null.
 * The PDF preview parses the file and keeps the parsed items in MenuPdfImportStore under a preview
 * id tied to the business. The image endpoint and the commit then read that same entry by item
 * index. Commit and area creation are keyed by a command id, so a repeated command returns the
 * first run's outcome. Image changes call menuState.WakeWorker only after SaveChangesAsync has
 * succeeded.
 */
using Microsoft.Extensions.Hosting;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.HttpResults;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Microsoft.EntityFrameworkCore;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    /// <summary>
    /// All validation of the request runs before the product is loaded, so a rejected upload never
    /// reads or touches the database. The size check applies to the decoded bytes, not the base64
    /// text.
    /// </summary>
    private static async Task<IResult> SetProductImageAsync(
        Guid businessId, Guid productId, SetProductImageRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, MenuSnapshotState menuState,
        CancellationToken cancellationToken)
    {
        var forbidden = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (forbidden is not null) return forbidden;

        // The value is trimmed and lowercased before matching, so " Image/JPG" is stored as
        // "image/jpeg". Any type other than JPEG, PNG or WebP gives null here and becomes a
        // validation error.
        var contentType = NormalizeImageContentType(request.ContentType);
        if (contentType is null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["ContentType"] = new[] { "Yalnızca JPEG, PNG veya WebP görseller desteklenir." }
            });
        }

        byte[] bytes;
        try
        {
            // Null data is decoded as an empty string. That gives zero bytes, which the empty
            // check below rejects instead of a FormatException.
            bytes = Convert.FromBase64String(request.DataBase64 ?? string.Empty);
        }
        catch (FormatException)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["DataBase64"] = new[] { "Görsel verisi geçersiz (base64)." }
            });
        }

        if (bytes.Length == 0)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["DataBase64"] = new[] { "Görsel boş olamaz." }
            });
        }

        // The limit is 3 * 1024 * 1024 = 3,145,728 decoded bytes. Because base64 text is about 4/3
        // the size of its data, the string sent can be roughly 4.2 MB.
        if (bytes.Length > 3 * 1024 * 1024)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
            {
                ["DataBase64"] = new[] { "Görsel en fazla 3 MB olabilir; daha küçük bir dosya seçin." }
            });
        }

        // The lookup matches on both ids, so a product that belongs to another business answers
        // 404, the same as a missing one.
        var product = await db.Products.SingleOrDefaultAsync(
            x => x.Id == productId && x.BusinessId == businessId, cancellationToken);
        if (product is null) return Results.NotFound();

        product.ImageBytes = bytes;
        product.ImageContentType = contentType;
        product.ImageUpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        menuState.WakeWorker();
        return Results.Ok(ToProductResponse(product));
    }

    /// <summary>
    /// The three image fields are cleared together. A product that has no image still returns 200
    /// with its current response.
    /// </summary>
    private static async Task<IResult> DeleteProductImageAsync(
        Guid businessId, Guid productId, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, MenuSnapshotState menuState,
        CancellationToken cancellationToken)
    {
        var forbidden = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (forbidden is not null) return forbidden;

        var product = await db.Products.SingleOrDefaultAsync(
            x => x.Id == productId && x.BusinessId == businessId, cancellationToken);
        if (product is null) return Results.NotFound();

        product.ImageBytes = null;
        product.ImageContentType = null;
        product.ImageUpdatedAt = null;
        await db.SaveChangesAsync(cancellationToken);
        menuState.WakeWorker();
        return Results.Ok(ToProductResponse(product));
    }

    private static string? NormalizeImageContentType(string? contentType) =>
        contentType?.Trim().ToLowerInvariant() switch
        {
            "image/jpeg" or "image/jpg" => "image/jpeg",
            "image/png" => "image/png",
            "image/webp" => "image/webp",
            _ => null
        };

    /// <summary>
    /// The size and format checks mirror the image upload, but the limit here is 40 * 1024 * 1024 =
    /// 41,943,040 decoded bytes.
    /// </summary>
    private static async Task<IResult> PreviewMenuPdfImportAsync(
        Guid businessId, MenuPdfImportPreviewRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, MenuPdfImportStore store,
        CancellationToken cancellationToken)
    {
        var forbidden = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (forbidden is not null) return forbidden;

        byte[] pdfBytes;
        try { pdfBytes = Convert.FromBase64String(request.DataBase64 ?? string.Empty); }
        catch (FormatException)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { ["DataBase64"] = new[] { "PDF verisi geçersiz (base64)." } });
        }
        if (pdfBytes.Length == 0)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { ["DataBase64"] = new[] { "PDF boş olamaz." } });
        }
        if (pdfBytes.Length > 40 * 1024 * 1024)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { ["DataBase64"] = new[] { "PDF en fazla 40 MB olabilir." } });
        }

        IReadOnlyList<ParsedMenuItem> parsed;
        try
        {
            // Any exception from either parser is turned into the same validation problem below.
            parsed = MenuPdfImportParser.Parse(pdfBytes);
            // Kendi biçimimizdeki belgeler önce denenir; sonuç boşsa genel metin ayrıştırıcısına düşeriz.
            if (parsed.Count == 0)
                parsed = MenuPdfGenericParser.Parse(pdfBytes);
        }
        catch
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { ["DataBase64"] = new[] { "PDF okunamadı ya da desteklenmeyen biçim." } });
        }
        // This is reached only when both parsers have produced no items.
        if (parsed.Count == 0)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { ["DataBase64"] = new[] { "PDF'ten ürün çıkarılamadı. Menüde ad ve fiyat yazılı olmalı. PDF taranmış bir görüntüyse (metin katmanı yoksa) içe aktarılamaz; metin içeren bir PDF deneyin." } });
        }

        // The store keeps the whole parsed list, image bytes included. The response only carries a
        // HasImage flag, and the client fetches each image separately through
        // GetMenuPdfImportImageAsync.
        var previewId = store.Set(businessId, parsed);
        // Index is the item's position in the parsed list. Both the image endpoint and the commit
        // look items up by this same position.
        var candidates = parsed.Select((item, index) => new MenuPdfImportCandidate(
            Index: index,
            Category: item.Category,
            Name: item.Name,
            PriceKurus: item.PriceKurus,
            Description: item.Description,
            HasImage: item.ImageBytes is { Length: > 0 })).ToList();

        return Results.Ok(new MenuPdfImportPreviewResponse(
            PreviewId: previewId,
            TotalCount: candidates.Count,
            WithImageCount: candidates.Count(c => c.HasImage),
            Items: candidates));
    }

    /// <summary>
    /// The stored entry is looked up by both preview id and business id, so another business's
    /// preview id answers 404. An index out of range, or an item with no image bytes, also gives
    /// 404. A blank content type is served as image/jpeg.
    /// </summary>
    private static IResult GetMenuPdfImportImageAsync(
        Guid businessId, Guid previewId, int index, MenuPdfImportStore store)
    {
        var entry = store.Get(previewId, businessId);
        if (entry is null || index < 0 || index >= entry.Count) return Results.NotFound();

        var item = entry[index];
        if (item.ImageBytes is not { Length: > 0 }) return Results.NotFound();
        return Results.File(item.ImageBytes, string.IsNullOrWhiteSpace(item.ImageContentType) ? "image/jpeg" : item.ImageContentType);
    }

    private static async Task<IResult> CommitMenuPdfImportAsync(
        Guid businessId, MenuPdfImportCommitRequest request, HttpContext context,
        AlbetroDbContext db, SessionAuthService auth, MenuPdfImportStore store,
        CancellationToken cancellationToken)
    {
        var forbidden = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (forbidden is not null) return forbidden;

        // An empty command id is rejected before the replay lookup, because replay depends on
        // matching the id.
        if (request.CommandId == Guid.Empty) return MissingCommandId();
        // A repeated command answers with the counts its first run stored, without importing again.
        var replay = await db.AuditEvents.AsNoTracking()
            .Where(x => x.CommandId == request.CommandId && x.EventType == "catalog.pdf_imported")
            .Select(x => x.DataJson)
            .SingleOrDefaultAsync(cancellationToken);
        if (replay is not null)
            return Results.Ok(JsonSerializer.Deserialize<MenuPdfImportCommitResponse>(replay));

        // The entry may be missing because it expired, or because an earlier commit removed it.
        // Since the replay check above runs first, a repeated commit still succeeds after that
        // removal.
        var entry = store.Get(request.PreviewId, businessId);
        if (entry is null)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]>
                { [nameof(request.PreviewId)] = new[] { "Önizleme süresi doldu; PDF'i yeniden seçin." } });
        }

        // An empty or missing item list imports every parsed item as parsed. Indexes out of range
        // are dropped silently rather than rejected.
        IEnumerable<MenuPdfImportCommitItem> selection = request.Items is { Count: > 0 }
            ? request.Items
            : entry.Select((item, index) => new MenuPdfImportCommitItem(index, item.Category ?? string.Empty, item.Name, item.PriceKurus, item.Description));
        var selected = selection.Where(x => x.Index >= 0 && x.Index < entry.Count).ToList();
        // When every selected index is out of range, nothing is written and no audit is recorded.
        if (selected.Count == 0) return Results.NoContent();

        // Error keys use the position in the filtered selection, not item.Index. For example, if
        // the items have Index 5 and then 2, the second one is reported as items[1].
        var errors = new Dictionary<string, string[]>();
        for (var i = 0; i < selected.Count; i++)
        {
            // Names are checked after trimming, so a whitespace-only name fails, and so does a
            // name whose trimmed length is 161.
            if (string.IsNullOrWhiteSpace(selected[i].Name) || selected[i].Name.Trim().Length > 160)
                errors[$"items[{i}].name"] = new[] { "Ad 1-160 karakter olmalıdır." };
            if (selected[i].PriceKurus < 0)
                errors[$"items[{i}].priceKurus"] = new[] { "Satış fiyatı negatif olamaz." };
            // A null category name passes this check and is later mapped to "Menü".
            if ((selected[i].CategoryName?.Trim().Length ?? 0) > 100)
                errors[$"items[{i}].categoryName"] = new[] { "Kategori adı en çok 100 karakter olabilir." };
        }
        // Every item is validated before any change is made, so a single bad item rejects the
        // whole commit.
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Categories are matched by their NameUniqueness key, so "TATLILAR" lands in "Tatlılar". A
        // blank category name goes to "Menü".
        var categories = await db.ProductCategories.Where(x => x.BusinessId == businessId).ToListAsync(cancellationToken);
        // New categories are appended after the existing ones. With existing sort orders 1 and 4,
        // the first new category gets 5 and the next gets 6. With no categories at all, numbering
        // starts at 1.
        var nextCategorySort = categories.Count == 0 ? 1 : categories.Max(x => x.SortOrder) + 1;
        var created = 0; var withImage = 0; var createdCategories = 0;
        // Only the first new product in a category asks AppendedProductSortOrderAsync for its sort
        // order. Later new products in the same commit count up from the cached value, so they do
        // not all receive the same number.
        var nextSortByCategory = new Dictionary<Guid, int>();

        foreach (var item in selected)
        {
            var categoryName = string.IsNullOrWhiteSpace(item.CategoryName) ? "Menü" : item.CategoryName.Trim();
            // Categories created earlier in this loop are added to the list, so a later item with
            // the same key reuses them instead of creating a second one.
            var category = categories.FirstOrDefault(x => NameUniqueness.Key(x.Name) == NameUniqueness.Key(categoryName));
            if (category is null)
            {
                category = new ProductCategory { BusinessId = businessId, Name = categoryName, SortOrder = nextCategorySort++ };
                db.ProductCategories.Add(category);
                categories.Add(category);
                createdCategories++;
            }
            // An inactive category that receives imported products is shown again.
            category.IsActive = true;

            var parsed = entry[item.Index];
            // An image is taken only when the item asks for it and the parsed item has bytes.
            // Otherwise it stays null, and an existing product keeps its current image.
            var image = item.IncludeImage && parsed.ImageBytes is { Length: > 0 } ? parsed.ImageBytes : null;
            var name = item.Name.Trim();
            var nameKey = NameUniqueness.Key(name);
            // The oldest product with the same category and name key is updated instead of creating
            // a duplicate.
            var existing = db.Products.Local.FirstOrDefault(x => x.BusinessId == businessId && x.CategoryId == category.Id && NameUniqueness.Key(x.Name) == nameKey)
                ?? (await db.Products.Where(x => x.BusinessId == businessId && x.CategoryId == category.Id).OrderBy(x => x.CreatedAt)
                    .ToListAsync(cancellationToken)).FirstOrDefault(x => NameUniqueness.Key(x.Name) == nameKey);
            if (existing is null)
            {
                if (!nextSortByCategory.TryGetValue(category.Id, out var sortOrder))
                    sortOrder = await AppendedProductSortOrderAsync(db, businessId, category.Id, cancellationToken: cancellationToken);
                // If AppendedProductSortOrderAsync returns 7, this product gets 7 and the next new
                // product in the same category gets 8.
                nextSortByCategory[category.Id] = sortOrder + 1;
                // New products are created active with TaxRateBasisPoints 1000. Their image
                // content type falls back to image/jpeg when the parser gave none.
                existing = new Product { BusinessId = businessId, CategoryId = category.Id, SortOrder = sortOrder, Name = name, PriceKurus = item.PriceKurus, TaxRateBasisPoints = 1000, Description = ImportedDescription(item.Description), ImageBytes = image, ImageContentType = image is null ? null : parsed.ImageContentType ?? "image/jpeg", ImageUpdatedAt = image is null ? null : DateTimeOffset.UtcNow, IsActive = true };
                db.Products.Add(existing);
                created++;
            }
            else
            {
                // An update overwrites the price and description and reactivates the product. The
                // stored name, category and tax rate are left as they were.
                existing.PriceKurus = item.PriceKurus;
                existing.Description = ImportedDescription(item.Description);
                existing.IsActive = true;
                if (image is not null)
                {
                    existing.ImageBytes = image;
                    existing.ImageContentType = parsed.ImageContentType ?? "image/jpeg";
                    existing.ImageUpdatedAt = DateTimeOffset.UtcNow;
                }
            }
            // The count includes both created and updated products that received an image.
            if (image is not null) withImage++;
        }

        var response = new MenuPdfImportCommitResponse(created, withImage, createdCategories);
        // The audit record is added before the single SaveChangesAsync, so categories, products
        // and the audit are saved together. The response passed here is what the replay lookup
        // deserializes from DataJson for a repeated command id.
        AddAudit(db, businessId, request.CommandId, "catalog.pdf_imported", "Business", businessId, response);
        await db.SaveChangesAsync(cancellationToken);
        // The preview is removed only after the save succeeds, so a failed save leaves it
        // available for another commit.
        store.Remove(request.PreviewId);
        return Results.Ok(response);
    }

    /// <summary>
    /// Only active service points are loaded. Areas are sorted by SortOrder then Name, and points
    /// by SortOrder then Name.
    /// </summary>
    private static async Task<IResult> GetServiceAreasAsync(
        Guid businessId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var areas = await db.ServiceAreas.AsNoTracking().Where(x => x.BusinessId == businessId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync(cancellationToken);
        // Grouping by AreaId means an area with no active points gets an empty sequence from the
        // lookup rather than an error.
        var points = (await db.ServicePoints.AsNoTracking().Where(x => x.BusinessId == businessId && x.IsActive)
            .ToListAsync(cancellationToken)).ToLookup(x => x.AreaId);
        return Results.Ok(areas
            .Select(x => new AreaResponse(x.Id, x.Name, x.SortOrder, x.IsActive, points[x.Id].OrderBy(y => y.SortOrder).ThenBy(y => y.Name)
                .Select(ToServicePointResponse).ToList())).ToList());
    }

    // Kapanış toplamına yalnızca başarılı ya da iptali beklenen ödemeler yazılır;
    // bir iptal kaydıyla geri alınmış ödemeler toplamdan düşülür.
    private static long SucceededPaymentTotal(IEnumerable<Payment> payments)
    {
        // Materializing once lets ReversedPaymentIds and the sum below enumerate the same list,
        // instead of running a lazy sequence twice.
        var all = payments as IReadOnlyCollection<Payment> ?? payments.ToList();
        var reversedPaymentIds = ReversedPaymentIds(all);
        // Example: payment A for 5000 is Succeeded. Record B is Reversed, carries the reversal
        // error code, and has ReversalOfPaymentId = A. A is excluded, and B is not summed because
        // of its status, so the total is 0. A ReversalPending payment is still counted until such
        // a record exists.
        return all.Where(x => x.Status is PaymentStatus.Succeeded or PaymentStatus.ReversalPending)
            .Where(x => !reversedPaymentIds.Contains(x.Id))
            .Sum(x => x.AmountKurus);
    }

    /// <summary>
    /// All three conditions must hold. A Reversed payment that lacks ReversalOfPaymentId or has a
    /// different error code excludes nothing.
    /// </summary>
    private static HashSet<Guid> ReversedPaymentIds(IEnumerable<Payment> payments) =>
        payments
            .Where(x => x.Status == PaymentStatus.Reversed && x.ErrorCode == ReversalPairing.ReversalErrorCode && x.ReversalOfPaymentId is not null)
            .Select(x => x.ReversalOfPaymentId!.Value)
            .ToHashSet();

    private static async Task<IResult> CreateAreaAsync(Guid businessId, CreateAreaRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var forbidden = await RequireManagerIfConfiguredAsync(businessId, context, db, auth, cancellationToken);
        if (forbidden is not null) return forbidden;
        // The name is limited to 100 characters and checked together with the command id before
        // any database read.
        var errors = ValidateCommandAndName(request.CommandId, request.Name, 100);
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Tekrar deneme: aynı komut geldiyse oluşan alan, ek kayıt olmadan döndürülür.
        var replayId = await FindAuditEntityAsync(db, request.CommandId, "service_area.created", cancellationToken);
        // A replayed command answers 200 with an empty point list, not the 201 that a new area
        // gets.
        if (replayId is { } existing)
        {
            var replay = await db.ServiceAreas.AsNoTracking().SingleAsync(x => x.Id == existing, cancellationToken);
            return Results.Ok(new AreaResponse(replay.Id, replay.Name, replay.SortOrder, replay.IsActive, Array.Empty<ServicePointResponse>()));
        }

        if (!await BusinessExistsAsync(businessId, db, cancellationToken)) return Results.NotFound();
        var areaName = request.Name.Trim();
        var nameConflict = await AreaNameTakenAsync(db, businessId, areaName, null, cancellationToken);
        if (nameConflict is not null) return nameConflict;
        // A SortOrder of 0 means "append". With existing sort orders 1, 2 and 5 the new area gets
        // 6, and with no areas it gets 1. Any non-zero value is used exactly as sent.
        var sort = request.SortOrder != 0
            ? request.SortOrder
            : (await db.ServiceAreas.Where(x => x.BusinessId == businessId).MaxAsync(x => (int?)x.SortOrder, cancellationToken) ?? 0) + 1;
        var area = new ServiceArea { BusinessId = businessId, Name = areaName, SortOrder = sort };
        db.ServiceAreas.Add(area);
        AddAudit(db, businessId, request.CommandId, "service_area.created", "ServiceArea", area.Id, new { area.Name, area.SortOrder });
        try
        {
            var concurrentId = await SaveSetupCommandAsync(db, request.CommandId, "service_area.created", cancellationToken);
            if (concurrentId is { } other)
            {
                // Aynı komutla eşzamanlı çalışan diğer istek bitti — onun kaydını döndürmek yeterli.
                var ack = await db.ServiceAreas.AsNoTracking().SingleAsync(x => x.Id == other, cancellationToken);
                return Results.Ok(new AreaResponse(ack.Id, ack.Name, ack.SortOrder, ack.IsActive, Array.Empty<ServicePointResponse>()));
            }
        }
        catch (DbUpdateException exception) when (IsUniqueViolationOn(exception, AreaNameIndex))
        {
            // This covers a race where another request saved the same name after the
            // AreaNameTakenAsync pre-check passed.
            return NameTaken("alan", true);
        }

        // The new area is returned with an empty point list, since it has no points yet.
        return Results.Created($"/api/v1/businesses/{businessId}/service-areas", new AreaResponse(area.Id, area.Name, area.SortOrder, area.IsActive, Array.Empty<ServicePointResponse>()));
    }
}
