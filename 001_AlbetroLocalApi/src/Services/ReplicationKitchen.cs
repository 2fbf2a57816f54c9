using Microsoft.EntityFrameworkCore;
using Npgsql;
using Albetro.LocalApi.Data;

namespace Albetro.LocalApi.Services;

// Prints kitchen tickets for orders that arrived through replication and wait in sync_kitchen_queue.
public static partial class ReplicationKitchen
{
    // Drains up to 100 queued orders, oldest first, and returns the number of tickets printed.
    // A queue row is removed only after its order has been dispatched, so a failure leaves it for the next pass.
    public static async Task<int> DispatchAsync(AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Read first, dispose the reader, and only then run commands: two operations must not share one
        // Npgsql connection at the same time.
        await db.Database.OpenConnectionAsync(cancellationToken);
        // The cast requires the context to run on Npgsql; with any other provider it throws before
        // anything is read.
        var connection = (NpgsqlConnection)db.Database.GetDbConnection();

        var queued = new List<Guid>();
        // Oldest first, at most 100 per pass; an empty queue yields zero and returns at once.
        await using (var select = new NpgsqlCommand("SELECT \"OrderId\" FROM albetro.sync_kitchen_queue ORDER BY \"CreatedAt\" LIMIT 100", connection))
        await using (var reader = await select.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                queued.Add(reader.GetGuid(0));

        var printed = 0;
        foreach (var orderId in queued)
        {
            // Adds the count this call reports, so the total counts tickets, not orders.
            printed += await DispatchOrderAsync(db, orderId, cancellationToken);
            // Each row is deleted on its own right after its dispatch, so an exception stops the
            // loop and leaves that order and all later ones queued.
            await using var remove = new NpgsqlCommand("DELETE FROM albetro.sync_kitchen_queue WHERE \"OrderId\" = @order", connection);
            remove.Parameters.AddWithValue("order", orderId);
            await remove.ExecuteNonQueryAsync(cancellationToken);
        }

        return printed;
    }
}
