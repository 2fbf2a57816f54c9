/*
 * Builds the Entity Framework Core model for cash shifts and their cash movements, and for
 * printers, printer role assignments, preparation-group printer links, print jobs and print
 * attempts. Each static helper takes the ModelBuilder and registers table names, check
 * constraints, column lengths, enum-to-string conversions, indexes and foreign keys for its area;
 * neither holds state, and both must run while the model is being built. All foreign keys here use
 * Restrict except attempt-to-job, which cascades.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Data;

public sealed partial class AlbetroDbContext : DbContext
{
    private static void ConfigureCashManagement(ModelBuilder modelBuilder)
    {
        var shift = modelBuilder.Entity<CashShift>();
        shift.ToTable("cash_shifts", table => {
            // The quoted names in these SQL fragments are the column names, so renaming a Kurus
            // property without changing its constraint text breaks the schema; each amount here
            // may be zero but never negative.
            table.HasCheckConstraint("CK_cash_shifts_opening", "\"OpeningCashKurus\" >= 0");
            table.HasCheckConstraint("CK_cash_shifts_cash_sales", "\"CashSalesKurus\" >= 0");
            table.HasCheckConstraint("CK_cash_shifts_cash_refunds", "\"CashRefundsKurus\" >= 0");
            table.HasCheckConstraint("CK_cash_shifts_cash_in", "\"CashInKurus\" >= 0");
            table.HasCheckConstraint("CK_cash_shifts_cash_out", "\"CashOutKurus\" >= 0");
            table.HasCheckConstraint("CK_cash_shifts_expected", "\"ExpectedCashKurus\" >= 0");
            // Ties the closing fields to Status: an Open row must have counted cash, difference
            // and ClosedAt all null, and a Closed row all three set, so closing must write the
            // three together with the status in one save. DifferenceKurus has no sign check and
            // may be negative.
            table.HasCheckConstraint(
                "CK_cash_shifts_close_values",
                "(\"Status\" = 'Open' AND \"CountedCashKurus\" IS NULL AND \"DifferenceKurus\" IS NULL AND \"ClosedAt\" IS NULL)"
                + " OR (\"Status\" = 'Closed' AND \"CountedCashKurus\" IS NOT NULL AND \"DifferenceKurus\" IS NOT NULL AND \"ClosedAt\" IS NOT NULL)");
        });
        shift.HasKey(x => x.Id);
        shift.Property(x => x.RegisterId).HasMaxLength(100).IsRequired();
        shift.Property(x => x.RegisterName).HasMaxLength(100).IsRequired();
        shift.Property(x => x.DeviceMode).HasMaxLength(16).IsRequired();
        // Stores the enum member name as text, which is what the 'Open' and 'Closed' literals in
        // the check constraint and the filtered index compare against; renaming those members
        // breaks both.
        shift.Property(x => x.Status).HasConversion<string>().HasMaxLength(16);
        shift.Property(x => x.ClosingNote).HasMaxLength(500);
        // A command id can appear on only one shift, so a replayed open or close command cannot
        // produce a second row.
        shift.HasIndex(x => x.OpenCommandId).IsUnique();
        shift.HasIndex(x => x.CloseCommandId).IsUnique();
        // Only rows with Status 'Open' enter this index, so each business, device mode and
        // register can have at most one open shift, while any number of closed shifts coexist.
        shift.HasIndex(x => new { x.BusinessId, x.DeviceMode, x.RegisterId, x.Status })
            .IsUnique()
            .HasFilter("\"Status\" = 'Open'");
        shift.HasIndex(x => new { x.BusinessId, x.DeviceMode, x.RegisterId, x.OpenedAt });
        shift.HasIndex(x => new { x.BusinessId, x.OpenedAt });
        shift.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // Two separate relationships to AppUser without navigations; Restrict keeps a user row
        // from being deleted while any shift names them as opener or closer.
        shift.HasOne<AppUser>().WithMany().HasForeignKey(x => x.OpenedByUserId).OnDelete(DeleteBehavior.Restrict);
        shift.HasOne<AppUser>().WithMany().HasForeignKey(x => x.ClosedByUserId).OnDelete(DeleteBehavior.Restrict);

        var movement = modelBuilder.Entity<CashMovement>();
        movement.ToTable("cash_movements", table => {
            // Zero and negative amounts are rejected.
            table.HasCheckConstraint("CK_cash_movements_amount", "\"AmountKurus\" > 0");
        });
        movement.HasKey(x => x.Id);
        movement.Property(x => x.Type).HasConversion<string>().HasMaxLength(16);
        movement.Property(x => x.Reason).HasMaxLength(500).IsRequired();
        movement.HasIndex(x => x.CommandId).IsUnique();
        movement.HasIndex(x => new { x.CashShiftId, x.OccurredAt });
        movement.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        // A shift with recorded movements cannot be deleted.
        movement.HasOne<CashShift>().WithMany().HasForeignKey(x => x.CashShiftId).OnDelete(DeleteBehavior.Restrict);
        movement.HasOne<AppUser>().WithMany().HasForeignKey(x => x.CreatedByUserId).OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigurePrinting(ModelBuilder modelBuilder)
    {
        var printer = modelBuilder.Entity<Printer>();
        printer.ToTable("printers");
        printer.HasKey(x => x.Id);
        printer.Property(x => x.PrintAgentId).HasMaxLength(100).IsRequired();
        printer.Property(x => x.PrintAgentName).HasMaxLength(120).IsRequired();
        printer.Property(x => x.WindowsName).HasMaxLength(255).IsRequired();
        printer.Property(x => x.DriverName).HasMaxLength(255);
        printer.Property(x => x.PortName).HasMaxLength(255);
        // The same Windows printer name may exist under different print agents, but only once per
        // agent within a business.
        printer.HasIndex(x => new { x.BusinessId, x.PrintAgentId, x.WindowsName }).IsUnique();
        printer.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);

        var role = modelBuilder.Entity<PrinterRoleAssignment>();
        role.ToTable("printer_role_assignments");
        role.HasKey(x => x.Id);
        role.Property(x => x.Role).HasConversion<string>().HasMaxLength(24);
        role.Property(x => x.Status).HasConversion<string>().HasMaxLength(32);
        role.Property(x => x.AssignedByLabel).HasMaxLength(120).IsRequired();
        role.Property(x => x.LastTestErrorCode).HasMaxLength(80);
        // A business holds at most one assignment for each role.
        role.HasIndex(x => new { x.BusinessId, x.Role }).IsUnique();
        role.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        role.HasOne<Printer>().WithMany().HasForeignKey(x => x.PrinterId).OnDelete(DeleteBehavior.Restrict);
        // A print job referenced as the last test job of an assignment cannot be deleted.
        role.HasOne<PrintJob>().WithMany().HasForeignKey(x => x.LastTestPrintJobId).OnDelete(DeleteBehavior.Restrict);

        var groupPrinter = modelBuilder.Entity<PreparationGroupPrinter>();
        groupPrinter.ToTable("preparation_group_printers");
        groupPrinter.HasKey(x => x.Id);
        groupPrinter.Property(x => x.Status).HasConversion<string>().HasMaxLength(32);
        groupPrinter.Property(x => x.AssignedByLabel).HasMaxLength(120).IsRequired();
        groupPrinter.Property(x => x.LastTestErrorCode).HasMaxLength(80);
        // A printer can be linked to a given preparation group only once.
        groupPrinter.HasIndex(x => new { x.PreparationGroupId, x.PrinterId }).IsUnique();
        groupPrinter.HasIndex(x => new { x.BusinessId, x.IsActive });
        groupPrinter.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        groupPrinter.HasOne<PreparationGroup>().WithMany().HasForeignKey(x => x.PreparationGroupId).OnDelete(DeleteBehavior.Restrict);
        groupPrinter.HasOne<Printer>().WithMany().HasForeignKey(x => x.PrinterId).OnDelete(DeleteBehavior.Restrict);
        groupPrinter.HasOne<PrintJob>().WithMany().HasForeignKey(x => x.LastTestPrintJobId).OnDelete(DeleteBehavior.Restrict);

        var job = modelBuilder.Entity<PrintJob>();
        job.ToTable("print_jobs", table => {
            table.HasCheckConstraint("CK_print_jobs_template_version", "\"TemplateVersion\" > 0");
            table.HasCheckConstraint("CK_print_jobs_attempt_count", "\"AttemptCount\" >= 0");
        });
        job.HasKey(x => x.Id);
        job.Property(x => x.Type).HasConversion<string>().HasMaxLength(32);
        job.Property(x => x.Status).HasConversion<string>().HasMaxLength(24);
        // jsonb is a PostgreSQL column type, so this model targets PostgreSQL; the payload is
        // required.
        job.Property(x => x.PayloadJson).HasColumnType("jsonb").IsRequired();
        job.Property(x => x.WindowsJobId).HasMaxLength(120);
        job.Property(x => x.ErrorCode).HasMaxLength(80);
        // A second job with the same idempotency key is rejected by the database.
        job.HasIndex(x => x.IdempotencyKey).IsUnique();
        job.HasIndex(x => new { x.SalesOrderId, x.Type });
        // Composite index ordered by Status then NextAttemptAt, suited to finding jobs in one
        // status by their next attempt time.
        job.HasIndex(x => new { x.Status, x.NextAttemptAt });
        job.HasOne<Business>().WithMany().HasForeignKey(x => x.BusinessId).OnDelete(DeleteBehavior.Restrict);
        job.HasOne<Printer>().WithMany().HasForeignKey(x => x.PrinterId).OnDelete(DeleteBehavior.Restrict);
        job.HasOne<SalesOrder>().WithMany().HasForeignKey(x => x.SalesOrderId).OnDelete(DeleteBehavior.Restrict);
        // Self-reference: a job that is the parent of another job cannot be deleted while the
        // child exists.
        job.HasOne<PrintJob>().WithMany().HasForeignKey(x => x.ParentPrintJobId).OnDelete(DeleteBehavior.Restrict);

        var attempt = modelBuilder.Entity<PrintAttempt>();
        attempt.ToTable("print_attempts", table => {
            // Attempt numbers must be 1 or greater.
            table.HasCheckConstraint("CK_print_attempts_attempt_number", "\"AttemptNumber\" > 0");
        });
        attempt.HasKey(x => x.Id);
        attempt.Property(x => x.Outcome).HasConversion<string>().HasMaxLength(24);
        attempt.Property(x => x.WindowsJobId).HasMaxLength(120);
        attempt.Property(x => x.ErrorCode).HasMaxLength(80);
        // Each attempt number occurs once per job, so two attempts recorded with the same number
        // for one job fail on insert.
        attempt.HasIndex(x => new { x.PrintJobId, x.AttemptNumber }).IsUnique();
        // Deleting a job removes its attempts, but the delete still fails if the job is referenced
        // by a child job or a role or group assignment, since those keys restrict.
        attempt.HasOne<PrintJob>().WithMany().HasForeignKey(x => x.PrintJobId).OnDelete(DeleteBehavior.Cascade);
    }
}
