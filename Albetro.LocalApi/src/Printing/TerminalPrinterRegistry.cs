/*
 * Keeps the latest printer inventory each terminal sent, per business and terminal agent. It turns
 * that inventory into discovered-printer entries whose offline flag depends on how recent the
 * report is. Report overwrites and GetForBusiness reads, and the concurrent dictionary lets
 * heartbeats and reads run on different threads.
 */
using System.Collections.Concurrent;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Printing;

/// <summary>
/// Terminallerden gelen yazıcı envanterini bellekte tutar.
/// Geçici görünüm verisi; terminal her heartbeat'te yeniliyor, kayıt son 15 sn içinde
/// tazelendiyse CANLI sayılıyor. Kaydı olmayan terminal → yazıcısı yok.
/// </summary>
public sealed class TerminalPrinterRegistry
{
    /// <summary>
    /// A report older than this, measured from the evaluation time, marks all of that terminal's
    /// printers offline.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Reports under the server agent id are ignored, so server printers come only from the
    /// spooler. Each report replaces the whole entry for its business and agent, so a printer left
    /// out of a heartbeat disappears.
    /// </summary>
    public void Report(Guid businessId, string agentId, string terminalName, IReadOnlyList<HeartbeatPrinterInventory>? printers, DateTimeOffset? observedAt = null)
    {
        var normalizedAgentId = PrintAgentIds.Normalize(agentId);
        if (normalizedAgentId == PrintAgentIds.Server) return;

        // A blank terminal name falls back to "Terminal" plus at most the first 8 characters of
        // the agent id.
        var name = string.IsNullOrWhiteSpace(terminalName) ? $"Terminal {normalizedAgentId[..Math.Min(8, normalizedAgentId.Length)]}" : terminalName.Trim();
        _entries[(businessId, normalizedAgentId)] = new Entry(name, printers ?? Array.Empty<HeartbeatPrinterInventory>(), observedAt ?? DateTimeOffset.UtcNow);
    }

    /// <param name="observedAt">Değerlendirme zamanı; verilmezse UtcNow.</param>
    public IReadOnlyList<DiscoveredPrinter> GetForBusiness(Guid businessId, DateTimeOffset? observedAt = null)
    {
        var now = observedAt ?? DateTimeOffset.UtcNow;
        return _entries
            .Where(item => item.Key.BusinessId == businessId)
            .SelectMany(item =>
            {
                // Example: a terminal last seen 20 s before now is outside the 15-second window,
                // so every printer of that terminal is returned with IsOffline true. Printers that
                // are not configured active or have no name are dropped, and the status is always
                // 0.
                var isOnline = item.Value.LastSeenAt >= now - OnlineWindow;
                return item.Value.Printers.Where(printer => printer.IsConfiguredActive && !string.IsNullOrWhiteSpace(printer.PrinterName))
                    .Select(printer => new DiscoveredPrinter(
                        printer.PrinterName.Trim(),
                        printer.DriverName?.Trim() ?? string.Empty,
                        printer.PortName?.Trim() ?? string.Empty,
                        0,
                        !isOnline || string.Equals(printer.State, "Offline", StringComparison.OrdinalIgnoreCase),
                        item.Key.AgentId,
                        item.Value.TerminalName,
                        "Terminal"));
            })
            .OrderBy(printer => printer.PrintAgentName)
            .ThenBy(printer => printer.Name)
            .ToArray();
    }

    /// <summary>
    /// Nothing in this class removes entries, so a silent terminal's printers keep being listed,
    /// marked offline.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid BusinessId, string AgentId), Entry> _entries = new();

    private sealed record Entry(string TerminalName, IReadOnlyList<HeartbeatPrinterInventory> Printers, DateTimeOffset LastSeenAt);
}
