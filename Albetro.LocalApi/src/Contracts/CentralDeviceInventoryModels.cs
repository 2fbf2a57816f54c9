/*
 * Declares immutable, value-compared records for printer inventory, batched device heartbeats and
 * batched terminal log entries, with response records carrying accepted counts and a report
 * timestamp.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// IP address, MAC address and IP assignment may be null, while the remaining string fields are
/// declared non-nullable.
/// </summary>
public sealed record CentralPrinterInventoryRequest(
    string PrinterName,
    string DriverName,
    string PortName,
    string ConnectionType,
    string? IpAddress,
    string? MacAddress,
    string? IpAssignment,
    string State,
    bool IsDefault,
    bool IsConfiguredActive);

public sealed record CentralDeviceInventoryResponse(
    int AcceptedDeviceCount,
    int AcceptedPrinterCount,
    DateTimeOffset ReportedAt);

public sealed record CentralDeviceHeartbeatBatchRequest(
    IReadOnlyList<CentralDeviceHeartbeatRequest> Devices);

public sealed record CentralDeviceHeartbeatRequest(
    string DeviceId,
    string OperationalState);

public sealed record CentralDeviceHeartbeatResponse(
    int AcceptedDeviceCount,
    DateTimeOffset ReportedAt);

public sealed record CentralTerminalLogBatchRequest(
    IReadOnlyList<CentralTerminalLogEntry> Entries);

/// <summary>
/// EventId and Exception are nullable, so an entry can omit both.
/// </summary>
public sealed record CentralTerminalLogEntry(
    DateTimeOffset LoggedAt,
    string Level,
    string Category,
    int? EventId,
    string Message,
    string? Exception);
