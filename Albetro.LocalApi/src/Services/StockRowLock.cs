using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Pessimistic locking of the stock balance rows.
///
/// `stock.quantity` is a cached balance and every adjustment path loads
/// it, compares it with the caller's and saves — under READ COMMITTED
/// those three steps do not stop a second writer interleaving:
///   none:      a=[1,2] b=[1,3];        A(1→2), B(1→3) both commit → b=[2,3]
///   optimistic (v0.4.34 concurrency token): a=[1,2] b=[2,3];
///              A(1→2)=ok, B(1→3)=409 → the caller retries and ends as
///              the even worse a=[1,2] b=[1,3].
///   lock row:  a=[1,2] b=[1,3];        A takes the row first, B waits,
///              then sees A's quantity and never commits → b=[1,2].
/// The concurrency token stays as a second line of defence.
///
/// Row locks are taken in `Id` order: two parties must meet in the same
/// queue instead of locking two rows in opposite orders.
/// </summary>
public static class StockRowLock
{
    /// <summary>
    /// Row locks taken in the ids' own order, inside the caller's open transaction.
    /// </summary>
    public static async Task LockAsync(
        AlbetroDbContext db,
        IReadOnlyCollection<Guid> stockItemIds,
        CancellationToken cancellationToken)
    {
        // FOR NO KEY UPDATE locks are held only until the transaction ends, so without one they
        // would be released right away.
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "Stok kilidi açık bir işlem ister.");
        }

        if (stockItemIds.Count == 0)
        {
            return;
        }

        // Duplicates are removed. ORDER BY makes every caller lock rows in the same order.
        var ids = stockItemIds.Distinct().ToArray();
        await db.Database.ExecuteSqlAsync(
            $"""SELECT "Id" FROM albetro.stock_items WHERE "Id" = ANY({ids}) ORDER BY "Id" FOR NO KEY UPDATE""",
            cancellationToken);
    }

    /// <summary>
    /// Persist changed quantity balances, reapplying each change on top of the
    /// locked current quantity so a concurrent change is not overwritten.
    /// </summary>
    public static async Task SaveChangesAsync(
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        var changed = db.ChangeTracker.Entries<StockItem>()
            .Where(x => x.State == EntityState.Modified && x.Property(p => p.Quantity).IsModified)
            .ToList();

        // With no quantity changes, this is an ordinary save with no locking.
        if (changed.Count == 0)
        {
            await db.SaveChangesAsync(cancellationToken);
            return;
        }

        // Inside a caller transaction the existing branch/id/time-freeze locks
        // already serialize the surrounding command. Opening another transaction
        // would turn read-only dependency validation into a second transaction.
        if (db.Database.CurrentTransaction is not null)
        {
            // This path does not commit or accept changes itself; that belongs to the caller's
            // transaction and save.
            await LockAndRebaseAsync(db, changed, cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            return;
        }

        var strategy = db.Database.CreateExecutionStrategy();
        // The retrying strategy may run this block again, so changes are accepted only after
        // commit and each attempt starts from the caller's own new quantities. A retry then
        // rebases from the original values again instead of values a failed attempt already
        // saved or rebased.
        var requested = changed.Select(x => x.Entity.Quantity).ToArray();
        await strategy.ExecuteAsync(async () =>
        {
            for (var index = 0; index < changed.Count; index++) changed[index].Entity.Quantity = requested[index];
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            await LockAndRebaseAsync(db, changed, cancellationToken);
            await db.SaveChangesAsync(acceptAllChangesOnSuccess: false, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        });
        db.ChangeTracker.AcceptAllChanges();
    }

    private static async Task LockAndRebaseAsync(
        AlbetroDbContext db,
        IReadOnlyList<EntityEntry<StockItem>> changed,
        CancellationToken cancellationToken)
    {
        var ids = changed.Select(x => x.Entity.Id).ToArray();
        await LockAsync(
            db,
            ids,
            cancellationToken);

        // This read comes after the locks, so it sees the quantity committed by any writer that
        // held them earlier.
        var current = await db.StockItems
            .Where(x => ids.Contains(x.Id))
            .Select(x => new { x.Id, x.Quantity })
            .ToDictionaryAsync(x => x.Id, x => x.Quantity, cancellationToken);
        foreach (var entry in changed)
        {
            // The original value is the balance this context started from. With current 7,
            // original 10 and new 8, the result is 7 − 10 + 8 = 5.
            var baseQuantity = (decimal?)entry.OriginalValues[nameof(StockItem.Quantity)] ?? 0m;
            var newQuantity = entry.Entity.Quantity;
            // A row missing from the read is treated as 0.
            entry.Entity.Quantity = current.GetValueOrDefault(entry.Entity.Id, 0m)
                - baseQuantity + newQuantity;

            // Only the newest pending movement of the item takes the rebased balance as its
            // QuantityAfter; its delta and earlier added movements keep their values.
            var adjustment = db.ChangeTracker.Entries<StockMovement>()
                .Where(x => x.State == EntityState.Added
                    && x.Entity.StockItemId == entry.Entity.Id)
                .LastOrDefault();
            if (adjustment is not null)
            {
                adjustment.Entity.QuantityAfter = entry.Entity.Quantity;
            }
        }
    }
}
