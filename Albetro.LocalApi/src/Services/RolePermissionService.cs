/*
 * Loads and saves a business's role permission policy as JSON in its BusinessSettings row. Reads
 * use an untracked query and pass the stored text, or null when the business has no row, to
 * RolePermissionPolicy.FromJson. Saves serialize with ToJson and update or insert the row.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

public sealed class RolePermissionService
{
    private readonly AlbetroDbContext db;

    public RolePermissionService(AlbetroDbContext db)
    {
        this.db = db;
    }

    public async Task<RolePermissionPolicy> GetPolicyAsync(
        Guid businessId,
        CancellationToken cancellationToken)
    {
        var json = await db.BusinessSettings
            .AsNoTracking()
            .Where(x => x.BusinessId == businessId)
            .Select(x => x.RolePermissionsJson)
            .SingleOrDefaultAsync(cancellationToken);

        return RolePermissionPolicy.FromJson(json);
    }

    public async Task SavePolicyAsync(
        Guid businessId,
        RolePermissionPolicy policy,
        CancellationToken cancellationToken)
    {
        // Tracked query, so the edits below are picked up by SaveChangesAsync.
        var settings = await db.BusinessSettings
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);

        // The first save for a business creates its settings row.
        if (settings is null)
        {
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }

        settings.RolePermissionsJson = policy.ToJson();
        settings.UpdatedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
    }
}
