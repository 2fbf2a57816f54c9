/*
 * Registers the HTTP API for one business's cafe operations: reading and editing the catalog,
 * product images, menu import from a PDF, service areas and service points, and checks with their
 * orders, printing, bill requests and guest counts. Every route hangs off one group whose path
 * carries the business id, so each handler receives that id as a route value. The method returns
 * the same builder it was given, so the call can be chained.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using Npgsql;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    /// <summary>
    /// Turkish user-facing message saying a category's active products must be deactivated or moved
    /// to another category before the category itself can be deactivated.
    /// </summary>
    private const string CategoryHasActiveProductsMessage = "Kategori pasifleştirilmeden önce içindeki etkin ürünleri pasifleştirin ya da başka kategoriye taşıyın.";
    /// <summary>
    /// Same rule for areas: active service points must be deactivated or moved to another area
    /// before the area is deactivated.
    /// </summary>
    private const string AreaHasActivePointsMessage = "Alan pasifleştirilmeden önce içindeki etkin servis noktalarını pasifleştirin ya da başka alana taşıyın.";
    /// <summary>
    /// Internal, so other types in this assembly can read these limits and keys as well as this
    /// class.
    /// </summary>
    internal const int MaxBulkPriceItems = 500;
    internal const string PricesChangedError = "prices_changed";
    internal const int RecentChecksPageSize = 50;
    internal const string KitchenPlaceNoteKey = "Albetro.KitchenPlaceNote";
    private const string CategoryNameIndex = "IX_product_categories_BusinessId_Name";
    private const string AreaNameIndex = "IX_service_areas_BusinessId_Name";
    internal const int ProductDescriptionMaxLength = 300;

    public static IEndpointRouteBuilder MapCafeEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid constraint makes a request with a non-GUID business segment fail to match any
        // route here, rather than reach a handler with a bad id.
        var scoped = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        scoped.MapGet("/catalog", GetCatalogAsync);
        scoped.MapPost("/categories", CreateCategoryAsync);
        // The literal segment "order" cannot satisfy the guid constraint on the next route, so
        // these two PUT paths never compete.
        scoped.MapPut("/categories/order", ReorderCategoriesAsync);
        scoped.MapPut("/categories/{categoryId:guid}", UpdateCategoryAsync);
        scoped.MapPut("/categories/{categoryId:guid}/product-order", ReorderCategoryProductsAsync);
        scoped.MapDelete("/categories/{categoryId:guid}", ArchiveCategoryAsync);
        scoped.MapPost("/products", CreateProductAsync);
        scoped.MapPut("/products/{productId:guid}", UpdateProductAsync);
        scoped.MapPost("/products/prices", UpdateProductPricesAsync);
        scoped.MapDelete("/products/{productId:guid}", ArchiveProductAsync);
        scoped.MapPut("/products/{productId:guid}/options", ReplaceProductOptionsAsync);
        scoped.MapGet("/products/{productId:guid}/image", GetProductImageAsync);
        scoped.MapPut("/products/{productId:guid}/image", SetProductImageAsync);
        scoped.MapDelete("/products/{productId:guid}/image", DeleteProductImageAsync);
        scoped.MapPost("/catalog/import/pdf/preview", PreviewMenuPdfImportAsync);
        // Both the preview id and the image index are constrained, so a non-integer index does not
        // match this route.
        scoped.MapGet("/catalog/import/pdf/preview/{previewId:guid}/image/{index:int}", GetMenuPdfImportImageAsync);
        scoped.MapPost("/catalog/import/pdf/commit", CommitMenuPdfImportAsync);
        scoped.MapGet("/service-areas", GetServiceAreasAsync);
        scoped.MapPost("/service-areas", CreateAreaAsync);
        scoped.MapPut("/service-areas/order", ReorderAreasAsync);
        scoped.MapPut("/service-areas/{areaId:guid}", UpdateAreaAsync);
        scoped.MapPut("/service-areas/{areaId:guid}/point-order", ReorderAreaServicePointsAsync);
        scoped.MapDelete("/service-areas/{areaId:guid}", ArchiveAreaAsync);
        scoped.MapPost("/service-points", CreateServicePointAsync);
        scoped.MapPut("/service-points/{servicePointId:guid}", UpdateServicePointAsync);
        scoped.MapDelete("/service-points/{servicePointId:guid}", ArchiveServicePointAsync);
        scoped.MapPost("/service-points/{servicePointId:guid}/open-check", OpenCheckAsync);
        scoped.MapPost("/checks/open-direct", OpenDirectCheckAsync);
        scoped.MapGet("/checks/open-named", GetOpenNamedChecksAsync);
        scoped.MapGet("/checks/recent", GetRecentChecksAsync);
        // Lookup by a long check number sits beside lookup by GUID; the extra "number" segment
        // keeps the two paths apart.
        scoped.MapGet("/checks/number/{number:long}", GetCheckByNumberAsync);
        scoped.MapGet("/checks/{checkId:guid}", GetCheckEndpointAsync);
        scoped.MapPost("/checks/{checkId:guid}/orders", SubmitOrderAsync);
        scoped.MapPost("/checks/{checkId:guid}/print", PrintCheckAsync);
        scoped.MapPost("/checks/{checkId:guid}/bill-request", RequestBillAsync);
        // "bill-requests" is not a GUID, so this GET is not captured by the single-check route
        // above.
        scoped.MapGet("/checks/bill-requests", GetBillRequestsAsync);
        scoped.MapPut("/checks/{checkId:guid}/guest-count", SetGuestCountAsync);
        return routes;
    }
}
