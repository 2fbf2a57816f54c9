using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>Reads the stored state of a check after a save lost a concurrency race on it.</summary>
public interface ICheckConflictReader
{
    Task<SalesCheck?> ReadAsync(Guid checkId, CancellationToken cancellationToken);
}

/// <summary>
/// Reads through a scope of its own, because the request's context still holds the rejected
/// changes.
/// </summary>
public sealed class DbCheckConflictReader(IServiceScopeFactory scopes) : ICheckConflictReader
{
    public async Task<SalesCheck?> ReadAsync(Guid checkId, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        return await db.Checks.AsNoTracking().SingleOrDefaultAsync(x => x.Id == checkId, cancellationToken);
    }
}
