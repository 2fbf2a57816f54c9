/*
 * Checks whether another non-deleted stock item of the same business already has the same name and
 * unit, comparing both through NameUniqueness.Key, and returns a Conflict result when one does, or
 * null when the pair is free.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;

namespace Albetro.LocalApi.Endpoints;

public static partial class StockEndpoints
{
    private static async Task<Microsoft.AspNetCore.Http.IResult?> NameAndUnitTakenAsync(
        AlbetroDbContext db,
        Guid businessId,
        string name,
        string unit,
        Guid? exceptId,
        bool newName,
        CancellationToken cancellationToken)
    {
        var nameKey = NameUniqueness.Key(name);
        var unitKey = NameUniqueness.Key(unit);
        // A null exceptId leaves every item in, while an edited item's own row is left out by its
        // id.
        var others = await db.StockItems.AsNoTracking()
            .Where(x => x.BusinessId == businessId && !x.IsDeleted && x.Id != exceptId)
            .Select(x => new { x.Name, x.Unit, x.IsActive })
            .ToListAsync(cancellationToken);
        // Keys are compared in memory after loading, and each match keeps only its active flag.
        var clashes = others.Where(x => NameUniqueness.Key(x.Name) == nameKey && NameUniqueness.Key(x.Unit) == unitKey).Select(x => x.IsActive).ToList();
        if (clashes.Contains(true))
            return Results.Conflict(new ErrorResponse("Bu ad ve birimle bir malzeme zaten var."));
        // A match with only inactive items blocks only when newName is set.
        if (newName && clashes.Count > 0)
            return Results.Conflict(new ErrorResponse("Bu adı pasif bir malzeme kullanıyor; onu etkinleştirin."));
        return null;
    }
}
