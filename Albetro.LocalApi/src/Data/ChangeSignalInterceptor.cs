using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.Relay;

namespace Albetro.LocalApi.Data;

/// <summary>
/// Whenever an entity belonging to one of the watched topics is saved, this interceptor nudges
/// <see cref="ChangeSignals"/> once per committed save so that waiting endpoints wake.
/// <para>
/// The signal must only ever fire for data that committed, and when the save sits inside a
/// transaction it is released on <c>TransactionCommitted</c>: a pull may query on its own
/// connection while the saving transaction is still open, and broadcasting then would let the
/// pull read the pre-commit snapshot.
/// </para>
/// </summary>
public sealed class ChangeSignalInterceptor(ChangeSignals signals) : SaveChangesInterceptor
{
    // One interceptor instance serves every DbContext, so "collected for this save" must live
    // outside SaveChangesEventData — otherwise two save -> transaction handoffs on different
    // contexts would cross wires on shared state.
    private readonly ConditionalWeakTable<DbContext, HashSet<string>> _saving = new();
    /// <summary>
    /// Topics from saves that finished inside a transaction still open, kept per context until the
    /// commit or rollback.
    /// </summary>
    private readonly ConditionalWeakTable<DbContext, HashSet<string>> _awaitingCommit = new();
    /// <summary>
    /// Created without locking, so two threads racing on first use may each build a
    /// TransactionSide; both forward to this owner.
    /// </summary>
    private TransactionSide? _transactions;

    /// <summary>
    /// A plain <see cref="SaveChangesInterceptor"/> only registers <c>ISaveChangesInterceptor</c>.
    /// The commit-deferred release is a separate concern, so it rides a sibling interceptor that
    /// is registered alongside this one. Created on first use and reused.
    /// </summary>
    public IInterceptor Transactions => _transactions ??= new TransactionSide(this);

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Collect(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Collect(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        Saved(eventData.Context);
        return base.SavedChanges(eventData, result);
    }

    public override ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        Saved(eventData.Context);
        return base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// A failed save leaves no collected topics behind, so a later save on the same context cannot
    /// publish them.
    /// </summary>
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        Forget(_saving, eventData.Context);
        base.SaveChangesFailed(eventData);
    }

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        Forget(_saving, eventData.Context);
        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Order matters: the EDocumentRequest arm with a reservation must come before the general one,
    /// or those requests would fall to "checks". Returns null for untracked types, which then raise
    /// no signal.
    /// </summary>
    internal static string? TopicFor(object entity) => entity switch
    {
        // E-document requests tied to a reservation belong to the accommodation topic; all
        // others belong to checks.
        EDocumentRequest { ReservationId: not null } => RelayTopic.Accommodation,
        EDocumentRequest or SalesCheck or SalesOrder or OrderItem or Payment or PaymentItemAllocation
            or CashShift or CashMovement => RelayTopic.Checks,
        PreparationTicket or PreparationTicketItem => RelayTopic.Kitchen,
        StockItem or StockMovement or RecipeLine => RelayTopic.Stock,
        Product or ProductCategory or ProductOptionGroup or ProductOptionValue or ProductPreparationGroup
            or ServiceArea or ServicePoint => RelayTopic.Catalog,
        BusinessSettings => RelayTopic.Settings,
        RoomBlock or Room or Reservation or RoomType or RatePeriod or RatePeriodPrice
            or ReservationNight or ReservationGuest or KbsConnection or KbsNotification
            or RoomMaintenance or RoomGuestRequest => RelayTopic.Accommodation,
        _ => null
    };

    /// <summary>
    /// Runs before the write, while the change tracker still shows Added, Modified and Deleted;
    /// after the save those entries become Unchanged or detached.
    /// </summary>
    private void Collect(DbContext? context)
    {
        if (context is null) return;

        HashSet<string>? topics = null;
        foreach (var entry in context.ChangeTracker.Entries())
        {
            // Unchanged and Detached entries raise no signal.
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted)) continue;
            if (TopicFor(entry.Entity) is not { } topic) continue;
            (topics ??= new HashSet<string>(StringComparer.Ordinal)).Add(topic);
        }

        // A save that touches no watched topic clears any leftover set, so Saved publishes nothing
        // for it.
        if (topics is null) Forget(_saving, context);
        else _saving.AddOrUpdate(context, topics);
    }

    private void Saved(DbContext? context)
    {
        // Topics are taken once: removing the entry means a repeated SavedChanges for the same
        // context publishes nothing.
        if (context is null || !_saving.TryGetValue(context, out var topics)) return;
        _saving.Remove(context);

        // With no transaction the save has already committed by itself, so publishing now is
        // visible to other connections.
        if (context.Database.CurrentTransaction is null)
        {
            signals.Publish(topics);
            return;
        }

        // Inside a caller transaction, writes are visible only to its connection until Commit;
        // topics stay pending until the transaction commits or rolls back.
        if (_awaitingCommit.TryGetValue(context, out var pending)) pending.UnionWith(topics);
        else _awaitingCommit.AddOrUpdate(context, topics);
    }

    /// <summary>
    /// The whole pending set goes out in one Publish, after every save in the transaction has
    /// finished.
    /// </summary>
    private void Committed(DbContext? context)
    {
        if (context is not null && _awaitingCommit.TryGetValue(context, out var topics))
        {
            _awaitingCommit.Remove(context);
            signals.Publish(topics);
        }
    }

    /// <summary>
    /// Null contexts are ignored, because a ConditionalWeakTable key cannot be null.
    /// </summary>
    private static void Forget(ConditionalWeakTable<DbContext, HashSet<string>> table, DbContext? context)
    {
        if (context is not null) table.Remove(context);
    }

    /// <summary>Publishes the pending topics when a caller-owned transaction commits and drops
    /// them when one starts, rolls back or fails.</summary>
    private sealed class TransactionSide(ChangeSignalInterceptor owner) : DbTransactionInterceptor
    {
        /// <summary>
        /// Starting a transaction throws away topics left over from an earlier transaction on this
        /// context that never reported a commit or a rollback.
        /// </summary>
        public override DbTransaction TransactionStarted(DbConnection connection, TransactionEndEventData eventData, DbTransaction result)
        {
            Forget(owner._awaitingCommit, eventData.Context);
            return base.TransactionStarted(connection, eventData, result);
        }

        public override ValueTask<DbTransaction> TransactionStartedAsync(DbConnection connection, TransactionEndEventData eventData, DbTransaction result, CancellationToken cancellationToken = default)
        {
            Forget(owner._awaitingCommit, eventData.Context);
            return base.TransactionStartedAsync(connection, eventData, result, cancellationToken);
        }

        public override void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
        {
            owner.Committed(eventData.Context);
            base.TransactionCommitted(transaction, eventData);
        }

        public override Task TransactionCommittedAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            owner.Committed(eventData.Context);
            return base.TransactionCommittedAsync(transaction, eventData, cancellationToken);
        }

        public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
        {
            Forget(owner._awaitingCommit, eventData.Context);
            base.TransactionRolledBack(transaction, eventData);
        }

        public override Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            Forget(owner._awaitingCommit, eventData.Context);
            return base.TransactionRolledBackAsync(transaction, eventData, cancellationToken);
        }

        public override void TransactionFailed(DbTransaction transaction, TransactionErrorEventData eventData)
        {
            Forget(owner._awaitingCommit, eventData.Context);
            base.TransactionFailed(transaction, eventData);
        }

        public override Task TransactionFailedAsync(DbTransaction transaction, TransactionErrorEventData eventData, CancellationToken cancellationToken = default)
        {
            Forget(owner._awaitingCommit, eventData.Context);
            return base.TransactionFailedAsync(transaction, eventData, cancellationToken);
        }
    }
}
