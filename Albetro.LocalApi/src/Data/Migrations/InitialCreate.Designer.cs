using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NpgsqlTypes;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

#nullable disable

namespace Albetro.LocalApi.Data.Migrations
{
    [DbContext(typeof(AlbetroDbContext))]
    [Migration("20260727183000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Creates the schema that the AddMaxDiscountPercent target model records, less what
        /// AddDynamicPrintRouting and AddMaxDiscountPercent add. The preparation tickets refer to
        /// preparation groups, so they come with a later migration.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "albetro");

            migrationBuilder.CreateSequence(
                name: "check_number_sequence",
                schema: "albetro");

            migrationBuilder.CreateTable(
                name: "businesses",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    Profile = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    TimeZone = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_businesses", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "app_users",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DeletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DisplayName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    FailedPinAttempts = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsBusinessOwner = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    IsSystemAdmin = table.Column<bool>(type: "boolean", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PinHash = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Role = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Username = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_app_users", x => x.Id);
                    table.ForeignKey(
                        name: "FK_app_users_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "business_settings",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountHolder = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    BankName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    BekoX30Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashRegisterMode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false, defaultValue: "PerDevice"),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CustomerDisplayEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    Iban = table.Column<string>(type: "character varying(34)", maxLength: 34, nullable: true),
                    KitchenDisplayEnabled = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true),
                    RolePermissionsJson = table.Column<string>(type: "text", nullable: true),
                    SetupCompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UiTheme = table.Column<string>(type: "text", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    WaiterDisplayEnabled = table.Column<bool>(type: "boolean", nullable: false, defaultValue: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_business_settings", x => x.Id);
                    table.ForeignKey(
                        name: "FK_business_settings_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "cloud_connections",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessCode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CentralBusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CentralTerminalId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DisplayName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    LastAssignedSequence = table.Column<long>(type: "bigint", nullable: false),
                    LastSyncAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastSyncError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    LastSyncSucceededAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PairedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    TerminalCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cloud_connections", x => x.Id);
                    table.ForeignKey(
                        name: "FK_cloud_connections_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "license_lease_states",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActiveTerminalCount = table.Column<int>(type: "integer", nullable: false),
                    Algorithm = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    EntitlementsJson = table.Column<string>(type: "jsonb", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    GraceUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IssuedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    KeyId = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    LastObservedUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastRefreshAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastRefreshError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    LastRefreshSucceededAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LeaseId = table.Column<Guid>(type: "uuid", nullable: false),
                    MaxTerminals = table.Column<int>(type: "integer", nullable: false),
                    Payload = table.Column<string>(type: "text", nullable: false),
                    PlanCode = table.Column<string>(type: "character varying(48)", maxLength: 48, nullable: false),
                    PlanName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    RefreshAfter = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ServerUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Signature = table.Column<string>(type: "text", nullable: false),
                    State = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    SubscriptionId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_license_lease_states", x => x.Id);
                    table.ForeignKey(
                        name: "FK_license_lease_states_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "outbox_events",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AggregateId = table.Column<Guid>(type: "uuid", nullable: false),
                    AggregateType = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    AttemptCount = table.Column<int>(type: "integer", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    EventType = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    PayloadJson = table.Column<string>(type: "jsonb", nullable: false),
                    PublishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TerminalSequence = table.Column<long>(type: "bigint", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_outbox_events", x => x.Id);
                    table.ForeignKey(
                        name: "FK_outbox_events_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "printers",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DriverName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    PortName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    PrintAgentId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PrintAgentName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    WindowsName = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_printers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_printers_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_categories",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_categories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_product_categories_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "service_areas",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_service_areas", x => x.Id);
                    table.ForeignKey(
                        name: "FK_service_areas_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "terminals",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CentralTerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CustomerDisplayEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    CustomerDisplayId = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    DeviceKeyHash = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    LastValidatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastValidationError = table.Column<string>(type: "character varying(240)", maxLength: 240, nullable: true),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PairedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TerminalCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_terminals", x => x.Id);
                    table.ForeignKey(
                        name: "FK_terminals_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "app_sessions",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TerminalId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    TerminalName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_app_sessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_app_sessions_app_users_UserId",
                        column: x => x.UserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_app_sessions_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "audit_events",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ActorUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ApproverUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DataJson = table.Column<string>(type: "jsonb", nullable: false),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    EntityType = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    EventType = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_audit_events", x => x.Id);
                    table.ForeignKey(
                        name: "FK_audit_events_app_users_ActorUserId",
                        column: x => x.ActorUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_audit_events_app_users_ApproverUserId",
                        column: x => x.ApproverUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_audit_events_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "cash_shifts",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashInKurus = table.Column<long>(type: "bigint", nullable: false),
                    CashOutKurus = table.Column<long>(type: "bigint", nullable: false),
                    CashRefundsKurus = table.Column<long>(type: "bigint", nullable: false),
                    CashSalesKurus = table.Column<long>(type: "bigint", nullable: false),
                    CloseCommandId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ClosedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClosingNote = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CountedCashKurus = table.Column<long>(type: "bigint", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DeviceMode = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    DifferenceKurus = table.Column<long>(type: "bigint", nullable: true),
                    ExpectedCashKurus = table.Column<long>(type: "bigint", nullable: false),
                    OpenCommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpenedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    OpenedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpeningCashKurus = table.Column<long>(type: "bigint", nullable: false),
                    RegisterId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    RegisterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Status = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_shifts", x => x.Id);
                    table.CheckConstraint("CK_cash_shifts_cash_in", "\"CashInKurus\" >= 0");
                    table.CheckConstraint("CK_cash_shifts_cash_out", "\"CashOutKurus\" >= 0");
                    table.CheckConstraint("CK_cash_shifts_cash_refunds", "\"CashRefundsKurus\" >= 0");
                    table.CheckConstraint("CK_cash_shifts_cash_sales", "\"CashSalesKurus\" >= 0");
                    table.CheckConstraint("CK_cash_shifts_close_values", "(\"Status\" = 'Open' AND \"CountedCashKurus\" IS NULL AND \"DifferenceKurus\" IS NULL AND \"ClosedAt\" IS NULL) OR (\"Status\" = 'Closed' AND \"CountedCashKurus\" IS NOT NULL AND \"DifferenceKurus\" IS NOT NULL AND \"ClosedAt\" IS NOT NULL)");
                    table.CheckConstraint("CK_cash_shifts_expected", "\"ExpectedCashKurus\" >= 0");
                    table.CheckConstraint("CK_cash_shifts_opening", "\"OpeningCashKurus\" >= 0");
                    table.ForeignKey(
                        name: "FK_cash_shifts_app_users_ClosedByUserId",
                        column: x => x.ClosedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cash_shifts_app_users_OpenedByUserId",
                        column: x => x.OpenedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cash_shifts_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "products",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccommodationTaxRateBasisPoints = table.Column<int>(type: "integer", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    CostKurus = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ImageBytes = table.Column<byte[]>(type: "bytea", nullable: true),
                    ImageContentType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ImageUpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsAccommodation = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsAvailable = table.Column<bool>(type: "boolean", nullable: false),
                    KitchenRoutingKey = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    PriceKurus = table.Column<long>(type: "bigint", nullable: false),
                    TaxRateBasisPoints = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_products", x => x.Id);
                    table.CheckConstraint("CK_products_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");
                    table.CheckConstraint("CK_products_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");
                    table.CheckConstraint("CK_products_price", "\"PriceKurus\" >= 0");
                    table.CheckConstraint("CK_products_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");
                    table.ForeignKey(
                        name: "FK_products_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_products_product_categories_CategoryId",
                        column: x => x.CategoryId,
                        principalSchema: "albetro",
                        principalTable: "product_categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "service_points",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AreaId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Capacity = table.Column<int>(type: "integer", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_service_points", x => x.Id);
                    table.CheckConstraint("CK_service_points_capacity", "\"Capacity\" > 0");
                    table.ForeignKey(
                        name: "FK_service_points_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_service_points_service_areas_AreaId",
                        column: x => x.AreaId,
                        principalSchema: "albetro",
                        principalTable: "service_areas",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "cash_movements",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AmountKurus = table.Column<long>(type: "bigint", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashShiftId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OccurredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    Type = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cash_movements", x => x.Id);
                    table.CheckConstraint("CK_cash_movements_amount", "\"AmountKurus\" > 0");
                    table.ForeignKey(
                        name: "FK_cash_movements_app_users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cash_movements_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_cash_movements_cash_shifts_CashShiftId",
                        column: x => x.CashShiftId,
                        principalSchema: "albetro",
                        principalTable: "cash_shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_option_groups",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsRequired = table.Column<bool>(type: "boolean", nullable: false),
                    MaximumSelection = table.Column<int>(type: "integer", nullable: false),
                    MinimumSelection = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_option_groups", x => x.Id);
                    table.CheckConstraint("CK_product_option_groups_max", "\"MaximumSelection\" >= 1 AND \"MaximumSelection\" >= \"MinimumSelection\"");
                    table.CheckConstraint("CK_product_option_groups_min", "\"MinimumSelection\" >= 0");
                    table.ForeignKey(
                        name: "FK_product_option_groups_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_product_option_groups_products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "albetro",
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "sales_checks",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Channel = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    ClosedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CustomerName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    CustomerPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    DiscountKurus = table.Column<long>(type: "bigint", nullable: false),
                    GrandTotalKurus = table.Column<long>(type: "bigint", nullable: false),
                    MergedIntoCheckId = table.Column<Guid>(type: "uuid", nullable: true),
                    Number = table.Column<long>(type: "bigint", nullable: false, defaultValueSql: "nextval('albetro.check_number_sequence')"),
                    OpenedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ServicePointId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    SubtotalKurus = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Version = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_checks", x => x.Id);
                    table.CheckConstraint("CK_sales_checks_discount", "\"DiscountKurus\" >= 0");
                    table.CheckConstraint("CK_sales_checks_subtotal", "\"SubtotalKurus\" >= 0");
                    table.CheckConstraint("CK_sales_checks_total", "\"GrandTotalKurus\" >= 0");
                    table.ForeignKey(
                        name: "FK_sales_checks_app_users_OpenedByUserId",
                        column: x => x.OpenedByUserId,
                        principalSchema: "albetro",
                        principalTable: "app_users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_checks_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_checks_sales_checks_MergedIntoCheckId",
                        column: x => x.MergedIntoCheckId,
                        principalSchema: "albetro",
                        principalTable: "sales_checks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_checks_service_points_ServicePointId",
                        column: x => x.ServicePointId,
                        principalSchema: "albetro",
                        principalTable: "service_points",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "product_option_values",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    GroupId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    PriceDeltaKurus = table.Column<long>(type: "bigint", nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_option_values", x => x.Id);
                    table.ForeignKey(
                        name: "FK_product_option_values_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_product_option_values_product_option_groups_GroupId",
                        column: x => x.GroupId,
                        principalSchema: "albetro",
                        principalTable: "product_option_groups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "payments",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AmountKurus = table.Column<long>(type: "bigint", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashShiftId = table.Column<Guid>(type: "uuid", nullable: true),
                    ChangeAmountKurus = table.Column<long>(type: "bigint", nullable: false),
                    CheckId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    CompletedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ErrorCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    ExternalReference = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    Method = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    ReversalOfPaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    TenderedAmountKurus = table.Column<long>(type: "bigint", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payments", x => x.Id);
                    table.CheckConstraint("CK_payments_amount", "\"AmountKurus\" > 0");
                    table.CheckConstraint("CK_payments_change", "\"ChangeAmountKurus\" = \"TenderedAmountKurus\" - \"AmountKurus\"");
                    table.CheckConstraint("CK_payments_tendered", "\"TenderedAmountKurus\" >= \"AmountKurus\"");
                    table.ForeignKey(
                        name: "FK_payments_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_payments_cash_shifts_CashShiftId",
                        column: x => x.CashShiftId,
                        principalSchema: "albetro",
                        principalTable: "cash_shifts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_payments_payments_ReversalOfPaymentId",
                        column: x => x.ReversalOfPaymentId,
                        principalSchema: "albetro",
                        principalTable: "payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_payments_sales_checks_CheckId",
                        column: x => x.CheckId,
                        principalSchema: "albetro",
                        principalTable: "sales_checks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_payments_terminals_TerminalId",
                        column: x => x.TerminalId,
                        principalSchema: "albetro",
                        principalTable: "terminals",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "sales_orders",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CheckId = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    SequenceNumber = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    SubmittedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_orders", x => x.Id);
                    table.CheckConstraint("CK_sales_orders_sequence", "\"SequenceNumber\" > 0");
                    table.ForeignKey(
                        name: "FK_sales_orders_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_sales_orders_sales_checks_CheckId",
                        column: x => x.CheckId,
                        principalSchema: "albetro",
                        principalTable: "sales_checks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "order_items",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccommodationTaxRateBasisPoints = table.Column<int>(type: "integer", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CompedQuantity = table.Column<decimal>(type: "numeric(12,3)", precision: 12, scale: 3, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    IsAccommodation = table.Column<bool>(type: "boolean", nullable: false),
                    LineTotalKurus = table.Column<long>(type: "bigint", nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductNameSnapshot = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric(12,3)", precision: 12, scale: 3, nullable: false),
                    SelectedOptionsJson = table.Column<string>(type: "jsonb", nullable: false),
                    TaxRateBasisPoints = table.Column<int>(type: "integer", nullable: false),
                    UnitPriceKurus = table.Column<long>(type: "bigint", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    VoidedQuantity = table.Column<decimal>(type: "numeric(12,3)", precision: 12, scale: 3, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_order_items", x => x.Id);
                    table.CheckConstraint("CK_order_items_accommodation_tax_rate", "\"AccommodationTaxRateBasisPoints\" >= 0 AND \"AccommodationTaxRateBasisPoints\" <= 10000");
                    table.CheckConstraint("CK_order_items_accommodation_tax_usage", "\"IsAccommodation\" OR \"AccommodationTaxRateBasisPoints\" = 0");
                    table.CheckConstraint("CK_order_items_adjusted_quantity", "\"CompedQuantity\" >= 0 AND \"VoidedQuantity\" + \"CompedQuantity\" <= \"Quantity\"");
                    table.CheckConstraint("CK_order_items_line_total", "\"LineTotalKurus\" >= 0");
                    table.CheckConstraint("CK_order_items_quantity", "\"Quantity\" > 0");
                    table.CheckConstraint("CK_order_items_tax_rate", "\"TaxRateBasisPoints\" >= 0 AND \"TaxRateBasisPoints\" <= 10000");
                    table.CheckConstraint("CK_order_items_unit_price", "\"UnitPriceKurus\" >= 0");
                    table.CheckConstraint("CK_order_items_voided_quantity", "\"VoidedQuantity\" >= 0 AND \"VoidedQuantity\" <= \"Quantity\"");
                    table.ForeignKey(
                        name: "FK_order_items_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_order_items_products_ProductId",
                        column: x => x.ProductId,
                        principalSchema: "albetro",
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_order_items_sales_orders_OrderId",
                        column: x => x.OrderId,
                        principalSchema: "albetro",
                        principalTable: "sales_orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "print_jobs",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AttemptCount = table.Column<int>(type: "integer", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ErrorCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    IdempotencyKey = table.Column<Guid>(type: "uuid", nullable: false),
                    LeaseUntil = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ParentPrintJobId = table.Column<Guid>(type: "uuid", nullable: true),
                    PayloadJson = table.Column<string>(type: "jsonb", nullable: false),
                    PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    TemplateVersion = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    WindowsJobId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_jobs", x => x.Id);
                    table.CheckConstraint("CK_print_jobs_attempt_count", "\"AttemptCount\" >= 0");
                    table.CheckConstraint("CK_print_jobs_template_version", "\"TemplateVersion\" > 0");
                    table.ForeignKey(
                        name: "FK_print_jobs_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_print_jobs_print_jobs_ParentPrintJobId",
                        column: x => x.ParentPrintJobId,
                        principalSchema: "albetro",
                        principalTable: "print_jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_print_jobs_printers_PrinterId",
                        column: x => x.PrinterId,
                        principalSchema: "albetro",
                        principalTable: "printers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "payment_item_allocations",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AmountKurus = table.Column<long>(type: "bigint", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    OrderItemId = table.Column<Guid>(type: "uuid", nullable: false),
                    PaymentId = table.Column<Guid>(type: "uuid", nullable: false),
                    Quantity = table.Column<decimal>(type: "numeric", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_item_allocations", x => x.Id);
                    table.CheckConstraint("CK_payment_item_allocations_amount", "\"AmountKurus\" >= 0");
                    table.CheckConstraint("CK_payment_item_allocations_quantity", "\"Quantity\" > 0");
                    table.ForeignKey(
                        name: "FK_payment_item_allocations_order_items_OrderItemId",
                        column: x => x.OrderItemId,
                        principalSchema: "albetro",
                        principalTable: "order_items",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_payment_item_allocations_payments_PaymentId",
                        column: x => x.PaymentId,
                        principalSchema: "albetro",
                        principalTable: "payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "print_attempts",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AttemptNumber = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ErrorCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    FinishedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Outcome = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    PrintJobId = table.Column<Guid>(type: "uuid", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    WindowsJobId = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_print_attempts", x => x.Id);
                    table.CheckConstraint("CK_print_attempts_attempt_number", "\"AttemptNumber\" > 0");
                    table.ForeignKey(
                        name: "FK_print_attempts_print_jobs_PrintJobId",
                        column: x => x.PrintJobId,
                        principalSchema: "albetro",
                        principalTable: "print_jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "printer_role_assignments",
                schema: "albetro",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AssignedByLabel = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastTestErrorCode = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    LastTestPrintJobId = table.Column<Guid>(type: "uuid", nullable: true),
                    LastTestedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PrinterId = table.Column<Guid>(type: "uuid", nullable: false),
                    Role = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: false),
                    Status = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_printer_role_assignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_printer_role_assignments_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalSchema: "albetro",
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_printer_role_assignments_print_jobs_LastTestPrintJobId",
                        column: x => x.LastTestPrintJobId,
                        principalSchema: "albetro",
                        principalTable: "print_jobs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_printer_role_assignments_printers_PrinterId",
                        column: x => x.PrinterId,
                        principalSchema: "albetro",
                        principalTable: "printers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_app_sessions_BusinessId_UserId",
                schema: "albetro",
                table: "app_sessions",
                columns: new[] { "BusinessId", "UserId" },
                unique: true,
                filter: "\"RevokedAt\" IS NULL");

            migrationBuilder.CreateIndex(
                name: "IX_app_sessions_BusinessId_UserId_ExpiresAt",
                schema: "albetro",
                table: "app_sessions",
                columns: new[] { "BusinessId", "UserId", "ExpiresAt" });

            migrationBuilder.CreateIndex(
                name: "IX_app_sessions_TokenHash",
                schema: "albetro",
                table: "app_sessions",
                column: "TokenHash",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_app_sessions_UserId",
                schema: "albetro",
                table: "app_sessions",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_app_users_BusinessId",
                schema: "albetro",
                table: "app_users",
                column: "BusinessId",
                unique: true,
                filter: "\"IsBusinessOwner\" = TRUE");

            migrationBuilder.CreateIndex(
                name: "IX_app_users_BusinessId_DisplayName",
                schema: "albetro",
                table: "app_users",
                columns: new[] { "BusinessId", "DisplayName" });

            migrationBuilder.CreateIndex(
                name: "IX_app_users_BusinessId_IsDeleted",
                schema: "albetro",
                table: "app_users",
                columns: new[] { "BusinessId", "IsDeleted" });

            migrationBuilder.CreateIndex(
                name: "IX_app_users_BusinessId_Username",
                schema: "albetro",
                table: "app_users",
                columns: new[] { "BusinessId", "Username" },
                unique: true,
                filter: "\"Username\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_audit_events_ActorUserId",
                schema: "albetro",
                table: "audit_events",
                column: "ActorUserId");

            migrationBuilder.CreateIndex(
                name: "IX_audit_events_ApproverUserId",
                schema: "albetro",
                table: "audit_events",
                column: "ApproverUserId");

            migrationBuilder.CreateIndex(
                name: "IX_audit_events_BusinessId_OccurredAt",
                schema: "albetro",
                table: "audit_events",
                columns: new[] { "BusinessId", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_audit_events_CommandId_EventType",
                schema: "albetro",
                table: "audit_events",
                columns: new[] { "CommandId", "EventType" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_business_settings_BusinessId",
                schema: "albetro",
                table: "business_settings",
                column: "BusinessId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_businesses_Name",
                schema: "albetro",
                table: "businesses",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_BusinessId",
                schema: "albetro",
                table: "cash_movements",
                column: "BusinessId");

            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_CashShiftId_OccurredAt",
                schema: "albetro",
                table: "cash_movements",
                columns: new[] { "CashShiftId", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_CommandId",
                schema: "albetro",
                table: "cash_movements",
                column: "CommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_cash_movements_CreatedByUserId",
                schema: "albetro",
                table: "cash_movements",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_BusinessId_DeviceMode_RegisterId_OpenedAt",
                schema: "albetro",
                table: "cash_shifts",
                columns: new[] { "BusinessId", "DeviceMode", "RegisterId", "OpenedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_BusinessId_DeviceMode_RegisterId_Status",
                schema: "albetro",
                table: "cash_shifts",
                columns: new[] { "BusinessId", "DeviceMode", "RegisterId", "Status" },
                unique: true,
                filter: "\"Status\" = 'Open'");

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_BusinessId_OpenedAt",
                schema: "albetro",
                table: "cash_shifts",
                columns: new[] { "BusinessId", "OpenedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_CloseCommandId",
                schema: "albetro",
                table: "cash_shifts",
                column: "CloseCommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_ClosedByUserId",
                schema: "albetro",
                table: "cash_shifts",
                column: "ClosedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_OpenCommandId",
                schema: "albetro",
                table: "cash_shifts",
                column: "OpenCommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_cash_shifts_OpenedByUserId",
                schema: "albetro",
                table: "cash_shifts",
                column: "OpenedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_cloud_connections_BusinessId",
                schema: "albetro",
                table: "cloud_connections",
                column: "BusinessId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_cloud_connections_CentralTerminalId",
                schema: "albetro",
                table: "cloud_connections",
                column: "CentralTerminalId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_license_lease_states_BusinessId",
                schema: "albetro",
                table: "license_lease_states",
                column: "BusinessId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_license_lease_states_LeaseId",
                schema: "albetro",
                table: "license_lease_states",
                column: "LeaseId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_order_items_BusinessId_OrderId",
                schema: "albetro",
                table: "order_items",
                columns: new[] { "BusinessId", "OrderId" });

            migrationBuilder.CreateIndex(
                name: "IX_order_items_OrderId",
                schema: "albetro",
                table: "order_items",
                column: "OrderId");

            migrationBuilder.CreateIndex(
                name: "IX_order_items_ProductId",
                schema: "albetro",
                table: "order_items",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_outbox_events_BusinessId_PublishedAt_OccurredAt",
                schema: "albetro",
                table: "outbox_events",
                columns: new[] { "BusinessId", "PublishedAt", "OccurredAt" });

            migrationBuilder.CreateIndex(
                name: "IX_outbox_events_BusinessId_TerminalSequence",
                schema: "albetro",
                table: "outbox_events",
                columns: new[] { "BusinessId", "TerminalSequence" },
                unique: true,
                filter: "\"TerminalSequence\" IS NOT NULL AND \"PublishedAt\" IS NULL");

            migrationBuilder.CreateIndex(
                name: "IX_payment_item_allocations_OrderItemId",
                schema: "albetro",
                table: "payment_item_allocations",
                column: "OrderItemId");

            migrationBuilder.CreateIndex(
                name: "IX_payment_item_allocations_PaymentId_OrderItemId",
                schema: "albetro",
                table: "payment_item_allocations",
                columns: new[] { "PaymentId", "OrderItemId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_CheckId_Status",
                schema: "albetro",
                table: "payments",
                columns: new[] { "BusinessId", "CheckId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_payments_CashShiftId",
                schema: "albetro",
                table: "payments",
                column: "CashShiftId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_CheckId",
                schema: "albetro",
                table: "payments",
                column: "CheckId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_CommandId",
                schema: "albetro",
                table: "payments",
                column: "CommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_payments_ExternalReference",
                schema: "albetro",
                table: "payments",
                column: "ExternalReference");

            migrationBuilder.CreateIndex(
                name: "IX_payments_ReversalOfPaymentId",
                schema: "albetro",
                table: "payments",
                column: "ReversalOfPaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_TerminalId",
                schema: "albetro",
                table: "payments",
                column: "TerminalId");

            migrationBuilder.CreateIndex(
                name: "IX_print_attempts_PrintJobId_AttemptNumber",
                schema: "albetro",
                table: "print_attempts",
                columns: new[] { "PrintJobId", "AttemptNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_BusinessId",
                schema: "albetro",
                table: "print_jobs",
                column: "BusinessId");

            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_IdempotencyKey",
                schema: "albetro",
                table: "print_jobs",
                column: "IdempotencyKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_ParentPrintJobId",
                schema: "albetro",
                table: "print_jobs",
                column: "ParentPrintJobId");

            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_PrinterId",
                schema: "albetro",
                table: "print_jobs",
                column: "PrinterId");

            migrationBuilder.CreateIndex(
                name: "IX_print_jobs_Status_NextAttemptAt",
                schema: "albetro",
                table: "print_jobs",
                columns: new[] { "Status", "NextAttemptAt" });

            migrationBuilder.CreateIndex(
                name: "IX_printer_role_assignments_BusinessId_Role",
                schema: "albetro",
                table: "printer_role_assignments",
                columns: new[] { "BusinessId", "Role" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_printer_role_assignments_LastTestPrintJobId",
                schema: "albetro",
                table: "printer_role_assignments",
                column: "LastTestPrintJobId");

            migrationBuilder.CreateIndex(
                name: "IX_printer_role_assignments_PrinterId",
                schema: "albetro",
                table: "printer_role_assignments",
                column: "PrinterId");

            migrationBuilder.CreateIndex(
                name: "IX_printers_BusinessId_PrintAgentId_WindowsName",
                schema: "albetro",
                table: "printers",
                columns: new[] { "BusinessId", "PrintAgentId", "WindowsName" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_product_categories_BusinessId_Name",
                schema: "albetro",
                table: "product_categories",
                columns: new[] { "BusinessId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_product_option_groups_BusinessId",
                schema: "albetro",
                table: "product_option_groups",
                column: "BusinessId");

            migrationBuilder.CreateIndex(
                name: "IX_product_option_groups_ProductId_SortOrder",
                schema: "albetro",
                table: "product_option_groups",
                columns: new[] { "ProductId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_product_option_values_BusinessId",
                schema: "albetro",
                table: "product_option_values",
                column: "BusinessId");

            migrationBuilder.CreateIndex(
                name: "IX_product_option_values_GroupId_SortOrder",
                schema: "albetro",
                table: "product_option_values",
                columns: new[] { "GroupId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_products_BusinessId_CategoryId_Name",
                schema: "albetro",
                table: "products",
                columns: new[] { "BusinessId", "CategoryId", "Name" });

            migrationBuilder.CreateIndex(
                name: "IX_products_CategoryId",
                schema: "albetro",
                table: "products",
                column: "CategoryId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_BusinessId_Number",
                schema: "albetro",
                table: "sales_checks",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_BusinessId_ServicePointId",
                schema: "albetro",
                table: "sales_checks",
                columns: new[] { "BusinessId", "ServicePointId" },
                unique: true,
                filter: "\"ServicePointId\" IS NOT NULL AND \"Status\" IN ('Open', 'PaymentPending', 'PartiallyPaid', 'Paid')");

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_BusinessId_Status",
                schema: "albetro",
                table: "sales_checks",
                columns: new[] { "BusinessId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_CommandId",
                schema: "albetro",
                table: "sales_checks",
                column: "CommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_MergedIntoCheckId",
                schema: "albetro",
                table: "sales_checks",
                column: "MergedIntoCheckId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_OpenedByUserId",
                schema: "albetro",
                table: "sales_checks",
                column: "OpenedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_checks_ServicePointId",
                schema: "albetro",
                table: "sales_checks",
                column: "ServicePointId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_orders_BusinessId_Status",
                schema: "albetro",
                table: "sales_orders",
                columns: new[] { "BusinessId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_sales_orders_CheckId_SequenceNumber",
                schema: "albetro",
                table: "sales_orders",
                columns: new[] { "CheckId", "SequenceNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_orders_CommandId",
                schema: "albetro",
                table: "sales_orders",
                column: "CommandId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_service_areas_BusinessId_Name",
                schema: "albetro",
                table: "service_areas",
                columns: new[] { "BusinessId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_service_points_AreaId_SortOrder",
                schema: "albetro",
                table: "service_points",
                columns: new[] { "AreaId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_service_points_BusinessId_Code",
                schema: "albetro",
                table: "service_points",
                columns: new[] { "BusinessId", "Code" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_terminals_BusinessId_Name",
                schema: "albetro",
                table: "terminals",
                columns: new[] { "BusinessId", "Name" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_terminals_BusinessId_TerminalCode",
                schema: "albetro",
                table: "terminals",
                columns: new[] { "BusinessId", "TerminalCode" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_terminals_CentralTerminalId",
                schema: "albetro",
                table: "terminals",
                column: "CentralTerminalId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "app_sessions",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "business_settings",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "cash_movements",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "cloud_connections",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "license_lease_states",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "payment_item_allocations",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "product_option_values",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "product_option_groups",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "audit_events",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "order_items",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "outbox_events",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "payments",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "cash_shifts",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "print_attempts",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "printer_role_assignments",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "products",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "sales_orders",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "terminals",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "print_jobs",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "product_categories",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "sales_checks",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "printers",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "app_users",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "service_points",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "service_areas",
                schema: "albetro");

            migrationBuilder.DropTable(
                name: "businesses",
                schema: "albetro");

            migrationBuilder.DropSequence(
                name: "check_number_sequence",
                schema: "albetro");
        }
    }
}
