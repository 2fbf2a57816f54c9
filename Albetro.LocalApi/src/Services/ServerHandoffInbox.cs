using System.Text.Json;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Takes credentials the installer drops into the handoff directory into the service's own store.
/// </summary>
internal static partial class ServerHandoffInbox
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const long MaximumFileBytes = 64 * 1024;

    internal sealed record Payload(int SchemaVersion, string? DatabasePassword, string? SupportAdminPassword);

    /// <summary>
    /// Applies the newest readable handoff file, then deletes every file in the inbox.
    /// </summary>
    public static void Process(string inboxDirectory, ServerSecretStore store, Func<string, DatabaseLogin> tryLogin, Action<string> log)
    {
        if (!Directory.Exists(inboxDirectory)) return;
        // Newest first, so the first readable handoff file wins over older ones.
        var files = new DirectoryInfo(inboxDirectory).EnumerateFiles()
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
        if (files.Count == 0) return;

        // Only files named with the handoff prefix are read, and reading stops at the first one
        // that parses.
        var payload = files
            .Where(file => file.Name.StartsWith("handoff-", StringComparison.OrdinalIgnoreCase))
            .Select(file => TryRead(file, log))
            .FirstOrDefault(candidate => candidate is not null);
        if (payload is not null) Apply(payload, store, tryLogin, log);

        // Every file is deleted, including unread, unparsed and non-handoff ones, so credentials
        // never linger in the inbox.
        foreach (var file in files)
        {
            // A file that cannot be deleted is only logged, and it is seen again on the next run.
            try { file.Delete(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { log($"Teslim dosyası silinemedi: {file.Name} ({ex.GetType().Name})."); }
        }
    }

    /// <summary>
    /// Reads one handoff file; an oversized or unreadable file is logged and gives null, so the
    /// next older file is tried.
    /// </summary>
    private static Payload? TryRead(FileInfo file, Action<string> log)
    {
        if (file.Length > MaximumFileBytes)
        {
            log($"Teslim dosyası çok büyük, okunmadı: {file.Name}.");
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<Payload>(File.ReadAllText(file.FullName), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log($"Teslim dosyası okunamadı: {file.Name} ({ex.GetType().Name}).");
            return null;
        }
    }

    /// <summary>Replaces the stored credential only when it no longer works and the new one does.</summary>
    internal static bool ShouldReplaceDatabasePassword(string? existing, string candidate, Func<string, DatabaseLogin> tryLogin) =>
        string.IsNullOrEmpty(existing)
        || (!string.Equals(existing, candidate, StringComparison.Ordinal)
            && tryLogin(existing) is not DatabaseLogin.Accepted
            && tryLogin(candidate) is DatabaseLogin.Accepted);

    private static void Apply(Payload payload, ServerSecretStore store, Func<string, DatabaseLogin> tryLogin, Action<string> log)
    {
        if (!string.IsNullOrEmpty(payload.DatabasePassword))
        {
            if (ShouldReplaceDatabasePassword(store.ReadDatabasePassword(), payload.DatabasePassword, tryLogin))
            {
                store.SaveDatabasePassword(payload.DatabasePassword);
                log("Veritabanı parolası hizmet deposuna alındı.");
            }
            else log("Teslim edilen veritabanı parolası alınmadı: depodaki geçerli ya da yenisi doğrulanamadı.");
        }

        // The support-administrator password is only ever seeded into an empty store, never
        // replaced.
        if (!string.IsNullOrEmpty(payload.SupportAdminPassword) && string.IsNullOrEmpty(store.ReadSupportAdminPassword()))
        {
            store.SaveSupportAdminPassword(payload.SupportAdminPassword);
            log("Destek yöneticisi parolası hizmet deposuna alındı.");
        }
    }
}
