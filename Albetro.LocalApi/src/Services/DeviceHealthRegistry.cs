/*
 * Keeps an in-memory table of device health rows per business, keyed by business id and terminal
 * id, and turns it into status snapshots and a change signature. Report writes a whole row from a
 * signed-in heartbeat. ReportContact only refreshes the contact time of a known row, or seeds a
 * signed-out row for an unknown device that gives a name. MarkOffline pushes a known row just
 * outside the online window. Readers judge online and talking from the stored times against the
 * given or current clock, and rows whose LastSeenAt is more than seven days old are purged on each
 * read and on each Report or ReportContact.
 */
using System.Collections.Concurrent;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

public sealed class DeviceHealthRegistry
{
    /// <summary>
    /// A row counts as online when LastSeenAt is no more than 15 seconds before the read time,
    /// boundary included.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A row that is not online still counts as talking when its last contact falls within these 90
    /// seconds.
    /// </summary>
    private static readonly TimeSpan ContactWindow = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Retention is judged on LastSeenAt only, and ReportContact on a known row never moves it, so
    /// a device that only sends contacts is dropped seven days after its last Report.
    /// </summary>
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromDays(7);
    /// <summary>
    /// The tuple key keeps equal terminal ids under different businesses apart. Each update
    /// replaces the whole immutable record.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid BusinessId, string TerminalId), DeviceHealthEntry> _entries = new();

    public void Report(
        Guid businessId,
        string terminalId,
        string terminalName,
        string? deviceMode,
        bool customerDisplayExpected,
        bool customerDisplayRunning,
        DateTimeOffset? observedAt = null,
        HeartbeatDeviceInventory? inventory = null,
        string? deviceKind = null,
        string? webApp = null,
        string? userName = null,
        bool customerDisplayNoSecondScreen = false)
    {
        var at = observedAt ?? DateTimeOffset.UtcNow;
        // Only "Terminal", in any case, stays Terminal; null or any other mode is stored as
        // "Server".
        var normalizedDeviceMode = string.Equals(deviceMode, "Terminal", StringComparison.OrdinalIgnoreCase) ? "Terminal" : "Server";
        var isWeb = string.Equals(deviceKind, "Web", StringComparison.OrdinalIgnoreCase);
        // The row is rebuilt from scratch, so an omitted inventory or user name replaces the
        // earlier value. The no-second-screen flag survives only when the display is expected and
        // not running: expected true and running true stores false.
        _entries[(businessId, terminalId)] = new DeviceHealthEntry(
            terminalId,
            terminalName,
            normalizedDeviceMode,
            customerDisplayExpected,
            customerDisplayRunning,
            inventory,
            at,
            // A Report is a signed-in heartbeat.
            false,
            at,
            isWeb ? "Web" : null,
            isWeb ? NormalizeWebApp(webApp) : null,
            string.IsNullOrWhiteSpace(userName) ? null : userName.Trim(),
            customerDisplayNoSecondScreen && customerDisplayExpected && !customerDisplayRunning);
        PurgeExpired(at);
    }

    /// <summary>
    /// Maps the two known apps to a fixed spelling, case-insensitively; any other value, null
    /// included, yields null.
    /// </summary>
    private static string? NormalizeWebApp(string? webApp)
    {
        if (string.Equals(webApp, "Waiter", StringComparison.OrdinalIgnoreCase)) {
            return "Waiter";
        }

        if (string.Equals(webApp, "Reception", StringComparison.OrdinalIgnoreCase)) {
            return "Reception";
        }

        return null;
    }

    // A contact-only probe: the device is there and talking but has not
    // reported. This records the contact time; a full Report (which carries
    // inventory) still owns LastSeenAt.
    public void ReportContact(Guid businessId, string terminalId, DateTimeOffset? observedAt = null, string? terminalName = null, string? deviceMode = null)
    {
        var at = observedAt ?? DateTimeOffset.UtcNow;
        if (_entries.TryGetValue((businessId, terminalId), out var existing)) {
            // Everything but the contact time is kept as it was.
            _entries[(businessId, terminalId)] = existing with { LastContactAt = at };
            return;
        }

        // A first contact has no LastSeenAt: record it just outside the online
        // window and signed out, until the device's own heartbeat arrives and
        // fills in the real last-seen time. The row itself must exist from this
        // first contact, since MarkOffline below has nothing to update until it does.
        if (!string.IsNullOrWhiteSpace(terminalName)) {
            // Without a non-blank name, an unknown device leaves no row. Unlike Report, the mode
            // here is Terminal unless "Server" is given. A LastSeenAt 16 seconds back keeps it
            // off-line at once, while SignedOut makes it count as talking.
            _entries[(businessId, terminalId)] = new DeviceHealthEntry(
                terminalId,
                terminalName.Trim(),
                string.Equals(deviceMode, "Server", StringComparison.OrdinalIgnoreCase) ? "Server" : "Terminal",
                CustomerDisplayExpected: false,
                CustomerDisplayRunning: false,
                Inventory: null,
                LastSeenAt: at.Subtract(OnlineWindow).Subtract(TimeSpan.FromSeconds(1)),
                SignedOut: true,
                LastContactAt: at);
        }

        // The purge runs even when nothing was written.
        PurgeExpired(at);
    }

    // An explicit OFF: clear "running" plus anything else that would make
    // the admin show the device as online.
    public void MarkOffline(Guid businessId, string terminalId, DateTimeOffset? observedAt = null)
    {
        var at = observedAt ?? DateTimeOffset.UtcNow;
        if (_entries.TryGetValue((businessId, terminalId), out var existing)) {
            // The row stays but reads as not online: LastSeenAt becomes at minus 16 seconds. An
            // unknown device is ignored, and no purge runs here.
            _entries[(businessId, terminalId)] = existing with {
                LastSeenAt = at.Subtract(OnlineWindow).Subtract(TimeSpan.FromSeconds(1)),
                CustomerDisplayRunning = false,
                CustomerDisplayNoSecondScreen = false,
                SignedOut = true,
                LastContactAt = at
            };
        }
    }

    public IReadOnlyList<DeviceHealthSnapshot> GetForBusiness(Guid businessId, DateTimeOffset? observedAt = null)
    {
        var now = observedAt ?? DateTimeOffset.UtcNow;
        PurgeExpired(now);
        // After filtering to the business, Server rows come first, then rows ordered by terminal
        // name.
        return _entries
            .Where(item => item.Key.BusinessId == businessId)
            .Select(item =>
            {
                var entry = item.Value;
                var online = entry.LastSeenAt >= now.Subtract(OnlineWindow);
                // Talking applies only when the row is not online. A signed-out row is talking
                // however old its contact is. Example: seen 20 s ago and contacted 30 s ago gives
                // talking; contacted 100 s ago and not signed out gives neither.
                var talking = !online && (entry.SignedOut || entry.LastContactAt >= now.Subtract(ContactWindow));
                return new DeviceHealthSnapshot(
                    entry.TerminalId,
                    entry.TerminalName,
                    entry.DeviceMode,
                    entry.CustomerDisplayExpected,
                    entry.CustomerDisplayRunning,
                    entry.LastSeenAt,
                    online,
                    talking,
                    entry.Inventory,
                    entry.DeviceKind,
                    entry.WebApp,
                    entry.LastUserName,
                    entry.CustomerDisplayNoSecondScreen);
            })
            .OrderByDescending(item => item.DeviceMode == "Server")
            .ThenBy(item => item.TerminalName)
            .ToList();
    }

    /// <summary>
    /// Joins one line per row across all businesses, sorted ordinally so the text does not depend
    /// on dictionary order. Times, display flags and printer details beyond their count are left
    /// out, so changes to those alone leave the signature unchanged.
    /// </summary>
    public string BuildInventorySignature(DateTimeOffset? observedAt = null)
    {
        var now = observedAt ?? DateTimeOffset.UtcNow;
        PurgeExpired(now);
        var parts = _entries
            .Select(item =>
            {
                var entry = item.Value;
                var inventory = entry.Inventory;
                return string.Join(
                    '|',
                    item.Key.BusinessId,
                    entry.TerminalId,
                    entry.TerminalName,
                    entry.DeviceMode,
                    inventory is null ? "-" : "+",
                    inventory?.AppVersion ?? "-",
                    inventory?.MachineName ?? "-",
                    inventory?.Printers?.Count.ToString() ?? "-");
            })
            .OrderBy(part => part, StringComparer.Ordinal);
        return string.Join('\n', parts);
    }

    private void PurgeExpired(DateTimeOffset now)
    {
        var cutoff = now.Subtract(RetentionWindow);
        // Removing entries while enumerating a ConcurrentDictionary does not throw.
        foreach (var pair in _entries) {
            if (pair.Value.LastSeenAt < cutoff) {
                _ = _entries.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>
    /// Being a record, it allows the with-copies used above. The defaults let Report and
    /// ReportContact fill it positionally.
    /// </summary>
    private sealed record DeviceHealthEntry(
        string TerminalId,
        string TerminalName,
        string DeviceMode,
        bool CustomerDisplayExpected,
        bool CustomerDisplayRunning,
        HeartbeatDeviceInventory? Inventory,
        DateTimeOffset LastSeenAt,
        bool SignedOut = false,
        DateTimeOffset LastContactAt = default,
        string? DeviceKind = null,
        string? WebApp = null,
        string? LastUserName = null,
        bool CustomerDisplayNoSecondScreen = false);
}
