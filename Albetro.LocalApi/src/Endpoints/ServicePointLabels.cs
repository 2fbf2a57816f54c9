/*
 * Builds display labels for service points, adding the area name to a point's name when another
 * active point of the same business in a different area has the same name key. LabelAsync wraps
 * LabelsAsync for one id. LabelsAsync runs two read-only queries, one for the requested points and
 * one for the active points of their businesses. OffTableName labels sales that have no service
 * point.
 */
namespace Albetro.LocalApi.Endpoints;

using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

internal static class ServicePointLabels
{
    internal static async Task<string> LabelAsync(
        Guid servicePointId,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var labels = await LabelsAsync([servicePointId], db, cancellationToken);
        // Throws KeyNotFoundException when the id matched no point joined to an area, because the
        // inner join drops such points.
        return labels[servicePointId];
    }

    internal static async Task<Dictionary<Guid, string>> LabelsAsync(
        IReadOnlyCollection<Guid> servicePointIds,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // Empty input returns an empty map without querying the database.
        if (servicePointIds.Count == 0) return new Dictionary<Guid, string>();

        var points = await db.ServicePoints
            .AsNoTracking()
            .Join(db.ServiceAreas.AsNoTracking(),
                point => point.AreaId,
                area => area.Id,
                (point, area) => new { point, area })
            .Where(item => servicePointIds.Contains(item.point.Id))
            .Select(item => new
            {
                item.point.Id,
                item.point.BusinessId,
                item.point.AreaId,
                item.point.Name,
                AreaName = item.area.Name
            })
            .ToListAsync(cancellationToken);

        var businessIds = points.Select(x => x.BusinessId).Distinct().ToList();
        // Only points of the same businesses can collide, and a point that is inactive or sits in
        // an inactive area never forces a prefix.
        var activePoints = await db.ServicePoints
            .AsNoTracking()
            .Join(db.ServiceAreas.AsNoTracking(),
                point => point.AreaId,
                area => area.Id,
                (point, area) => new { point, area })
            .Where(item => businessIds.Contains(item.point.BusinessId)
                           && item.point.IsActive
                           && item.area.IsActive)
            .Select(item => new { item.point.Id, item.point.AreaId, item.point.Name })
            .ToListAsync(cancellationToken);
        var activeKeys = activePoints
            .Select(x => (x.Id, x.AreaId, Key: NameUniqueness.Key(x.Name)))
            .ToList();

        return points.ToDictionary(point => point.Id, point =>
        {
            var key = NameUniqueness.Key(point.Name);
            // Same-area matches are ignored, so points named Bahçe in areas Teras and Salon become
            // "Teras • Bahçe" and "Salon • Bahçe", while two Bahçe points in one area keep the
            // plain name.
            var collides = activeKeys.Any(other =>
                other.Id != point.Id && other.AreaId != point.AreaId && other.Key == key);
            return collides ? $"{point.AreaName} • {point.Name}" : point.Name;
        });
    }

    internal static string OffTableName(SalesChannel channel, string? customerName)
    {
        if (channel == SalesChannel.Takeaway) return "Paket / Al-Götür";
        // A takeaway sale gets its fixed label whatever the customer name; otherwise a null, blank
        // or whitespace name gets one fixed label and any other name gets another.
        return string.IsNullOrWhiteSpace(customerName) ? "Hızlı Satış" : "İsimli hesap";
    }
}
