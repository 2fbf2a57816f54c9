using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    internal const string OpeningBalanceReason = "Açılış bakiyesi";

    internal const int MaxStockAlertItems = 100;

    internal const int MaxPurchaseListLines = 60;

    private const string ItemCreatedEvent = "stock.item_created";

    private const int MaxReasonLength = 500;

    public static IEndpointRouteBuilder MapStockEndpoints(this IEndpointRouteBuilder routes)
    {
        var item = routes.MapGroup("/api/v1/businesses/{businessId:guid}/stock-items");
        item.MapGet("", ListAsync);
        item.MapPost("", CreateAsync);
        item.MapPut("/{itemId:guid}", UpdateAsync);
        item.MapPost("/{itemId:guid}/movements", AddMovementAsync);
        item.MapGet("/{itemId:guid}/movements", ListMovementsAsync);
        item.MapPost("/purchase-list/print", PrintPurchaseListAsync);

        var recipe = routes.MapGroup("/api/v1/businesses/{businessId:guid}/products/{productId:guid}/recipe");
        recipe.MapGet("", GetRecipeAsync);
        recipe.MapPut("", UpdateRecipeAsync);

        routes.MapGet("/api/v1/businesses/{businessId:guid}/stock-report", GetStockReportAsync);
        routes.MapGet("/api/v1/businesses/{businessId:guid}/stock-alerts", GetStockAlertsAsync);
        return routes;
    }

    /// <summary>
    /// Returns at most four names, sorted, of inactive items that are not deleted and that this
    /// product's recipe uses.
    /// </summary>
    internal static Task<List<string>> PassiveRecipeIngredientsAsync(Guid businessId, Guid productId, AlbetroDbContext db, CancellationToken cancellationToken) =>
        (from line in db.RecipeLines.AsNoTracking()
         join item in db.StockItems.AsNoTracking() on line.StockItemId equals item.Id
         where line.BusinessId == businessId && line.ProductId == productId && !item.IsActive && !item.IsDeleted
         orderby item.Name
         select item.Name).Take(4).ToListAsync(cancellationToken);

    private static async Task<IResult> PrintPurchaseListAsync(Guid businessId, PrintPurchaseListRequest request, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (principal, error) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (error is not null) return error;
        var requested = request.Lines ?? [];
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["Komut kimliği zorunludur."];
        // Rejects an empty list, more than MaxPurchaseListLines lines, and any stock item listed
        // twice; duplicates would also break the id-count check further down.
        if (requested.Count is > MaxPurchaseListLines or 0 || requested.Select(x => x.StockItemId).Distinct().Count() != requested.Count)
            errors["Lines"] = [$"Listede 1-{MaxPurchaseListLines} malzeme olur; her malzeme bir kez."];
        if (requested.Any(x => x.Quantity is <= 0 or > 1_000_000))
            errors["Quantity"] = ["Miktar sıfırdan büyük olmalıdır."];
        if (errors.Count > 0) return TypedResults.ValidationProblem(errors);

        // A repeated CommandId returns the job already stored for it instead of queuing a second
        // print, so a retried command never prints twice. The lookup is scoped to the business as
        // well as the key.
        var existing = await db.PrintJobs.AsNoTracking().SingleOrDefaultAsync(
            x => x.IdempotencyKey == request.CommandId && x.BusinessId == businessId, cancellationToken);
        if (existing != null) return Results.Ok(PrinterEndpoints.ToPrintJobResponse(existing));

        var ids = requested.Select(x => x.StockItemId).ToList();
        var items = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);
        // Requested ids are distinct (checked above), so a shorter dictionary means some item was
        // deleted or belongs to another business; the whole list is refused rather than printing a
        // partial one.
        if (items.Count != ids.Count)
            return TypedResults.Conflict(new { message = "Malzemeler bu arada değişti; Alınacaklar'ı yeniden açın." });
        var assignment = await db.PrinterRoleAssignments.AsNoTracking().SingleOrDefaultAsync(
            x => x.BusinessId == businessId && x.Role == PrinterRole.Check, cancellationToken);
        if (assignment == null) return TypedResults.Conflict(new { message = "Adisyon yazıcısı seçilmemiş; Yazıcılar ekranından Adisyon yazıcısını seçin." });
        var business = await db.Businesses.Where(x => x.Id == businessId).Select(x => x.Name).SingleAsync(cancellationToken);
        // The purchase list rides on a TestPage job and is sent to the printer assigned the Check
        // role; lines keep the order of the request.
        var payload = new ReceiptPayload(PrintJobType.TestPage, business, "", 0, null, DateTimeOffset.UtcNow, [], 0, false, null, null, null, 0, 0, 0, 0, 0, null, null, false,
            "ALINACAKLAR", requested.Select(x => PurchaseLine(items[x.StockItemId], x.Quantity)).ToList(), false, 0, 0);
        var job = new PrintJob
        {
            BusinessId = businessId,
            PrinterId = assignment.PrinterId,
            Type = PrintJobType.TestPage,
            Status = PrintJobStatus.Queued,
            IdempotencyKey = request.CommandId,
            PayloadJson = System.Text.Json.JsonSerializer.Serialize(payload, ReceiptSerialization.Options)
        };
        db.PrintJobs.Add(job);
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(PrinterEndpoints.ToPrintJobResponse(job));
    }

    internal static string PurchaseLine(StockItem item, decimal? quantity)
    {
        // A negative stock level gets its own wording, so a count that fell below zero is not
        // shown as simply "bitti".
        var state = item.Quantity < 0 ? "eksiye düştü, sayımı gözden geçirin" :
            item.Quantity == 0 ? "bitti" : $"elde {FormatPurchaseQuantity(item.Quantity)} {item.Unit}";
        // With no quantity only the stock state is printed, for example "Un: bitti"; with 2.5 it
        // becomes "Un: 2,5 kg (bitti)".
        return quantity is null ? $"{item.Name}: {state}" : $"{item.Name}: {FormatPurchaseQuantity(quantity.Value)} {item.Unit} ({state})";
    }

    /// <summary>
    /// Shows up to three decimals with the Turkish comma and drops trailing zeros, so 2.500 prints
    /// as "2,5" and 3 as "3".
    /// </summary>
    private static string FormatPurchaseQuantity(decimal value) => value.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));

    internal static async Task<(SessionPrincipal? Principal, IResult? Error)> AuthorizeAsync(HttpContext context, Guid businessId, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        // Checks run in a fixed order: missing session gives 401, a disabled module gives 409, and
        // missing Management permission gives 403.
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        if (principal is null) return (null, TypedResults.Json(new { message = "Oturum gerekli." }, statusCode: 401));

        var inventoryEnabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.InventoryEnabled)
            .SingleOrDefaultAsync(cancellationToken);
        // A business with no settings row reads as false here, so the module counts as disabled
        // and the request is refused with 409.
        if (!inventoryEnabled) return (null, TypedResults.Json(new { code = "inventory_disabled", message = "Stok modülü kapalı." }, statusCode: 409));
        if (!await PermissionGate.AllowsAsync(db, businessId, principal, Permission.Management, cancellationToken))
            return (null, TypedResults.Json(new { message = "Stok yönetimi için yönetim yetkisi gerekir." }, statusCode: 403));
        return (principal, null);
    }

    /// <summary>
    /// Inactive items are never low. An active item is low at zero or below, or at or under its
    /// MinQuantity when one is set.
    /// </summary>
    private static bool IsLow(StockItem item) => item.IsActive && (item.Quantity <= 0 || item.MinQuantity is { } min && item.Quantity <= min);

    private static StockItemResponse ToResponse(StockItem item) => new(
        item.Id, item.Name, item.Unit, item.Quantity, item.MinQuantity, item.CostKurus, IsLow(item), item.IsActive, item.UpdatedAt);

    private static async Task<IResult> ListAsync(Guid businessId, HttpContext context, AlbetroDbContext db, SessionAuthService auth, CancellationToken cancellationToken)
    {
        var (principal, error) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (error is not null) return error;
        // Deleted items are left out of the list, while inactive ones stay in it.
        var items = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .ToListAsync(cancellationToken);
        return Results.Ok(items.Select(ToResponse).ToList());
    }
}
