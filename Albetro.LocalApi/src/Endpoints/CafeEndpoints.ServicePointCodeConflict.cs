/*
 * Checks whether a service-point short code is already taken within a business by comparing
 * normalized keys in memory, and returns a Turkish conflict message naming the holder, or null
 * when the code is free.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class CafeEndpoints
{
    /// <summary>
    /// On update, pass the edited point's id as exceptServicePointId so the point is not matched
    /// against its own code.
    /// </summary>
    private static async Task<string?> ServicePointCodeConflictAsync(
        AlbetroDbContext db,
        Guid businessId,
        string code,
        Guid? exceptServicePointId,
        CancellationToken cancellationToken)
    {
        var key = NameUniqueness.Key(code);
        // Loads every point of the business, inactive ones included, with its area name; the key
        // comparison happens afterwards in memory.
        var existing = await db.ServicePoints
            .AsNoTracking()
            .Join(db.ServiceAreas.AsNoTracking(), point => point.AreaId, area => area.Id, (point, area) => new { point, area })
            .Where(x => x.point.BusinessId == businessId && x.point.Id != exceptServicePointId)
            .Select(x => new { x.point.Code, x.point.Name, AreaName = x.area.Name, x.point.IsActive })
            .ToListAsync(cancellationToken);

        var existingPoint = existing.FirstOrDefault(x => NameUniqueness.Key(x.Code) == key);
        // A deactivated holder still blocks the code; the message then adds ", pasif" after the
        // area name.
        return existingPoint is not null
            ? $"\"{code}\" kısa kodu başka bir servis noktasında kullanılıyor: {existingPoint.Name} ({existingPoint.AreaName}{(existingPoint.IsActive ? "" : ", pasif")}). " +
              "Başka bir kod yazın."
            : null;
    }
}
