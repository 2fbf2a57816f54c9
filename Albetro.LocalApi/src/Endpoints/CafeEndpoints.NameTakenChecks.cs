/*
 * Checks whether a service-area or product-category name is already used within a business: each
 * method loads that business's names, compares their normalized keys with the requested name's
 * key, and passes the matching rows' active flags to NameUniqueness.Taken, which builds the
 * result.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Logging;
using Microsoft.AspNetCore.WebSockets;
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
    // ---- Name-uniqueness helpers ------------------------------------------
    //
    // Names are compared case-insensitively and whitespace-collapsed within
    // one business; the matching rows' active flags decide the result.
    private static async Task<IResult?> AreaNameTakenAsync(
        AlbetroDbContext db, Guid businessId, string name, Guid? exceptId = null, CancellationToken cancellationToken = default)
    {
        var normalized = NameUniqueness.Key(name);

        // Only Name and IsActive are fetched, untracked, because the key comparison runs in
        // memory, since NameUniqueness.Key is a C# method. A null exceptId excludes no row, while
        // passing an edited row's id stops a rename from matching itself.
        var existing = await db.ServiceAreas
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Id != exceptId)
            .Select(x => new { x.Name, x.IsActive })
            .ToListAsync(cancellationToken);

        // One flag per row with the same key, so an empty array means no other row uses the name.
        var matches = existing.Where(x => NameUniqueness.Key(x.Name) == normalized).Select(x => x.IsActive).ToArray();

        return NameUniqueness.Taken("alan", matches);
    }

    private static async Task<IResult?> CategoryNameTakenAsync(
        AlbetroDbContext db, Guid businessId, string name, Guid? exceptId = null, CancellationToken cancellationToken = default)
    {
        var normalized = NameUniqueness.Key(name);

        var existing = await db.ProductCategories
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId && x.Id != exceptId)
            .Select(x => new { x.Name, x.IsActive })
            .ToListAsync(cancellationToken);

        // Same in-memory matching as for areas, applied to product categories.
        var matches = existing.Where(x => NameUniqueness.Key(x.Name) == normalized).Select(x => x.IsActive).ToArray();

        return NameUniqueness.Taken("kategori", matches);
    }
}
