using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

// Which tables replicate, in which direction, and which columns stay local.
public static class ReplicationScope
{
    // Tables every machine both sends and receives.
    public static readonly IReadOnlyList<string> BothWays = new[]
    {
        "app_users",
        "audit_events",
        "business_settings",
        "cash_movements",
        "cash_shifts",
        "channel_booking_issues",
        "channel_room_type_maps",
        "check_equal_splits",
        "e_document_buyers",
        "e_document_requests",
        "kbs_notifications",
        "order_items",
        "payment_item_allocations",
        "payments",
        "preparation_groups",
        "preparation_ticket_items",
        "preparation_tickets",
        "product_categories",
        "product_option_groups",
        "product_option_values",
        "product_preparation_groups",
        "products",
        "rate_period_prices",
        "rate_periods",
        "recipe_lines",
        "reservation_deposits",
        "reservation_guests",
        "reservation_nights",
        "reservations",
        "room_blocks",
        "room_guest_requests",
        "room_maintenances",
        "room_types",
        "rooms",
        "sales_checks",
        "sales_orders",
        "service_areas",
        "service_points",
        "stock_items",
        "stock_movements"
    };

    // Tables that replicate in one direction only.
    public static readonly IReadOnlyList<string> ServerToCloud = new[]
    {
        "kbs_connections",
        "terminals"
    };

    // Tables that never leave this machine.
    public static readonly IReadOnlySet<string> Excluded = new HashSet<string>(StringComparer.Ordinal)
    {
        "__EFMigrationsHistory",
        "app_sessions",             // this machine's own sign-in sessions
        BusinessTable,
        "cloud_connections",
        "license_lease_states",
        "order_item_print_destinations",
        "outbox_events",            // this machine's own delivery queue
        "preparation_group_printers",
        "print_attempts",
        "print_jobs",
        "printer_role_assignments",
        "printers",                 // hardware that exists on one LAN
        "support_request_owners",
        "sync_conflicts",
        "sync_install_rows",
        "sync_kitchen_queue",       // incoming orders waiting to print on this machine
        "sync_outbox",              // this machine's own pending deliveries
        "sync_state",               // this machine's cursor
        "sync_tombstones",
        "web_push_subscriptions",
        "fin_accounts",
        "fin_attachments",
        "fin_counterparties",
        "fin_document_lines",
        "fin_documents",
        "fin_transaction_lines",
        "fin_transactions"
    };

    // Every replicated table: the both-way tables first, then the one-way tables.
    public static readonly IReadOnlyList<string> AllTables = BothWays.Concat(ServerToCloud).ToArray();

    /// <summary>
    /// A const, so Excluded can use it during static initialisation regardless of field order. The
    /// businesses table is in Excluded and therefore never leaves a machine.
    /// </summary>
    public const string BusinessTable = "businesses";

    // Device settings a machine keeps to itself; a replicated business_settings row never overwrites them.
    private static readonly IReadOnlySet<string> LocalSettings = new HashSet<string>(StringComparer.Ordinal)
    {
        "BekoX30Enabled",
        "CustomerDisplayEnabled",
        "FiscalPosConnectionType",
        "FiscalPosDeviceId",
        "FiscalPosEnabled",
        "FiscalPosHost",
        "FiscalPosMerchantId",
        "FiscalPosPort",
        "FiscalPosTerminalId",
        "FiscalPosTerminalSerial"
    };

    // Columns whose local value a replicated row does not overwrite.
    public static bool KeepsLocalValue(string table, string column) => table switch
    {
        "stock_items" => column == nameof(StockItem.Quantity),
        "business_settings" => LocalSettings.Contains(column),
        "sales_orders" => column == nameof(SalesOrder.SequenceNumber),
        _ => false
    };

    // Columns replication ignores entirely.
    public static bool IsIgnored(string table, string column) =>
        table == "stock_movements" && column == nameof(StockMovement.DocumentId);

    // One delivery topic per concern, so one kind of change never waits behind another.
    // Tables without a topic return null.
    public static string? TopicFor(string table) => table switch
    {
        "sales_checks" or "sales_orders" or "order_items"
            or "cash_shifts" or "payments" or "payment_item_allocations"
            or "check_equal_splits" or "cash_movements" or "e_document_requests" => "checks",

        "preparation_ticket_items" or "preparation_tickets" => "kitchen",

        "recipe_lines" or "stock_items" or "stock_movements" => "stock",

        "products" or "product_categories" or "preparation_groups"
            or "service_points" or "product_option_groups" or "product_option_values"
            or "product_preparation_groups" or "service_areas" => "catalog",

        "business_settings" => "settings",

        "rate_periods"
            or "reservations"
            or "room_blocks"
            or "rate_period_prices"
            or "reservation_guests"
            or "reservation_nights"
            or "room_guest_requests"
            or "room_maintenances"
            or "kbs_notifications"
            or "rooms"
            or "room_types"
            or "reservation_deposits"
            or "channel_booking_issues"
            or "channel_room_type_maps"
            => "accommodation",

        _ => null
    };

    /// <summary>
    /// Pairs of table and column whose column totals are compared between machines. Every table
    /// listed is a both-way table. The reservation_deposits column is a string literal rather than
    /// nameof, so renaming that property will not be flagged at compile time and the pair silently
    /// names a missing column. StockItem.Quantity is also a column that KeepsLocalValue protects,
    /// so replication never copies it between machines and its totals can differ without any
    /// replicated row being lost.
    /// </summary>
    public static readonly IReadOnlyList<(string Table, string Column)> ComparedSums =
    [
        ("cash_movements", nameof(CashMovement.AmountKurus)),
        ("payments", nameof(Payment.AmountKurus)),
        ("reservation_deposits", "AmountKurus"),
        ("sales_checks", nameof(SalesCheck.GrandTotalKurus)),
        ("stock_items", nameof(StockItem.Quantity))
    ];
}
