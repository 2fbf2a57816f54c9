/*
 * Rules for print agent ids, where a missing or blank id falls back to the server agent, plus a
 * record describing one discovered printer.
 */
namespace Albetro.LocalApi.Printing;

public static class PrintAgentIds
{
    public const string Server = "server";

    /// <summary>
    /// Example: null or "  " gives "server", and " Kitchen-PC " gives "kitchen-pc".
    /// </summary>
    public static string Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? Server : value.Trim().ToLowerInvariant();
}

public sealed record DiscoveredPrinter(
    string Name,
    string DriverName,
    string PortName,
    uint WindowsStatus,
    bool IsOffline,
    string PrintAgentId,
    string PrintAgentName,
    string DeviceMode);
