namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Machine inventory sent with each heartbeat. The trailing optional members default to null, so
/// payloads from agents that never set them still bind; new fields belong at the end with a
/// default.
/// </summary>
public sealed record HeartbeatDeviceInventory(
    string MachineName,
    string? Manufacturer,
    string? Model,
    string? SerialNumber,
    string OperatingSystem,
    string OsVersion,
    string Architecture,
    string AppVersion,
    string ProcessorName,
    long MemoryBytes,
    long DiskTotalBytes,
    long DiskFreeBytes,
    string? PrimaryMacAddress,
    IReadOnlyList<string> LocalIpAddresses,
    DateTimeOffset CollectedAt,
    IReadOnlyList<HeartbeatPrinterInventory> Printers,
    string? IpAssignment = null,
    string? RemoteSupportProvider = null,
    string? RemoteSupportState = null,
    string? RemoteSupportAgentVersion = null,
    // Faults locali che il registry cloud non vede da solo
    // (credenziali cloud rifiutate, stampanti di preparazione mancanti,
    // giacenze di magazzino negative). Null nelle versioni
    // più vecchie dell'agent.
    HeartbeatLocalFaults? LocalFaults = null
);

/// <summary>
/// Counts are local fault tallies; zero and false mean no fault of that kind was found.
/// </summary>
public sealed record HeartbeatLocalFaults(
    bool CloudCredentialRejected,
    int PreparationGroupsWithoutPrinter,
    int NegativeStockItemCount
);

/// <summary>
/// IsConfiguredActive defaults to true, so a printer reported without it counts as active.
/// </summary>
public sealed record HeartbeatPrinterInventory(
    string PrinterName,
    string DriverName,
    string PortName,
    string ConnectionType,
    string? IpAddress,
    string? MacAddress,
    string State,
    bool IsDefault,
    string? IpAssignment = null,
    bool IsConfiguredActive = true
);
