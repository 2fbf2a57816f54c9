using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Printing;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Reads this machine's hardware, network and printer inventory for the central's device list.
/// </summary>
public interface IWindowsDeviceInventoryCollector
{
    Task<HeartbeatDeviceInventory> CollectAsync(CancellationToken cancellationToken);
}

/// <summary>
/// The server PC's inventory: machine and OS from the runtime, maker, model and processor from the
/// Windows hardware registry, memory and the system disk, the active network adapters, and the
/// printers the Windows spooler has installed. A part that cannot be read is left empty rather
/// than failing the whole report.
/// </summary>
public sealed class WindowsDeviceInventoryCollector(IWindowsPrinterSpooler spooler) : IWindowsDeviceInventoryCollector
{
    // Windows PRINTER_STATUS_* bits.
    private const uint PrinterStatusPaused = 0x1;

    private static readonly string AppVersion =
        typeof(WindowsDeviceInventoryCollector).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    public Task<HeartbeatDeviceInventory> CollectAsync(CancellationToken cancellationToken)
    {
        string? manufacturer = null, model = null, processor = null;
        if (OperatingSystem.IsWindows())
            (manufacturer, model, processor) = ReadHardware();

        var disk = SystemDisk();
        var network = Network();
        return Task.FromResult(new HeartbeatDeviceInventory(
            Environment.MachineName,
            manufacturer,
            model,
            null,
            RuntimeInformation.OSDescription,
            Environment.OSVersion.VersionString,
            RuntimeInformation.OSArchitecture.ToString(),
            AppVersion,
            processor ?? string.Empty,
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            disk.Total,
            disk.Free,
            network.Mac,
            network.Addresses,
            DateTimeOffset.UtcNow,
            Printers(),
            network.Assignment));
    }

    [SupportedOSPlatform("windows")]
    private static (string? Manufacturer, string? Model, string? Processor) ReadHardware()
    {
        try
        {
            using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (
                bios?.GetValue("SystemManufacturer") as string,
                bios?.GetValue("SystemProductName") as string,
                (cpu?.GetValue("ProcessorNameString") as string)?.Trim());
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return (null, null, null);
        }
    }

    private static (long Total, long Free) SystemDisk()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root))
                root = Path.GetPathRoot(AppContext.BaseDirectory);
            if (string.IsNullOrEmpty(root))
                return (0, 0);
            var drive = new DriveInfo(root);
            return (drive.TotalSize, drive.AvailableFreeSpace);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// The adapters that are up, loopback and tunnels left out: the first one's MAC address, every
    /// unicast address, and whether the IPv4 addresses come from DHCP (Dynamic), are set by hand
    /// (Static) or both (Mixed).
    /// </summary>
    private static (string? Mac, IReadOnlyList<string> Addresses, string? Assignment) Network()
    {
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                    && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .ToList();
            var mac = adapters.Select(adapter => adapter.GetPhysicalAddress().ToString())
                .FirstOrDefault(value => value.Length == 12);
            var addresses = adapters
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6
                    && !System.Net.IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .ToList();
            return (mac, addresses, OperatingSystem.IsWindows() ? Assignment(adapters) : null);
        }
        catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException)
        {
            return (null, [], null);
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? Assignment(IReadOnlyList<NetworkInterface> adapters)
    {
        var dhcp = new HashSet<bool>();
        foreach (var adapter in adapters)
        {
            if (adapter.GetIPProperties().GetIPv4Properties() is { } properties)
                dhcp.Add(properties.IsDhcpEnabled);
        }
        return dhcp.Count switch
        {
            0 => null,
            1 => dhcp.Single() ? "Dynamic" : "Static",
            _ => "Mixed",
        };
    }

    private IReadOnlyList<HeartbeatPrinterInventory> Printers()
    {
        IReadOnlyList<InstalledPrinter> installed;
        try
        {
            installed = spooler.GetInstalledPrinters();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A spooler that cannot be read leaves the list empty; the reporter then shows the
            // configured printers as not installed.
            return [];
        }

        return installed.Select(printer => new HeartbeatPrinterInventory(
                printer.Name,
                printer.DriverName,
                printer.PortName,
                printer.NetworkHost is null ? "Unknown" : "Network",
                printer.NetworkHost,
                null,
                printer.IsOffline ? "Offline"
                    : (printer.Status & PrinterStatusPaused) != 0 ? "Paused"
                    : printer.Status != 0 ? "Error"
                    : "Ready",
                false))
            .ToList();
    }
}
