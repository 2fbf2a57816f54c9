/*
 * Maps the audit, outbox, inventory, cloud-sync, licensing and support entities onto tables
 * through EF Core's fluent API, using PostgreSQL column types such as jsonb and numeric. Each
 * static Configure method takes the shared ModelBuilder and sets up one group's table names, keys,
 * column limits, indexes and foreign keys. Relationships to Business, AppUser and Product are
 * declared with HasOne<T>().WithMany() and no navigation properties, so they exist only as
 * foreign-key columns and constraints. Delete behaviour differs by group: audit and outbox rows
 * block deleting their business, while inventory, cloud, licensing and support rows are removed
 * with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Data;

public sealed partial class AlbetroDbContext
{
    private static void ConfigureAuditAndOutbox(ModelBuilder modelBuilder)
    {
        var audit = modelBuilder.Entity<AuditEvent>();
        audit.ToTable("audit_events");
        audit.HasKey(x => x.Id);
        audit.Property(x => x.EventType).HasMaxLength(100).IsRequired();
        audit.Property(x => x.EntityType).HasMaxLength(100).IsRequired();
        audit.Property(x => x.Reason).HasMaxLength(500);
        audit.Property(x => x.ActorLabel).HasMaxLength(300);
        audit.Property(x => x.DataJson).HasColumnType("jsonb").IsRequired();
        // A single command may emit several audit rows, one per event type.
        audit.HasIndex(x => new { x.CommandId, x.EventType }).IsUnique();
        audit.HasIndex(x => new { x.BusinessId, x.OccurredAt });
        // Restrict means a business that still has audit rows cannot be deleted until those rows
        // are gone.
        audit.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Actor and approver are two separate foreign keys to the same user table, each
        // restricting deletion of a referenced user.
        audit.HasOne<AppUser>().WithMany().HasForeignKey(x => x.ActorUserId).OnDelete(DeleteBehavior.Restrict);
        audit.HasOne<AppUser>().WithMany().HasForeignKey(x => x.ApproverUserId).OnDelete(DeleteBehavior.Restrict);

        var outbox = modelBuilder.Entity<OutboxEvent>();
        outbox.ToTable("outbox_events");
        outbox.HasKey(x => x.Id);
        outbox.Property(x => x.AggregateType).HasMaxLength(100).IsRequired();
        outbox.Property(x => x.EventType).HasMaxLength(100).IsRequired();
        outbox.Property(x => x.PayloadJson).HasColumnType("jsonb").IsRequired();
        // Leading with BusinessId then PublishedAt lets a query for one business's unpublished
        // events, ordered by OccurredAt, use this single index.
        outbox.HasIndex(x => new { x.BusinessId, x.PublishedAt, x.OccurredAt });
        // Unpublished events that carry a terminal sequence must have a
        // unique sequence per business.
        outbox.HasIndex(x => new { x.BusinessId, x.TerminalSequence })
            .HasFilter("\"TerminalSequence\" IS NOT NULL AND \"PublishedAt\" IS NULL")
            .IsUnique();
        // As with audit rows, outbox rows must be removed before their business can be deleted.
        outbox.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureInventory(ModelBuilder modelBuilder)
    {
        var item = modelBuilder.Entity<StockItem>();
        item.ToTable("stock_items");
        item.HasKey(x => x.Id);
        item.Property(x => x.Name).HasMaxLength(160).IsRequired();
        item.Property(x => x.Unit).HasMaxLength(24).IsRequired();
        // numeric(18,3) keeps quantities exact to three decimal places, e.g. 1.250 of a unit, with
        // up to 15 digits before the point.
        item.Property(x => x.Quantity).HasColumnType("numeric(18,3)");
        item.Property(x => x.MinQuantity).HasColumnType("numeric(18,3)");
        item.HasIndex(x => new { x.BusinessId, x.IsDeleted });
        // Cascade here, together with the cascades on movements and recipe lines, lets deleting a
        // business remove its whole inventory.
        item.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);

        var movement = modelBuilder.Entity<StockMovement>();
        movement.ToTable("stock_movements");
        movement.HasKey(x => x.Id);
        movement.Property(x => x.MovementType).HasMaxLength(40).IsRequired();
        movement.Property(x => x.Reason).HasMaxLength(500);
        movement.Property(x => x.ActorLabel).HasMaxLength(300);
        movement.Property(x => x.QuantityDelta).HasColumnType("numeric(18,3)");
        movement.Property(x => x.QuantityAfter).HasColumnType("numeric(18,3)");
        movement.HasIndex(x => new { x.BusinessId, x.OccurredAt });
        movement.HasIndex(x => new { x.StockItemId, x.OccurredAt });
        movement.HasIndex(x => x.DocumentId);
        // A unique CommandId lets the database reject a second movement written for the same
        // command.
        movement.HasIndex(x => x.CommandId).IsUnique();
        movement.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a stock item also deletes its movement history.
        movement.HasOne<StockItem>().WithMany().HasForeignKey(x => x.StockItemId).OnDelete(DeleteBehavior.Cascade);
        movement.HasOne<AppUser>().WithMany().HasForeignKey(x => x.ActorUserId).OnDelete(DeleteBehavior.Restrict);

        var recipe = modelBuilder.Entity<RecipeLine>();
        recipe.ToTable("recipe_lines");
        recipe.HasKey(x => x.Id);
        recipe.Property(x => x.Quantity).HasColumnType("numeric(18,3)");
        recipe.HasIndex(x => new { x.BusinessId, x.ProductId });
        // Each stock item may appear at most once in a product's recipe, so changing an amount
        // means updating the existing line.
        recipe.HasIndex(x => new { x.ProductId, x.StockItemId }).IsUnique();
        recipe.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a product drops its recipe lines.
        recipe.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
        // Restrict means a stock item used by any recipe line cannot be deleted while that line
        // exists.
        recipe.HasOne<StockItem>().WithMany().HasForeignKey(x => x.StockItemId).OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureCloudSync(ModelBuilder modelBuilder)
    {
        var connection = modelBuilder.Entity<CloudConnection>();
        connection.ToTable("cloud_connections");
        connection.HasKey(x => x.Id);
        connection.Property(x => x.BusinessCode).HasMaxLength(16).IsRequired();
        connection.Property(x => x.TerminalCode).HasMaxLength(40).IsRequired();
        connection.Property(x => x.DisplayName).HasMaxLength(120).IsRequired();
        connection.Property(x => x.LastSyncError).HasMaxLength(500);
        connection.Property(x => x.EDocumentsMessage).HasMaxLength(300);
        // Unique BusinessId allows at most one cloud connection row per business.
        connection.HasIndex(x => x.BusinessId).IsUnique();
        // A central terminal id can be bound to only one local connection.
        connection.HasIndex(x => x.CentralTerminalId).IsUnique();
        connection.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigureLicensing(ModelBuilder modelBuilder)
    {
        var state = modelBuilder.Entity<LicenseLeaseState>();
        state.ToTable("license_lease_states");
        state.HasKey(x => x.Id);
        state.Property(x => x.State).HasMaxLength(32).IsRequired();
        state.Property(x => x.PlanCode).HasMaxLength(48).IsRequired();
        state.Property(x => x.PlanName).HasMaxLength(120).IsRequired();
        state.Property(x => x.EntitlementsJson).HasColumnType("jsonb").IsRequired();
        state.Property(x => x.LastRefreshError).HasMaxLength(500);
        state.Property(x => x.Algorithm).HasMaxLength(16).IsRequired();
        state.Property(x => x.KeyId).HasMaxLength(80).IsRequired();
        // Payload and Signature are text columns without a length cap, unlike the bounded strings
        // above.
        state.Property(x => x.Payload).HasColumnType("text").IsRequired();
        state.Property(x => x.Signature).HasColumnType("text").IsRequired();
        // At most one lease state row is kept per business, and each lease id can be stored only
        // once.
        state.HasIndex(x => x.BusinessId).IsUnique();
        state.HasIndex(x => x.LeaseId).IsUnique();
        state.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigureSupport(ModelBuilder modelBuilder)
    {
        var owner = modelBuilder.Entity<SupportRequestOwner>();
        owner.ToTable("support_request_owners");
        owner.HasKey(x => x.Id);
        // A support request id is recorded once per business, giving it a single owner.
        owner.HasIndex(x => new { x.BusinessId, x.RequestId }).IsUnique();
        // Non-unique index for listing one user's requests within a business.
        owner.HasIndex(x => new { x.BusinessId, x.UserId });
        owner.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
    }
}
