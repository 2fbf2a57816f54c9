/*
 * Describes, as an EF Core ModelBuilder configuration, the complete PostgreSQL shape expected for
 * the AlbetroDbContext model: every table in the albetro schema with its columns, keys, indexes,
 * check constraints and foreign keys. When a new migration is added, EF Core compares the live
 * model with this snapshot and emits only the difference, so an edit here changes what the next
 * migration believes already exists in the database. BuildModel works in two passes: the first run
 * of Entity calls declares columns, indexes and tables, and the later run declares relationships
 * purely by foreign key column. Money is stored as bigint whole amounts, rates as integer basis
 * points and quantities as fixed-scale numerics. The database itself enforces many business rules
 * through check constraints and filtered unique indexes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations;

[DbContext(typeof(AlbetroDbContext))]
internal partial class AlbetroDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// The body is a single linear sequence with no branching. Entities are configured by type-name
    /// string rather than by CLR type, so the model can be built without loading the domain
    /// classes. Each entity appears twice: once for its own shape, and once more near the end for
    /// its foreign keys. The relationship block can only refer to columns already declared in the
    /// first block.
    /// </summary>
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Every ToTable call below also names albetro explicitly, so the default schema matters
        // only for objects that name no schema. 63 is PostgreSQL's identifier length limit. EF
        // truncates longer generated constraint and index names to fit, which is one reason
        // several indexes below set their names by hand.
        modelBuilder
            .HasDefaultSchema("albetro")
            .HasAnnotation("ProductVersion", "10.0.15")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        // Identity-by-default applies only to integer keys that EF generates on add. Every key
        // declared here is a uuid, so no table in this model takes an identity column from this
        // call.
        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        // The only consumer in this model is SalesCheck.Number, which draws from this sequence
        // through a nextval default. Under PostgreSQL defaults it starts at 1 and steps by 1.
        // Values taken by transactions that later roll back are not returned, so check numbers can
        // have gaps.
        modelBuilder.HasSequence("check_number_sequence", "albetro");

        // One row per login session. The filtered unique index further down allows a user only one
        // unrevoked session per business at a time. Rows are removed automatically when their
        // business or user is deleted.
        modelBuilder.Entity("Albetro.LocalApi.Domain.AppSession", b =>
            {
                // No database default is declared for the key, so the uuid comes from EF when the
                // entity is added with an empty Guid. The same holds for every other Id property
                // configured the same way below.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // Npgsql writes DateTimeOffset to timestamp with time zone only when the offset is
                // zero. Callers must convert to UTC before saving, or the write throws. This
                // applies to every timestamptz column in this model.
                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("ExpiresAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("LastSeenAt")
                    .HasColumnType("timestamp with time zone");

                // A null value marks the session as live. The unique filter on BusinessId and
                // UserId reads this column, so revoking means setting a timestamp here rather than
                // deleting the row.
                b.Property<DateTimeOffset?>("RevokedAt")
                    .HasColumnType("timestamp with time zone");

                // Stored as free text up to 100 characters. No foreign key ties this column to the
                // terminals table, whose key is a uuid, so the database does not check the value
                // against any terminal.
                b.Property<string>("TerminalId")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<string>("TerminalName")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                // Capped at 64 characters and unique across all businesses through the index two
                // statements below. Looking a session up by this value is a single index probe,
                // and two sessions can never share it.
                b.Property<string>("TokenHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("UserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                b.HasIndex("TokenHash")
                    .IsUnique();

                // Backs the cascade foreign key to app_users declared in the relationship block.
                // Without it, deleting a user would force PostgreSQL to scan the whole table to
                // find dependent sessions.
                b.HasIndex("UserId");

                // At most one unrevoked session per user and business. Example: user U has session
                // A with RevokedAt set and session B with RevokedAt null; inserting a third live
                // session C fails. B must be revoked first. ExpiresAt is not part of the filter,
                // so an expired but unrevoked session still blocks a new one.
                b.HasIndex("BusinessId", "UserId")
                    .IsUnique()
                    .HasFilter("\"RevokedAt\" IS NULL");

                // A plain composite index for queries that filter by business and user and then
                // range over expiry, such as finding a user's sessions that have not yet expired.
                b.HasIndex("BusinessId", "UserId", "ExpiresAt");

                b.ToTable("app_sessions", "albetro");
            });

        // Staff accounts scoped to one business. Deletion is soft, through IsDeleted and
        // DeletedAt, and the Restrict foreign keys from other tables block any hard delete of a
        // user that is still referenced.
        modelBuilder.Entity("Albetro.LocalApi.Domain.AppUser", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("DeletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                // No check constraint bounds this counter, so any range, reset or lockout rule
                // lives in application code that works alongside LastFailedPinAt and LockedUntil.
                b.Property<int>("FailedPinAttempts")
                    .HasColumnType("integer");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<bool>("IsBusinessOwner")
                    .HasColumnType("boolean");

                // Soft-delete flag paired with DeletedAt. The unique indexes on Username and
                // WebEmail below do not filter on it, so a soft-deleted row keeps holding its
                // values.
                b.Property<bool>("IsDeleted")
                    .HasColumnType("boolean");

                b.Property<bool>("IsSystemAdmin")
                    .HasColumnType("boolean");

                b.Property<DateTimeOffset?>("LastFailedPinAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("LockedUntil")
                    .HasColumnType("timestamp with time zone");

                // Required and capped at 255 characters. The database stores whatever string the
                // application supplies and places no format rule on it.
                b.Property<string>("PinHash")
                    .IsRequired()
                    .HasMaxLength(255)
                    .HasColumnType("character varying(255)");

                // Free text up to 24 characters with no check constraint. Any value fitting the
                // length is accepted at the database level, so valid role names are enforced only
                // in code.
                b.Property<string>("Role")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                // Stored as text rather than jsonb, so PostgreSQL keeps the exact characters and
                // does not reject malformed JSON. Parsing errors surface only when the application
                // reads the value.
                b.Property<string>("SensitiveOverridesJson")
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Username")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("WebEmail")
                    .HasMaxLength(254)
                    .HasColumnType("character varying(254)");

                b.HasKey("Id");

                // At most one row per business may have IsBusinessOwner true. Example: business B
                // with owner O; a second row for B with IsBusinessOwner true is rejected, while
                // any number of rows with false are accepted.
                b.HasIndex("BusinessId")
                    .IsUnique()
                    .HasFilter("\"IsBusinessOwner\" = TRUE");

                // Non-unique, so two users in the same business may share a display name. The
                // index exists to sort and search by name within a business.
                b.HasIndex("BusinessId", "DisplayName");

                b.HasIndex("BusinessId", "IsDeleted");

                // Username is unique within a business only when present. Because null values are
                // filtered out, many users may have no username at all. PostgreSQL's default
                // comparison is case-sensitive, so "Ana" and "ana" count as different usernames.
                b.HasIndex("BusinessId", "Username")
                    .IsUnique()
                    .HasFilter("\"Username\" IS NOT NULL");

                // The same rule as Username applied to WebEmail: unique per business when set, any
                // number of nulls, and case-sensitive comparison unless a collation is added.
                b.HasIndex("BusinessId", "WebEmail")
                    .IsUnique()
                    .HasFilter("\"WebEmail\" IS NOT NULL");

                b.ToTable("app_users", "albetro");
            });

        // Append-style log of actions. The unique pair of CommandId and EventType lets a repeated
        // command write each event type at most once, and Restrict foreign keys keep referenced
        // users and businesses from being hard-deleted.
        modelBuilder.Entity("Albetro.LocalApi.Domain.AuditEvent", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // Free-text description of who acted, kept alongside the optional ActorUserId so
                // that events still show a label when no user id applies.
                b.Property<string>("ActorLabel")
                    .HasMaxLength(300)
                    .HasColumnType("character varying(300)");

                b.Property<Guid?>("ActorUserId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("ApproverUserId")
                    .HasColumnType("uuid");

                // Nullable, unlike most BusinessId columns, so an audit event can exist without
                // belonging to any business. The foreign key in the relationship block is
                // therefore optional.
                b.Property<Guid?>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // jsonb makes PostgreSQL parse the value on write, so malformed JSON is rejected
                // by the database. It also normalizes the document, so key order and whitespace
                // are not preserved.
                b.Property<string>("DataJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<Guid?>("EntityId")
                    .HasColumnType("uuid");

                b.Property<string>("EntityType")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<string>("EventType")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                // OccurredAt records when the action happened, while CreatedAt records when the
                // row was written. The index on BusinessId and OccurredAt below orders timelines
                // by the former.
                b.Property<DateTimeOffset>("OccurredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Reason")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("ActorUserId");

                b.HasIndex("ApproverUserId");

                // Supports listing a business's events within a time range in order without
                // sorting the whole table.
                b.HasIndex("BusinessId", "OccurredAt");

                // Enforces that a command writes each event type at most once. Example: command C
                // may record both a created event and a paid event, but a retry inserting C's
                // created event again violates this index.
                b.HasIndex("CommandId", "EventType")
                    .IsUnique();

                b.ToTable("audit_events", "albetro");
            });

        // Root tenant row. Most tables reference it through BusinessId, with either Cascade or
        // Restrict behavior declared in the relationship block.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Business", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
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

                // Required text up to 64 characters. No check restricts it to known zone names, so
                // the stored value is whatever the application supplies.
                b.Property<string>("TimeZone")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Non-unique: two businesses may have the same name. The index only speeds up
                // lookups and sorting by name.
                b.HasIndex("Name");

                b.ToTable("businesses", "albetro");
            });

        // One row of settings per business, guaranteed by the unique BusinessId index at the end
        // of this block. Several columns carry database defaults that apply when a new row leaves
        // them at their CLR default.
        modelBuilder.Entity("Albetro.LocalApi.Domain.BusinessSettings", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<bool>("AccommodationEnabled")
                    .HasColumnType("boolean");

                // Basis points, so 200 means 2 percent: a base of 10000 gives 10000 × 200 / 10000
                // = 200 in tax. Because the default is store-generated, EF omits the column on
                // insert when the value is 0, and PostgreSQL then stores 200.
                b.Property<int>("AccommodationTaxBasisPoints")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(200);

                // Basis points again, so 1000 means 10 percent. As with the tax rate above, an
                // insert that leaves this at 0 stores 1000 instead, which means a new row cannot
                // be created with 0 through EF.
                b.Property<int>("AccommodationVatBasisPoints")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(1000);

                b.Property<string>("AccountHolder")
                    .HasMaxLength(160)
                    .HasColumnType("character varying(160)");

                b.Property<string>("BankName")
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<bool>("BekoX30Enabled")
                    .HasColumnType("boolean");

                b.Property<bool>("BlindCashCount")
                    .HasColumnType("boolean");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // Text default of PerDevice up to 16 characters. EF omits a null value on insert
                // so the default applies. No check constraint lists the accepted modes.
                b.Property<string>("CashRegisterMode")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)")
                    .HasDefaultValue("PerDevice");

                // No range check, so values outside 0 to 23 are accepted by the database. An
                // insert that leaves this at 0 stores the default 12 rather than midnight.
                b.Property<int>("CheckOutHour")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(12);

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("CustomerDisplayEnabled")
                    .HasColumnType("boolean");

                // Required text with no database default, so every new settings row must supply a
                // value explicitly or the insert fails on NOT NULL.
                b.Property<string>("FiscalPosConnectionType")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("FiscalPosDeviceId")
                    .HasColumnType("text");

                b.Property<bool>("FiscalPosEnabled")
                    .HasColumnType("boolean");

                b.Property<string>("FiscalPosHost")
                    .HasColumnType("text");

                b.Property<string>("FiscalPosMerchantId")
                    .HasColumnType("text");

                // Plain integer with no range check. A port value outside the valid network port
                // range is accepted by the database as long as it fits in an integer.
                b.Property<int>("FiscalPosPort")
                    .HasColumnType("integer");

                b.Property<string>("FiscalPosTerminalId")
                    .HasColumnType("text");

                b.Property<string>("FiscalPosTerminalSerial")
                    .HasColumnType("text");

                b.Property<bool>("GuestIdentityRequired")
                    .HasColumnType("boolean");

                // Capped at 34 characters, which matches the longest account number the
                // international IBAN format allows. No format validation happens in the database.
                b.Property<string>("Iban")
                    .HasMaxLength(34)
                    .HasColumnType("character varying(34)");

                b.Property<bool>("InventoryEnabled")
                    .HasColumnType("boolean");

                // Defaults to true through the database. EF treats false as unset on insert, so a
                // new row inserted with false still stores true, and turning this off requires a
                // later update.
                b.Property<bool>("KitchenDisplayEnabled")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("boolean")
                    .HasDefaultValue(true);

                // Nullable with no range check. Null and an explicit percentage are both storable,
                // and bounds such as 0 to 100 are enforced only in code if at all.
                b.Property<int?>("MaxDiscountPercent")
                    .HasColumnType("integer");

                b.Property<bool>("NightChargesEnabled")
                    .HasColumnType("boolean");

                b.Property<bool>("OrderAlertsEnabled")
                    .HasColumnType("boolean");

                // Defaults to 15 when a new row leaves it at 0, so a zero delay cannot be set on
                // insert through EF; it takes a later update.
                b.Property<int>("OrderDelayMinutes")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(15);

                // Free text up to 520 characters. Any structure inside, such as separators between
                // notes, is defined by application code rather than the database.
                b.Property<string>("QuickNotes")
                    .HasMaxLength(520)
                    .HasColumnType("character varying(520)");

                b.Property<string>("ReceiptFooter")
                    .HasMaxLength(240)
                    .HasColumnType("character varying(240)");

                b.Property<bool>("RecipeEnabled")
                    .HasColumnType("boolean");

                // Text rather than jsonb, so the value is stored exactly as written and malformed
                // JSON is not rejected by PostgreSQL.
                b.Property<string>("RolePermissionsJson")
                    .HasColumnType("text");

                // Defaults to true like the other store-defaulted flags here. A false value set
                // before the first save is replaced by the default.
                b.Property<bool>("RoomQrCleaningEnabled")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("boolean")
                    .HasDefaultValue(true);

                b.Property<bool>("RoomQrEnabled")
                    .HasColumnType("boolean");

                // Also store-defaulted to true. Insert-time false becomes true; only an update
                // after creation can store false.
                b.Property<bool>("RoomQrOrdersEnabled")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("boolean")
                    .HasDefaultValue(true);

                // Null means setup has not finished. The column holds the completion time, so it
                // records both whether and when setup finished.
                b.Property<DateTimeOffset?>("SetupCompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("StockAlertsEnabled")
                    .HasColumnType("boolean");

                // Required text with no default, so the application must supply a theme value when
                // creating the row.
                b.Property<string>("UiTheme")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // Store-defaulted to true with the same insert-time behavior as the other
                // default-true flags in this table.
                b.Property<bool>("WaiterDisplayEnabled")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("boolean")
                    .HasDefaultValue(true);

                b.HasKey("Id");

                // Makes settings one-to-one with a business. A second settings row for the same
                // BusinessId is rejected.
                b.HasIndex("BusinessId")
                    .IsUnique();

                b.ToTable("business_settings", "albetro");
            });

        // Manual cash entries against a cash shift. Each row is tied to exactly one shift, one
        // business and one creating user, and the amount is always strictly positive.
        modelBuilder.Entity("Albetro.LocalApi.Domain.CashMovement", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // Whole-unit integer amount, constrained to be above zero at the table level. A
                // direction cannot be expressed by sign, so it has to come from another column.
                b.Property<long>("AmountKurus")
                    .HasColumnType("bigint");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CashShiftId")
                    .HasColumnType("uuid");

                // Unique across all businesses. A command can produce at most one cash movement,
                // and a retried command fails on the index instead of recording a second movement.
                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("OccurredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Reason")
                    .IsRequired()
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                // Free text up to 16 characters with no check listing values. The database accepts
                // any string that fits.
                b.Property<string>("Type")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                b.HasIndex("CommandId")
                    .IsUnique();

                b.HasIndex("CreatedByUserId");

                // Supports reading a shift's movements in time order, which is the access path
                // when summing a shift's cash in and out.
                b.HasIndex("CashShiftId", "OccurredAt");

                b.ToTable("cash_movements", "albetro", t =>
                    {
                        // Rejects zero and negative amounts. A save that violates this fails with
                        // a database error when SaveChanges runs, not earlier.
                        t.HasCheckConstraint("CK_cash_movements_amount", "\"AmountKurus\" > 0");
                    });
            });

        // A till session for one register. The filtered unique index permits one open shift per
        // business, device mode and register, and a check constraint ties the closing columns to
        // the Status value.
        modelBuilder.Entity("Albetro.LocalApi.Domain.CashShift", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // Running totals for the shift. Each of cash in, cash out, refunds and sales is
                // constrained to be zero or more in the table options below.
                b.Property<long>("CashInKurus")
                    .HasColumnType("bigint");

                b.Property<long>("CashOutKurus")
                    .HasColumnType("bigint");

                b.Property<long>("CashRefundsKurus")
                    .HasColumnType("bigint");

                b.Property<long>("CashSalesKurus")
                    .HasColumnType("bigint");

                // Unlike the other cash totals in this table, no check constraint bounds this
                // column, so any integer value is accepted.
                b.Property<long>("CashTipsKurus")
                    .HasColumnType("bigint");

                // Set when the shift is closed. Its unique index allows many nulls in PostgreSQL,
                // so only non-null values must be distinct: one close command closes at most one
                // shift.
                b.Property<Guid?>("CloseCommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("ClosedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ClosedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("ClosingNote")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                // Stays null while the shift is Open and must be set once it is Closed, as
                // required by the close_values check constraint.
                b.Property<long?>("CountedCashKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DeviceMode")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // No range check, so negative values are accepted. A shortfall and an overage can
                // both be stored, with the sign carrying which one it is.
                b.Property<long?>("DifferenceKurus")
                    .HasColumnType("bigint");

                // Constrained to zero or more. The formula behind it is not stated in the schema;
                // the database stores the value it receives.
                b.Property<long>("ExpectedCashKurus")
                    .HasColumnType("bigint");

                // Required and unique, so each open command can create at most one shift. A
                // retried open with the same id fails rather than opening a second shift.
                b.Property<Guid>("OpenCommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("OpenedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("OpenedByUserId")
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

                // The close_values constraint below accepts only 'Open' or 'Closed': any other
                // value makes both of its branches false, so the row is rejected.
                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CloseCommandId")
                    .IsUnique();

                b.HasIndex("ClosedByUserId");

                b.HasIndex("OpenCommandId")
                    .IsUnique();

                b.HasIndex("OpenedByUserId");

                // Supports listing a business's shifts by opening time, for example for history
                // pages.
                b.HasIndex("BusinessId", "OpenedAt");

                // Supports looking up a specific register's shifts in time order, such as finding
                // the most recent shift for that register.
                b.HasIndex("BusinessId", "DeviceMode", "RegisterId", "OpenedAt");

                // At most one open shift per business, device mode and register. Example: register
                // R1 in mode M with one Open shift; opening another for R1 in M fails until the
                // first is Closed, while R2 can open freely.
                b.HasIndex("BusinessId", "DeviceMode", "RegisterId", "Status")
                    .IsUnique()
                    .HasFilter("\"Status\" = 'Open'");

                b.ToTable("cash_shifts", "albetro", t =>
                    {
                        // Rejects negative cash in. The neighbouring constraints do the same for
                        // cash out, refunds, sales, expected cash and opening cash.
                        t.HasCheckConstraint("CK_cash_shifts_cash_in", "\"CashInKurus\" >= 0");

                        t.HasCheckConstraint("CK_cash_shifts_cash_out", "\"CashOutKurus\" >= 0");

                        t.HasCheckConstraint("CK_cash_shifts_cash_refunds", "\"CashRefundsKurus\" >= 0");

                        t.HasCheckConstraint("CK_cash_shifts_cash_sales", "\"CashSalesKurus\" >= 0");

                        // Ties closing data to status. An Open row must have CountedCashKurus,
                        // DifferenceKurus and ClosedAt all null; a Closed row must have all three
                        // set. Example: Status Closed with CountedCashKurus 500, DifferenceKurus
                        // -20 and ClosedAt null is rejected.
                        t.HasCheckConstraint("CK_cash_shifts_close_values", "(\"Status\" = 'Open' AND \"CountedCashKurus\" IS NULL AND \"DifferenceKurus\" IS NULL AND \"ClosedAt\" IS NULL) OR (\"Status\" = 'Closed' AND \"CountedCashKurus\" IS NOT NULL AND \"DifferenceKurus\" IS NOT NULL AND \"ClosedAt\" IS NOT NULL)");

                        t.HasCheckConstraint("CK_cash_shifts_expected", "\"ExpectedCashKurus\" >= 0");

                        // Opening cash may be zero but not negative.
                        t.HasCheckConstraint("CK_cash_shifts_opening", "\"OpeningCashKurus\" >= 0");
                    });
            });

        // Channel bookings that could not be applied directly. Each message is identified by
        // channel, booking id, revision and kind, and may later point to a reservation and a
        // resolving user.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ChannelBookingIssue", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // Nullable, so an issue can be recorded even when the incoming message carries no
                // usable dates.
                b.Property<DateOnly?>("ArrivalDate")
                    .HasColumnType("date");

                b.Property<string>("BookingId")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<string>("ChannelName")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("ChannelRoomTypeCode")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateOnly?>("DepartureDate")
                    .HasColumnType("date");

                b.Property<string>("GuestName")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // Text rather than jsonb, so the payload is stored exactly as received and
                // PostgreSQL does not reject malformed JSON.
                b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Reason")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                // Optional link to a reservation. The foreign key uses Restrict, so a reservation
                // referenced here cannot be hard-deleted.
                b.Property<Guid?>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("ResolvedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ResolvedByUserId")
                    .HasColumnType("uuid");

                // Part of the unique message key below, so the same booking can produce one issue
                // per revision and kind.
                b.Property<int>("Revision")
                    .HasColumnType("integer");

                b.Property<Guid?>("RoomTypeId")
                    .HasColumnType("uuid");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("ReservationId");

                b.HasIndex("ResolvedByUserId");

                // Supports listing a business's issues by status, for example all unresolved ones.
                b.HasIndex("BusinessId", "Status");

                // Unique key with an explicit name. Example: booking 42 on channel X at revision 3
                // of kind K may be stored once; the same booking at revision 4 is a separate row.
                b.HasIndex("BusinessId", "ChannelName", "BookingId", "Revision", "Kind")
                    .IsUnique()
                    .HasDatabaseName("IX_channel_booking_issues_Message");

                b.ToTable("channel_booking_issues", "albetro");
            });

        // Maps a channel's room type code to a local room type. The two unique indexes make the
        // mapping one-to-one within a business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ChannelRoomTypeMap", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<string>("ChannelRoomTypeCode")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("RoomTypeId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("RoomTypeId");

                // Each channel code maps to at most one room type per business.
                b.HasIndex("BusinessId", "ChannelRoomTypeCode")
                    .IsUnique();

                // Each room type is the target of at most one code per business. Together with the
                // index above this forbids both one-to-many and many-to-one mappings.
                b.HasIndex("BusinessId", "RoomTypeId")
                    .IsUnique();

                b.ToTable("channel_room_type_maps", "albetro");
            });

        // Equal-split parameters for one sales check. The unique CheckId index allows at most one
        // split per check, and deleting the check removes the split through a cascade.
        modelBuilder.Entity("Albetro.LocalApi.Domain.CheckEqualSplit", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CheckId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("GrandTotalKurus")
                    .HasColumnType("bigint");

                // Plain integer with no check constraint, so zero or negative values are accepted
                // by the database; any guard against dividing by zero must be in code.
                b.Property<int>("People")
                    .HasColumnType("integer");

                b.Property<long>("StartBalanceKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                // At most one split record per check. Changing the split means updating this row
                // rather than adding another.
                b.HasIndex("CheckId")
                    .IsUnique();

                b.ToTable("check_equal_splits", "albetro");
            });

        // Link between a business and a central service terminal. Both the business and the
        // central terminal id are unique here, so each side is paired at most once.
        modelBuilder.Entity("Albetro.LocalApi.Domain.CloudConnection", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("BusinessCode")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CentralBusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CentralTerminalId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DisplayName")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<DateTimeOffset?>("EDocumentsCheckedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("EDocumentsMessage")
                    .HasMaxLength(300)
                    .HasColumnType("character varying(300)");

                b.Property<bool>("EDocumentsReady")
                    .HasColumnType("boolean");

                b.Property<bool>("IsEnabled")
                    .HasColumnType("boolean");

                // A bigint counter with no database-side increment. Whatever assigns sequence
                // numbers must read and update it in code.
                b.Property<long>("LastAssignedSequence")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset?>("LastSyncAttemptAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("LastSyncError")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<DateTimeOffset?>("LastSyncSucceededAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("PairedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("TerminalCode")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("character varying(40)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // One cloud connection per business.
                b.HasIndex("BusinessId")
                    .IsUnique();

                // A central terminal id can be bound to only one local cloud connection.
                b.HasIndex("CentralTerminalId")
                    .IsUnique();

                b.ToTable("cloud_connections", "albetro");
            });

        // Remembered buyers for electronic documents, one row per business and tax id.
        modelBuilder.Entity("Albetro.LocalApi.Domain.EDocumentBuyer", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AddressLine")
                    .HasColumnType("text");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<string>("City")
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("District")
                    .HasColumnType("text");

                b.Property<string>("Email")
                    .HasColumnType("text");

                b.Property<string>("FamilyName")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<DateTimeOffset?>("LastUsedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                // Required and capped at 11 characters. No check ensures digits only or a fixed
                // length.
                b.Property<string>("TaxId")
                    .IsRequired()
                    .HasMaxLength(11)
                    .HasColumnType("character varying(11)");

                b.Property<string>("TaxOffice")
                    .HasColumnType("text");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Unique per business, so saving a known buyer again must update the existing row
                // rather than insert a new one.
                b.HasIndex("BusinessId", "TaxId")
                    .IsUnique();

                b.ToTable("e_document_buyers", "albetro");
            });

        // Queue of electronic document requests. Each request comes from exactly one source, a
        // check or a reservation, and the Status and NextAttemptAt index lets a worker pick due
        // items.
        modelBuilder.Entity("Albetro.LocalApi.Domain.EDocumentRequest", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // Retry counter with no check constraint, unlike the attempt counters in the print
                // and notification tables, so the database does not reject negative values.
                b.Property<int>("Attempts")
                    .HasColumnType("integer");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<string>("BuyerAddressLine")
                    .HasColumnType("text");

                b.Property<string>("BuyerCity")
                    .HasColumnType("text");

                b.Property<string>("BuyerDistrict")
                    .HasColumnType("text");

                b.Property<string>("BuyerEmail")
                    .HasColumnType("text");

                b.Property<string>("BuyerFamilyName")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<bool?>("BuyerIsEInvoiceUser")
                    .HasColumnType("boolean");

                // Required even when BuyerTaxId is null, so every request stores a masked form of
                // the tax id while the full one may be absent.
                b.Property<string>("BuyerMaskedTaxId")
                    .IsRequired()
                    .HasMaxLength(11)
                    .HasColumnType("character varying(11)");

                b.Property<string>("BuyerName")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<string>("BuyerTaxId")
                    .HasMaxLength(11)
                    .HasColumnType("character varying(11)");

                b.Property<string>("BuyerTaxOffice")
                    .HasColumnType("text");

                b.Property<Guid?>("CentralDocumentId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("CheckId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("IssuedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Kind")
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<string>("Message")
                    .HasColumnType("text");

                // Required, so even a freshly created request must carry a due time. Together with
                // Status it drives the index that workers scan.
                b.Property<DateTimeOffset>("NextAttemptAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Number")
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<string>("RequestedBy")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<Guid?>("RequestedByUserId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // Required and unique across all rows. A submission id identifies one request
                // only, and reusing it fails the insert.
                b.Property<Guid>("SubmissionId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                // At most one request per check. PostgreSQL treats nulls as distinct, so the many
                // rows with no check do not collide.
                b.HasIndex("CheckId")
                    .IsUnique();

                // At most one request per reservation, with the same null handling as the check
                // index above.
                b.HasIndex("ReservationId")
                    .IsUnique();

                b.HasIndex("SubmissionId")
                    .IsUnique();

                // Supports fetching requests in a given status whose next attempt is due, ordered
                // by due time.
                b.HasIndex("Status", "NextAttemptAt");

                b.ToTable("e_document_requests", "albetro", t =>
                    {
                        // The <> between the two IS NULL tests accepts exactly one non-null
                        // source. Check set with reservation null passes; both null, or both set,
                        // is rejected.
                        t.HasCheckConstraint("CK_e_document_requests_source", "(\"CheckId\" IS NULL) <> (\"ReservationId\" IS NULL)");
                    });
            });

        // Per-business settings row for the Kbs integration; the unique BusinessId index allows
        // only one per business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.KbsConnection", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("Enabled")
                    .HasColumnType("boolean");

                b.Property<string>("FacilityCode")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("character varying(20)");

                b.Property<DateTimeOffset?>("PasswordSetAt")
                    .HasColumnType("timestamp with time zone");

                // Required text up to 16 characters with no check listing accepted values.
                b.Property<string>("System")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UserName")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.HasKey("Id");

                // One row per business, so enabling or changing the connection is an update of
                // this row.
                b.HasIndex("BusinessId")
                    .IsUnique();

                b.ToTable("kbs_connections", "albetro");
            });

        // Outbound notification queue per reservation guest. A Status and NextAttemptAt index
        // supports retry scheduling, and a check keeps Attempts non-negative.
        modelBuilder.Entity("Albetro.LocalApi.Domain.KbsNotification", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<int>("Attempts")
                    .HasColumnType("integer");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<string>("LastError")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<DateTimeOffset>("NextAttemptAt")
                    .HasColumnType("timestamp with time zone");

                // Optional and capped at 64 characters. How the value is derived is not defined
                // here; the database only stores it.
                b.Property<string>("RecordFingerprint")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("RecordKey")
                    .HasMaxLength(40)
                    .HasColumnType("character varying(40)");

                b.Property<string>("RegisteredName")
                    .HasMaxLength(121)
                    .HasColumnType("character varying(121)");

                b.Property<string>("RemoteReference")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                // Required. Deleting the guest cascades and removes that guest's notifications,
                // while deleting the reservation is restricted while notifications remain.
                b.Property<Guid>("ReservationGuestId")
                    .HasColumnType("uuid");

                b.Property<Guid>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("SentAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                b.HasIndex("ReservationId");

                // Supports reading a guest's notifications in creation order, for example to find
                // the latest one.
                b.HasIndex("ReservationGuestId", "CreatedAt");

                // Lets a worker select notifications in a given status whose next attempt is due.
                b.HasIndex("Status", "NextAttemptAt");

                b.ToTable("kbs_notifications", "albetro", t =>
                    {
                        // Attempts may be zero but never negative.
                        t.HasCheckConstraint("CK_kbs_notifications_attempts", "\"Attempts\" >= 0");
                    });
            });

        // Stored license lease for a business. The unique indexes allow one lease state per
        // business and make each lease id appear once.
        modelBuilder.Entity("Albetro.LocalApi.Domain.LicenseLeaseState", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // No constraint ties this to MaxTerminals, so a count above the maximum is
                // storable and any limit check happens in code.
                b.Property<int>("ActiveTerminalCount")
                    .HasColumnType("integer");

                b.Property<string>("Algorithm")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // jsonb, so PostgreSQL validates the JSON on write and normalizes it. Key order
                // and whitespace are not preserved.
                b.Property<string>("EntitlementsJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<DateTimeOffset>("ExpiresAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("GraceUntil")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("IssuedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("KeyId")
                    .IsRequired()
                    .HasMaxLength(80)
                    .HasColumnType("character varying(80)");

                b.Property<DateTimeOffset?>("LastObservedUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("LastRefreshAttemptAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("LastRefreshError")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<DateTimeOffset?>("LastRefreshSucceededAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("LeaseId")
                    .HasColumnType("uuid");

                b.Property<int>("MaxTerminals")
                    .HasColumnType("integer");

                // Kept as text, so PostgreSQL stores exactly the characters written, unlike the
                // jsonb columns, which are normalized.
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

                b.Property<DateTimeOffset>("RefreshAfter")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("ServerUtc")
                    .HasColumnType("timestamp with time zone");

                // Required text stored alongside Payload and KeyId. The database does no
                // verification of any kind.
                b.Property<string>("Signature")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("State")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<Guid>("SubscriptionId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // One lease state per business.
                b.HasIndex("BusinessId")
                    .IsUnique();

                // A lease id can be stored for only one business.
                b.HasIndex("LeaseId")
                    .IsUnique();

                b.ToTable("license_lease_states", "albetro");
            });

        // Lines of a sales order. Quantities use three decimal places, rates use basis points, and
        // check constraints keep adjusted quantities within the ordered quantity.
        modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItem", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // Only accommodation lines may carry this rate: the tax usage constraint below
                // requires it to be 0 when IsAccommodation is false.
                b.Property<int>("AccommodationTaxRateBasisPoints")
                    .HasColumnType("integer");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // numeric(12,3) holds up to 9 digits before the point and 3 after, so the largest
                // value is 999999999.999. The same scale applies to Quantity and VoidedQuantity.
                b.Property<decimal>("CompedQuantity")
                    .HasPrecision(12, 3)
                    .HasColumnType("numeric(12,3)");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsAccommodation")
                    .HasColumnType("boolean");

                // Constrained only to be zero or more. No constraint ties it to unit price and
                // quantity, so the database accepts any non-negative value.
                b.Property<long>("LineTotalKurus")
                    .HasColumnType("bigint");

                b.Property<string>("Note")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<Guid>("OrderId")
                    .HasColumnType("uuid");

                // Optional, so a line can exist without a product. ProductNameSnapshot is
                // required, which keeps the line's name even when no product row is linked.
                b.Property<Guid?>("ProductId")
                    .HasColumnType("uuid");

                b.Property<string>("ProductNameSnapshot")
                    .IsRequired()
                    .HasMaxLength(160)
                    .HasColumnType("character varying(160)");

                b.Property<decimal>("Quantity")
                    .HasPrecision(12, 3)
                    .HasColumnType("numeric(12,3)");

                // Required jsonb, so every line must carry valid JSON. An empty array or object is
                // still a value, whereas null is rejected.
                b.Property<string>("SelectedOptionsJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<int>("TaxRateBasisPoints")
                    .HasColumnType("integer");

                b.Property<long>("UnitPriceKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<decimal>("VoidedQuantity")
                    .HasPrecision(12, 3)
                    .HasColumnType("numeric(12,3)");

                b.HasKey("Id");

                // Backs the OrderId foreign key, whose Restrict rule makes PostgreSQL look up
                // lines by order whenever an order is deleted.
                b.HasIndex("OrderId");

                b.HasIndex("ProductId");

                // Business-scoped variant for queries that filter by both business and order.
                b.HasIndex("BusinessId", "OrderId");

                b.ToTable("order_items", "albetro", t =>
                    {
                        // 0 to 10000 basis points means 0 to 100 percent; 10001 is rejected.
                        t.HasCheckConstraint("CK_order_items_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");

                        // Passes when IsAccommodation is true, or when the rate is 0. Example:
                        // IsAccommodation false with rate 200 is rejected; false with 0 passes.
                        t.HasCheckConstraint("CK_order_items_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");

                        // Comped and voided together may not exceed the ordered quantity. Example:
                        // Quantity 3.000 with VoidedQuantity 1.000 and CompedQuantity 2.000
                        // passes; CompedQuantity 2.500 fails.
                        t.HasCheckConstraint("CK_order_items_adjusted_quantity", "\"CompedQuantity\" >= 0 AND \"VoidedQuantity\" + \"CompedQuantity\" <= \"Quantity\"");

                        t.HasCheckConstraint("CK_order_items_line_total", "\"LineTotalKurus\" >= 0");

                        // Quantity must be strictly positive; a zero-quantity line cannot be
                        // stored.
                        t.HasCheckConstraint("CK_order_items_quantity", "\"Quantity\" > 0");

                        t.HasCheckConstraint("CK_order_items_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");

                        t.HasCheckConstraint("CK_order_items_unit_price", "\"UnitPriceKurus\" >= 0");

                        // Voided quantity stays between 0 and the ordered quantity on its own, in
                        // addition to the combined rule above.
                        t.HasCheckConstraint("CK_order_items_voided_quantity", "\"VoidedQuantity\" >= 0 AND \"VoidedQuantity\" <= \"Quantity\"");
                    });
            });

        // Records which printer and preparation group each order item was routed to. Rows are
        // removed with their order item through a cascade.
        modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItemPrintDestination", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("OrderItemId")
                    .HasColumnType("uuid");

                b.Property<Guid>("PreparationGroupId")
                    .HasColumnType("uuid");

                b.Property<Guid>("PrinterId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("PreparationGroupId");

                b.HasIndex("PrinterId");

                b.HasIndex("BusinessId", "PrinterId");

                // One row per combination of item, printer and group, so routing the same item to
                // the same printer for the same group twice is rejected.
                b.HasIndex("OrderItemId", "PrinterId", "PreparationGroupId")
                    .IsUnique();

                b.ToTable("order_item_print_destinations", "albetro");
            });

        // Events waiting to be published. PublishedAt stays null until an event has been
        // published, and TerminalSequence orders unpublished events per business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.OutboxEvent", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("AggregateId")
                    .HasColumnType("uuid");

                b.Property<string>("AggregateType")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<int>("AttemptCount")
                    .HasColumnType("integer");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("EventType")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<DateTimeOffset>("OccurredAt")
                    .HasColumnType("timestamp with time zone");

                // Required jsonb, so PostgreSQL validates the payload on write.
                b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<DateTimeOffset?>("PublishedAt")
                    .HasColumnType("timestamp with time zone");

                // Optional ordering number. Its uniqueness is enforced only among unpublished
                // rows, by the filtered index below.
                b.Property<long?>("TerminalSequence")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Two unpublished events of one business cannot share a sequence number. Once
                // PublishedAt is set, the row leaves the index, so a later unpublished event may
                // reuse that number. Rows with a null sequence are never checked.
                b.HasIndex("BusinessId", "TerminalSequence")
                    .IsUnique()
                    .HasFilter("\"TerminalSequence\" IS NOT NULL AND \"PublishedAt\" IS NULL");

                // Supports scanning a business's events by publish state in occurrence order, such
                // as the oldest unpublished events first.
                b.HasIndex("BusinessId", "PublishedAt", "OccurredAt");

                b.ToTable("outbox_events", "albetro");
            });

        // Payments against a sales check. Check constraints make the amount positive and derive
        // change from the tendered amount, and CommandId is unique so one command records at most
        // one payment.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Payment", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<long>("AmountKurus")
                    .HasColumnType("bigint");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // Optional, so payments that are not tied to a cash shift can be stored. The
                // foreign key still blocks deleting a shift that payments reference.
                b.Property<Guid?>("CashShiftId")
                    .HasColumnType("uuid");

                // Must equal TenderedAmountKurus minus AmountKurus under the change constraint, so
                // the application must compute and store it consistently.
                b.Property<long>("ChangeAmountKurus")
                    .HasColumnType("bigint");

                b.Property<Guid>("CheckId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("CreatedAt")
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

                // Self-reference from a reversing payment to the payment it reverses. Restrict
                // keeps the original from being deleted while a reversal points at it.
                b.Property<Guid?>("ReversalOfPaymentId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<long>("TenderedAmountKurus")
                    .HasColumnType("bigint");

                // A uuid foreign key to the terminals table, unlike AppSession.TerminalId, which
                // is free text.
                b.Property<Guid?>("TerminalId")
                    .HasColumnType("uuid");

                // No check constraint, so the database accepts negative tips.
                b.Property<long>("TipKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CashShiftId");

                b.HasIndex("CheckId");

                b.HasIndex("CommandId")
                    .IsUnique();

                // Non-unique, so two payments may share an external reference. The index only
                // speeds up lookups by it.
                b.HasIndex("ExternalReference");

                b.HasIndex("ReversalOfPaymentId");

                b.HasIndex("TerminalId");

                // Supports finding a check's payments in a given status, such as all completed
                // payments when totalling what has been paid.
                b.HasIndex("BusinessId", "CheckId", "Status");

                b.ToTable("payments", "albetro", t =>
                    {
                        // Amount must be above zero, so a reversal row cannot use a negative
                        // amount.
                        t.HasCheckConstraint("CK_payments_amount", "\"AmountKurus\" > 0");

                        // Example: AmountKurus 4500 and TenderedAmountKurus 5000 require
                        // ChangeAmountKurus 500. Storing 400 or 600 fails.
                        t.HasCheckConstraint("CK_payments_change", "\"ChangeAmountKurus\" = \"TenderedAmountKurus\" - \"AmountKurus\"");

                        // With the change rule above, this keeps change at zero or more. Tendering
                        // 4000 against 4500 is rejected.
                        t.HasCheckConstraint("CK_payments_tendered", "\"TenderedAmountKurus\" >= \"AmountKurus\"");
                    });
            });

        // Splits a payment across order items. Each payment may allocate to a given item once, and
        // the allocations disappear with their payment.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PaymentItemAllocation", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<long>("AmountKurus")
                    .HasColumnType("bigint");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("OrderItemId")
                    .HasColumnType("uuid");

                b.Property<Guid>("PaymentId")
                    .HasColumnType("uuid");

                // Plain numeric with no precision, unlike OrderItem quantities, so PostgreSQL
                // keeps whatever scale the value has.
                b.Property<decimal>("Quantity")
                    .HasColumnType("numeric");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("OrderItemId");

                // At most one allocation per payment and item pair, so several allocations to the
                // same item within one payment must be combined into a single row.
                b.HasIndex("PaymentId", "OrderItemId")
                    .IsUnique();

                b.ToTable("payment_item_allocations", "albetro", t =>
                    {
                        // Allocated amount may be zero but not negative, while Quantity must be
                        // strictly positive.
                        t.HasCheckConstraint("CK_payment_item_allocations_amount", "\"AmountKurus\" >= 0");

                        t.HasCheckConstraint("CK_payment_item_allocations_quantity", "\"Quantity\" > 0");
                    });
            });

        // Kitchen or bar groups that items are prepared in. Names are unique per business, and a
        // second index orders groups for display.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroup", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Two groups in the same business cannot share a name; groups in different
                // businesses can.
                b.HasIndex("BusinessId", "Name")
                    .IsUnique();

                b.HasIndex("BusinessId", "SortOrder");

                b.ToTable("preparation_groups", "albetro");
            });

        // Links a preparation group to a printer, with the outcome of the last test print kept on
        // the link.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroupPrinter", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AssignedByLabel")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("LastTestErrorCode")
                    .HasMaxLength(80)
                    .HasColumnType("character varying(80)");

                // Optional reference to the print job used for the last test. Restrict means that
                // print job cannot be deleted while this link points to it.
                b.Property<Guid?>("LastTestPrintJobId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("LastTestedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("PreparationGroupId")
                    .HasColumnType("uuid");

                b.Property<Guid>("PrinterId")
                    .HasColumnType("uuid");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("LastTestPrintJobId");

                b.HasIndex("PrinterId");

                b.HasIndex("BusinessId", "IsActive");

                // A printer can be attached to a given group once.
                b.HasIndex("PreparationGroupId", "PrinterId")
                    .IsUnique();

                b.ToTable("preparation_group_printers", "albetro");
            });

        // One ticket per sales order and preparation group, carrying lifecycle timestamps and an
        // optimistic concurrency version.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicket", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // Lifecycle timestamps are nullable and independent. No constraint orders them, so
                // for example ReadyAt before StartedAt is accepted.
                b.Property<DateTimeOffset?>("CancelledAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("OrderId")
                    .HasColumnType("uuid");

                b.Property<Guid>("PreparationGroupId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("ReadyAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("ServedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<DateTimeOffset>("SubmittedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // Concurrency token: EF adds the original value to the WHERE clause of each
                // update. If another writer changed it first, zero rows match and SaveChanges
                // throws DbUpdateConcurrencyException. Updates must also change this value for
                // later writers to be caught.
                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("PreparationGroupId");

                // At most one ticket per order per group, so adding items to an existing order's
                // group means adding ticket items rather than a new ticket.
                b.HasIndex("OrderId", "PreparationGroupId")
                    .IsUnique();

                // Supports kitchen-screen queries that list a business's tickets in a status
                // ordered by submission time.
                b.HasIndex("BusinessId", "Status", "SubmittedAt");

                b.ToTable("preparation_tickets", "albetro", t =>
                    {
                        // Version must start at 1 or more. Inserting a ticket with the CLR default
                        // 0 is rejected.
                        t.HasCheckConstraint("CK_preparation_tickets_version", "\"Version\" > 0");
                    });
            });

        // Items on a preparation ticket. Rows go away when either the ticket or the order item is
        // deleted.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicketItem", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("OrderItemId")
                    .HasColumnType("uuid");

                b.Property<Guid>("PreparationTicketId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("OrderItemId");

                b.HasIndex("BusinessId", "OrderItemId");

                // An order item appears on a given ticket once.
                b.HasIndex("PreparationTicketId", "OrderItemId")
                    .IsUnique();

                b.ToTable("preparation_ticket_items", "albetro");
            });

        // History of individual print tries for a job, numbered from 1 with each number used once
        // per job.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PrintAttempt", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<int>("AttemptNumber")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("ErrorCode")
                    .HasMaxLength(80)
                    .HasColumnType("character varying(80)");

                b.Property<DateTimeOffset?>("FinishedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Outcome")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<Guid>("PrintJobId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("WindowsJobId")
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.HasKey("Id");

                // AttemptNumber must be unique within a job, so two concurrent attempts computing
                // the same next number collide here and one insert fails.
                b.HasIndex("PrintJobId", "AttemptNumber")
                    .IsUnique();

                b.ToTable("print_attempts", "albetro", t =>
                    {
                        // Attempt numbering starts at 1; 0 and negative numbers are rejected.
                        t.HasCheckConstraint("CK_print_attempts_attempt_number", "\"AttemptNumber\" > 0");
                    });
            });

        // Print queue entries. IdempotencyKey is unique, jobs may point to a parent job, and the
        // Status and NextAttemptAt index supports picking jobs that are due.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PrintJob", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<int>("AttemptCount")
                    .HasColumnType("integer");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("ErrorCode")
                    .HasMaxLength(80)
                    .HasColumnType("character varying(80)");

                // Unique across all jobs, so resubmitting with the same key fails on insert
                // instead of creating a duplicate job.
                b.Property<Guid>("IdempotencyKey")
                    .HasColumnType("uuid");

                // Nullable timestamp with no constraint. How it is claimed and released is decided
                // in code.
                b.Property<DateTimeOffset?>("LeaseUntil")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("NextAttemptAt")
                    .HasColumnType("timestamp with time zone");

                // Optional self-reference. Restrict blocks deleting a job that other jobs name as
                // their parent.
                b.Property<Guid?>("ParentPrintJobId")
                    .HasColumnType("uuid");

                // Required jsonb, validated by PostgreSQL on write.
                b.Property<string>("PayloadJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<Guid>("PrinterId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("SalesOrderId")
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

                b.Property<DateTimeOffset>("UpdatedAt")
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

                // Supports finding the jobs of a given type for a sales order, for example to see
                // whether one was already created.
                b.HasIndex("SalesOrderId", "Type");

                // Lets a worker find jobs in a status whose next attempt time has arrived, in due
                // order.
                b.HasIndex("Status", "NextAttemptAt");

                b.ToTable("print_jobs", "albetro", t =>
                    {
                        // AttemptCount may be zero but never negative.
                        t.HasCheckConstraint("CK_print_jobs_attempt_count", "\"AttemptCount\" >= 0");

                        // TemplateVersion must be at least 1, so a job saved with 0 is rejected.
                        t.HasCheckConstraint("CK_print_jobs_template_version", "\"TemplateVersion\" > 0");
                    });
            });

        // Printers known to a business through a print agent. A printer is identified by business,
        // agent and printer name together.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Printer", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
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

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("WindowsName")
                    .IsRequired()
                    .HasMaxLength(255)
                    .HasColumnType("character varying(255)");

                b.HasKey("Id");

                // The same printer name may appear under different agents, but only once per agent
                // within a business.
                b.HasIndex("BusinessId", "PrintAgentId", "WindowsName")
                    .IsUnique();

                b.ToTable("printers", "albetro");
            });

        // Assigns a printer to a named role within a business, keeping the last test result.
        modelBuilder.Entity("Albetro.LocalApi.Domain.PrinterRoleAssignment", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AssignedByLabel")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("LastTestErrorCode")
                    .HasMaxLength(80)
                    .HasColumnType("character varying(80)");

                b.Property<Guid?>("LastTestPrintJobId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("LastTestedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("PrinterId")
                    .HasColumnType("uuid");

                b.Property<string>("Role")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("LastTestPrintJobId");

                b.HasIndex("PrinterId");

                // Each role has at most one assignment per business, so reassigning a role means
                // updating its row.
                b.HasIndex("BusinessId", "Role")
                    .IsUnique();

                b.ToTable("printer_role_assignments", "albetro");
            });

        // Sellable items. Prices and costs are bigint whole amounts, tax rates use basis points
        // with the same accommodation rule as order items, and the image is stored inline.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Product", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<int>("AccommodationTaxRateBasisPoints")
                    .HasColumnType("integer");

                b.Property<bool>("BlockWhenOutOfStock")
                    .HasColumnType("boolean");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CategoryId")
                    .HasColumnType("uuid");

                // No check constraint, unlike PriceKurus, so a negative cost is accepted.
                b.Property<long>("CostKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Description")
                    .HasMaxLength(300)
                    .HasColumnType("character varying(300)");

                // Image bytes are stored in the row itself as bytea, so loading full product
                // entities also loads the images unless queries project them out.
                b.Property<byte[]>("ImageBytes")
                    .HasColumnType("bytea");

                b.Property<string>("ImageContentType")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<DateTimeOffset?>("ImageUpdatedAt")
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

                b.Property<bool>("SkipsPreparation")
                    .HasColumnType("boolean");

                // Nullable; a value marks a time until which the product counts as sold out. The
                // database does not compare it with IsAvailable.
                b.Property<DateTimeOffset?>("SoldOutUntil")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<int>("TaxRateBasisPoints")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // A plain integer, not a concurrency token, so EF does not check it on update.
                b.Property<int>("Version")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("CategoryId");

                // Non-unique, so two products in the same category may share a name. The index
                // supports lookups and sorting by name.
                b.HasIndex("BusinessId", "CategoryId", "Name");

                b.ToTable("products", "albetro", t =>
                    {
                        t.HasCheckConstraint("CK_products_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");

                        // Passes when IsAccommodation is true or the accommodation rate is 0, the
                        // same rule as on order items.
                        t.HasCheckConstraint("CK_products_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");

                        // Price may be zero but not negative.
                        t.HasCheckConstraint("CK_products_price", "\"PriceKurus\" >= 0");

                        t.HasCheckConstraint("CK_products_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");
                    });
            });

        // Product categories with names unique per business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductCategory", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // Not a concurrency token; EF writes it like any other column.
                b.Property<int>("Version")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("BusinessId", "Name")
                    .IsUnique();

                b.ToTable("product_categories", "albetro");
            });

        // Choice groups on a product with minimum and maximum selection counts, removed with their
        // product through a cascade.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionGroup", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // Stored independently of MinimumSelection. The database does not require the two
                // to agree, such as IsRequired true with a minimum of 0.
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

                b.Property<Guid>("ProductId")
                    .HasColumnType("uuid");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                b.HasIndex("ProductId", "SortOrder");

                b.ToTable("product_option_groups", "albetro", t =>
                    {
                        // Max must be at least 1 and at least Min. Example: Min 0 and Max 3 pass;
                        // Min 2 and Max 1 fail; Min 0 and Max 0 fail.
                        t.HasCheckConstraint("CK_product_option_groups_max", "\"MaximumSelection\" >= 1 AND \"MaximumSelection\" >= \"MinimumSelection\"");

                        // Minimum may be zero but never negative.
                        t.HasCheckConstraint("CK_product_option_groups_min", "\"MinimumSelection\" >= 0");
                    });
            });

        // Options within a choice group, with a price change per option, removed with their group.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionValue", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("GroupId")
                    .HasColumnType("uuid");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                // No check constraint, so negative deltas, meaning discounts, are accepted.
                b.Property<long>("PriceDeltaKurus")
                    .HasColumnType("bigint");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                b.HasIndex("GroupId", "SortOrder");

                b.ToTable("product_option_values", "albetro");
            });

        // Many-to-many link between products and preparation groups.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductPreparationGroup", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("PreparationGroupId")
                    .HasColumnType("uuid");

                b.Property<Guid>("ProductId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("PreparationGroupId");

                b.HasIndex("BusinessId", "PreparationGroupId");

                // A product is linked to a given group once.
                b.HasIndex("ProductId", "PreparationGroupId")
                    .IsUnique();

                b.ToTable("product_preparation_groups", "albetro");
            });

        // Named date ranges used for pricing, with optimistic concurrency through Version.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RatePeriod", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateOnly>("EndDate")
                    .HasColumnType("date");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<DateOnly>("StartDate")
                    .HasColumnType("date");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // Concurrency token in the same way as PreparationTicket.Version: a stale update
                // matches zero rows and SaveChanges throws.
                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                // Non-unique, and no exclusion constraint is declared, so the database does not
                // stop two periods of the same business from overlapping.
                b.HasIndex("BusinessId", "StartDate");

                b.ToTable("rate_periods", "albetro", t =>
                    {
                        // Inclusive end date, so a single-day period with EndDate equal to
                        // StartDate is allowed.
                        t.HasCheckConstraint("CK_rate_periods_dates", "\"EndDate\" >= \"StartDate\"");
                    });
            });

        // Nightly price for a room type within a rate period.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RatePeriodPrice", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("NightlyPriceKurus")
                    .HasColumnType("bigint");

                b.Property<Guid>("PeriodId")
                    .HasColumnType("uuid");

                b.Property<Guid>("RoomTypeId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("RoomTypeId");

                // One price per period and room type.
                b.HasIndex("PeriodId", "RoomTypeId")
                    .IsUnique();

                b.ToTable("rate_period_prices", "albetro", t =>
                    {
                        // Price may be zero but not negative.
                        t.HasCheckConstraint("CK_rate_period_prices_price", "\"NightlyPriceKurus\" >= 0");
                    });
            });

        // Stock items consumed by a product, with the quantity per product.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RecipeLine", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("ProductId")
                    .HasColumnType("uuid");

                // numeric(18,3) allows 15 digits before the point, wider than the numeric(12,3)
                // used on order items.
                b.Property<decimal>("Quantity")
                    .HasColumnType("numeric(18,3)");

                b.Property<Guid>("StockItemId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("StockItemId");

                b.HasIndex("BusinessId", "ProductId");

                // A product lists each stock item once, so changing an amount means updating the
                // line.
                b.HasIndex("ProductId", "StockItemId")
                    .IsUnique();

                b.ToTable("recipe_lines", "albetro");
            });

        // Room reservations. Dates are calendar dates with departure after arrival, a room may
        // have only one checked-in reservation, and channel bookings are unique per business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Reservation", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<int>("Adults")
                    .HasColumnType("integer");

                b.Property<DateOnly>("ArrivalDate")
                    .HasColumnType("date");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<string>("ChannelBookingId")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<string>("ChannelName")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<bool>("ChannelPrepaid")
                    .HasColumnType("boolean");

                // Nullable integer with no constraint. Only the ChannelBookingId index below ties
                // channel data together.
                b.Property<int?>("ChannelRevision")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset?>("CheckedInAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("CheckedOutAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Children")
                    .HasColumnType("integer");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateOnly>("DepartureDate")
                    .HasColumnType("date");

                b.Property<string>("GuestEmail")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<string>("GuestName")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<string>("GuestPhone")
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<bool>("NightChargesActive")
                    .HasColumnType("boolean");

                b.Property<string>("Note")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                // A nullable uuid with no foreign key declared for it, so the database does not
                // check it against sales checks.
                b.Property<Guid?>("RoomAccountCheckId")
                    .HasColumnType("uuid");

                b.Property<Guid>("RoomId")
                    .HasColumnType("uuid");

                // Nullable with no check constraint, so negative values are accepted.
                b.Property<long?>("SpecialNightlyPriceKurus")
                    .HasColumnType("bigint");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // Concurrency token: stale updates fail with DbUpdateConcurrencyException,
                // provided updates also change the value.
                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                // A command creates at most one reservation.
                b.HasIndex("CommandId")
                    .IsUnique();

                // At most one reservation per room may be in the CheckedIn status. Example: room
                // 12 with reservation A checked in; checking in B fails until A moves to another
                // status.
                b.HasIndex("RoomId")
                    .IsUnique()
                    .HasDatabaseName("IX_reservations_RoomId_CheckedIn")
                    .HasFilter("\"Status\" = 'CheckedIn'");

                b.HasIndex("BusinessId", "ArrivalDate");

                // Supports finding a room's reservations in a given status.
                b.HasIndex("RoomId", "Status");

                // A channel booking id maps to one reservation per business and channel.
                // PostgreSQL treats nulls as distinct, so rows with a null ChannelName never
                // collide even with the same booking id.
                b.HasIndex("BusinessId", "ChannelName", "ChannelBookingId")
                    .IsUnique()
                    .HasDatabaseName("IX_reservations_Channel")
                    .HasFilter("\"ChannelBookingId\" IS NOT NULL");

                b.ToTable("reservations", "albetro", t =>
                    {
                        // At least one adult; children may be zero.
                        t.HasCheckConstraint("CK_reservations_adults", "\"Adults\" > 0");

                        t.HasCheckConstraint("CK_reservations_children", "\"Children\" >= 0");

                        // Departure must be strictly after arrival, so a stay is at least one
                        // night. Example: arrival on the 10th with departure on the 11th passes;
                        // departure on the 10th fails.
                        t.HasCheckConstraint("CK_reservations_dates", "\"DepartureDate\" > \"ArrivalDate\"");
                    });
            });

        // Deposits recorded against a reservation, optionally linked to a cash movement, a cash
        // shift and an income check.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ReservationDeposit", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<long>("AmountKurus")
                    .HasColumnType("bigint");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("CashMovementId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("CashShiftId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("CreatedByUserId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("IncomeCheckId")
                    .HasColumnType("uuid");

                // Nullable text, so a deposit can be stored without a method.
                b.Property<string>("Method")
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<string>("Note")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<DateTimeOffset>("OccurredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("ReservationId")
                    .HasColumnType("uuid");

                // Required free text up to 16 characters, with no check listing values.
                b.Property<string>("Type")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CashMovementId");

                b.HasIndex("CashShiftId");

                b.HasIndex("CommandId")
                    .IsUnique();

                b.HasIndex("CreatedByUserId");

                b.HasIndex("IncomeCheckId");

                b.HasIndex("ReservationId");

                b.HasIndex("BusinessId", "OccurredAt");

                b.ToTable("reservation_deposits", "albetro", t =>
                    {
                        // Deposit amounts must be positive, so direction cannot be expressed by
                        // sign.
                        t.HasCheckConstraint("CK_reservation_deposits_amount", "\"AmountKurus\" > 0");
                    });
            });

        // Guests on a reservation with identity fields. SortOrder is unique and non-negative per
        // reservation.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ReservationGuest", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateOnly?>("BirthDate")
                    .HasColumnType("date");

                b.Property<string>("BirthPlace")
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset?>("DepartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DocumentNumber")
                    .HasMaxLength(30)
                    .HasColumnType("character varying(30)");

                b.Property<string>("DocumentType")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<string>("FatherName")
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<string>("FirstName")
                    .IsRequired()
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<string>("Gender")
                    .HasMaxLength(8)
                    .HasColumnType("character varying(8)");

                // Indexed so that rows whose identity data has or has not been purged can be found
                // without scanning the table.
                b.Property<DateTimeOffset?>("IdentityPurgedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("LastName")
                    .IsRequired()
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<string>("MotherName")
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                // Required and capped at two characters. No check against a list of codes is made.
                b.Property<string>("Nationality")
                    .IsRequired()
                    .HasMaxLength(2)
                    .HasColumnType("character varying(2)");

                b.Property<Guid>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                b.HasIndex("IdentityPurgedAt");

                // Each position within a reservation is used once, so reordering guests must avoid
                // transient duplicates within one save.
                b.HasIndex("ReservationId", "SortOrder")
                    .IsUnique();

                b.ToTable("reservation_guests", "albetro", t =>
                    {
                        // SortOrder starts at 0 or above.
                        t.HasCheckConstraint("CK_reservation_guests_order", "\"SortOrder\" >= 0");
                    });
            });

        // One row per night of a reservation, with an optional price and an optional link to the
        // order item it was posted as.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ReservationNight", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateOnly>("NightDate")
                    .HasColumnType("date");

                // A nullable uuid with no foreign key declared for it, so the database does not
                // check it against order items.
                b.Property<Guid?>("OrderItemId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("PostedAt")
                    .HasColumnType("timestamp with time zone");

                // Nullable. When set, the value must be zero or more under the constraint below.
                b.Property<long?>("PriceKurus")
                    .HasColumnType("bigint");

                b.Property<string>("PriceSource")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<Guid>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId");

                b.HasIndex("OrderItemId");

                // Each calendar night appears once per reservation. Example: a stay from the 10th
                // to the 12th yields nights on the 10th and 11th, one row each.
                b.HasIndex("ReservationId", "NightDate")
                    .IsUnique();

                b.ToTable("reservation_nights", "albetro", t =>
                    {
                        // Null passes, and otherwise the price must not be negative.
                        t.HasCheckConstraint("CK_reservation_nights_price", "\"PriceKurus\" IS NULL OR \"PriceKurus\" >= 0");
                    });
            });

        // Rooms grouped into blocks. Numbers are unique per business, QR codes are unique when
        // set, and two separate concurrency tokens guard general edits and housekeeping changes.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Room", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BlockId")
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<int>("Capacity")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // A calendar date rather than a timestamp. The database does not compare it with
                // the current date.
                b.Property<DateOnly?>("DoNotDisturbDate")
                    .HasColumnType("date");

                // Capped at 10 characters. The filtered unique index below makes each set code
                // unique within a business.
                b.Property<string>("GuestQrCode")
                    .HasMaxLength(10)
                    .HasColumnType("character varying(10)");

                b.Property<DateTimeOffset>("HousekeepingChangedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("HousekeepingChangedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("HousekeepingStatus")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // Both this and Version are concurrency tokens, and EF puts every token's original
                // value in the WHERE clause of any room update. A stale copy therefore fails
                // whichever token changed, so a housekeeping change can conflict with an unrelated
                // room edit.
                b.Property<int>("HousekeepingVersion")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                // A string of up to 16 characters, unique per business rather than per block, so
                // two blocks cannot both contain a room with the same number.
                b.Property<string>("Number")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // Free-text room type kept alongside the optional RoomTypeId. No rule ties the two
                // values together.
                b.Property<string>("RoomType")
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<Guid?>("RoomTypeId")
                    .HasColumnType("uuid");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("HousekeepingChangedByUserId");

                b.HasIndex("RoomTypeId");

                // Supports listing a block's rooms in display order.
                b.HasIndex("BlockId", "SortOrder");

                // Codes are unique per business only when set; any number of rooms may have no
                // code.
                b.HasIndex("BusinessId", "GuestQrCode")
                    .IsUnique()
                    .HasFilter("\"GuestQrCode\" IS NOT NULL");

                b.HasIndex("BusinessId", "Number")
                    .IsUnique();

                b.ToTable("rooms", "albetro", t =>
                    {
                        // Capacity must be at least 1.
                        t.HasCheckConstraint("CK_rooms_capacity", "\"Capacity\" > 0");
                    });
            });

        // Named groups of rooms, unique by name within a business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomBlock", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                // Block names are unique per business.
                b.HasIndex("BusinessId", "Name")
                    .IsUnique();

                b.ToTable("room_blocks", "albetro");
            });

        // Requests made for a room during a reservation, optionally linked to a sales order, with
        // a per-business idempotency key.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomGuestRequest", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("ClosedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ClosedByUserId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // Capped at 140 characters.
                b.Property<string>("Note")
                    .HasMaxLength(140)
                    .HasColumnType("character varying(140)");

                b.Property<Guid?>("OrderId")
                    .HasColumnType("uuid");

                b.Property<Guid>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<Guid>("RoomId")
                    .HasColumnType("uuid");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("ClosedByUserId");

                b.HasIndex("OrderId");

                b.HasIndex("ReservationId");

                b.HasIndex("RoomId");

                // CommandId is unique only within a business here, unlike the global CommandId
                // indexes on other tables.
                b.HasIndex("BusinessId", "CommandId")
                    .IsUnique();

                // Supports finding a room's requests in a given status, such as open ones.
                b.HasIndex("BusinessId", "RoomId", "Status");

                b.ToTable("room_guest_requests", "albetro");
            });

        // Periods when a room is out of service. The end date may be open.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomMaintenance", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("CreatedByUserId")
                    .HasColumnType("uuid");

                b.Property<DateOnly?>("EndDate")
                    .HasColumnType("date");

                b.Property<DateTimeOffset?>("EndedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("EndedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("Reason")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<Guid>("RoomId")
                    .HasColumnType("uuid");

                b.Property<DateOnly>("StartDate")
                    .HasColumnType("date");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CreatedByUserId");

                b.HasIndex("EndedByUserId");

                b.HasIndex("RoomId");

                b.HasIndex("BusinessId", "RoomId");

                b.ToTable("room_maintenances", "albetro", t =>
                    {
                        // A null EndDate passes as an open-ended period; otherwise it must be on
                        // or after StartDate, so a single-day block is allowed.
                        t.HasCheckConstraint("CK_room_maintenances_dates", "\"EndDate\" IS NULL OR \"EndDate\" >= \"StartDate\"");
                    });
            });

        // Named room types with an optional default nightly price.
        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomType", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(60)
                    .HasColumnType("character varying(60)");

                b.Property<long?>("NightlyPriceKurus")
                    .HasColumnType("bigint");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                // Type names are unique per business.
                b.HasIndex("BusinessId", "Name")
                    .IsUnique();

                b.ToTable("room_types", "albetro", t =>
                    {
                        // Null passes, and otherwise the price must be zero or more.
                        t.HasCheckConstraint("CK_room_types_price", "\"NightlyPriceKurus\" IS NULL OR \"NightlyPriceKurus\" >= 0");
                    });
            });

        // Sales checks. Each gets a number from the shared sequence, unique per business, and
        // filtered indexes allow only one active check per room and per service point.
        modelBuilder.Entity("Albetro.LocalApi.Domain.SalesCheck", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset?>("BillRequestedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("BillRequestedBy")
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<string>("Channel")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<DateTimeOffset?>("ClosedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("CustomerName")
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<string>("CustomerPhone")
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                // Discount, grand total and subtotal are each non-negative, but no constraint
                // relates them, so a total inconsistent with subtotal minus discount is accepted.
                b.Property<long>("DiscountKurus")
                    .HasColumnType("bigint");

                // Kept separately from ClosedAt, so the time of the first close can be kept when
                // ClosedAt later changes.
                b.Property<DateTimeOffset?>("FirstClosedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("GrandTotalKurus")
                    .HasColumnType("bigint");

                b.Property<int?>("GuestCount")
                    .HasColumnType("integer");

                // Self-reference to the check this one was merged into. Restrict blocks deleting a
                // target check while merged checks point at it.
                b.Property<Guid?>("MergedIntoCheckId")
                    .HasColumnType("uuid");

                // The database fills Number from the sequence on insert, and EF reads it back
                // after SaveChanges. One sequence serves every business, so a single business's
                // check numbers can skip values taken by other businesses.
                b.Property<long>("Number")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint")
                    .HasDefaultValueSql("nextval('albetro.check_number_sequence')");

                b.Property<Guid?>("OpenedByUserId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("ReservationId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("RoomId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("ServicePointId")
                    .HasColumnType("uuid");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<long>("SubtotalKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // Concurrency token: a stale update fails with DbUpdateConcurrencyException.
                b.Property<int>("Version")
                    .IsConcurrencyToken()
                    .HasColumnType("integer");

                b.HasKey("Id");

                // A command opens at most one check.
                b.HasIndex("CommandId")
                    .IsUnique();

                b.HasIndex("MergedIntoCheckId");

                b.HasIndex("OpenedByUserId");

                b.HasIndex("ReservationId");

                b.HasIndex("RoomId");

                b.HasIndex("ServicePointId");

                // Numbers are unique per business. Because the sequence is shared, collisions
                // within a business arise only from values set by hand.
                b.HasIndex("BusinessId", "Number")
                    .IsUnique();

                // One active check per room, where active means Open, PaymentPending,
                // PartiallyPaid or Paid. A check in any other status frees the room for a new one.
                b.HasIndex("BusinessId", "RoomId")
                    .IsUnique()
                    .HasDatabaseName("IX_sales_checks_BusinessId_RoomId_Active")
                    .HasFilter("\"RoomId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");

                // The same rule for service points: one active check per point, with other
                // statuses not counted.
                b.HasIndex("BusinessId", "ServicePointId")
                    .IsUnique()
                    .HasFilter("\"ServicePointId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");

                b.HasIndex("BusinessId", "Status");

                b.ToTable("sales_checks", "albetro", t =>
                    {
                        t.HasCheckConstraint("CK_sales_checks_discount", "\"DiscountKurus\" >= 0");

                        // Subtotal may not be negative; the neighbouring constraints do the same
                        // for discount and grand total.
                        t.HasCheckConstraint("CK_sales_checks_subtotal", "\"SubtotalKurus\" >= 0");

                        t.HasCheckConstraint("CK_sales_checks_total", "\"GrandTotalKurus\" >= 0");
                    });
            });

        // Orders within a check, numbered per check, each created by one command.
        modelBuilder.Entity("Albetro.LocalApi.Domain.SalesOrder", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CheckId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // Per-check order number. Uniqueness is enforced with CheckId below, and the value
                // must be positive.
                b.Property<int>("SequenceNumber")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset?>("ServedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<DateTimeOffset?>("SubmittedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CommandId")
                    .IsUnique();

                b.HasIndex("BusinessId", "Status");

                // A check cannot have two orders with the same number, so concurrent order
                // creation that computes the same next number fails on one side.
                b.HasIndex("CheckId", "SequenceNumber")
                    .IsUnique();

                b.ToTable("sales_orders", "albetro", t =>
                    {
                        // Numbering starts at 1.
                        t.HasCheckConstraint("CK_sales_orders_sequence", "\"SequenceNumber\" > 0");
                    });
            });

        // Named areas grouping service points, unique by name within a business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ServiceArea", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessId", "Name")
                    .IsUnique();

                b.ToTable("service_areas", "albetro");
            });

        // Tables or other service points within an area, each with a code unique per business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.ServicePoint", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("AreaId")
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<int>("Capacity")
                    .HasColumnType("integer");

                // Codes are unique per business, across all areas.
                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTimeOffset>("CreatedAt")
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

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Supports listing an area's points in display order.
                b.HasIndex("AreaId", "SortOrder");

                b.HasIndex("BusinessId", "Code")
                    .IsUnique();

                b.ToTable("service_points", "albetro", t =>
                    {
                        // Capacity must be at least 1.
                        t.HasCheckConstraint("CK_service_points_capacity", "\"Capacity\" > 0");
                    });
            });

        // Stock items with an on-hand quantity and an optional minimum. Soft deletion is through
        // IsDeleted.
        modelBuilder.Entity("Albetro.LocalApi.Domain.StockItem", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<long>("CostKurus")
                    .HasColumnType("bigint");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<bool>("IsDeleted")
                    .HasColumnType("boolean");

                // Nullable, so an item can have no minimum at all.
                b.Property<decimal?>("MinQuantity")
                    .HasColumnType("numeric(18,3)");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(160)
                    .HasColumnType("character varying(160)");

                // No check constraint, so the database accepts a negative on-hand quantity.
                b.Property<decimal>("Quantity")
                    .HasColumnType("numeric(18,3)");

                b.Property<string>("Unit")
                    .IsRequired()
                    .HasMaxLength(24)
                    .HasColumnType("character varying(24)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Supports listing a business's stock items while excluding soft-deleted ones.
                b.HasIndex("BusinessId", "IsDeleted");

                b.ToTable("stock_items", "albetro");
            });

        // Ledger of stock changes, each recording the change and the resulting quantity.
        modelBuilder.Entity("Albetro.LocalApi.Domain.StockMovement", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ActorLabel")
                    .HasMaxLength(300)
                    .HasColumnType("character varying(300)");

                b.Property<Guid?>("ActorUserId")
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CommandId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // A nullable uuid with no foreign key declared for it, so the database does not
                // check it. The same holds for OrderId below.
                b.Property<Guid?>("DocumentId")
                    .HasColumnType("uuid");

                b.Property<string>("MovementType")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("character varying(40)");

                b.Property<DateTimeOffset>("OccurredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("OrderId")
                    .HasColumnType("uuid");

                // QuantityAfter and QuantityDelta are stored independently. The database does not
                // check that one follows from the other.
                b.Property<decimal>("QuantityAfter")
                    .HasColumnType("numeric(18,3)");

                b.Property<decimal>("QuantityDelta")
                    .HasColumnType("numeric(18,3)");

                b.Property<string>("Reason")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<Guid>("StockItemId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("ActorUserId");

                // Unique across all rows, so one command can record only one movement. A command
                // that changes several stock items must give each movement its own id.
                b.HasIndex("CommandId")
                    .IsUnique();

                b.HasIndex("DocumentId");

                b.HasIndex("BusinessId", "OccurredAt");

                // Supports reading an item's movement history in time order.
                b.HasIndex("StockItemId", "OccurredAt");

                b.ToTable("stock_movements", "albetro");
            });

        // Links a request id to the user who owns it within a business.
        modelBuilder.Entity("Albetro.LocalApi.Domain.SupportRequestOwner", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("RequestId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                // A uuid with no foreign key declared for it, so the database does not check it
                // against app_users.
                b.Property<Guid>("UserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                // Each request has one owner per business.
                b.HasIndex("BusinessId", "RequestId")
                    .IsUnique();

                b.HasIndex("BusinessId", "UserId");

                b.ToTable("support_request_owners", "albetro");
            });

        // Local terminals, with names and codes unique per business and an optional unique central
        // terminal id.
        modelBuilder.Entity("Albetro.LocalApi.Domain.Terminal", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                // Nullable and unique; PostgreSQL lets any number of terminals have no central id.
                b.Property<Guid?>("CentralTerminalId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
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

                b.Property<DateTimeOffset?>("LastValidatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("LastValidationError")
                    .HasMaxLength(240)
                    .HasColumnType("character varying(240)");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<DateTimeOffset?>("PairedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("TerminalCode")
                    .IsRequired()
                    .HasMaxLength(40)
                    .HasColumnType("character varying(40)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CentralTerminalId")
                    .IsUnique();

                // Terminal names are unique per business.
                b.HasIndex("BusinessId", "Name")
                    .IsUnique();

                // Terminal codes are unique per business.
                b.HasIndex("BusinessId", "TerminalCode")
                    .IsUnique();

                b.ToTable("terminals", "albetro");
            });

        // Web Push subscriptions per user and terminal, removed when the user or the business is
        // deleted.
        modelBuilder.Entity("Albetro.LocalApi.Domain.WebPushSubscription", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Auth")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<Guid>("BusinessId")
                    .HasColumnType("uuid");

                b.Property<DateTimeOffset>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // Capped at 2048 characters, and unique per business through the explicitly named
                // index below.
                b.Property<string>("Endpoint")
                    .IsRequired()
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)");

                b.Property<string>("P256dh")
                    .IsRequired()
                    .HasMaxLength(120)
                    .HasColumnType("character varying(120)");

                b.Property<string>("TerminalId")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<DateTimeOffset>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("UserId")
                    .HasColumnType("uuid");

                // Plain integer, not a concurrency token.
                b.Property<int>("Version")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("UserId");

                // An endpoint is stored once per business. A second subscription to the same
                // endpoint must update the existing row.
                b.HasIndex("BusinessId", "Endpoint")
                    .IsUnique()
                    .HasDatabaseName("IX_web_push_subscriptions_Endpoint");

                // Supports finding the subscriptions of one terminal.
                b.HasIndex("BusinessId", "TerminalId");

                b.ToTable("web_push_subscriptions", "albetro");
            });

        // Relationship pass. Each HasOne with a null navigation declares a foreign key without
        // navigation properties on either side. IsRequired makes the column NOT NULL, and without
        // it the key may be null, in which case the database skips the foreign key check.
        modelBuilder.Entity("Albetro.LocalApi.Domain.AppSession", b =>
            {
                // Deleting a business deletes its sessions.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Deleting a user deletes that user's sessions.
                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("UserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.AppUser", b =>
            {
                // Restrict: a business that still has any user cannot be deleted, and in that case
                // none of the cascades declared from Business run.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.AuditEvent", b =>
            {
                // Restrict on both user references means a user named as actor or approver in any
                // audit event cannot be hard-deleted.
                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("ActorUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("ApproverUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Optional, because BusinessId is nullable on audit events. A business with audit
                // rows cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.BusinessSettings", b =>
            {
                // Settings go away with their business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.CashMovement", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Required and restricted: a cash shift with movements cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.CashShift", null)
                    .WithMany()
                    .HasForeignKey("CashShiftId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("CreatedByUserId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.CashShift", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional because ClosedByUserId is null while a shift is open.
                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("ClosedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("OpenedByUserId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ChannelBookingIssue", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional reference; a reservation named by an issue cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("ResolvedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ChannelRoomTypeMap", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A room type that is mapped to a channel code cannot be deleted until the mapping
                // is removed.
                b.HasOne("Albetro.LocalApi.Domain.RoomType", null)
                    .WithMany()
                    .HasForeignKey("RoomTypeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.CheckEqualSplit", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a check deletes its equal-split row.
                b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                    .WithMany()
                    .HasForeignKey("CheckId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.CloudConnection", b =>
            {
                // Cloud connection rows go away with their business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.EDocumentBuyer", b =>
            {
                // Saved buyers go away with their business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.EDocumentRequest", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Both source references are optional and restricted. A check or reservation named
                // by a document request cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                    .WithMany()
                    .HasForeignKey("CheckId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.KbsConnection", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.KbsNotification", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a guest removes that guest's notifications. A guest that still has
                // notifications can therefore be deleted, unlike a reservation that has them.
                b.HasOne("Albetro.LocalApi.Domain.ReservationGuest", null)
                    .WithMany()
                    .HasForeignKey("ReservationGuestId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.LicenseLeaseState", b =>
            {
                // The stored lease goes away with its business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItem", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // An order with items cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                    .WithMany()
                    .HasForeignKey("OrderId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional; a product used on any order line cannot be deleted, while lines with a
                // null ProductId are unaffected.
                b.HasOne("Albetro.LocalApi.Domain.Product", null)
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.OrderItemPrintDestination", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Routing rows go away with their order item, but their printer and group are
                // restricted.
                b.HasOne("Albetro.LocalApi.Domain.OrderItem", null)
                    .WithMany()
                    .HasForeignKey("OrderItemId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                    .WithMany()
                    .HasForeignKey("PreparationGroupId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                    .WithMany()
                    .HasForeignKey("PrinterId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.OutboxEvent", b =>
            {
                // A business with outbox rows cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.Payment", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.CashShift", null)
                    .WithMany()
                    .HasForeignKey("CashShiftId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                    .WithMany()
                    .HasForeignKey("CheckId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional self-reference: reversing payments point to the payment they reverse.
                b.HasOne("Albetro.LocalApi.Domain.Payment", null)
                    .WithMany()
                    .HasForeignKey("ReversalOfPaymentId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Optional; a terminal referenced by payments cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Terminal", null)
                    .WithMany()
                    .HasForeignKey("TerminalId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PaymentItemAllocation", b =>
            {
                // An order item with allocations cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.OrderItem", null)
                    .WithMany()
                    .HasForeignKey("OrderItemId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Allocations go away with their payment.
                b.HasOne("Albetro.LocalApi.Domain.Payment", null)
                    .WithMany()
                    .HasForeignKey("PaymentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroup", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationGroupPrinter", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A print job used as the last test job cannot be deleted while this link
                // references it.
                b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                    .WithMany()
                    .HasForeignKey("LastTestPrintJobId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                    .WithMany()
                    .HasForeignKey("PreparationGroupId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                    .WithMany()
                    .HasForeignKey("PrinterId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicket", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // An order with preparation tickets cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                    .WithMany()
                    .HasForeignKey("OrderId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                    .WithMany()
                    .HasForeignKey("PreparationGroupId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PreparationTicketItem", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Ticket items go away when either their order item or their ticket is deleted.
                b.HasOne("Albetro.LocalApi.Domain.OrderItem", null)
                    .WithMany()
                    .HasForeignKey("OrderItemId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.PreparationTicket", null)
                    .WithMany()
                    .HasForeignKey("PreparationTicketId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PrintAttempt", b =>
            {
                // Attempts go away with their print job.
                b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                    .WithMany()
                    .HasForeignKey("PrintJobId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PrintJob", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A parent job referenced by child jobs cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                    .WithMany()
                    .HasForeignKey("ParentPrintJobId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                    .WithMany()
                    .HasForeignKey("PrinterId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional; an order named by print jobs cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                    .WithMany()
                    .HasForeignKey("SalesOrderId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.Printer", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.PrinterRoleAssignment", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.PrintJob", null)
                    .WithMany()
                    .HasForeignKey("LastTestPrintJobId")
                    .OnDelete(DeleteBehavior.Restrict);

                // A printer assigned to a role cannot be deleted until the assignment is removed.
                b.HasOne("Albetro.LocalApi.Domain.Printer", null)
                    .WithMany()
                    .HasForeignKey("PrinterId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.Product", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A category that still has products cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.ProductCategory", null)
                    .WithMany()
                    .HasForeignKey("CategoryId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductCategory", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionGroup", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a product removes its option groups, whose values are removed in turn
                // by the cascade below. A product used on order lines stays undeletable because of
                // the Restrict from OrderItem.
                b.HasOne("Albetro.LocalApi.Domain.Product", null)
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductOptionValue", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Option values go away with their group.
                b.HasOne("Albetro.LocalApi.Domain.ProductOptionGroup", null)
                    .WithMany()
                    .HasForeignKey("GroupId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ProductPreparationGroup", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.PreparationGroup", null)
                    .WithMany()
                    .HasForeignKey("PreparationGroupId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Preparation group links go away with their product, while the group itself is
                // restricted.
                b.HasOne("Albetro.LocalApi.Domain.Product", null)
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RatePeriod", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RatePeriodPrice", b =>
            {
                // Prices go away with their rate period.
                b.HasOne("Albetro.LocalApi.Domain.RatePeriod", null)
                    .WithMany()
                    .HasForeignKey("PeriodId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // A room type with period prices cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.RoomType", null)
                    .WithMany()
                    .HasForeignKey("RoomTypeId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RecipeLine", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Recipe lines go away with their product.
                b.HasOne("Albetro.LocalApi.Domain.Product", null)
                    .WithMany()
                    .HasForeignKey("ProductId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // A stock item used in a recipe cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.StockItem", null)
                    .WithMany()
                    .HasForeignKey("StockItemId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.Reservation", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A room with reservations cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Room", null)
                    .WithMany()
                    .HasForeignKey("RoomId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ReservationDeposit", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Each of the deposit's optional links is restricted, so a cash movement, shift or
                // income check referenced by a deposit cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.CashMovement", null)
                    .WithMany()
                    .HasForeignKey("CashMovementId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.CashShift", null)
                    .WithMany()
                    .HasForeignKey("CashShiftId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("CreatedByUserId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                    .WithMany()
                    .HasForeignKey("IncomeCheckId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ReservationGuest", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A reservation with guests cannot be deleted directly; the guests must be removed
                // first.
                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ReservationNight", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A reservation with night rows cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.Room", b =>
            {
                // A block that still has rooms cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.RoomBlock", null)
                    .WithMany()
                    .HasForeignKey("BlockId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional; a user who last changed a room's housekeeping state cannot be
                // hard-deleted.
                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("HousekeepingChangedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.RoomType", null)
                    .WithMany()
                    .HasForeignKey("RoomTypeId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomBlock", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomGuestRequest", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("ClosedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                // SetNull: deleting a sales order clears OrderId on linked guest requests instead
                // of failing. This is the only SetNull relationship in this model.
                b.HasOne("Albetro.LocalApi.Domain.SalesOrder", null)
                    .WithMany()
                    .HasForeignKey("OrderId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.Room", null)
                    .WithMany()
                    .HasForeignKey("RoomId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomMaintenance", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("CreatedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("EndedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.Room", null)
                    .WithMany()
                    .HasForeignKey("RoomId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.RoomType", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.SalesCheck", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Optional self-reference for merged checks.
                b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                    .WithMany()
                    .HasForeignKey("MergedIntoCheckId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("OpenedByUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.Reservation", null)
                    .WithMany()
                    .HasForeignKey("ReservationId")
                    .OnDelete(DeleteBehavior.Restrict);

                // Optional; a room referenced by any check cannot be deleted. The service point
                // link below works the same way.
                b.HasOne("Albetro.LocalApi.Domain.Room", null)
                    .WithMany()
                    .HasForeignKey("RoomId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.ServicePoint", null)
                    .WithMany()
                    .HasForeignKey("ServicePointId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.SalesOrder", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // A check with orders cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.SalesCheck", null)
                    .WithMany()
                    .HasForeignKey("CheckId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ServiceArea", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.ServicePoint", b =>
            {
                // An area that still has service points cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.ServiceArea", null)
                    .WithMany()
                    .HasForeignKey("AreaId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.StockItem", b =>
            {
                // Stock items go away with their business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.StockMovement", b =>
            {
                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("ActorUserId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Deleting a stock item deletes its movements. The Restrict from recipe lines
                // still blocks deleting an item used in a recipe.
                b.HasOne("Albetro.LocalApi.Domain.StockItem", null)
                    .WithMany()
                    .HasForeignKey("StockItemId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.SupportRequestOwner", b =>
            {
                // Owner rows go away with their business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.Terminal", b =>
            {
                // A business with terminals cannot be deleted.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("Albetro.LocalApi.Domain.WebPushSubscription", b =>
            {
                // Subscriptions go away with their business.
                b.HasOne("Albetro.LocalApi.Domain.Business", null)
                    .WithMany()
                    .HasForeignKey("BusinessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Subscriptions go away with their user.
                b.HasOne("Albetro.LocalApi.Domain.AppUser", null)
                    .WithMany()
                    .HasForeignKey("UserId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });
#pragma warning restore 612, 618
    }
}
