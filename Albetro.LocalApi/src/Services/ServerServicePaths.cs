namespace Albetro.LocalApi.Services;

/// <summary>
/// The locations of everything the resident service keeps on a machine.
/// </summary>
internal sealed record ServerServicePaths(string DataRoot)
{
    internal const string ServiceName = "AlbetroServer";

    public static ServerServicePaths ForMachine() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro"));

    /// <summary>The credential store of an earlier installation.</summary>
    public string LegacyCredentialDirectory => Path.Combine(DataRoot, "Secrets");

    /// <summary>The service's own credential and settings store.</summary>
    public string StoreDirectory => Path.Combine(LegacyCredentialDirectory, "Service");
    public string SettingsPath => Path.Combine(StoreDirectory, "server-settings.json");
    /// <summary>Where the installer drops handoff files, outside the credential directories.</summary>
    public string HandoffDirectory => Path.Combine(DataRoot, "ServerHandoff");
    public string LogDirectory => Path.Combine(DataRoot, "Logs", "Server");
}
