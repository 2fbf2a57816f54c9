/*
 * Maps the domain entities to tables in the "albetro" schema and adds bookkeeping to every save.
 * OnModelCreating runs the per-area Configure methods in a fixed order and then lets an optional
 * IdentitySeal adjust the finished model. Both SaveChanges overloads run the same steps before the
 * base save. First they bump Version on products whose catalog data changed, then clear bill
 * requests on checks that are answered, then stamp CreatedAt and UpdatedAt. Because of that order,
 * rows changed by the earlier steps also get timestamped.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Data;

public sealed partial class AlbetroDbContext(DbContextOptions<AlbetroDbContext> options, IdentitySeal? seal = null)
    : DbContext(options)
{
    /// <summary>
    /// Optional and fixed for the context's lifetime; when null, OnModelCreating adds no extra
    /// configuration.
    /// </summary>
    private readonly IdentitySeal? _seal = seal;
    internal IdentitySeal? Seal => _seal;

    /// <summary>
    /// Each set is resolved through Set&lt;T&gt;() on access, so these properties hold no state of
    /// their own.
    /// </summary>
    public DbSet<Business> Businesses => Set<Business>();
    public DbSet<BusinessSettings> BusinessSettings => Set<BusinessSettings>();
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<AppSession> Sessions => Set<AppSession>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<ServiceArea> ServiceAreas => Set<ServiceArea>();
    public DbSet<ServicePoint> ServicePoints => Set<ServicePoint>();
    public DbSet<RoomBlock> RoomBlocks => Set<RoomBlock>();
    public DbSet<Room> Rooms => Set<Room>();
    public DbSet<RoomMaintenance> RoomMaintenances => Set<RoomMaintenance>();
    public DbSet<RoomGuestRequest> RoomGuestRequests => Set<RoomGuestRequest>();
    public DbSet<Reservation> Reservations => Set<Reservation>();
    public DbSet<RoomType> RoomTypes => Set<RoomType>();
    public DbSet<RatePeriod> RatePeriods => Set<RatePeriod>();
    public DbSet<RatePeriodPrice> RatePeriodPrices => Set<RatePeriodPrice>();
    public DbSet<ReservationNight> ReservationNights => Set<ReservationNight>();
    public DbSet<ReservationDeposit> ReservationDeposits => Set<ReservationDeposit>();
    public DbSet<ChannelRoomTypeMap> ChannelRoomTypeMaps => Set<ChannelRoomTypeMap>();
    public DbSet<ChannelBookingIssue> ChannelBookingIssues => Set<ChannelBookingIssue>();
    public DbSet<ReservationGuest> ReservationGuests => Set<ReservationGuest>();
    public DbSet<KbsConnection> KbsConnections => Set<KbsConnection>();
    public DbSet<KbsNotification> KbsNotifications => Set<KbsNotification>();
    public DbSet<EDocumentRequest> EDocumentRequests => Set<EDocumentRequest>();
    public DbSet<EDocumentBuyer> EDocumentBuyers => Set<EDocumentBuyer>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<PreparationGroup> PreparationGroups => Set<PreparationGroup>();
    public DbSet<ProductPreparationGroup> ProductPreparationGroups => Set<ProductPreparationGroup>();
    public DbSet<ProductOptionGroup> ProductOptionGroups => Set<ProductOptionGroup>();
    public DbSet<ProductOptionValue> ProductOptionValues => Set<ProductOptionValue>();
    public DbSet<SalesCheck> Checks => Set<SalesCheck>();
    public DbSet<SalesOrder> Orders => Set<SalesOrder>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<PreparationTicket> PreparationTickets => Set<PreparationTicket>();
    public DbSet<PreparationTicketItem> PreparationTicketItems => Set<PreparationTicketItem>();
    public DbSet<OrderItemPrintDestination> OrderItemPrintDestinations => Set<OrderItemPrintDestination>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PaymentItemAllocation> PaymentItemAllocations => Set<PaymentItemAllocation>();
    public DbSet<CashShift> CashShifts => Set<CashShift>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<Printer> Printers => Set<Printer>();
    public DbSet<PrinterRoleAssignment> PrinterRoleAssignments => Set<PrinterRoleAssignment>();
    public DbSet<PreparationGroupPrinter> PreparationGroupPrinters => Set<PreparationGroupPrinter>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<PrintAttempt> PrintAttempts => Set<PrintAttempt>();
    public DbSet<AuditEvent> AuditEvents => Set<AuditEvent>();
    public DbSet<SupportRequestOwner> SupportRequestOwners => Set<SupportRequestOwner>();
    public DbSet<StockItem> StockItems => Set<StockItem>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<RecipeLine> RecipeLines => Set<RecipeLine>();
    public DbSet<OutboxEvent> OutboxEvents => Set<OutboxEvent>();
    public DbSet<CloudConnection> CloudConnections => Set<CloudConnection>();
    public DbSet<LicenseLeaseState> LicenseLeases => Set<LicenseLeaseState>();
    public DbSet<WebPushSubscription> WebPushSubscriptions => Set<WebPushSubscription>();
    public DbSet<CheckEqualSplit> CheckEqualSplits => Set<CheckEqualSplit>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Values from check_number_sequence start at 1 and go up by 1 (1, 2, 3…).
        modelBuilder.HasDefaultSchema("albetro")
            .HasSequence<long>("check_number_sequence", "albetro")
            .StartsAt(1)
            .IncrementsBy(1);

        ConfigureBusiness(modelBuilder);
        ConfigureBusinessSettings(modelBuilder);
        ConfigureIdentityAndTerminal(modelBuilder);
        ConfigureCatalog(modelBuilder);
        ConfigureSales(modelBuilder);
        ConfigureCashManagement(modelBuilder);
        ConfigurePrinting(modelBuilder);
        ConfigureAuditAndOutbox(modelBuilder);
        ConfigureInventory(modelBuilder);
        ConfigureCloudSync(modelBuilder);
        ConfigureLicensing(modelBuilder);
        ConfigureSupport(modelBuilder);
        ConfigureWebPush(modelBuilder);
        ConfigureEqualSplits(modelBuilder);
        ConfigureEDocuments(modelBuilder);
        // Runs after every area has been configured, so the seal works on the complete model.
        _seal?.ApplyTo(modelBuilder);
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Each product is looked up among tracked entities first and loaded with Find only if not
        // tracked; a product that no longer exists gives null and is skipped. This runs before
        // ApplyTimestamps, so a product whose only change is the bumped Version is detected as
        // Modified there and also gets UpdatedAt.
        foreach (var productId in ApplyCatalogVersions())
            BumpProductVersion(Products.Local.FirstOrDefault(x => x.Id == productId) ?? Products.Find(productId));
        // Runs before ApplyTimestamps, so a check whose bill request is cleared is stamped as
        // updated in the same save.
        ClearAnsweredBillRequests();
        ApplyTimestamps();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Same steps and order as the synchronous overload; FindAsync takes the key values as an
        // array.
        foreach (var productId in ApplyCatalogVersions())
            BumpProductVersion(Products.Local.FirstOrDefault(x => x.Id == productId)
                               ?? await Products.FindAsync([productId], cancellationToken));
        ClearAnsweredBillRequests();
        ApplyTimestamps();
        return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    private void ClearAnsweredBillRequests()
    {
        // Collects checks whose payment became Succeeded in this save: a payment added as
        // Succeeded, or a modified one whose Status itself changed. A payment already Succeeded
        // and left unchanged does not count.
        var succeededCheckIds = ChangeTracker.Entries<Payment>()
            .Where(x => x.Entity.Status == PaymentStatus.Succeeded
                   && (x.State == EntityState.Added
                       || (x.State == EntityState.Modified && x.Property(p => p.Status).IsModified)))
            .Select(x => x.Entity.CheckId)
            .ToHashSet();
        // Looks at every tracked check, including unchanged ones, because the triggering change
        // may be a payment alone.
        foreach (var entry in ChangeTracker.Entries<SalesCheck>())
        {
            var check = entry.Entity;
            if (check.BillRequestedAt is null) continue;
            var paid = succeededCheckIds.Contains(check.Id);
            // A check outside Open, Split and PartiallyPaid is treated as answered even without a
            // new payment. Example: an Open check with a bill request and a new Succeeded payment
            // is cleared. The same Open check with no payment keeps its request.
            if (!paid && check.Status is not (CheckStatus.Open or CheckStatus.Split or CheckStatus.PartiallyPaid))
                paid = true;
            if (paid)
            {
                check.BillRequestedAt = null;
                check.BillRequestedBy = null;
            }
        }
    }

    /// <summary>
    /// Returns the ids of products that need a Version bump; category versions are bumped here
    /// directly.
    /// </summary>
    private HashSet<Guid> ApplyCatalogVersions()
    {
        var productIds = new HashSet<Guid>();
        foreach (var entry in ChangeTracker.Entries())
        {
            if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                continue;

            if (entry.Entity is Product product)
            {
                // Only a modified product counts: an added product keeps its initial Version, and
                // a deleted one is skipped.
                if (entry.State == EntityState.Modified) productIds.Add(product.Id);
                continue;
            }
            if (entry.Entity is ProductCategory category)
            {
                // Added or deleted categories are not versioned; only edits bump the counter.
                if (entry.State == EntityState.Modified) category.Version++;
                continue;
            }
            if (entry.Entity is ProductOptionGroup option)
            {
                // Adding, editing or deleting an option group, preparation link or recipe line
                // marks its parent product. The HashSet means a product with three changed option
                // groups is bumped once.
                productIds.Add(option.ProductId);
                continue;
            }
            if (entry.Entity is ProductPreparationGroup preparation)
            {
                productIds.Add(preparation.ProductId);
                continue;
            }
            if (entry.Entity is RecipeLine recipe)
                productIds.Add(recipe.ProductId);
        }

        return productIds;
    }

    private void BumpProductVersion(Product? product)
    {
        // Added or deleted products are left alone, as is any state other than Unchanged or
        // Modified.
        if (product is not null && Entry(product).State is EntityState.Unchanged or EntityState.Modified)
            product.Version++;
    }

    private void ApplyTimestamps()
    {
        // One clock read serves the whole save, so all modified rows share the same UpdatedAt.
        var now = DateTimeOffset.UtcNow;
        var created = 0;
        foreach (var entry in ChangeTracker.Entries<Entity>())
        {
            if (entry.State == EntityState.Added)
            {
                // Each added entity gets a time 10 ticks (1 µs) after the previous one, in tracker
                // enumeration order. With three added rows they get now, now+1 µs and now+2 µs, so
                // their creation order stays distinct.
                var value = now.AddTicks(10 * created++);
                entry.Entity.CreatedAt = value;
                entry.Entity.UpdatedAt = value;
                continue;
            }
            if (entry.State == EntityState.Modified)
                entry.Entity.UpdatedAt = now;
        }
    }

    private static void ConfigureBusiness(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<Business>();
        entity.ToTable("businesses");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Name).HasMaxLength(160).IsRequired();
        // Profile is stored as the enum member's name, at most 32 characters, rather than its
        // number.
        entity.Property(x => x.Profile).HasConversion<string>().HasMaxLength(32);
        entity.Property(x => x.TimeZone).HasMaxLength(64).IsRequired();
        // Non-unique index, so two businesses may share a name.
        entity.HasIndex(x => x.Name);
    }

    private static void ConfigureBusinessSettings(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<BusinessSettings>();
        entity.ToTable("business_settings");
        entity.HasKey(x => x.Id);
        entity.Property(x => x.Iban).HasMaxLength(34);
        entity.Property(x => x.AccountHolder).HasMaxLength(160);
        entity.Property(x => x.BankName).HasMaxLength(120);
        entity.Property(x => x.ReceiptFooter).HasMaxLength(240);
        entity.Property(x => x.QuickNotes).HasMaxLength(520);
        entity.Property(x => x.KitchenDisplayEnabled).HasDefaultValue(true);
        entity.Property(x => x.WaiterDisplayEnabled).HasDefaultValue(true);
        entity.Property(x => x.RoomQrCleaningEnabled).HasDefaultValue(true);
        entity.Property(x => x.RoomQrOrdersEnabled).HasDefaultValue(true);
        entity.Property(x => x.OrderDelayMinutes).HasDefaultValue(15);
        entity.Property(x => x.CheckOutHour).HasDefaultValue(12);
        // Values are basis points: 1000 is 10% and 200 is 2%.
        entity.Property(x => x.AccommodationVatBasisPoints).HasDefaultValue(1000);
        entity.Property(x => x.AccommodationTaxBasisPoints).HasDefaultValue(200);
        // Stored as the enum name in at most 16 characters, with PerDevice as the database
        // default.
        entity.Property(x => x.CashRegisterMode)
            .HasConversion<string>().HasMaxLength(16)
            .HasDefaultValue(CashRegisterMode.PerDevice);
        // The unique index allows at most one settings row per business. Deleting the business
        // cascades to its settings row.
        entity.HasIndex(x => x.BusinessId).IsUnique();
        entity.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Cascade);
    }
}
