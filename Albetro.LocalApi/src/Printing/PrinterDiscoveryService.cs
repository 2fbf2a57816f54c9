/*
 * Builds one list of the printers a business can use, joining those installed on the server with
 * the active printers that terminals last reported. It also looks up a printer in that list by
 * agent and name.
 */
namespace Albetro.LocalApi.Printing;

/// <summary>
/// Sunucuda kurulu Windows yazıcıları + terminallerin kendi bildirdiği
/// ayarlı yazıcılar birleşik liste. Sunucu yazıcıları önce, sonra ajan adı ve yazıcı adına göre sıralanır.
/// </summary>
public sealed class PrinterDiscoveryService(IWindowsPrinterSpooler spooler, TerminalPrinterRegistry terminalPrinters)
{
    public IReadOnlyList<DiscoveredPrinter> GetAvailable(Guid businessId)
    {
        var server = spooler
            .GetInstalledPrinters()
            .Select(printer => new DiscoveredPrinter(
                printer.Name,
                printer.DriverName,
                printer.PortName,
                printer.Status,
                printer.IsOffline,
                PrintAgentIds.Server,
                "Albetro Server",
                "Server"));

        var terminals = terminalPrinters.GetForBusiness(businessId);

        // Server entries sort first, then entries sort by agent name and then by printer name.
        return server
            .Concat(terminals)
            .OrderBy(printer => printer.DeviceMode == "Server" ? 0 : 1)
            .ThenBy(printer => printer.PrintAgentName)
            .ThenBy(printer => printer.Name)
            .ToArray();
    }

    /// <summary>
    /// The agent id is normalized, and the name is trimmed and compared case-insensitively in the
    /// current culture. The list is rebuilt on every call, and more than one match makes
    /// SingleOrDefault throw.
    /// </summary>
    public DiscoveredPrinter? Find(Guid businessId, string? printAgentId, string windowsPrinterName)
    {
        var normalizedAgent = PrintAgentIds.Normalize(printAgentId);
        return GetAvailable(businessId).SingleOrDefault(printer =>
            printer.PrintAgentId == normalizedAgent
            && string.Equals(printer.Name, windowsPrinterName.Trim(), StringComparison.CurrentCultureIgnoreCase));
    }
}
