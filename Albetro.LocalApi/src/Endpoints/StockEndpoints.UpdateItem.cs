/*
 * Updates one stock item of a business after authorizing the caller. The item is loaded only if it
 * belongs to that business and is not deleted. The trimmed fields are validated, deactivation is
 * refused while active products' recipes use the item, and name and unit are checked for clashes.
 * The changes and an audit event are then saved together, and the response is either 404, a
 * validation problem, a conflict or the updated item.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    public static async Task<Microsoft.AspNetCore.Http.IResult> UpdateAsync(
        Guid itemId, Guid businessId, UpdateStockItemRequest request, AlbetroDbContext db,
        SessionAuthService auth, CancellationToken cancellationToken, HttpContext context)
    {
        // The principal is only used further down, after a non-null failure has already returned.
        var (principal, failure) = await AuthorizeAsync(context, businessId, db, auth, cancellationToken);
        if (failure is not null)
        {
            return failure;
        }

        // Matching businessId as well as itemId makes an item of another business, or a deleted
        // one, answer 404 just like a missing id.
        var item = await db.StockItems
            .SingleOrDefaultAsync(x => x.Id == itemId && x.BusinessId == businessId && !x.IsDeleted, cancellationToken);
        if (item is null)
        {
            return Results.NotFound();
        }

        // A null name or unit becomes an empty string, so "  " trims to "" and fails the length-0
        // check below.
        var name = request.Name?.Trim() ?? "";
        var unit = request.Unit?.Trim() ?? "";
        var errors = new Dictionary<string, string[]>();
        // The pattern rejects both empty and over-long values, giving the allowed range 1..160.
        if (name.Length is > 160 or 0)
        {
            errors["Name"] = ["Malzeme adı 1-160 karakter olmalıdır."];
        }

        if (unit.Length is > 24 or 0)
        {
            errors["Unit"] = ["Birim 1-24 karakter olmalıdır."];
        }

        if (request.MinQuantity is < 0)
        {
            errors["MinQuantity"] = ["Eşik negatif olamaz."];
        }

        if (request.CostKurus < 0)
        {
            errors["CostKurus"] = ["Maliyet negatif olamaz."];
        }

        // Every field is checked before this return, so the client gets all errors at once.
        if (errors.Count > 0)
        {
            return Results.ValidationProblem(errors);
        }

        // Pasife alınan malzemenin etkin bir ürünün reçetesinde kullanılmadığı garanti edilmeli.
        if (item.IsActive && !request.IsActive)
        {
            // Fetches up to 4 distinct names of active products whose recipes use this item,
            // sorted by name. The message shows 3 and uses the fourth only to know there are more:
            // with 5 such products it lists 3 plus " ve başkaları", and with exactly 3 it lists
            // them with no suffix.
            var usedIn = await db.RecipeLines.AsNoTracking()
                .Join(db.Products.AsNoTracking(), line => line.ProductId, product => product.Id, (line, product) => new { line, product })
                .Where(j => j.line.BusinessId == businessId && j.line.StockItemId == item.Id && j.product.IsActive)
                .Select(j => j.product.Name).Distinct().OrderBy(name => name).Take(4)
                .ToListAsync(cancellationToken);
            if (usedIn.Count > 0)
            {
                return Results.Conflict(new
                {
                    error = $"{item.Name} etkin ürünlerin reçetesinde kullanılıyor ({string.Join(", ", usedIn.Take(3))}{(usedIn.Count > 3 ? " ve başkaları" : "")}). Önce reçeteden çıkarın ya da ürünü pasifleştirin.",
                });
            }
        }

        var nameChanged = name != item.Name || unit != item.Unit;
        // The clash check runs when the name or unit changes, or when an inactive item is being
        // reactivated.
        if (nameChanged || (request.IsActive && !item.IsActive))
        {
            var conflict = await NameAndUnitTakenAsync(db, businessId, name, unit, exceptId: item.Id, nameChanged, cancellationToken);
            if (conflict is not null)
            {
                return conflict;
            }
        }

        // Old values are captured before the item is changed so the audit data can report what
        // changed.
        var before = (item.Name, item.Unit, item.MinQuantity, item.CostKurus, item.IsActive);

        item.Name = name;
        item.Unit = unit;
        item.MinQuantity = request.MinQuantity;
        item.CostKurus = request.CostKurus;
        item.IsActive = request.IsActive;
        item.UpdatedAt = DateTimeOffset.UtcNow;
        // Web users are recorded by display label and other users by user id. In the audit data,
        // each old* or *Changed field is null or false when that value is unchanged. For example,
        // MinQuantity 5→3 stores oldMinQuantity 5, and isActiveChanged holds the previous
        // IsActive.
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = principal!.IsWebUser ? null : principal.UserId,
            ActorLabel = principal.IsWebUser ? principal.DisplayName : null,
            CommandId = Guid.CreateVersion7(),
            EventType = "stock.item_updated",
            EntityType = nameof(StockItem),
            EntityId = item.Id,
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                item.Name, item.Unit, item.MinQuantity, item.CostKurus, item.IsActive,
                oldName = before.Name != item.Name ? before.Name : null,
                oldUnit = before.Unit != item.Unit ? before.Unit : null,
                minQuantityChanged = before.MinQuantity != item.MinQuantity,
                oldMinQuantity = before.MinQuantity == item.MinQuantity ? (decimal?)null : before.MinQuantity,
                costChanged = before.CostKurus != item.CostKurus,
                isActiveChanged = before.IsActive == item.IsActive ? (bool?)null : before.IsActive,
            }),
            OccurredAt = item.UpdatedAt,
        });
        // The item update and the audit event are persisted by the same SaveChangesAsync call.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(ToResponse(item));
    }
}
