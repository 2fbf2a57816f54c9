/*
 * Works out which terminal this server answers for. Read takes the id and name from a JSON
 * registration file at the configured path, or under the common application data folder when no
 * path is set. It falls back to the machine name with the default display name when the file is
 * missing or unparsable or has no usable id. ResolveDisplayNameAsync then lets the newest named
 * session stored for that id override the display name.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>The terminal this resident server answers for.</summary>
internal sealed record ServerRuntimeIdentity(string TerminalId, string DisplayName)
{
    internal const string DefaultDisplayName = "Ana Kasa";
    private const string UnknownTerminalName = "Bilinmeyen Terminal";

    /// <summary>Reads the terminal registration file, falling back to the computer name.</summary>
    internal static ServerRuntimeIdentity Read(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var configured = configuration["DeviceInventory:RuntimeConfigurationPath"];
        var path = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "terminal.json")
            : configured;
        try
        {
            if (File.Exists(path))
            {
                // A terminalId or terminalName that is not a JSON string makes GetString throw,
                // and the catch below turns that into the machine-name fallback.
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var terminal = document.RootElement;
                var id = terminal.TryGetProperty("terminalId", out var idElement) ? idElement.GetString() : null;
                var name = terminal.TryGetProperty("terminalName", out var nameElement) ? nameElement.GetString() : null;
                // Both values are trimmed, so a terminalId of " K1 " with an empty terminalName
                // gives ("K1", DefaultDisplayName).
                if (!string.IsNullOrWhiteSpace(id))
                    return new ServerRuntimeIdentity(id.Trim(), string.IsNullOrWhiteSpace(name) ? DefaultDisplayName : name.Trim());
            }
        }
        catch { /* Falls back to the machine name below. */ }
        return new ServerRuntimeIdentity(Environment.MachineName, DefaultDisplayName);
    }

    /// <summary>
    /// Prefers the name of this terminal's most recently seen named session over the configured name.
    /// </summary>
    internal async Task<string> ResolveDisplayNameAsync(Data.AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var persisted = await db.Sessions.AsNoTracking()
            .Where(x => x.TerminalId == TerminalId && x.TerminalName != "" && x.TerminalName != UnknownTerminalName)
            .OrderByDescending(x => x.LastSeenAt)
            .Select(x => x.TerminalName)
            .FirstOrDefaultAsync(cancellationToken);
        // The query does not filter out a whitespace-only stored name, so it is caught here and
        // the configured name is used instead.
        return string.IsNullOrWhiteSpace(persisted) ? DisplayName : persisted.Trim();
    }
}
