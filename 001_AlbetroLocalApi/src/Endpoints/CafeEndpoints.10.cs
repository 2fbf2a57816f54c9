using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Middleware;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Options;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    public static async Task<IResult> GetProductImageAsync(
        Guid productId,
        Guid businessId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var product = await db.Products
            .AsNoTracking()
            .Where(x => x.Id == productId && x.BusinessId == businessId)
            .Select(x => new { x.ImageBytes, x.ImageContentType, x.ImageUpdatedAt })
            .SingleOrDefaultAsync(cancellationToken);

        // A missing product, a product from another business and an empty image all return 404
        // alike.
        if (product?.ImageBytes is not { Length: > 0 })
            return Results.NotFound();

        return Results.File(
            product.ImageBytes,
            string.IsNullOrWhiteSpace(product.ImageContentType) ? "image/jpeg" : product.ImageContentType,
            lastModified: product.ImageUpdatedAt);
    }

    public static async Task<IResult> OpenCheckAsync(OpenCheckRequest request, Guid servicePointId, Guid businessId, LicenseService licenses, SessionAuthService auth, AlbetroDbContext db, HttpContext context, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ApiBusinessException("invalid_request", "Müşteri adı zorunlu.", StatusCodes.Status400BadRequest);

        var check = new SalesCheck
        {
            BusinessId = businessId,
            ServicePointId = servicePointId,
            CustomerName = request.CustomerName.Trim()
        };

        // The check is saved before the session is resolved, so a session failure after this point
        // still leaves the check stored.
        db.SalesChecks.Add(check);
        await db.SaveChangesAsync(cancellationToken);

        var response = await LoadCheckResponse(check.Id, businessId, db, cancellationToken);
        var principal = CurrentPrincipal(context)!;
        var session = await auth.RequireSessionAsync(context.MachineId(), principal.UserId, cancellationToken);
        // An admin session skips the database lookup. Other users can close when they are an
        // active admin in the user table or hold a close-sales permission.
        var closable = session.RoleName == LocalUserRole.Admin || await UserCanCloseAsync(session.UserId, db, cancellationToken);
        return Results.Ok(new OpenCheckResponse
        {
            Check = response,
            CurrentRegisterClientId = principal.RegisterClientId,
            CurrentMachineId = principal.MachineId,
            CurrentUserCanClose = closable
        });
    }

    private static async Task<bool> UserCanCloseAsync(Guid userId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var isAdmin = await db.LocalUsers.AsNoTracking().AnyAsync(x => x.Id == userId && x.Role == LocalUserRole.Admin && x.IsActive, cancellationToken);
        if (isAdmin) return true;
        return await db.Permissions.AsNoTracking().AnyAsync(x => x.UserId == userId && x.SalesClose, cancellationToken);
    }

    public static async Task<IResult> OpenDirectCheckAsync(
        OpenDirectCheckRequest request,
        Guid businessId,
        LicenseService licenses,
        SessionAuthService auth,
        AlbetroDbContext db,
        HttpContext context,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ApiBusinessException("invalid_request", "Müşteri adı zorunlu.", StatusCodes.Status400BadRequest);

        var cloudFlowEnabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.CloudFlowEnabled)
            .FirstOrDefaultAsync(cancellationToken);

        // With cloud flow on, the cloud licence gates the sale. Otherwise the count of registered
        // clients not yet deregistered is checked against the licensed screen capacity. A missing
        // settings row counts as cloud flow off.
        if (cloudFlowEnabled)
        {
            await licenses.EnsureCloudFlowAccessAsync(businessId, cancellationToken);
        }
        else
        {
            var seatsUsed = await db.RegisterClients.CountAsync(
                x => x.BusinessId == businessId && x.DeregisterAt == null,
                cancellationToken);
            await licenses.EnsureScreenCapacityAsync(businessId, seatsUsed, cancellationToken);
        }

        // The quick-sale number is one above the business's highest so far, starting at 1 when
        // none exist. The read and the insert are separate steps, so two requests at once can get
        // the same number.
        var nextTable = await db.SalesChecks.AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.QuickPaymentTableNo != null)
            .Select(x => x.QuickPaymentTableNo!.Value)
            .DefaultIfEmpty(0L)
            .MaxAsync(cancellationToken) + 1;

        var check = new SalesCheck
        {
            BusinessId = businessId,
            ServicePointId = null,
            QuickPaymentTableNo = nextTable,
            CustomerName = request.CustomerName.Trim()
        };

        db.SalesChecks.Add(check);
        await db.SaveChangesAsync(cancellationToken);

        var response = await LoadCheckResponse(check.Id, businessId, db, cancellationToken);
        var principal = CurrentPrincipal(context)!;
        var session = await auth.RequireSessionAsync(context.MachineId(), principal.UserId, cancellationToken);
        var closable = session.RoleName == LocalUserRole.Admin || await UserCanCloseAsync(session.UserId, db, cancellationToken);
        return Results.Ok(new OpenCheckResponse
        {
            Check = response,
            CurrentRegisterClientId = principal.RegisterClientId,
            CurrentMachineId = principal.MachineId,
            CurrentUserCanClose = closable
        });
    }

    private static async Task<string?> StockShortageAsync(
        Guid businessId,
        IEnumerable<Product> products,
        IEnumerable<(Guid ProductId, decimal Quantity)> items,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var blocked = products.Where(x => x.BlockWhenOutOfStock).ToDictionary(x => x.Id);
        // Returns null when nothing needs blocking; any non-null result is the user-facing reason
        // the order was refused.
        if (blocked.Count == 0) return null;

        // Stock blocking applies only when both inventory and recipes are on; a business with no
        // settings row reads as disabled.
        var enabled = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.InventoryEnabled && x.RecipeEnabled)
            .SingleOrDefaultAsync(cancellationToken);
        if (!enabled) return null;

        var blockedIds = blocked.Keys.ToList();
        var lines = await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId && blockedIds.Contains(x.ProductId) && x.Quantity > 0)
            .ToListAsync(cancellationToken);
        if (lines.Count == 0) return null;

        var stockIds = lines.Select(x => x.StockItemId).Distinct().ToList();
        var stock = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && stockIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        // Quantities for the same product across several basket lines are summed first, so
        // splitting an order into lines cannot slip past the check.
        var quantities = items
            .Where(x => blocked.ContainsKey(x.ProductId))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        var required = new Dictionary<Guid, decimal>();
        foreach (var line in lines)
        {
            // Recipe lines pointing at deleted or missing stock items are ignored, so they never
            // block an order and never cause a lookup failure.
            if (!stock.ContainsKey(line.StockItemId)) continue;
            if (!quantities.TryGetValue(line.ProductId, out var qty)) continue;
            required[line.StockItemId] = required.GetValueOrDefault(line.StockItemId) + line.Quantity * qty;
        }

        // Demand is compared per stock item, summed across every blocked product that uses it. For
        // example, two products each needing 0.2 of one item, ordered 3 and 2 times, require 1.0;
        // with 0.8 on hand the item is short.
        var shortIds = required.Where(x => x.Value > stock[x.Key].Quantity).Select(x => x.Key).ToHashSet();
        if (shortIds.Count == 0) return null;

        // Names only the ordered products that consume a short item, sorted so the message is
        // stable between calls.
        var products2 = lines
            .Where(x => shortIds.Contains(x.StockItemId) && quantities.ContainsKey(x.ProductId))
            .Select(x => blocked[x.ProductId].Name)
            .Distinct().Order(StringComparer.CurrentCulture);
        var stocks = shortIds.Select(x => stock[x].Name).Order(StringComparer.CurrentCulture);
        return $"Sipariş gönderilmedi: {string.Join(", ", products2)} için stok yetmiyor " +
               $"({string.Join(", ", stocks)}). Bu ürünler stok bitince satılmıyor; sepetten " +
               "çıkarıp ya da azaltıp yeniden gönderin.";
    }

    private static async Task<Dictionary<Guid, string>> GetUserNamesAsync(IEnumerable<SalesCheck> checks, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Checks with no opener are skipped. An empty id list returns without a query.
        var ids = checks.Select(x => x.OpenedByUserId).Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, string>();
        return await db.LocalUsers.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, x => x.DisplayName, cancellationToken);
    }
}
