namespace Albetro.LocalApi.Services;

/// <summary>
/// Copies credential files from an earlier installation's store into the service's own store.
/// </summary>
internal static class ServerLegacyCredentials
{
    internal const string MarkerFileName = ".legacy-adopted";

    private static readonly HashSet<string> WrittenOnce = new(StringComparer.OrdinalIgnoreCase)
    {
        "installation.id",
        "local-api.pfx",
    };

    private static readonly string[] CredentialPrefixes =
        ["terminal-", "remote-terminal-", "license-", "recovery-", "kbs-"];

    /// <summary>Whether a file in the legacy store is a credential the service adopts.</summary>
    private static bool IsCredentialFile(string name) =>
        WrittenOnce.Contains(name)
        || (name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
            && CredentialPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));

    /// <returns>How many files were copied.</returns>
    public static int Adopt(string legacyDirectory, string storeDirectory, Action<string> log)
    {
        if (!Directory.Exists(legacyDirectory)) return 0;
        var markerPath = Path.Combine(storeDirectory, MarkerFileName);
        // With no marker, every matching legacy file counts as changed since adoption.
        var markerWrittenAt = File.Exists(markerPath) ? File.GetLastWriteTimeUtc(markerPath) : DateTime.MinValue;

        var copied = 0;
        foreach (var file in new DirectoryInfo(legacyDirectory).EnumerateFiles())
        {
            // Files that are not credentials stay in the legacy store and are never copied.
            if (!IsCredentialFile(file.Name)) continue;
            var target = new FileInfo(Path.Combine(storeDirectory, file.Name));

            // An existing once-written file is never overwritten; other existing files are replaced when
            // the legacy copy is newer. A missing file is copied if it is once-written or changed since
            // the last adoption.
            var replace = target.Exists
                ? !WrittenOnce.Contains(file.Name) && file.LastWriteTimeUtc > target.LastWriteTimeUtc
                : WrittenOnce.Contains(file.Name) || file.LastWriteTimeUtc > markerWrittenAt;
            // A file deleted from the store after adoption is not restored unless its legacy copy
            // changed since then.
            if (!replace) continue;

            try
            {
                // Clears a read-only attribute that would make the overwrite fail.
                if (target.Exists) target.Attributes = FileAttributes.Normal;
                file.CopyTo(target.FullName, overwrite: true);
                copied++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { log($"Kimlik dosyası hizmet deposuna kopyalanamadı: {file.Name} ({ex.GetType().Name})."); }
        }

        // The marker records when adoption last ran.
        File.WriteAllText(markerPath, string.Empty);
        if (copied > 0) log($"Hizmet deposuna {copied} kimlik dosyası kopyalandı.");
        return copied;
    }
}
