/*
 * Maps the staff, sign-in, terminal, web push, equal-split and e-document entities onto their
 * tables. Each method takes the ModelBuilder and sets table names, column lengths, unique and
 * filtered indexes and delete rules. The filtered indexes give rules the database enforces, such
 * as one business owner per business and one live session per user.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Data;

public sealed partial class AlbetroDbContext
{
    /// <summary>
    /// Users and terminals restrict deletion of their business, while sessions cascade from both
    /// business and user, so deleting a user removes its sessions.
    /// </summary>
    private static void ConfigureIdentityAndTerminal(ModelBuilder modelBuilder)
    {
        var user = modelBuilder.Entity<AppUser>();
        user.ToTable("app_users");
        user.HasKey(x => x.Id);
        // Staff who only sign in on the web have no username, so the column is nullable.
        user.Property(x => x.Username).HasMaxLength(64).IsRequired(false);
        user.Property(x => x.DisplayName).HasMaxLength(120).IsRequired();
        user.Property(x => x.PinHash).HasMaxLength(255).IsRequired();
        // Role is stored as its member name, so the longest name must fit in 24 characters.
        user.Property(x => x.Role).HasConversion<string>().HasMaxLength(24);
        user.Property(x => x.WebEmail).HasMaxLength(254);
        // At most one owner per business; any number of other users share the BusinessId.
        user.HasIndex(x => x.BusinessId).IsUnique().HasFilter("\"IsBusinessOwner\" = TRUE");
        user.HasIndex(x => new { x.BusinessId, x.DisplayName });
        user.HasIndex(x => new { x.BusinessId, x.IsDeleted });
        // The filter leaves rows with a null username out of the index, and the business id in the
        // key lets two businesses use the same username.
        user.HasIndex(x => new { x.BusinessId, x.Username }).IsUnique().HasFilter("\"Username\" IS NOT NULL");
        // The plain column compares case-sensitively in PostgreSQL, so "Ana@x" and "ana@x" count
        // as different emails here.
        user.HasIndex(x => new { x.BusinessId, x.WebEmail }).IsUnique().HasFilter("\"WebEmail\" IS NOT NULL");
        user.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var session = modelBuilder.Entity<AppSession>();
        session.ToTable("app_sessions");
        session.HasKey(x => x.Id);
        session.Property(x => x.TokenHash).HasMaxLength(64).IsRequired();
        session.Property(x => x.TerminalId).HasMaxLength(100).IsRequired();
        session.Property(x => x.TerminalName).HasMaxLength(100).IsRequired();
        // This lets a session be found by its hash alone, and no two sessions can share one.
        session.HasIndex(x => x.TokenHash).IsUnique();
        session.HasIndex(x => x.UserId);
        // One unrevoked session per user and business; revoked rows stay as history.
        session.HasIndex(x => new { x.BusinessId, x.UserId }).IsUnique().HasFilter("\"RevokedAt\" IS NULL");
        // Serves reading one user's sessions in a business ordered or filtered by expiry.
        session.HasIndex(x => new { x.BusinessId, x.UserId, x.ExpiresAt });
        session.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
        session.HasOne<AppUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);

        var terminal = modelBuilder.Entity<Terminal>();
        terminal.ToTable("terminals");
        terminal.HasKey(x => x.Id);
        terminal.Property(x => x.Name).HasMaxLength(100).IsRequired();
        terminal.Property(x => x.TerminalCode).HasMaxLength(40).IsRequired();
        terminal.Property(x => x.DeviceKeyHash).HasMaxLength(255);
        terminal.Property(x => x.LastValidationError).HasMaxLength(240);
        terminal.Property(x => x.CustomerDisplayId).HasMaxLength(160);
        // Unlike name and terminal code, which are unique only within a business, a central
        // terminal id is unique across every business.
        terminal.HasIndex(x => x.CentralTerminalId).IsUnique();
        terminal.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique();
        terminal.HasIndex(x => new { x.BusinessId, x.TerminalCode }).IsUnique();
        terminal.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureWebPush(ModelBuilder modelBuilder)
    {
        var subscription = modelBuilder.Entity<WebPushSubscription>();
        subscription.ToTable("web_push_subscriptions");
        subscription.HasKey(x => x.Id);
        subscription.Property(x => x.Endpoint).HasMaxLength(2048).IsRequired();
        subscription.Property(x => x.P256dh).HasMaxLength(120).IsRequired();
        subscription.Property(x => x.Auth).HasMaxLength(120).IsRequired();
        subscription.Property(x => x.TerminalId).HasMaxLength(100).IsRequired();
        // A browser address is stored once per business; another business keeps its own row.
        subscription.HasIndex(x => new { x.BusinessId, x.Endpoint }).IsUnique()
            .HasDatabaseName("IX_web_push_subscriptions_Endpoint");
        subscription.HasIndex(x => new { x.BusinessId, x.TerminalId });
        subscription.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
        // Deleting a user also removes that user's push subscriptions.
        subscription.HasOne<AppUser>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigureEqualSplits(ModelBuilder modelBuilder)
    {
        var split = modelBuilder.Entity<CheckEqualSplit>();
        split.ToTable("check_equal_splits");
        split.HasKey(x => x.Id);
        // One split per check; a second insert for the same check fails and the caller reads the
        // stored one.
        split.HasIndex(x => x.CheckId).IsUnique();
        split.HasIndex(x => x.BusinessId);
        // Restrict means a business that still has equal splits cannot be deleted.
        split.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        split.HasOne<SalesCheck>().WithMany().HasForeignKey(x => x.CheckId).OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigureEDocuments(ModelBuilder modelBuilder)
    {
        var request = modelBuilder.Entity<EDocumentRequest>();
        // A request comes either from a check or from a stay, never both and never neither.
        request.ToTable("e_document_requests", t =>
            t.HasCheckConstraint("CK_e_document_requests_source", "(\"CheckId\" IS NULL) <> (\"ReservationId\" IS NULL)"));
        request.HasKey(x => x.Id);
        // Status is stored by name, so the longest member must fit in 16 characters.
        request.Property(x => x.Status).HasConversion<string>().HasMaxLength(16);
        request.Property(x => x.BuyerName).HasMaxLength(200).IsRequired();
        request.Property(x => x.BuyerFamilyName).HasMaxLength(100);
        request.Property(x => x.BuyerTaxId).HasMaxLength(11);
        // The masked tax id is required even when the full BuyerTaxId is null.
        request.Property(x => x.BuyerMaskedTaxId).HasMaxLength(11).IsRequired();
        request.Property(x => x.Kind).HasMaxLength(16);
        request.Property(x => x.Number).HasMaxLength(16);
        request.Property(x => x.RequestedBy).HasMaxLength(120).IsRequired();
        // SubmissionId is unique across every business, not just within one.
        request.HasIndex(x => x.SubmissionId).IsUnique();
        // One request per check and one per stay; NULLs do not collide in PostgreSQL.
        request.HasIndex(x => x.CheckId).IsUnique();
        request.HasIndex(x => x.ReservationId).IsUnique();
        // Serves the send loop, which picks due requests by status and NextAttemptAt.
        request.HasIndex(x => new { x.Status, x.NextAttemptAt });
        request.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Unlike the equal split, which cascades, a check or reservation that has an e-document
        // request cannot be deleted.
        request.HasOne<SalesCheck>().WithMany().HasForeignKey(x => x.CheckId).OnDelete(DeleteBehavior.Restrict);
        request.HasOne<Reservation>().WithMany().HasForeignKey(x => x.ReservationId).OnDelete(DeleteBehavior.Restrict);

        var buyer = modelBuilder.Entity<EDocumentBuyer>();
        buyer.ToTable("e_document_buyers");
        buyer.HasKey(x => x.Id);
        buyer.Property(x => x.TaxId).HasMaxLength(11).IsRequired();
        buyer.Property(x => x.Name).HasMaxLength(200).IsRequired();
        buyer.Property(x => x.FamilyName).HasMaxLength(100);
        // A tax id is saved once per business; saving it again overwrites the details.
        buyer.HasIndex(x => new { x.BusinessId, x.TaxId }).IsUnique();
        // Saved buyers go with their business when the business is deleted.
        buyer.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
    }
}
