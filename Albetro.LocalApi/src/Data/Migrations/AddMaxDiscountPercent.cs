/*
 * Adds a nullable integer MaxDiscountPercent column to albetro.business_settings, removes it again
 * on rollback, and records the full relational model that Entity Framework Core expects once that
 * column exists. The migrations runner calls Up going forward and Down going back, so Down must
 * undo exactly what Up adds; neither method touches any other table. BuildTargetModel only
 * describes tables, columns, indexes, check constraints, one sequence and the foreign keys of the
 * model at this point, and issues no SQL of its own. Entity and property names in it are plain
 * strings, so they must match the domain classes and database columns exactly.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;

namespace Albetro.LocalApi.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AlbetroDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260823000501_AddMaxDiscountPercent")]
    public partial class AddMaxDiscountPercent : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so every existing settings row gets NULL
            // and nothing is backfilled; readers must handle null apart from any number. No check
            // constraint comes with it, so the database accepts any 32-bit integer here, including
            // values below 0 or above 100.
            migrationBuilder.AddColumn<int>(
                name: "MaxDiscountPercent",
                schema: "albetro",
                table: "business_settings",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored MaxDiscountPercent value, and running Up
            // again brings the column back with NULL in every row. Schema and table names must
            // stay identical to those in Up, or Down would target a different table.
            migrationBuilder.DropColumn(
                name: "MaxDiscountPercent",
                schema: "albetro",
                table: "business_settings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The default schema "albetro" applies to any object that names no schema of its own,
            // though every table below names it explicitly. The identifier length of 63 matches
            // PostgreSQL's limit, so longer index, key and constraint names are cut to fit.
            modelBuilder
                .HasDefaultSchema("albetro")
                .HasAnnotation("ProductVersion", "10.0.4")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Under this Npgsql convention, integer keys with value generation become identity
            // columns that still accept explicit values. The keys below are all uuid columns
            // marked ValueGeneratedOnAdd, so when a new entity's key is left unset EF Core fills
            // it in before the insert instead.
            Microsoft.EntityFrameworkCore.NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Declares a bigint sequence in the albetro schema that starts at 1 and steps by 1.
            // SalesCheck.Number takes its default from it through nextval, so all businesses draw
            // from one counter: if business A gets 1 and 2 and business B gets 3, A's next check
            // is 4. Values taken by aborted inserts are not given back, so gaps appear there too.
            Microsoft.EntityFrameworkCore.RelationalModelBuilderExtensions.HasSequence(modelBuilder, "check_number_sequence", "albetro");

            // Session rows, each tied to one business, one user and one terminal, with expiry and
            // revocation timestamps kept as separate columns.
            modelBuilder.Entity("Albetro.LocalApi.Domain.AppSession", b =>
                {
                    // Keys use the uuid type; with ValueGeneratedOnAdd a value is created when the
                    // row is added without one, and the same pattern repeats for every entity's Id
                    // below.
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("ExpiresAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("LastSeenAt")
                        .HasColumnType("timestamp with time zone");

                    // RevokedAt stays NULL until a session is revoked, and the filtered unique
                    // index further down depends on that NULL state.
                    b.Property<System.DateTimeOffset?>("RevokedAt")
                        .HasColumnType("timestamp with time zone");

                    // TerminalId here is free text of up to 100 characters, not a foreign key to
                    // the terminals table, so the database does not check that it names an
                    // existing terminal.
                    b.Property<string>("TerminalId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("TerminalName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // Required and capped at 64 characters; the unique index below means no two
                    // sessions, active or not, may ever share a hash, and inserting a duplicate
                    // fails with a unique violation.
                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("UserId")
                        .HasColumnType("uuid");

                    b.HasKey("Id");

                    b.HasIndex("TokenHash")
                        .IsUnique();

                    b.HasIndex("UserId");

                    // Partial unique index: at most one session per business and user may have
                    // RevokedAt NULL. If a user holds such a session, inserting a second one fails
                    // until the first gets a RevokedAt value. Expired but unrevoked sessions still
                    // count, since the filter looks only at RevokedAt, not at ExpiresAt.
                    b.HasIndex("BusinessId", "UserId")
                        .IsUnique()
                        .HasFilter("\"RevokedAt\" IS NULL");

                    // Composite index that can serve lookups by business and user with a range or
                    // ordering on ExpiresAt; it is not unique, so it adds no rule of its own.
                    b.HasIndex("BusinessId", "UserId", "ExpiresAt");

                    b.ToTable("app_sessions", "albetro");
                });

            // User rows belonging to one business, with a PIN hash, a role string, lockout fields
            // and flags for deletion, activity, ownership and admin status.
            modelBuilder.Entity("Albetro.LocalApi.Domain.AppUser", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset?>("DeletedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    // FailedPinAttempts is a plain integer with no check constraint, so the
                    // database does not bound it; any counting and reset rules live in the code
                    // that writes it.
                    b.Property<int>("FailedPinAttempts")
                        .HasColumnType("integer");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsBusinessOwner")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsSystemAdmin")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("LockedUntil")
                        .HasColumnType("timestamp with time zone");

                    // PinHash is required, so every user row must carry a value of at most 255
                    // characters even when Username is absent.
                    b.Property<string>("PinHash")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    // Username is optional: unlike DisplayName it has no IsRequired, so the column
                    // allows NULL.
                    b.Property<string>("Username")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.HasKey("Id");

                    // Partial unique index over rows where IsBusinessOwner is true: each business
                    // can have at most one owner row, while rows with false are not limited.
                    // IsDeleted is not part of the filter, so a user flagged as deleted but still
                    // marked as owner keeps blocking a second owner.
                    b.HasIndex("BusinessId")
                        .IsUnique()
                        .HasFilter("\"IsBusinessOwner\" = TRUE");

                    b.HasIndex("BusinessId", "DisplayName");

                    // Non-unique index on business and the deletion flag; several users per
                    // business may share either value.
                    b.HasIndex("BusinessId", "IsDeleted");

                    // Usernames are unique within one business only when set: any number of users
                    // may have NULL, two businesses may reuse the same name, and rows flagged
                    // IsDeleted still hold their name because the filter checks only for NULL.
                    b.HasIndex("BusinessId", "Username")
                        .IsUnique()
                        .HasFilter("\"Username\" IS NOT NULL");

                    b.ToTable("app_users", "albetro");
                });

            // Audit rows that record an event type, the affected entity, optional actor, approver
            // and business, a reason and a JSON body, each linked to the command that produced it.
            modelBuilder.Entity("Albetro.LocalApi.Domain.AuditEvent", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ActorUserId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ApproverUserId")
                        .HasColumnType("uuid");

                    // BusinessId is nullable here, unlike almost every other table, so an audit
                    // row can exist with no business at all.
                    b.Property<System.Guid?>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    // DataJson is stored as jsonb, so PostgreSQL rejects text that is not valid
                    // JSON when the row is written; the column is also required, so an event with
                    // no data still needs some JSON value.
                    b.Property<string>("DataJson")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    // EntityId is optional and is not a foreign key, so the database does not
                    // check that it points at a row of the named EntityType.
                    b.Property<System.Guid?>("EntityId")
                        .HasColumnType("uuid");

                    b.Property<string>("EntityType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<System.DateTimeOffset>("OccurredAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Reason")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("ActorUserId");

                    b.HasIndex("ApproverUserId");

                    b.HasIndex("BusinessId", "OccurredAt");

                    // One command can produce several audit rows of different event types, but
                    // each pair of command and event type only once; writing the same pair again
                    // fails with a unique violation.
                    b.HasIndex("CommandId", "EventType")
                        .IsUnique();

                    b.ToTable("audit_events", "albetro");
                });

            // Business rows hold a name, a profile string, a time zone string and an active flag;
            // most other tables point back here through BusinessId.
            modelBuilder.Entity("Albetro.LocalApi.Domain.Business", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("character varying(160)");

                    b.Property<string>("Profile")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<string>("TimeZone")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // The index on Name is not unique, so two businesses may share the same name.
                    b.HasIndex("Name");

                    b.ToTable("businesses", "albetro");
                });

            // Per-business settings such as bank details, display switches, cash register mode,
            // role permissions, UI theme and the MaxDiscountPercent column added by Up.
            modelBuilder.Entity("Albetro.LocalApi.Domain.BusinessSettings", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AccountHolder")
                        .HasMaxLength(160)
                        .HasColumnType("character varying(160)");

                    b.Property<string>("BankName")
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<bool>("BekoX30Enabled")
                        .HasColumnType("boolean");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    // CashRegisterMode is required and has a database default of 'PerDevice'. With
                    // ValueGeneratedOnAdd, EF Core leaves the column out of an insert when the
                    // property still holds its default value (null for a string), lets the
                    // database fill in 'PerDevice' and reads the stored value back.
                    b.Property<string>("CashRegisterMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)")
                        .HasDefaultValue("PerDevice");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("CustomerDisplayEnabled")
                        .HasColumnType("boolean");

                    // Iban is capped at 34 characters; no check constraint limits its format.
                    b.Property<string>("Iban")
                        .HasMaxLength(34)
                        .HasColumnType("character varying(34)");

                    // KitchenDisplayEnabled has a database default of true, applied to inserted
                    // rows that do not supply the column; WaiterDisplayEnabled below follows the
                    // same pattern.
                    b.Property<bool>("KitchenDisplayEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasDefaultValue(true);

                    // This entry must agree with Up: an int? property on a nullable integer
                    // column, or the next comparison against this model would find a difference.
                    b.Property<int?>("MaxDiscountPercent")
                        .HasColumnType("integer");

                    // RolePermissionsJson is text, not jsonb, so unlike the jsonb columns
                    // elsewhere the database does not check that its content parses as JSON; it is
                    // also nullable.
                    b.Property<string>("RolePermissionsJson")
                        .HasColumnType("text");

                    // SetupCompletedAt stays NULL until something sets it, and no constraint links
                    // it to any other column.
                    b.Property<System.DateTimeOffset?>("SetupCompletedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("UiTheme")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("WaiterDisplayEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("boolean")
                        .HasDefaultValue(true);

                    b.HasKey("Id");

                    // A unique index on BusinessId allows at most one settings row per business,
                    // so creating settings for a business that already has them fails.
                    b.HasIndex("BusinessId")
                        .IsUnique();

                    b.ToTable("business_settings", "albetro");
                });

            // Cash movements recorded against one cash shift, each with a positive amount, a type
            // string, a reason, the user who created it and the command that produced it.
            modelBuilder.Entity("Albetro.LocalApi.Domain.CashMovement", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("AmountKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CashShiftId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("CreatedByUserId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("OccurredAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    // Type is free text of up to 16 characters with no check constraint on its
                    // values.
                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("BusinessId");

                    // Each command can create at most one cash movement, so replaying a command
                    // that already wrote one fails on this unique index.
                    b.HasIndex("CommandId")
                        .IsUnique();

                    b.HasIndex("CreatedByUserId");

                    // Composite index that can serve listing a shift's movements in time order; it
                    // is not unique, so movements may share a timestamp.
                    b.HasIndex("CashShiftId", "OccurredAt");

                    b.ToTable("cash_movements", "albetro", t =>
                        {
                            // AmountKurus must be greater than zero: 0 and negative values are
                            // rejected, so a movement's direction cannot come from the sign of its
                            // amount.
                            t.HasCheckConstraint("CK_cash_movements_amount", "\"AmountKurus\" > 0");
                        });
                });

            // Cash shifts per business and register, tracking opening cash, running totals for
            // sales, refunds, cash in and out, expected and counted cash and the difference, with
            // open and close details.
            modelBuilder.Entity("Albetro.LocalApi.Domain.CashShift", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<long>("CashInKurus")
                        .HasColumnType("bigint");

                    b.Property<long>("CashOutKurus")
                        .HasColumnType("bigint");

                    b.Property<long>("CashRefundsKurus")
                        .HasColumnType("bigint");

                    b.Property<long>("CashSalesKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid?>("CloseCommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset?>("ClosedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid?>("ClosedByUserId")
                        .HasColumnType("uuid");

                    b.Property<string>("ClosingNote")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    // CountedCashKurus, DifferenceKurus, ClosedAt and ClosedByUserId are nullable
                    // because an open shift has none of them; the close_values check below ties
                    // three of them to Status.
                    b.Property<long?>("CountedCashKurus")
                        .HasColumnType("bigint");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DeviceMode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    // DifferenceKurus has no sign check, so unlike the other amount columns it may
                    // be negative.
                    b.Property<long?>("DifferenceKurus")
                        .HasColumnType("bigint");

                    // No constraint links ExpectedCashKurus to the opening cash and running
                    // totals, or DifferenceKurus to counted minus expected; those sums are only as
                    // right as the code that writes them.
                    b.Property<long>("ExpectedCashKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid>("OpenCommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("OpenedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("OpenedByUserId")
                        .HasColumnType("uuid");

                    b.Property<long>("OpeningCashKurus")
                        .HasColumnType("bigint");

                    b.Property<string>("RegisterId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("RegisterName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // CloseCommandId is unique but nullable; PostgreSQL treats NULLs as distinct
                    // in a unique index, so any number of open shifts without a close command can
                    // coexist.
                    b.HasIndex("CloseCommandId")
                        .IsUnique();

                    b.HasIndex("ClosedByUserId");

                    // Each command can open at most one shift, so a repeated open command fails
                    // here.
                    b.HasIndex("OpenCommandId")
                        .IsUnique();

                    b.HasIndex("OpenedByUserId");

                    b.HasIndex("BusinessId", "OpenedAt");

                    // Non-unique index on business, device mode, register and opening time that
                    // can serve listing one register's shifts in time order.
                    b.HasIndex("BusinessId", "DeviceMode", "RegisterId", "OpenedAt");

                    // Partial unique index over rows with Status 'Open': each business, device
                    // mode and register pair may have one open shift at a time. With an open shift
                    // on register R1, opening another on R1 fails, opening one on R2 succeeds, and
                    // once the first is set to 'Closed' a new R1 shift can open.
                    b.HasIndex("BusinessId", "DeviceMode", "RegisterId", "Status")
                        .IsUnique()
                        .HasFilter("\"Status\" = 'Open'");

                    b.ToTable("cash_shifts", "albetro", t =>
                        {
                            // The four running totals, cash in, cash out, refunds and sales, each
                            // must be zero or more, so a total that would drop below zero fails
                            // the update.
                            t.HasCheckConstraint("CK_cash_shifts_cash_in", "\"CashInKurus\" >= 0");

                            t.HasCheckConstraint("CK_cash_shifts_cash_out", "\"CashOutKurus\" >= 0");

                            t.HasCheckConstraint("CK_cash_shifts_cash_refunds", "\"CashRefundsKurus\" >= 0");

                            t.HasCheckConstraint("CK_cash_shifts_cash_sales", "\"CashSalesKurus\" >= 0");

                            // Ties close fields to Status: an 'Open' row must have
                            // CountedCashKurus, DifferenceKurus and ClosedAt all NULL, and a
                            // 'Closed' row must have all three set. Any other Status value
                            // satisfies neither branch, so only 'Open' and 'Closed' are accepted;
                            // closing a shift requires writing all three fields together with the
                            // new status.
                            t.HasCheckConstraint("CK_cash_shifts_close_values", "(\"Status\" = 'Open' AND \"CountedCashKurus\" IS NULL AND \"DifferenceKurus\" IS NULL AND \"ClosedAt\" IS NULL) OR (\"Status\" = 'Closed' AND \"CountedCashKurus\" IS NOT NULL AND \"DifferenceKurus\" IS NOT NULL AND \"ClosedAt\" IS NOT NULL)");

                            // Expected and opening cash must also be zero or more; DifferenceKurus
                            // and CountedCashKurus have no such check.
                            t.HasCheckConstraint("CK_cash_shifts_expected", "\"ExpectedCashKurus\" >= 0");

                            t.HasCheckConstraint("CK_cash_shifts_opening", "\"OpeningCashKurus\" >= 0");
                        });
                });

            // Per-business link to a central service, holding codes, central business and terminal
            // ids, an enabled flag, a sequence counter and the outcome of the last sync.
            modelBuilder.Entity("Albetro.LocalApi.Domain.CloudConnection", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("BusinessCode")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CentralBusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CentralTerminalId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DisplayName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<bool>("IsEnabled")
                        .HasColumnType("boolean");

                    // LastAssignedSequence is a plain bigint with no check; nothing in the schema
                    // ties it to OutboxEvent.TerminalSequence.
                    b.Property<long>("LastAssignedSequence")
                        .HasColumnType("bigint");

                    b.Property<System.DateTimeOffset?>("LastSyncAttemptAt")
                        .HasColumnType("timestamp with time zone");

                    // LastSyncError is nullable and capped at 500 characters, so longer messages
                    // must be cut before saving or the write fails.
                    b.Property<string>("LastSyncError")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<System.DateTimeOffset?>("LastSyncSucceededAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("PairedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("TerminalCode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Unique BusinessId: each business can have at most one cloud connection row.
                    b.HasIndex("BusinessId")
                        .IsUnique();

                    // Unique CentralTerminalId: the same central terminal id cannot be recorded by
                    // two connection rows.
                    b.HasIndex("CentralTerminalId")
                        .IsUnique();

                    b.ToTable("cloud_connections", "albetro");
                });

            // Per-business license lease, storing its identifiers, plan, state, issue, expiry,
            // grace and refresh times, entitlements as JSON, a payload with its signature,
            // algorithm and key id, and refresh results.
            modelBuilder.Entity("Albetro.LocalApi.Domain.LicenseLeaseState", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    // No check relates ActiveTerminalCount to MaxTerminals, so the database
                    // accepts a count above the maximum.
                    b.Property<int>("ActiveTerminalCount")
                        .HasColumnType("integer");

                    b.Property<string>("Algorithm")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("character varying(16)");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    // EntitlementsJson is jsonb and required, so it must hold valid JSON; Payload
                    // and Signature below are plain text columns the database does not parse.
                    b.Property<string>("EntitlementsJson")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<System.DateTimeOffset>("ExpiresAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("GraceUntil")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("IssuedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("KeyId")
                        .IsRequired()
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)");

                    b.Property<System.DateTimeOffset?>("LastObservedUtc")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset?>("LastRefreshAttemptAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("LastRefreshError")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<System.DateTimeOffset?>("LastRefreshSucceededAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("LeaseId")
                        .HasColumnType("uuid");

                    b.Property<int>("MaxTerminals")
                        .HasColumnType("integer");

                    b.Property<string>("Payload")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("PlanCode")
                        .IsRequired()
                        .HasMaxLength(48)
                        .HasColumnType("character varying(48)");

                    b.Property<string>("PlanName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<System.DateTimeOffset>("RefreshAfter")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("ServerUtc")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Signature")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("State")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<System.Guid>("SubscriptionId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Unique BusinessId keeps at most one lease state row per business, so a newer
                    // lease must update that row rather than add another.
                    b.HasIndex("BusinessId")
                        .IsUnique();

                    // LeaseId is unique as well, so the same lease cannot be stored for two
                    // businesses.
                    b.HasIndex("LeaseId")
                        .IsUnique();

                    b.ToTable("license_lease_states", "albetro");
                });

            // Lines of a sales order, with quantity, voided and comped quantities, unit price,
            // line total, tax rates, a product name copy, chosen options as JSON and an optional
            // product link.
            modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItem", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<int>("AccommodationTaxRateBasisPoints")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    // numeric(12,3) holds up to 12 digits, 3 after the decimal point, so the
                    // largest value is 999999999.999; a value such as 1.2345 is rounded to 1.235
                    // on storing. Quantity and VoidedQuantity use the same type.
                    b.Property<decimal>("CompedQuantity")
                        .HasPrecision(12, 3)
                        .HasColumnType("numeric(12,3)");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsAccommodation")
                        .HasColumnType("boolean");

                    // No constraint ties LineTotalKurus to UnitPriceKurus times Quantity or to the
                    // voided and comped amounts; only the sign is checked below.
                    b.Property<long>("LineTotalKurus")
                        .HasColumnType("bigint");

                    b.Property<string>("Note")
                        .HasMaxLength(500)
                        .HasColumnType("character varying(500)");

                    b.Property<System.Guid>("OrderId")
                        .HasColumnType("uuid");

                    // ProductId is nullable, so an order item can exist without a product row;
                    // ProductNameSnapshot is required, so every item keeps its own name either
                    // way.
                    b.Property<System.Guid?>("ProductId")
                        .HasColumnType("uuid");

                    b.Property<string>("ProductNameSnapshot")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("character varying(160)");

                    b.Property<decimal>("Quantity")
                        .HasPrecision(12, 3)
                        .HasColumnType("numeric(12,3)");

                    // SelectedOptionsJson is required jsonb, so an item with no options still
                    // needs a valid JSON value.
                    b.Property<string>("SelectedOptionsJson")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<int>("TaxRateBasisPoints")
                        .HasColumnType("integer");

                    b.Property<long>("UnitPriceKurus")
                        .HasColumnType("bigint");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<decimal>("VoidedQuantity")
                        .HasPrecision(12, 3)
                        .HasColumnType("numeric(12,3)");

                    b.HasKey("Id");

                    // Separate indexes exist on OrderId alone and on BusinessId with OrderId;
                    // neither is unique.
                    b.HasIndex("OrderId");

                    b.HasIndex("ProductId");

                    b.HasIndex("BusinessId", "OrderId");

                    b.ToTable("order_items", "albetro", t =>
                        {
                            // AccommodationTaxRateBasisPoints must lie between 0 and 10000
                            // inclusive: 800 passes, while -1 and 10001 are rejected.
                            t.HasCheckConstraint("CK_order_items_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");

                            // If IsAccommodation is false, the accommodation rate must be exactly
                            // 0; if true, any rate inside the range above is allowed, 0 included.
                            // Turning the flag off therefore also needs the rate reset to 0 in the
                            // same write.
                            t.HasCheckConstraint("CK_order_items_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");

                            // Voided plus comped may not exceed the ordered quantity. With
                            // Quantity 3, VoidedQuantity 1 and CompedQuantity 2 the row passes;
                            // raising CompedQuantity to 2.5 makes the sum 3.5 and the write fails.
                            t.HasCheckConstraint("CK_order_items_adjusted_quantity", "\"CompedQuantity\" >= 0 AND \"VoidedQuantity\" + \"CompedQuantity\" <= \"Quantity\"");

                            t.HasCheckConstraint("CK_order_items_line_total", "\"LineTotalKurus\" >= 0");

                            // Quantity must be strictly positive, so a zero-quantity line cannot
                            // be stored at all.
                            t.HasCheckConstraint("CK_order_items_quantity", "\"Quantity\" > 0");

                            // The general tax rate has the same 0 to 10000 inclusive range as the
                            // accommodation rate, but no flag limits its use.
                            t.HasCheckConstraint("CK_order_items_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");

                            t.HasCheckConstraint("CK_order_items_unit_price", "\"UnitPriceKurus\" >= 0");

                            // VoidedQuantity alone must lie between 0 and Quantity; together with
                            // the adjusted check above, CompedQuantity is limited to Quantity
                            // minus VoidedQuantity.
                            t.HasCheckConstraint("CK_order_items_voided_quantity", "\"VoidedQuantity\" >= 0 AND \"VoidedQuantity\" <= \"Quantity\"");
                        });
                });

            // Routing rows linking one order item to a printer and a preparation group.
            modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItemPrintDestination", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("OrderItemId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("PreparationGroupId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("PrinterId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("PreparationGroupId");

                    b.HasIndex("PrinterId");

                    b.HasIndex("BusinessId", "PrinterId");

                    // The same order item may go to several printers or groups, but each
                    // combination of item, printer and group only once.
                    b.HasIndex("OrderItemId", "PrinterId", "PreparationGroupId")
                        .IsUnique();

                    b.ToTable("order_item_print_destinations", "albetro");
                });

            // Outbox rows holding an event type, the aggregate it concerns, a JSON payload, an
            // attempt count, an optional terminal sequence and a publish time.
            modelBuilder.Entity("Albetro.LocalApi.Domain.OutboxEvent", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AggregateId")
                        .HasColumnType("uuid");

                    b.Property<string>("AggregateType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // AttemptCount has no check constraint, unlike PrintJob's attempt count, so
                    // the database accepts negative values here.
                    b.Property<int>("AttemptCount")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("EventType")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<System.DateTimeOffset>("OccurredAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<System.DateTimeOffset?>("PublishedAt")
                        .HasColumnType("timestamp with time zone");

                    // TerminalSequence is nullable; the unique index below only covers rows where
                    // it is set.
                    b.Property<long?>("TerminalSequence")
                        .HasColumnType("bigint");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Among rows with a TerminalSequence and no PublishedAt, each sequence number
                    // may appear once per business. Once a row gets a PublishedAt value it drops
                    // out of the index, so a later unpublished row may reuse its number; rows with
                    // no sequence are never restricted.
                    b.HasIndex("BusinessId", "TerminalSequence")
                        .IsUnique()
                        .HasFilter("\"TerminalSequence\" IS NOT NULL AND \"PublishedAt\" IS NULL");

                    // Non-unique index on business, publish time and occurrence time that can
                    // serve finding a business's unpublished rows, those with PublishedAt NULL, in
                    // time order.
                    b.HasIndex("BusinessId", "PublishedAt", "OccurredAt");

                    b.ToTable("outbox_events", "albetro");
                });

            // Payments against a sales check, with amount, tendered amount and change, method,
            // status, timing, an external reference, and optional links to a cash shift, a
            // terminal and the payment being reversed.
            modelBuilder.Entity("Albetro.LocalApi.Domain.Payment", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("AmountKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    // CashShiftId is nullable, so a payment can be stored without any cash shift.
                    b.Property<System.Guid?>("CashShiftId")
                        .HasColumnType("uuid");

                    b.Property<long>("ChangeAmountKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid>("CheckId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset?>("CompletedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)");

                    b.Property<string>("ExternalReference")
                        .HasMaxLength(160)
                        .HasColumnType("character varying(160)");

                    b.Property<string>("Method")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.Guid?>("ReversalOfPaymentId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset?>("StartedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<long>("TenderedAmountKurus")
                        .HasColumnType("bigint");

                    // TerminalId here is a nullable uuid foreign key to terminals, unlike
                    // AppSession.TerminalId, which is unlinked text.
                    b.Property<System.Guid?>("TerminalId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("CashShiftId");

                    b.HasIndex("CheckId");

                    // Each command creates at most one payment, so a repeated command fails on
                    // this unique index instead of charging twice.
                    b.HasIndex("CommandId")
                        .IsUnique();

                    // ExternalReference is indexed but not unique, so two payments may carry the
                    // same reference.
                    b.HasIndex("ExternalReference");

                    b.HasIndex("ReversalOfPaymentId");

                    b.HasIndex("TerminalId");

                    // Non-unique index on business, check and status that can serve reading a
                    // check's payments in a given status.
                    b.HasIndex("BusinessId", "CheckId", "Status");

                    b.ToTable("payments", "albetro", t =>
                        {
                            // AmountKurus must be above 0 whatever the Status is, so a reversal
                            // cannot be stored as a negative amount and must use a positive one.
                            t.HasCheckConstraint("CK_payments_amount", "\"AmountKurus\" > 0");

                            // Change must equal tendered minus amount exactly. With tendered 20000
                            // and amount 17500, change must be 2500; storing 0 or 3000 fails, so
                            // all three values must be written together.
                            t.HasCheckConstraint("CK_payments_change", "\"ChangeAmountKurus\" = \"TenderedAmountKurus\" - \"AmountKurus\"");

                            // Tendered must be at least the amount, which, together with the
                            // change check, keeps change at zero or above.
                            t.HasCheckConstraint("CK_payments_tendered", "\"TenderedAmountKurus\" >= \"AmountKurus\"");
                        });
                });

            // Splits of a payment across order items, each with an amount and a quantity.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PaymentItemAllocation", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<long>("AmountKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("OrderItemId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("PaymentId")
                        .HasColumnType("uuid");

                    // Quantity here is numeric with no precision or scale, so it can hold more
                    // fractional digits than OrderItem's numeric(12,3) columns.
                    b.Property<decimal>("Quantity")
                        .HasColumnType("numeric");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("OrderItemId");

                    // Each payment may allocate to a given order item only once; further amounts
                    // for the same pair must update that row.
                    b.HasIndex("PaymentId", "OrderItemId")
                        .IsUnique();

                    b.ToTable("payment_item_allocations", "albetro", t =>
                        {
                            // Allocation amounts may be 0 but not negative, while the quantity
                            // must be strictly positive.
                            t.HasCheckConstraint("CK_payment_item_allocations_amount", "\"AmountKurus\" >= 0");

                            t.HasCheckConstraint("CK_payment_item_allocations_quantity", "\"Quantity\" > 0");
                        });
                });

            // Preparation groups per business, each with a name, a sort position and an active
            // flag.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroup", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Group names are unique within a business, with no regard to IsActive, so an
                    // inactive group still holds its name.
                    b.HasIndex("BusinessId", "Name")
                        .IsUnique();

                    // The SortOrder index is not unique, so two groups may share a sort position
                    // and their order among equals is not fixed.
                    b.HasIndex("BusinessId", "SortOrder");

                    b.ToTable("preparation_groups", "albetro");
                });

            // Links between a preparation group and a printer, with a status, who assigned it, and
            // the result of the last test print.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroupPrinter", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AssignedByLabel")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("LastTestErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)");

                    b.Property<System.Guid?>("LastTestPrintJobId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset?>("LastTestedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("PreparationGroupId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("PrinterId")
                        .HasColumnType("uuid");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("LastTestPrintJobId");

                    b.HasIndex("PrinterId");

                    b.HasIndex("BusinessId", "IsActive");

                    // A printer can be linked to many groups and a group to many printers, but
                    // each pair only once.
                    b.HasIndex("PreparationGroupId", "PrinterId")
                        .IsUnique();

                    b.ToTable("preparation_group_printers", "albetro");
                });

            // One ticket per order and preparation group, with a status, timestamps for each stage
            // and a version number.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicket", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    // The stage timestamps are all nullable and no constraint orders them or ties
                    // them to Status.
                    b.Property<System.DateTimeOffset?>("CancelledAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("OrderId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("PreparationGroupId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset?>("ReadyAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset?>("ServedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset?>("StartedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.DateTimeOffset>("SubmittedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    // Version is a concurrency token: EF Core puts the loaded value in the WHERE
                    // clause of each update or delete, and if another writer changed it first no
                    // row matches and SaveChanges throws DbUpdateConcurrencyException. The code
                    // must raise Version on each write for this to detect anything.
                    b.Property<int>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.HasIndex("PreparationGroupId");

                    // A sales order can have at most one ticket per preparation group; a second
                    // ticket for the same pair fails.
                    b.HasIndex("OrderId", "PreparationGroupId")
                        .IsUnique();

                    // Non-unique index on business, status and submission time that can serve
                    // listing a business's tickets in a given state in time order.
                    b.HasIndex("BusinessId", "Status", "SubmittedAt");

                    b.ToTable("preparation_tickets", "albetro", t =>
                        {
                            // Version must be at least 1, so new tickets must start at 1 or above,
                            // not at the int default of 0.
                            t.HasCheckConstraint("CK_preparation_tickets_version", "\"Version\" > 0");
                        });
                });

            // Items of a preparation ticket, each pointing at one order item.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicketItem", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("OrderItemId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("PreparationTicketId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("OrderItemId");

                    b.HasIndex("BusinessId", "OrderItemId");

                    // An order item appears at most once on a given ticket, though it may appear
                    // on several tickets.
                    b.HasIndex("PreparationTicketId", "OrderItemId")
                        .IsUnique();

                    b.ToTable("preparation_ticket_items", "albetro");
                });

            // Individual attempts of a print job, numbered per job, with an outcome, an error
            // code, a job id reported by Windows and start and finish times.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PrintAttempt", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<int>("AttemptNumber")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)");

                    b.Property<System.DateTimeOffset?>("FinishedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.Guid>("PrintJobId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("StartedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("WindowsJobId")
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.HasKey("Id");

                    // Attempt numbers are unique per print job, so writing attempt 2 twice for one
                    // job fails.
                    b.HasIndex("PrintJobId", "AttemptNumber")
                        .IsUnique();

                    b.ToTable("print_attempts", "albetro", t =>
                        {
                            // Attempt numbers start at 1; 0 and negatives are rejected.
                            t.HasCheckConstraint("CK_print_attempts_attempt_number", "\"AttemptNumber\" > 0");
                        });
                });

            // Print jobs sent to a printer, with type, status, JSON payload, template version,
            // attempt count, retry and lease times, and optional links to a parent job and a sales
            // order.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PrintJob", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<int>("AttemptCount")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("ErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)");

                    // IdempotencyKey is unique, so a second job with a key already used fails to
                    // insert instead of printing again.
                    b.Property<System.Guid>("IdempotencyKey")
                        .HasColumnType("uuid");

                    // LeaseUntil and NextAttemptAt are nullable and unconstrained; the index on
                    // Status and NextAttemptAt below can serve picking jobs that are due.
                    b.Property<System.DateTimeOffset?>("LeaseUntil")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset?>("NextAttemptAt")
                        .HasColumnType("timestamp with time zone");

                    // ParentPrintJobId points back into this same table, and its Restrict rule
                    // below keeps a parent from being deleted while children reference it.
                    b.Property<System.Guid?>("ParentPrintJobId")
                        .HasColumnType("uuid");

                    b.Property<string>("PayloadJson")
                        .IsRequired()
                        .HasColumnType("jsonb");

                    b.Property<System.Guid>("PrinterId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("SalesOrderId")
                        .HasColumnType("uuid");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<int>("TemplateVersion")
                        .HasColumnType("integer");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("WindowsJobId")
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.HasKey("Id");

                    b.HasIndex("BusinessId");

                    b.HasIndex("IdempotencyKey")
                        .IsUnique();

                    b.HasIndex("ParentPrintJobId");

                    b.HasIndex("PrinterId");

                    // Non-unique index on sales order and job type; several jobs of one type may
                    // exist for the same order.
                    b.HasIndex("SalesOrderId", "Type");

                    b.HasIndex("Status", "NextAttemptAt");

                    b.ToTable("print_jobs", "albetro", t =>
                        {
                            // AttemptCount may be 0 but not negative, and TemplateVersion below
                            // must be at least 1.
                            t.HasCheckConstraint("CK_print_jobs_attempt_count", "\"AttemptCount\" >= 0");

                            t.HasCheckConstraint("CK_print_jobs_template_version", "\"TemplateVersion\" > 0");
                        });
                });

            // Printers per business, named by their Windows name and the print agent that reports
            // them, with optional driver and port names.
            modelBuilder.Entity("Albetro.LocalApi.Domain.Printer", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("DriverName")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("PortName")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<string>("PrintAgentId")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<string>("PrintAgentName")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("WindowsName")
                        .IsRequired()
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.HasKey("Id");

                    // The same Windows printer name may appear under different agents, but only
                    // once per agent within a business.
                    b.HasIndex("BusinessId", "PrintAgentId", "WindowsName")
                        .IsUnique();

                    b.ToTable("printers", "albetro");
                });

            // Assigns a printer to a named role within a business, with a status, who assigned it
            // and the last test result.
            modelBuilder.Entity("Albetro.LocalApi.Domain.PrinterRoleAssignment", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<string>("AssignedByLabel")
                        .IsRequired()
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("LastTestErrorCode")
                        .HasMaxLength(80)
                        .HasColumnType("character varying(80)");

                    b.Property<System.Guid?>("LastTestPrintJobId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset?>("LastTestedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("PrinterId")
                        .HasColumnType("uuid");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("LastTestPrintJobId");

                    b.HasIndex("PrinterId");

                    // Each role may be assigned once per business, so a business has at most one
                    // printer per role; one printer may still hold several roles.
                    b.HasIndex("BusinessId", "Role")
                        .IsUnique();

                    b.ToTable("printer_role_assignments", "albetro");
                });

            // Products per business and category, with price, cost, tax rates, an accommodation
            // flag, availability flags, an optional image and a routing key.
            modelBuilder.Entity("Albetro.LocalApi.Domain.Product", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<int>("AccommodationTaxRateBasisPoints")
                        .HasColumnType("integer");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CategoryId")
                        .HasColumnType("uuid");

                    // CostKurus has no check, unlike PriceKurus, so the database accepts a
                    // negative cost.
                    b.Property<long>("CostKurus")
                        .HasColumnType("bigint");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    // ImageBytes is nullable bytea with no size limit in the schema;
                    // ImageContentType and ImageUpdatedAt are nullable too, and nothing forces the
                    // three to be set together.
                    b.Property<byte[]>("ImageBytes")
                        .HasColumnType("bytea");

                    b.Property<string>("ImageContentType")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<System.DateTimeOffset?>("ImageUpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsAccommodation")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<bool>("IsAvailable")
                        .HasColumnType("boolean");

                    b.Property<string>("KitchenRoutingKey")
                        .HasMaxLength(64)
                        .HasColumnType("character varying(64)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("character varying(160)");

                    b.Property<long>("PriceKurus")
                        .HasColumnType("bigint");

                    b.Property<int>("TaxRateBasisPoints")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("CategoryId");

                    // Non-unique index: two products in the same category may share a name.
                    b.HasIndex("BusinessId", "CategoryId", "Name");

                    b.ToTable("products", "albetro", t =>
                        {
                            // Product tax rates follow the same rules as order items: each rate
                            // lies within 0 to 10000 inclusive, and a product not marked
                            // IsAccommodation must have an accommodation rate of 0.
                            t.HasCheckConstraint("CK_products_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");

                            t.HasCheckConstraint("CK_products_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");

                            // Price may be 0 but not negative.
                            t.HasCheckConstraint("CK_products_price", "\"PriceKurus\" >= 0");

                            t.HasCheckConstraint("CK_products_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");
                        });
                });

            // Product categories per business, with name, sort position and active flag.
            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductCategory", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Category names are unique within a business whether active or not.
                    b.HasIndex("BusinessId", "Name")
                        .IsUnique();

                    b.ToTable("product_categories", "albetro");
                });

            // Option groups of a product, with a name, a sort position, a required flag and
            // minimum and maximum selection counts.
            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionGroup", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    // No constraint ties IsRequired to MinimumSelection, so a group can be marked
                    // required with a minimum of 0.
                    b.Property<bool>("IsRequired")
                        .HasColumnType("boolean");

                    b.Property<int>("MaximumSelection")
                        .HasColumnType("integer");

                    b.Property<int>("MinimumSelection")
                        .HasColumnType("integer");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<System.Guid>("ProductId")
                        .HasColumnType("uuid");

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("BusinessId");

                    // Non-unique index: option groups of one product may share a sort position.
                    b.HasIndex("ProductId", "SortOrder");

                    b.ToTable("product_option_groups", "albetro", t =>
                        {
                            // Maximum must be at least 1 and never below the minimum. Min 0 with
                            // max 1 passes, min 2 with max 3 passes, min 2 with max 1 fails, and
                            // max 0 always fails.
                            t.HasCheckConstraint("CK_product_option_groups_max", "\"MaximumSelection\" >= 1 AND \"MaximumSelection\" >= \"MinimumSelection\"");

                            // Minimum may be 0 but not negative.
                            t.HasCheckConstraint("CK_product_option_groups_min", "\"MinimumSelection\" >= 0");
                        });
                });

            // Values inside an option group, each with a name, a sort position and a price change.
            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionValue", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("GroupId")
                        .HasColumnType("uuid");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    // PriceDeltaKurus has no check, so a value may be negative as well as
                    // positive.
                    b.Property<long>("PriceDeltaKurus")
                        .HasColumnType("bigint");

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("BusinessId");

                    // Values are indexed by group and sort position without uniqueness, and names
                    // are not unique within a group.
                    b.HasIndex("GroupId", "SortOrder");

                    b.ToTable("product_option_values", "albetro");
                });

            // Links a product to a preparation group.
            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductPreparationGroup", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("PreparationGroupId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("ProductId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    b.HasIndex("PreparationGroupId");

                    b.HasIndex("BusinessId", "PreparationGroupId");

                    // A product may be linked to several preparation groups, but to each only
                    // once.
                    b.HasIndex("ProductId", "PreparationGroupId")
                        .IsUnique();

                    b.ToTable("product_preparation_groups", "albetro");
                });

            // Sales checks per business, with a channel, status, customer details, subtotal,
            // discount and grand total, an optional service point, a merge target, a
            // sequence-based number and a version.
            modelBuilder.Entity("Albetro.LocalApi.Domain.SalesCheck", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<string>("Channel")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.DateTimeOffset?>("ClosedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.Guid>("CommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("CustomerName")
                        .HasMaxLength(120)
                        .HasColumnType("character varying(120)");

                    b.Property<string>("CustomerPhone")
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    // DiscountKurus, SubtotalKurus and GrandTotalKurus are each checked only for
                    // sign below; no constraint ties the grand total to subtotal minus discount.
                    b.Property<long>("DiscountKurus")
                        .HasColumnType("bigint");

                    b.Property<long>("GrandTotalKurus")
                        .HasColumnType("bigint");

                    b.Property<System.Guid?>("MergedIntoCheckId")
                        .HasColumnType("uuid");

                    // Number defaults to nextval on check_number_sequence; with
                    // ValueGeneratedOnAdd, EF Core omits it on insert while it holds the default 0
                    // and reads back the value the database assigned.
                    b.Property<long>("Number")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("bigint")
                        .HasDefaultValueSql("nextval('albetro.check_number_sequence')");

                    b.Property<System.Guid?>("OpenedByUserId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("ServicePointId")
                        .HasColumnType("uuid");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<long>("SubtotalKurus")
                        .HasColumnType("bigint");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    // Version is a concurrency token with the same effect as on preparation
                    // tickets, but it has no check constraint here, so 0 is allowed.
                    b.Property<int>("Version")
                        .IsConcurrencyToken()
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    // Each command opens at most one check, so a repeated open command fails on
                    // this unique index.
                    b.HasIndex("CommandId")
                        .IsUnique();

                    b.HasIndex("MergedIntoCheckId");

                    b.HasIndex("OpenedByUserId");

                    b.HasIndex("ServicePointId");

                    // Number is unique per business; since the sequence is shared across
                    // businesses, the same value never repeats anyway, but the index enforces it
                    // per business.
                    b.HasIndex("BusinessId", "Number")
                        .IsUnique();

                    // While a check at a service point has Status 'Open', 'PaymentPending',
                    // 'PartiallyPaid' or 'Paid', no other check in those statuses may use that
                    // point. Moving one to any other status frees the point; checks with no
                    // service point are never restricted.
                    b.HasIndex("BusinessId", "ServicePointId")
                        .IsUnique()
                        .HasFilter("\"ServicePointId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");

                    b.HasIndex("BusinessId", "Status");

                    b.ToTable("sales_checks", "albetro", t =>
                        {
                            // Subtotal, discount and grand total must each be zero or more, so a
                            // discount larger than the subtotal can only be stored if the grand
                            // total stays non-negative by other means.
                            t.HasCheckConstraint("CK_sales_checks_discount", "\"DiscountKurus\" >= 0");

                            t.HasCheckConstraint("CK_sales_checks_subtotal", "\"SubtotalKurus\" >= 0");

                            t.HasCheckConstraint("CK_sales_checks_total", "\"GrandTotalKurus\" >= 0");
                        });
                });

            // Orders within a sales check, each with a sequence number, status and submission
            // time, and the command that created it.
            modelBuilder.Entity("Albetro.LocalApi.Domain.SalesOrder", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CheckId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("CommandId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<int>("SequenceNumber")
                        .HasColumnType("integer");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.DateTimeOffset?>("SubmittedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Each command creates at most one order, so a repeated command fails here.
                    b.HasIndex("CommandId")
                        .IsUnique();

                    b.HasIndex("BusinessId", "Status");

                    // Sequence numbers are unique within a check, so two orders cannot both be
                    // number 2 on the same check.
                    b.HasIndex("CheckId", "SequenceNumber")
                        .IsUnique();

                    b.ToTable("sales_orders", "albetro", t =>
                        {
                            // Order sequence numbers start at 1; 0 and negatives are rejected.
                            t.HasCheckConstraint("CK_sales_orders_sequence", "\"SequenceNumber\" > 0");
                        });
                });

            // Service areas per business, with name, sort position and active flag.
            modelBuilder.Entity("Albetro.LocalApi.Domain.ServiceArea", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Area names are unique within a business, active or not.
                    b.HasIndex("BusinessId", "Name")
                        .IsUnique();

                    b.ToTable("service_areas", "albetro");
                });

            // Service points inside an area, with a code, name, type, capacity, sort position and
            // active flag.
            modelBuilder.Entity("Albetro.LocalApi.Domain.ServicePoint", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("AreaId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<int>("Capacity")
                        .HasColumnType("integer");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("character varying(32)");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<int>("SortOrder")
                        .HasColumnType("integer");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(24)
                        .HasColumnType("character varying(24)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // Non-unique index on area and sort position; points in one area may share a
                    // sort position.
                    b.HasIndex("AreaId", "SortOrder");

                    // Codes are unique per business, not per area, so two areas of one business
                    // cannot reuse a code.
                    b.HasIndex("BusinessId", "Code")
                        .IsUnique();

                    b.ToTable("service_points", "albetro", t =>
                        {
                            // Capacity must be at least 1.
                            t.HasCheckConstraint("CK_service_points_capacity", "\"Capacity\" > 0");
                        });
                });

            // Terminals per business, with a name, a code, an optional central terminal id, a
            // device key hash, customer display settings and the last validation result.
            modelBuilder.Entity("Albetro.LocalApi.Domain.Terminal", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<System.Guid>("BusinessId")
                        .HasColumnType("uuid");

                    b.Property<System.Guid?>("CentralTerminalId")
                        .HasColumnType("uuid");

                    b.Property<System.DateTimeOffset>("CreatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<bool>("CustomerDisplayEnabled")
                        .HasColumnType("boolean");

                    b.Property<string>("CustomerDisplayId")
                        .HasMaxLength(160)
                        .HasColumnType("character varying(160)");

                    b.Property<string>("DeviceKeyHash")
                        .HasMaxLength(255)
                        .HasColumnType("character varying(255)");

                    b.Property<bool>("IsActive")
                        .HasColumnType("boolean");

                    b.Property<System.DateTimeOffset?>("LastValidatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("LastValidationError")
                        .HasMaxLength(240)
                        .HasColumnType("character varying(240)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("character varying(100)");

                    b.Property<System.DateTimeOffset?>("PairedAt")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("TerminalCode")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("character varying(40)");

                    b.Property<System.DateTimeOffset>("UpdatedAt")
                        .HasColumnType("timestamp with time zone");

                    b.HasKey("Id");

                    // CentralTerminalId is unique but nullable, so any number of terminals may
                    // lack one, yet no two may share the same value.
                    b.HasIndex("CentralTerminalId")
                        .IsUnique();

                    // Both name and terminal code must be unique within a business, so renaming a
                    // terminal to a name already in use fails.
                    b.HasIndex("BusinessId", "Name")
                        .IsUnique();

                    b.HasIndex("BusinessId", "TerminalCode")
                        .IsUnique();

                    b.ToTable("terminals", "albetro");
                });

            // Foreign keys are declared in a second pass per entity. A null navigation and an
            // empty WithMany mean neither side has a navigation property. Cascade deletes
            // dependent rows along with the principal; Restrict makes deleting a referenced
            // principal fail.
            modelBuilder.Entity("Albetro.LocalApi.Domain.AppSession", b =>
                {
                    // Deleting a business removes its sessions; deleting a user below does the
                    // same, so sessions never outlive either side.
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("UserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.AppUser", b =>
                {
                    // Restrict here means a business that still has users cannot be deleted; the
                    // many other Restrict links to Business below add the same block for each
                    // table.
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.AuditEvent", b =>
                {
                    // The three audit links are optional, so audit rows may have NULL in these
                    // columns, but while a user or business is referenced by an audit row it
                    // cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("ActorUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("ApproverUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.BusinessSettings", b =>
                {
                    // Settings rows are removed together with their business, but only once the
                    // Restrict links elsewhere let the business be deleted at all.
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.CashMovement", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // A cash shift with movements cannot be deleted, and neither can the user who
                    // created them.
                    b.HasOne("Albetro.LocalApi.Domain.CashShift", null)
                        .WithMany()
                        .HasForeignKey("CashShiftId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("CreatedByUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.CashShift", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // ClosedByUserId is optional, matching the nullable column, while
                    // OpenedByUserId below is required; either way a referenced user cannot be
                    // deleted.
                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("ClosedByUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("OpenedByUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.CloudConnection", b =>
                {
                    // Cloud connection and license lease rows are removed with their business,
                    // like settings and sessions.
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.LicenseLeaseState", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItem", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // A sales order with items cannot be deleted; items must be removed first.
                    b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                        .WithMany()
                        .HasForeignKey("OrderId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // The product link is optional, so items may have NULL here, but a product
                    // referenced by any order item cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItemPrintDestination", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting an order item removes its print destinations, while deleting a
                    // preparation group or printer still in use is refused.
                    b.HasOne("Albetro.LocalApi.Domain.OrderItem", null)
                        .WithMany()
                        .HasForeignKey("OrderItemId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                        .WithMany()
                        .HasForeignKey("PreparationGroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                        .WithMany()
                        .HasForeignKey("PrinterId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.OutboxEvent", b =>
                {
                    // Outbox rows only link to their business; AggregateId is not a foreign key.
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.Payment", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.CashShift", null)
                        .WithMany()
                        .HasForeignKey("CashShiftId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // A sales check with payments cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                        .WithMany()
                        .HasForeignKey("CheckId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Self-link from a reversal to the payment it reverses; the original cannot be
                    // deleted while a reversal points at it.
                    b.HasOne("Albetro.LocalApi.Domain.Payment", null)
                        .WithMany()
                        .HasForeignKey("ReversalOfPaymentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // The terminal link is optional; a terminal referenced by any payment cannot
                    // be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.Terminal", null)
                        .WithMany()
                        .HasForeignKey("TerminalId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PaymentItemAllocation", b =>
                {
                    // An order item with payment allocations cannot be deleted, so its Cascade to
                    // print destinations and ticket items only runs once the allocations are gone.
                    b.HasOne("Albetro.LocalApi.Domain.OrderItem", null)
                        .WithMany()
                        .HasForeignKey("OrderItemId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a payment removes its allocations, as long as no reversal points at
                    // it.
                    b.HasOne("Albetro.LocalApi.Domain.Payment", null)
                        .WithMany()
                        .HasForeignKey("PaymentId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroup", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroupPrinter", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // The last test print job link is optional; a print job recorded as a group
                    // printer's last test cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                        .WithMany()
                        .HasForeignKey("LastTestPrintJobId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                        .WithMany()
                        .HasForeignKey("PreparationGroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                        .WithMany()
                        .HasForeignKey("PrinterId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicket", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // A sales order with preparation tickets cannot be deleted, and neither can a
                    // preparation group that has tickets.
                    b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                        .WithMany()
                        .HasForeignKey("OrderId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                        .WithMany()
                        .HasForeignKey("PreparationGroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicketItem", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Ticket items are removed when either their order item or their ticket is
                    // deleted.
                    b.HasOne("Albetro.LocalApi.Domain.OrderItem", null)
                        .WithMany()
                        .HasForeignKey("OrderItemId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.PreparationTicket", null)
                        .WithMany()
                        .HasForeignKey("PreparationTicketId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PrintAttempt", b =>
                {
                    // Deleting a print job removes its attempts, if no Restrict link elsewhere
                    // blocks the deletion.
                    b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                        .WithMany()
                        .HasForeignKey("PrintJobId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PrintJob", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Self-link to a parent job: a job that has child jobs cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                        .WithMany()
                        .HasForeignKey("ParentPrintJobId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                        .WithMany()
                        .HasForeignKey("PrinterId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // The sales order link is optional; an order referenced by print jobs cannot
                    // be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                        .WithMany()
                        .HasForeignKey("SalesOrderId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.Printer", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.PrinterRoleAssignment", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // As for preparation group printers, a print job recorded as a role
                    // assignment's last test cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                        .WithMany()
                        .HasForeignKey("LastTestPrintJobId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                        .WithMany()
                        .HasForeignKey("PrinterId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.Product", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // A category that still holds products cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.ProductCategory", null)
                        .WithMany()
                        .HasForeignKey("CategoryId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductCategory", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionGroup", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a product removes its option groups, which in turn remove their
                    // values below, but the product's Restrict link from order items blocks this
                    // while any item references it.
                    b.HasOne("Albetro.LocalApi.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionValue", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting an option group removes its values.
                    b.HasOne("Albetro.LocalApi.Domain.ProductOptionGroup", null)
                        .WithMany()
                        .HasForeignKey("GroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.ProductPreparationGroup", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                        .WithMany()
                        .HasForeignKey("PreparationGroupId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Deleting a product removes its preparation group links, while a preparation
                    // group with product links cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.Product", null)
                        .WithMany()
                        .HasForeignKey("ProductId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.SalesCheck", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Self-link for merged checks: a check that others were merged into cannot be
                    // deleted while they reference it.
                    b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                        .WithMany()
                        .HasForeignKey("MergedIntoCheckId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                        .WithMany()
                        .HasForeignKey("OpenedByUserId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);

                    // A service point referenced by any check, in any status, cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.ServicePoint", null)
                        .WithMany()
                        .HasForeignKey("ServicePointId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict);
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.SalesOrder", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Orders link to their check with Restrict, so a check with orders cannot be
                    // deleted.
                    b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                        .WithMany()
                        .HasForeignKey("CheckId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.ServiceArea", b =>
                {
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.ServicePoint", b =>
                {
                    // An area that still holds service points cannot be deleted.
                    b.HasOne("Albetro.LocalApi.Domain.ServiceArea", null)
                        .WithMany()
                        .HasForeignKey("AreaId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });

            modelBuilder.Entity("Albetro.LocalApi.Domain.Terminal", b =>
                {
                    // A business with terminals cannot be deleted either.
                    b.HasOne("Albetro.LocalApi.Domain.Business", null)
                        .WithMany()
                        .HasForeignKey("BusinessId")
                        .OnDelete(Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
