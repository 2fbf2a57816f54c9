using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Albetro.LocalApi.Data;

/// <summary>
/// Saving rows that carry a Version column.
/// </summary>
internal static class ConcurrencyHelper
{
    /// <summary>The Version a row starts with.</summary>
    internal const int InitialVersion = 1;

    /// <summary>
    /// Saves a create. A unique-index violation means another request created the same row in the
    /// meantime; it is raised as a concurrency conflict, which the API answers with 409.
    /// </summary>
    internal static async Task SaveForCreateAsync(AlbetroDbContext db, CancellationToken cancellationToken)
    {
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException exception) when (exception is not DbUpdateConcurrencyException
            && exception.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            throw new DbUpdateConcurrencyException(exception.Message, exception);
        }
    }
}
