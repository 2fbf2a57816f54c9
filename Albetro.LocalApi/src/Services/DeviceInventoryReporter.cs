/*
 * Reports this installation's state, and that of other devices it has health data for, to a
 * central API once per enabled cloud connection. Both public methods load enabled connections,
 * resolve the local device id, read each business's terminal credential and skip connections that
 * have none. Heartbeats send only online or offline states. The inventory report merges locally
 * collected hardware data with registry health snapshots, configured printers and local fault
 * counts, then passes every device through BuildDevice to trim, bound and canonicalize fields
 * before sending. The static helpers split snapshots into local and remote, reconcile observed
 * printers with configured ones and normalize values.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Keeps no mutable state between calls; each method reads fresh data from the injected context and
/// services.
/// </summary>
public sealed class DeviceInventoryReporter(
    AlbetroDbContext db,
    ICentralApiClient centralApi,
    ITerminalCredentialStore credentialStore,
    IWindowsDeviceInventoryCollector localCollector,
    DeviceHealthRegistry healthRegistry,
    IInstallationIdentityService installationIdentity,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Starts from the configuration-based identity and replaces only DeviceId with the
    /// installation id. If the identity service throws anything, including cancellation from that
    /// call, the configuration id is used unchanged.
    /// </summary>
    private async Task<RuntimeDeviceIdentity> ReadStableIdentityAsync(CancellationToken cancellationToken)
    {
        var fallback = ReadRuntimeIdentity(configuration);
        try
        {
            var deviceId = await installationIdentity.GetOrCreateAsync(cancellationToken);
            return fallback with { DeviceId = deviceId.ToString() };
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Sends one batch per enabled connection that has a credential. An exception from the central
    /// call propagates and skips the remaining connections.
    /// </summary>
    public async Task ReportHeartbeatAllAsync(CancellationToken cancellationToken)
    {
        var connections = await db.CloudConnections
            .AsNoTracking()
            .Where(connection => connection.IsEnabled)
            .ToArrayAsync(cancellationToken);
        // With no enabled connection, the method returns before any identity lookup or credential
        // read.
        if (connections.Length == 0)
        {
            return;
        }

        var runtime = await ReadStableIdentityAsync(cancellationToken);
        foreach (var connection in connections)
        {
            // Credentials are stored per business; a blank or missing one skips the connection
            // without an error.
            var credential = await credentialStore.ReadAsync(connection.BusinessId, cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
            {
                continue;
            }

            // The local machine is always listed first as Online, whatever the registry says about
            // it.
            var readings = healthRegistry.GetForBusiness(connection.BusinessId, null);
            var items = new List<CentralDeviceHeartbeatRequest>
            {
                new(runtime.DeviceId, "Online")
            };
            // Snapshots matching the local id or in Server mode are dropped so the local machine
            // is not listed twice. For example, readings [A terminal, local id, B server] give
            // [local Online, A].
            items.AddRange(readings
                .Where(item => !BelongsToLocalMachine(item, runtime.DeviceId))
                .Select(item => new CentralDeviceHeartbeatRequest(item.TerminalId, item.IsOnline ? "Online" : "Offline")));

            await centralApi.ReportDeviceHeartbeatAsync(
                credential,
                new CentralDeviceHeartbeatBatchRequest(items),
                cancellationToken);
        }
    }

    /// <summary>
    /// Builds the three fault indicators attached to the local device's inventory for one business.
    /// </summary>
    private async Task<HeartbeatLocalFaults> ReadLocalFaultsAsync(
        CloudConnection connection,
        CancellationToken cancellationToken)
    {
        // The flag is true only when the trimmed last sync error equals the fixed message exactly,
        // in an ordinal, case-sensitive comparison; null or any other wording gives false.
        var lastError = connection.LastSyncError?.Trim();
        var credentialRejected = string.Equals(
            lastError,
            "Terminal anahtarı merkez tarafından kabul edilmedi.",
            StringComparison.Ordinal);

        var setupIsComplete = await db.BusinessSettings
            .AsNoTracking()
            .AnyAsync(
                settings => settings.BusinessId == connection.BusinessId &&
                            settings.SetupCompletedAt != null,
                cancellationToken);

        int missingPreparationPrinterGroupCount;
        // Printer coverage is only judged once setup has completed. Before that the count is zero,
        // so an unfinished setup is not reported as a fault.
        if (setupIsComplete)
        {
            // Counts active preparation groups that have no active printer link in the same
            // business, in a single database count query.
            missingPreparationPrinterGroupCount = await db.PreparationGroups
                .AsNoTracking()
                .CountAsync(group => group.BusinessId == connection.BusinessId &&
                                     group.IsActive &&
                                     !db.PreparationGroupPrinters.Any(link =>
                                         link.BusinessId == connection.BusinessId &&
                                         link.PreparationGroupId == group.Id &&
                                         link.IsActive),
                    cancellationToken);
        }
        else
        {
            missingPreparationPrinterGroupCount = 0;
        }

        // Soft-deleted items are excluded, and a quantity of exactly zero is not counted.
        var negativeStockItemCount = await db.StockItems
            .AsNoTracking()
            .CountAsync(item => item.BusinessId == connection.BusinessId &&
                                !item.IsDeleted &&
                                item.Quantity < 0,
                cancellationToken);

        return new HeartbeatLocalFaults(
            credentialRejected,
            missingPreparationPrinterGroupCount,
            negativeStockItemCount);
    }

    /// <summary>
    /// Returns true once at least one connection's batch was sent. It returns false when there are
    /// no enabled connections or none has a credential.
    /// </summary>
    public async Task<bool> ReportAllAsync(CancellationToken cancellationToken)
    {
        var connections = await db.CloudConnections
            .AsNoTracking()
            .Where(connection => connection.IsEnabled)
            .ToArrayAsync(cancellationToken);
        if (connections.Length == 0)
        {
            return false;
        }

        // Collected once before the loop and reused for every connection, even if no connection
        // ends up with a credential.
        var inventory = await localCollector.CollectAsync(cancellationToken);
        var runtime = await ReadStableIdentityAsync(cancellationToken);
        var reported = false;

        foreach (var connection in connections)
        {
            var credential = await credentialStore.ReadAsync(connection.BusinessId, cancellationToken);
            if (string.IsNullOrWhiteSpace(credential))
            {
                continue;
            }

            var healthReadings = healthRegistry.GetForBusiness(connection.BusinessId, null);
            // Null driver and port names become empty strings so that ConnectionType and
            // IpFromPort can call string methods on them.
            var configuredPrinters = await db.Printers
                .AsNoTracking()
                .Where(printer => printer.BusinessId == connection.BusinessId)
                .Select(printer => new ConfiguredPrinter(
                    printer.WindowsName,
                    printer.DriverName ?? "",
                    printer.PortName ?? "",
                    printer.IsActive))
                .ToArrayAsync(cancellationToken);
            // A printer counts as observed if this machine or any snapshot's inventory reports it,
            // matched by trimmed name and ignoring case.
            var observedNames = (inventory.Printers ?? Array.Empty<HeartbeatPrinterInventory>())
                .Concat(healthReadings
                    .SelectMany(item => item.Inventory?.Printers ?? Array.Empty<HeartbeatPrinterInventory>()))
                .Select(printer => printer.PrinterName?.Trim())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Cast<string>()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Configured printers not seen on any device, one per name ignoring case. For example,
            // configured "Kitchen" and "KITCHEN" that are both unseen yield a single missing
            // entry.
            var missingPrinters = configuredPrinters
                .Where(printer => !observedNames.Contains(printer.WindowsName))
                .GroupBy(printer => printer.WindowsName, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            var localFaults = await ReadLocalFaultsAsync(connection, cancellationToken);
            var split = SplitHealth(healthReadings, runtime.DeviceId);
            var localReading = split.Local;
            // A matching local health snapshot's inventory is preferred over the freshly collected
            // one.
            var localInventory = localReading?.Inventory ?? inventory;
            var pairedTerminals = await ReadPairedTerminalsAsync(connection.BusinessId, cancellationToken);

            // Missing printers and local faults attach only to the local device. An empty central
            // terminal id is sent as null.
            var devices = new List<CentralDeviceInventoryRequest>
            {
                BuildLocalDevice(
                    runtime,
                    ApplyPrinterConfiguration(localInventory, configuredPrinters, missingPrinters) with
                    {
                        LocalFaults = localFaults
                    },
                    localReading,
                    connection.CentralTerminalId == Guid.Empty ? null : connection.CentralTerminalId)
            };
            // Only snapshots that carry inventory reach here, because SplitHealth filters the
            // rest. Each is paired through the local-to-central terminal map.
            devices.AddRange(split.Remote.Select(item => BuildRemoteDevice(
                item,
                configuredPrinters,
                ResolvePairedTerminalId(item.TerminalId, pairedTerminals))));

            await centralApi.ReportDeviceInventoryAsync(
                credential,
                new CentralDeviceInventoryBatchRequest(devices),
                cancellationToken);
            // Set only after the central call returns; a throwing call leaves the flag unchanged
            // and propagates.
            reported = true;
        }

        return reported;
    }

    /// <summary>
    /// Any Server-mode snapshot counts as local, whatever its TerminalId.
    /// </summary>
    internal static bool BelongsToLocalMachine(DeviceHealthSnapshot item, string localDeviceId)
    {
        return string.Equals(item.TerminalId, localDeviceId, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(item.DeviceMode, "Server", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Local is the first id match, or else the first Server snapshot. Remote excludes both kinds
    /// and any snapshot without inventory. For example, [Server S, T with inventory, U without]
    /// with no id match gives Local S and Remote [T].
    /// </summary>
    internal static (DeviceHealthSnapshot? Local, IReadOnlyList<DeviceHealthSnapshot> Remote) SplitHealth(
        IReadOnlyList<DeviceHealthSnapshot> health,
        string localDeviceId)
    {
        var local = health.FirstOrDefault(item => string.Equals(item.TerminalId, localDeviceId, StringComparison.OrdinalIgnoreCase))
                    ?? health.FirstOrDefault(item => string.Equals(item.DeviceMode, "Server", StringComparison.OrdinalIgnoreCase));
        var remote = health
            .Where(item => !BelongsToLocalMachine(item, localDeviceId) && item.Inventory is not null)
            .ToArray();
        return (local, remote);
    }

    /// <summary>
    /// Maps local terminal Id to central terminal id; terminals not yet given a central id are left
    /// out.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, Guid>> ReadPairedTerminalsAsync(
        Guid businessId,
        CancellationToken cancellationToken) =>
        (await db.Terminals
            .AsNoTracking()
            .Where(terminal => terminal.BusinessId == businessId &&
                               terminal.CentralTerminalId != null)
            .Select(terminal => new
            {
                terminal.Id,
                CentralTerminalId = terminal.CentralTerminalId!.Value
            })
            .ToArrayAsync(cancellationToken))
        .ToDictionary(pair => pair.Id, pair => pair.CentralTerminalId);

    /// <summary>
    /// Yields null unless the health TerminalId parses as a Guid and is a key of the map; a machine
    /// name as id therefore yields null.
    /// </summary>
    internal static Guid? ResolvePairedTerminalId(
        string healthTerminalId,
        IReadOnlyDictionary<Guid, Guid> pairedTerminals) =>
        Guid.TryParse(healthTerminalId, out var localTerminalId) &&
        pairedTerminals.TryGetValue(localTerminalId, out var centralTerminalId)
            ? centralTerminalId
            : null;

    /// <summary>
    /// The local device is always sent as Server and Online, stamped with the current UTC time. The
    /// customer display flags are false when there is no snapshot.
    /// </summary>
    internal static CentralDeviceInventoryRequest BuildLocalDevice(
        RuntimeDeviceIdentity runtime,
        HeartbeatDeviceInventory inventory,
        DeviceHealthSnapshot? health,
        Guid? pairedTerminalId) =>
        BuildDevice(
            runtime.DeviceId,
            runtime.DisplayName,
            "Server",
            "Online",
            inventory,
            health?.CustomerDisplayExpected ?? false,
            health?.CustomerDisplayRunning ?? false,
            DateTimeOffset.UtcNow,
            pairedTerminalId);

    internal static CentralDeviceInventoryRequest BuildRemoteDevice(
        DeviceHealthSnapshot health,
        IReadOnlyList<ConfiguredPrinter> configuredPrinters,
        Guid? pairedTerminalId)
    {
        // Default for a snapshot without inventory: empty text, zero sizes, no printers and an
        // Unknown IP assignment. SplitHealth already drops such snapshots, so this default is not
        // reached through ReportAllAsync.
        var inventory = health.Inventory ?? new HeartbeatDeviceInventory(
            health.TerminalName, null, null, null, "", "", "", "", "",
            0, 0, 0, null, Array.Empty<string>(), health.LastSeenAt,
            Array.Empty<HeartbeatPrinterInventory>(), "Unknown", null, null, null, null);
        // Passing no missing printers means a remote device reports only configured printers it
        // actually sees.
        inventory = ApplyPrinterConfiguration(inventory, configuredPrinters, Array.Empty<ConfiguredPrinter>());

        return BuildDevice(
            health.TerminalId,
            health.TerminalName,
            health.DeviceMode,
            health.IsOnline ? "Online" : "Offline",
            inventory,
            health.CustomerDisplayExpected,
            health.CustomerDisplayRunning,
            health.LastSeenAt,
            pairedTerminalId);
    }

    private static CentralDeviceInventoryRequest BuildDevice(
        string deviceId,
        string displayName,
        string deviceMode,
        string operationalState,
        HeartbeatDeviceInventory inventory,
        bool customerDisplayExpected,
        bool customerDisplayRunning,
        DateTimeOffset collectedAt,
        Guid? pairedTerminalId)
    {
        // Flooring the total first keeps Clamp's bounds ordered. Total 500 with free 600 gives
        // free 500; a negative total gives 0 for both.
        var totalDisk = Math.Max(0, inventory.DiskTotalBytes);
        var freeDisk = Math.Clamp(inventory.DiskFreeBytes, 0, totalDisk);
        // Printers are deduplicated by trimmed name ignoring case, the first one kept, and capped
        // at 100. Values outside each allowed list fall back to Unknown.
        var printers = (inventory.Printers ?? Array.Empty<HeartbeatPrinterInventory>())
            .Where(printer => !string.IsNullOrWhiteSpace(printer.PrinterName))
            .GroupBy(printer => printer.PrinterName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(100)
            .Select(printer => new CentralPrinterInventoryRequest(
                Clean(printer.PrinterName, 255, "Bilinmeyen yazıcı"),
                Clean(printer.DriverName, 255),
                Clean(printer.PortName, 255),
                Canonical(printer.ConnectionType, "Unknown", "Network", "USB", "Local", "Virtual"),
                NormalizeIp(printer.IpAddress),
                NormalizeMac(printer.MacAddress),
                Canonical(printer.IpAssignment, "Unknown", "Static", "Dynamic", "Unknown"),
                Canonical(printer.State, "Unknown", "Ready", "Offline", "Paused", "Error", "Inactive", "NotInstalled"),
                printer.IsDefault,
                printer.IsConfiguredActive))
            .ToArray();
        // Unparseable addresses are dropped, the rest are deduplicated and capped at 16.
        var ipAddresses = (inventory.LocalIpAddresses ?? Array.Empty<string>())
            .Select(NormalizeIp)
            .Where(value => value is not null)
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToArray();

        // An empty device id, display name or machine name falls back to this process's machine
        // name. Negative fault counts are floored to zero.
        return new CentralDeviceInventoryRequest(
            Clean(deviceId, 100, Environment.MachineName),
            Clean(displayName, 120, Environment.MachineName),
            Canonical(deviceMode, "Terminal", "Server", "Terminal"),
            Canonical(operationalState, "Unknown", "Online", "Offline", "Unknown"),
            Clean(inventory.MachineName, 128, Environment.MachineName),
            Clean(inventory.Manufacturer, 160),
            Clean(inventory.Model, 160),
            NullIfEmpty(inventory.SerialNumber, 160),
            Clean(inventory.OperatingSystem, 160),
            Clean(inventory.OsVersion, 120),
            Clean(inventory.Architecture, 32),
            Clean(inventory.AppVersion, 40),
            Clean(inventory.ProcessorName, 200),
            Math.Max(0, inventory.MemoryBytes),
            totalDisk,
            freeDisk,
            NormalizeMac(inventory.PrimaryMacAddress),
            Canonical(inventory.IpAssignment, "Unknown", "Static", "Dynamic", "Mixed", "Unknown"),
            ipAddresses,
            customerDisplayExpected,
            customerDisplayRunning,
            collectedAt,
            printers,
            Canonical(inventory.RemoteSupportProvider, "Action1", "Action1"),
            Canonical(inventory.RemoteSupportState, "Unknown", "Running", "Stopped", "NotInstalled", "Unknown"),
            NullIfEmpty(inventory.RemoteSupportAgentVersion, 40),
            inventory.LocalFaults?.CloudCredentialRejected ?? false,
            Math.Max(0, inventory.LocalFaults?.PreparationGroupsWithoutPrinter ?? 0),
            Math.Max(0, inventory.LocalFaults?.NegativeStockItemCount ?? 0),
            pairedTerminalId);
    }

    /// <summary>
    /// Keeps only observed printers whose trimmed name is configured, then appends the missing
    /// configured ones. Duplicate configured names merge into one entry that is active if any
    /// duplicate is active; configured ["Bar" inactive, "bar" active] gives one active entry.
    /// </summary>
    internal static HeartbeatDeviceInventory ApplyPrinterConfiguration(
        HeartbeatDeviceInventory inventory,
        IReadOnlyList<ConfiguredPrinter> configuredPrinters,
        IReadOnlyList<ConfiguredPrinter> missingPrinters)
    {
        var configured = configuredPrinters
            .GroupBy(printer => printer.WindowsName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First() with { IsActive = group.Any(printer => printer.IsActive) },
                StringComparer.OrdinalIgnoreCase);
        var printers = (inventory.Printers ?? Array.Empty<HeartbeatPrinterInventory>())
            .Where(printer => !string.IsNullOrWhiteSpace(printer.PrinterName) && configured.ContainsKey(printer.PrinterName.Trim()))
            .Select(printer =>
            {
                var config = configured[printer.PrinterName.Trim()];
                // An inactive configured printer reports the Inactive state instead of its
                // observed state.
                return printer with
                {
                    IsConfiguredActive = config.IsActive,
                    State = config.IsActive ? printer.State : "Inactive"
                };
            })
            .ToList();
        // Missing printers have no MAC and are never default. Their state is NotInstalled when
        // active and Inactive otherwise, and their IP assignment is Static only when the port name
        // holds an IPv4 address.
        printers.AddRange(missingPrinters.Select(printer => new HeartbeatPrinterInventory(
            printer.WindowsName,
            printer.DriverName,
            printer.PortName,
            ConnectionType(printer.WindowsName, printer.DriverName, printer.PortName),
            IpFromPort(printer.PortName),
            null,
            printer.IsActive ? "NotInstalled" : "Inactive",
            false,
            IpFromPort(printer.PortName) is null ? "Unknown" : "Static",
            printer.IsActive)));
        return inventory with { Printers = printers };
    }

    private static string ConnectionType(string name, string driver, string portName)
    {
        if (IpFromPort(portName) is not null)
        {
            return "Network";
        }

        var port = portName.ToUpperInvariant();
        var combined = (name + " " + driver).ToUpperInvariant();
        if (port.Contains("USB") || port.Contains("DOT4"))
        {
            return "USB";
        }

        if (port.Contains("PORTPROMPT") || port.Contains("FILE:") || combined.Contains("PDF") ||
            combined.Contains("XPS") || combined.Contains("ONENOTE") || combined.Contains("FAX"))
        {
            return "Virtual";
        }

        return "Local";
    }

    private static string? IpFromPort(string portName)
    {
        var tokens = portName.Split(new[] { ',', ';', ' ', '_' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (System.Net.IPAddress.TryParse(token, out var address) &&
                address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return address.ToString();
            }
        }

        return null;
    }

    internal sealed record RuntimeDeviceIdentity(string DeviceId, string DisplayName);

    /// <summary>
    /// Only the terminal id and display name are taken from the configuration-based identity.
    /// </summary>
    private static RuntimeDeviceIdentity ReadRuntimeIdentity(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var identity = ServerRuntimeIdentity.Read(configuration);
        return new RuntimeDeviceIdentity(identity.TerminalId, identity.DisplayName);
    }

    /// <summary>
    /// Removes control characters, trims, then truncates, so a cut can leave trailing spaces: "ab
    /// c" with limit 3 gives "ab ". An empty result becomes the fallback.
    /// </summary>
    private static string Clean(string? value, int maximumLength, string fallback = "")
    {
        var clean = new string((value ?? "")
            .Where(character => !char.IsControl(character))
            .ToArray())
            .Trim();
        if (clean.Length > maximumLength)
        {
            clean = clean[..maximumLength];
        }

        return string.IsNullOrWhiteSpace(clean) ? fallback : clean;
    }

    /// <summary>
    /// Same cleaning as Clean, but with null instead of an empty string for optional fields.
    /// </summary>
    private static string? NullIfEmpty(string? value, int maximumLength)
    {
        var clean = Clean(value, maximumLength);
        return string.IsNullOrWhiteSpace(clean) ? null : clean;
    }

    /// <summary>
    /// Returns the allowed spelling rather than the input: " online " gives "Online", while "Idle"
    /// gives the fallback.
    /// </summary>
    private static string Canonical(string? value, string fallback, params string[] allowed) =>
        allowed.FirstOrDefault(item => string.Equals(item, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;

    /// <summary>
    /// Unlike IpFromPort, this accepts IPv6 and rewrites any parsed address in its standard text
    /// form; null or invalid input gives null.
    /// </summary>
    private static string? NormalizeIp(string? value)
    {
        if (!System.Net.IPAddress.TryParse(value?.Trim(), out var address))
        {
            return null;
        }

        return address.ToString();
    }

    /// <summary>
    /// Keeps the hex digits from any separator style and accepts exactly 12. For example,
    /// "aa-bb-cc-dd-ee-ff" gives "AA:BB:CC:DD:EE:FF"; any other digit count gives null.
    /// </summary>
    private static string? NormalizeMac(string? value)
    {
        var hex = new string((value ?? "")
            .Where(Uri.IsHexDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
        return hex.Length == 12
            ? string.Join(':', Enumerable.Range(0, 6).Select(index => hex.Substring(index * 2, 2)))
            : null;
    }

    /// <summary>
    /// Built in ReportAllAsync with non-null driver and port names; WindowsName is kept as stored,
    /// untrimmed.
    /// </summary>
    internal sealed record ConfiguredPrinter(
        string WindowsName,
        string DriverName,
        string PortName,
        bool IsActive);
}
