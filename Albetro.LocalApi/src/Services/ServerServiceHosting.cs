using System.Net.Sockets;
using Npgsql;

namespace Albetro.LocalApi.Services;

/// <summary>The outcome of one attempt to sign in to the database with a password.</summary>
internal enum DatabaseLogin
{
    Accepted,
    Rejected,
    Unavailable
}

/// <summary>What the service bootstrap found: ready to run the API, or the problem that stops it.</summary>
internal sealed class ServerServiceStartup(
    bool ready,
    string? problem,
    ServerServicePaths paths,
    string? databasePassword = null,
    string? supportAdminPassword = null)
{
    public bool Ready { get; } = ready;
    public string? Problem { get; } = problem;
    public ServerServicePaths Paths { get; } = paths;
    public string? DatabasePassword { get; } = databasePassword;
    public string? SupportAdminPassword { get; } = supportAdminPassword;
}

/// <summary>
/// Prepares the resident Windows service before its host exists: adopts the credentials of an
/// earlier installation, takes in what the installer handed over, and checks the database password.
/// </summary>
internal static class ServerServiceBootstrap
{
    public static string CurrentVersion() =>
        typeof(ServerServiceBootstrap).Assembly.GetName().Version?.ToString() ?? "unknown";

    public static ServerServiceStartup Prepare(
        ServerServicePaths paths,
        string version,
        Func<string, DatabaseLogin> tryLogin,
        Action<string> log)
    {
        log($"Albetro Server {version} hizmet olarak hazırlanıyor.");
        try
        {
            Directory.CreateDirectory(paths.StoreDirectory);
            ServerLegacyCredentials.Adopt(paths.LegacyCredentialDirectory, paths.StoreDirectory, log);
            var store = new ServerSecretStore(paths.StoreDirectory);
            ServerHandoffInbox.Process(paths.HandoffDirectory, store, tryLogin, log);

            var password = store.ReadDatabasePassword();
            if (string.IsNullOrEmpty(password))
                return new ServerServiceStartup(false,
                    "Veritabanı parolası hizmet deposunda yok. Albetro Server kurulumunu yeniden çalıştırın.", paths);
            switch (tryLogin(password))
            {
                case DatabaseLogin.Rejected:
                    return new ServerServiceStartup(false,
                        "Veritabanı kayıtlı parolayı kabul etmedi. Albetro Server kurulumunu yeniden çalıştırın.", paths);
                case DatabaseLogin.Unavailable:
                    // The database service may still be starting; the API starts and reports not
                    // ready until it answers.
                    log("Veritabanına şu an ulaşılamıyor; hizmet yine de başlatılıyor.");
                    break;
            }
            return new ServerServiceStartup(true, null, paths, password, store.ReadSupportAdminPassword());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ServerServiceStartup(false, $"Hizmet dosyaları hazırlanamadı: {ex.Message}", paths);
        }
    }

    /// <summary>Signs in to the configured database with the given password.</summary>
    public static DatabaseLogin TryLogin(string password)
    {
        var connectionString = ServerServiceHosting.BaseConnectionString(ServerServiceHosting.ReadAppConfiguration());
        if (string.IsNullOrWhiteSpace(connectionString)) return DatabaseLogin.Unavailable;
        var builder = new NpgsqlConnectionStringBuilder(connectionString) { Password = password, Timeout = 5 };
        try
        {
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return DatabaseLogin.Accepted;
        }
        catch (PostgresException ex) when (ex.SqlState is PostgresErrorCodes.InvalidPassword or PostgresErrorCodes.InvalidAuthorizationSpecification)
        {
            return DatabaseLogin.Rejected;
        }
        catch (Exception ex) when (ex is NpgsqlException or SocketException or TimeoutException)
        {
            return DatabaseLogin.Unavailable;
        }
    }
}

/// <summary>Hosting of the API as the Windows service "AlbetroServer".</summary>
internal static class ServerServiceHosting
{
    /// <summary>A service starts in the system folder; relative paths must resolve next to the program.</summary>
    public static void PrepareProcess() => Environment.CurrentDirectory = AppContext.BaseDirectory;

    /// <summary>
    /// Hands the bootstrap's results to the host: the database password joins the configured
    /// connection, the service store becomes the credential directory, and logs also go to the
    /// service's file log and (guarded) to the Windows event log.
    /// </summary>
    public static void Configure(WebApplicationBuilder builder, ServerServiceStartup startup, ServerFileLog? fileLog)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Cloud:CredentialDirectory"] = builder.Configuration["Cloud:CredentialDirectory"] ?? startup.Paths.StoreDirectory
        };
        if (BaseConnectionString(builder.Configuration) is { Length: > 0 } connectionString && startup.DatabasePassword is not null)
            settings["ALBETRO_DB_CONNECTION"] = new NpgsqlConnectionStringBuilder(connectionString) { Password = startup.DatabasePassword }.ConnectionString;
        if (!string.IsNullOrEmpty(startup.SupportAdminPassword))
            settings["Security:SupportAdminPassword"] = startup.SupportAdminPassword;
        builder.Configuration.AddInMemoryCollection(settings);

        if (fileLog is not null) builder.Logging.AddProvider(new ServerFileLoggerProvider(fileLog));
        if (OperatingSystem.IsWindows()) ResilientEventLogLoggerProvider.Install(builder.Logging, LogLevel.Warning);
    }

    /// <summary>
    /// Keeps the service process up without the API after a failed bootstrap, until the service is
    /// stopped, so the service manager does not restart it in a loop.
    /// </summary>
    public static async Task RunStoppedAsync()
    {
        using var host = Host.CreateDefaultBuilder()
            .UseWindowsService(options => options.ServiceName = ServerServicePaths.ServiceName)
            .Build();
        await host.RunAsync();
    }

    /// <summary>The program's own configuration, read before its host is built.</summary>
    internal static IConfiguration ReadAppConfiguration() => new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .AddEnvironmentVariables()
        .Build();

    /// <summary>The configured connection, as Program reads it.</summary>
    internal static string? BaseConnectionString(IConfiguration configuration) =>
        configuration["ALBETRO_DB_CONNECTION"] ?? configuration.GetConnectionString("Albetro");
}
