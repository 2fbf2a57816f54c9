/*
 * Helpers for the cafe endpoints: they build per-product option group responses from the database,
 * turn stored selected-option JSON into printable summaries, clean up and length-check product
 * descriptions, and work out from recipe lines and stock how many portions of each product can be
 * made. The database helpers read with no tracking. The text helpers only work on the values
 * passed to them.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    private static async Task<Dictionary<Guid, IReadOnlyList<ProductOptionGroupResponse>>> BuildOptionGroupsAsync(IReadOnlyCollection<Guid> productIds, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Every requested id gets an entry that starts empty, so callers can index the map without
        // checking, and products with no groups keep the empty list.
        var map = productIds.ToDictionary(id => id, _ => (IReadOnlyList<ProductOptionGroupResponse>)Array.Empty<ProductOptionGroupResponse>());
        if (productIds.Count == 0) return map;
        var groups = await db.ProductOptionGroups.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId))
            .ToListAsync(cancellationToken);
        var groupIds = groups.Select(x => x.Id).ToList();
        // All choices for all groups are loaded in one query and put in a lookup; indexing the
        // lookup with a group that has no choices gives an empty sequence instead of throwing.
        var choicesByGroup = (await db.ProductOptionValues.AsNoTracking()
            .Where(x => groupIds.Contains(x.GroupId))
            .ToListAsync(cancellationToken))
            .ToLookup(x => x.GroupId);
        // Groups sort by SortOrder then Name, and the choices in each group sort the same way, so
        // the order stays stable when sort orders tie.
        var groupsByProduct = groups
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ProductOptionGroupResponse>)g
                .OrderBy(x => x.SortOrder)
                .ThenBy(x => x.Name)
                .Select(x => new ProductOptionGroupResponse(x.Id, x.Name, x.IsRequired, x.MinimumSelection, x.MaximumSelection, x.SortOrder, choicesByGroup[x.Id]
                    .OrderBy(choice => choice.SortOrder)
                    .ThenBy(choice => choice.Name)
                    .Select(choice => new ProductOptionValueResponse(choice.Id, choice.Name, choice.PriceDeltaKurus, choice.SortOrder))
                    .ToList()))
                .ToList());
        foreach (var entry in groupsByProduct) map[entry.Key] = entry.Value;
        return map;
    }

    /// <summary>
    /// Options are grouped by trimmed group name in the order each group first appears, for example
    /// Size: Large, Milk: Oat, Size: Extra becomes "Size: Large, Extra; Milk: Oat". Options with a
    /// blank group name are listed with no prefix, and an empty array or JSON null gives null.
    /// </summary>
    internal static string? OptionSummary(string selectedOptionsJson)
    {
        var selected = JsonSerializer.Deserialize<List<SelectedOptionSnapshot>>(selectedOptionsJson, ReceiptSerialization.Options) ?? [];
        if (selected.Count == 0) return null;
        var grouped = new List<(string GroupName, List<string> Names)>();
        foreach (var option in selected)
        {
            var group = string.IsNullOrWhiteSpace(option.GroupName) ? "" : option.GroupName.Trim();
            var index = grouped.FindIndex(x => x.GroupName == group);
            if (index < 0) grouped.Add((group, [option.Name])); else grouped[index].Names.Add(option.Name);
        }
        return string.Join("; ", grouped.Select(x => x.GroupName.Length == 0 ? string.Join(", ", x.Names) : x.GroupName + ": " + string.Join(", ", x.Names)));
    }

    /// <summary>
    /// A bullet is added only when both parts are non-null; otherwise whichever is present is
    /// returned, or null when both are null.
    /// </summary>
    internal static string? CombineOptionAndNote(string? optionSummary, string? note) => optionSummary is null ? note : note is null ? optionSummary : optionSummary + " • " + note;

    internal static string NormalizeDescription(string value)
    {
        // CRLF is replaced before lone CR so a Windows line break becomes one newline, not two.
        var normalized = value.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ');
        // Every control character except newline is dropped, and the result is trimmed.
        return new string(normalized.Where(x => !char.IsControl(x) || x == '\n').ToArray()).Trim();
    }

    /// <summary>
    /// Text longer than ProductDescriptionMaxLength after cleanup records an error under
    /// "Description" and returns null. Whitespace-only input also returns null but adds no error.
    /// </summary>
    private static string? ProductDescription(string? value, Dictionary<string, string[]> errors)
    {
        var normalized = NormalizeDescription(value ?? string.Empty);
        if (normalized.Length > ProductDescriptionMaxLength)
        {
            errors["Description"] = new[] { "Açıklama en çok 300 karakter olabilir." };
            return null;
        }

        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static string? ImportedDescription(string? value)
    {
        var normalized = NormalizeDescription(value ?? string.Empty);
        if (normalized.Length > ProductDescriptionMaxLength)
            normalized = normalized[..ProductDescriptionMaxLength].TrimEnd();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }


    /// <summary>
    /// A null separator array splits on any whitespace, and removing empty entries collapses runs
    /// and drops leading and trailing whitespace.
    /// </summary>
    internal static string? CollapseWhitespace(string? value) => value is null ? null : string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Null or whitespace-only input gives null; anything else is trimmed and cut to at most
    /// maxLength characters.
    /// </summary>
    internal static string? NormalizeOptional(string? value, int maxLength) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];

    /// <summary>
    /// Portions maps a product to how many portions current stock allows; WithRecipe holds products
    /// that have at least one recipe line.
    /// </summary>
    internal sealed record RecipeFacts(Dictionary<Guid, int> Portions, HashSet<Guid> WithRecipe);

    internal static async Task<RecipeFacts> RecipeFactsAsync(AlbetroDbContext db, Guid businessId, IReadOnlyList<Guid> productIds, CancellationToken cancellationToken)
    {
        var products = new List<Guid>();
        // Duplicates are removed while keeping first-seen order.
        foreach (var id in productIds) if (!products.Contains(id)) products.Add(id);
        var quantities = new Dictionary<Guid, int>();
        var linked = new HashSet<Guid>();
        if (products.Count == 0) return new RecipeFacts(quantities, linked);
        var settings = await db.BusinessSettings.AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => new { x.InventoryEnabled, x.RecipeEnabled })
            .SingleOrDefaultAsync(cancellationToken);

        var allLines = await db.RecipeLines.AsNoTracking()
            .Where(x => x.BusinessId == businessId && products.Contains(x.ProductId))
            .ToListAsync(cancellationToken);
        // WithRecipe is filled before the settings check, so it is reported even when inventory or
        // recipes are off; in that case Portions stays empty.
        foreach (var line in allLines) linked.Add(line.ProductId);
        if (settings is null || !settings.InventoryEnabled || !settings.RecipeEnabled || allLines.Count == 0) return new RecipeFacts(quantities, linked);

        var stockIds = allLines.Select(x => x.StockItemId).Distinct().ToList();
        // Deleted stock items are left out here, so recipe lines that point at them are skipped
        // below.
        var stock = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && stockIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Quantity, cancellationToken);

        foreach (var group in allLines.GroupBy(x => x.ProductId))
        {
            int? maximum = null;
            foreach (var line in group)
            {
                // Lines with a non-positive quantity or a missing stock item set no limit, and a
                // product whose lines are all skipped gets no Portions entry.
                if (line.Quantity <= 0 || !stock.TryGetValue(line.StockItemId, out var available)) continue;
                // For example, 2.5 available at 0.3 per portion gives floor(8.33) = 8. The
                // smallest result over all lines, the scarcest ingredient, becomes the product's
                // portion count.
                var producible = available <= 0 ? 0 : (int)Math.Floor(available / line.Quantity);
                maximum = maximum is null ? producible : Math.Min(maximum.Value, producible);
            }
            if (maximum is not null) quantities[group.Key] = maximum.Value;
        }
        return new RecipeFacts(quantities, linked);
    }

    private sealed record SelectedOptionSnapshot(Guid Id, string GroupName, string Name, long PriceDeltaKurus);

    internal static IResult LicenseBlocked() => Results.Json(new { error = "Lisans yeni satış açmaya izin vermiyor. Açık hesapları tamamlayabilir, rapor ve yedeklerinizi kullanabilirsiniz.", code = "license_new_sales_blocked" }, statusCode: StatusCodes.Status403Forbidden);
    internal static readonly CheckStatus[] ActiveCheckStatuses = [CheckStatus.Open, CheckStatus.PaymentPending, CheckStatus.PartiallyPaid, CheckStatus.Paid];
    private static readonly System.Globalization.CultureInfo Turkce = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
