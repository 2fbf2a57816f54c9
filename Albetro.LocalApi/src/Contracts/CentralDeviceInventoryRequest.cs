/*
 * Immutable record holding one device's inventory snapshot: identity, hardware, operating system,
 * disk, network, customer display state, printers and collection time.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The last seven parameters have defaults, so positional callers may omit them: both counts
/// default to zero, the credential flag to false, and the agent version and paired terminal to
/// null.
/// </summary>
public sealed record CentralDeviceInventoryRequest(
    string DeviceId,
    string DisplayName,
    string DeviceMode,
    string OperationalState,
    string MachineName,
    string Manufacturer,
    string Model,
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
    string IpAssignment,
    IReadOnlyList<string> LocalIpAddresses,
    bool CustomerDisplayExpected,
    bool CustomerDisplayRunning,
    DateTimeOffset CollectedAt,
    IReadOnlyList<CentralPrinterInventoryRequest> Printers,
    string RemoteSupportProvider = "Action1",
    string RemoteSupportState = "Unknown",
    string? RemoteSupportAgentVersion = null,
    bool CloudCredentialRejected = false,
    int PreparationGroupsWithoutPrinter = 0,
    int NegativeStockItemCount = 0,
    Guid? PairedTerminalId = null);
