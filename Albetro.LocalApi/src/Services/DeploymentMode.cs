using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

// Configuration: Deployment:Mode = "Cloud".
public static class DeploymentMode
{
    public const string ConfigurationKey = "Deployment:Mode";
    public const string Cloud = "Cloud";

    /// <summary>
    /// Case-insensitive: "cloud" and "CLOUD" both turn on cloud mode; a missing key counts as not
    /// cloud.
    /// </summary>
    public static bool IsCloud(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        string.Equals(
            configuration[ConfigurationKey],
            Cloud,
            StringComparison.OrdinalIgnoreCase);
}

// Turns off GSS transport encryption on a cloud image's connection string.
public static class CloudServerDatabase
{
    public static string WithoutGssEncryption(string connectionString)
    {
        // Other settings of the string are kept; only GSS encryption mode is overridden.
        var builder = new NpgsqlConnectionStringBuilder(connectionString)
        {
            GssEncryptionMode = GssEncryptionMode.Disable
        };

        return builder.ConnectionString;
    }
}

// In-process cloud mode signal.
public sealed class CloudModeState
{
    /// <summary>
    /// volatile so a flag set by one thread is seen by jobs checking IsActive on others.
    /// </summary>
    private volatile bool _active;

    public bool IsActive => _active;
    public void Set(bool active) => _active = active;
}

public sealed class CloudJobGate
{
    private readonly CloudModeState mode;
    private readonly bool _cloud;

    /// <summary>
    /// The deployment mode is read once here; later configuration changes do not affect this gate.
    /// </summary>
    public CloudJobGate(Microsoft.Extensions.Configuration.IConfiguration configuration, CloudModeState mode)
    {
        this.mode = mode;
        _cloud = DeploymentMode.IsCloud(configuration);
    }

    // "Is THIS database the business's one writer right now?" On a cloud image
    // the in-process signal decides; locally the stored replication state and
    // the presence of owner records do.
    public async Task<bool> RunsHereAsync(Data.AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // On a cloud image the database is never consulted; only the in-process signal set through
        // CloudModeState decides.
        if (_cloud) return mode.IsActive;

        await db.Database.OpenConnectionAsync(cancellationToken);
        var state = await ReplicationStore.ReadStateAsync(
            (NpgsqlConnection)db.Database.GetDbConnection(), cancellationToken);
        // A local database whose stored cloud mode is "Active" never runs the jobs, whatever data
        // it holds.
        if (state.CloudMode == "Active") return false;
        var hasData = await db.Users.AnyAsync(x => !x.IsSystemAdmin, cancellationToken);

        // Both conditions are needed: without owner records (users other than system admins)
        // nothing runs, and with them the jobs still stay off when the phase is "None" and the
        // last error is the fresh-server refusal message.
        return hasData && (state.Phase != ReplicationStore.PhaseNone
            || state.LastError != ReplicationClient.FreshServerRefused);
    }
}

// The cloud image's own settings.
public sealed record CloudServerOptions(
    Guid LocalBusinessId,
    Guid CentralBusinessId,
    string BusinessCode,
    string BusinessName,
    string CredentialFile,
    string IdentityKeyFile,
    string Origin = "Server",
    BusinessProfile Profile = BusinessProfile.Cafe,
    string TimeZone = "Europe/Istanbul")
{
    public bool BornInCloud => Origin == "Central";

    public static CloudServerOptions Read(IConfiguration configuration)
    {
        var missing = new List<string>();
        var local = ReadGuid(configuration, "Cloud:LocalBusinessId", missing);
        var central = ReadGuid(configuration, "Cloud:CentralBusinessId", missing);
        var code = ReadText(configuration, "Cloud:BusinessCode", missing);
        var name = ReadText(configuration, "Cloud:BusinessName", missing);
        var credential = ReadText(configuration, "Cloud:ServerCredentialFile", missing);
        var identityKey = ReadText(configuration, "Cloud:IdentityKeyFile", missing);
        var origin = configuration["Cloud:Origin"]?.Trim();
        origin = string.IsNullOrEmpty(origin) ? "Server" : origin;
        // Origin is compared case-sensitively: "central" is rejected even though the deployment
        // mode check ignores case.
        if (origin is not ("Server" or "Central"))
            throw new InvalidOperationException(
                "Bulut Server ayarı geçersiz: Cloud:Origin '" + origin + "' (Server ya da Central).");
        BusinessProfile profile = BusinessProfile.Cafe;
        var profileText = configuration["Cloud:BusinessProfile"]?.Trim();
        if (!string.IsNullOrEmpty(profileText))
        {
            // An unknown profile fails at once with its own message, while missing keys are
            // gathered and reported together below.
            profile = ParseProfile(profileText)
                ?? throw new InvalidOperationException(
                    "Bulut Server ayarı geçersiz: Cloud:BusinessProfile '" + profileText + "' (Restaurant, Cafe ya da Camp).");
        }
        // A Central image cannot leave the profile to defaults.
        else if (origin == "Central")
            missing.Add("Cloud:BusinessProfile");
        // An absent or blank time zone falls back to "Europe/Istanbul"; the value is not validated
        // here.
        var timeZone = configuration["Cloud:TimeZone"]?.Trim();

        // Every missing key is reported in one message, for example "Cloud:BusinessCode,
        // Cloud:IdentityKeyFile".
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "Bulut Server ayarları eksik: " + string.Join(", ", missing) + ".");

        return new CloudServerOptions(
            local,
            central,
            code,
            name,
            credential,
            identityKey,
            origin,
            profile,
            string.IsNullOrEmpty(timeZone) ? "Europe/Istanbul" : timeZone);
    }

    // "Camp" is accepted as a synonym of "CoastalCamp".
    public static BusinessProfile? ParseProfile(string? value) =>
        value?.Trim() switch
        {
            "Restaurant" => BusinessProfile.Restaurant,
            "Cafe" => BusinessProfile.Cafe,
            "Camp" or "CoastalCamp" => BusinessProfile.CoastalCamp,
            _ => null
        };

    private static Guid ReadGuid(IConfiguration configuration, string key, List<string> missing)
    {
        // Guid.Empty counts as missing, so a zeroed Id is reported in the same list as an absent
        // key.
        if (Guid.TryParse(configuration[key], out var value) && value != Guid.Empty)
            return value;
        missing.Add(key);

        return Guid.Empty;
    }

    private static string ReadText(IConfiguration configuration, string key, List<string> missing)
    {
        var value = configuration[key]?.Trim();
        if (!string.IsNullOrEmpty(value))
            return value;
        missing.Add(key);

        return string.Empty;
    }
}

// The credential store of a cloud image: it reads only the configured
// credential file and refuses every write.
public sealed class CloudServerCredentialStore : ITerminalCredentialStore
{
    private readonly CloudServerOptions options;
    private const string Unsupported = "Bulut Server'da yerel kimlik deposu yok.";

    public CloudServerCredentialStore(CloudServerOptions options) => this.options = options;

    public async Task<string?> ReadAsync(Guid businessId, CancellationToken cancellationToken)
    {
        // Returns null for any other business Id, a missing file or a file that is empty after
        // trimming.
        if (businessId != options.LocalBusinessId || !File.Exists(options.CredentialFile))
            return null;
        var value = (await File.ReadAllTextAsync(options.CredentialFile, cancellationToken)).Trim();

        return value.Length == 0 ? null : value;
    }

    public Task SaveAsync(Guid businessId, string credential, CancellationToken cancellationToken) =>
        throw new NotSupportedException(Unsupported);

    /// <summary>
    /// Delete methods succeed as no-ops while Save methods throw, so cleanup paths keep working on
    /// a cloud image.
    /// </summary>
    public Task DeleteAsync(Guid businessId, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    public Task SaveRemoteAsync(Guid businessId, Guid terminalId, string credential, CancellationToken cancellationToken) =>
        throw new NotSupportedException(Unsupported);

    public Task<string?> ReadRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(null);

    public Task DeleteRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    public Task SaveLicenseKeyAsync(Guid businessId, string licenseKey, CancellationToken cancellationToken) =>
        throw new NotSupportedException(Unsupported);

    public Task<string?> ReadLicenseKeyAsync(Guid businessId, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(null);

    public Task<string?> ReadAnyPreservedLicenseKeyAsync(CancellationToken cancellationToken) =>
        Task.FromResult<string?>(null);

    public Task SaveRecoveryCodeAsync(Guid businessId, string recoveryCode, CancellationToken cancellationToken) =>
        throw new NotSupportedException(Unsupported);

    public Task<string?> ReadRecoveryCodeAsync(Guid businessId, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(null);
}

// The identity notification password is never stored on a cloud image.
public sealed class NoKbsPasswordStore : IKbsPasswordStore
{
    public Task SaveAsync(Guid businessId, string password, CancellationToken cancellationToken) =>
        throw new NotSupportedException("Kimlik bildirimi şifresi Bulut Server'da saklanmaz.");

    public Task<string?> ReadAsync(Guid businessId, CancellationToken cancellationToken) =>
        Task.FromResult<string?>(null);
}

// What a cloud image writes once at start-up: the business row (seeded in a
// transaction), a placeholder CloudConnection and the raised check number
// sequence.
public static class CloudServerBootstrap
{
    // Lowest value the local check number sequence is raised to.
    internal const long CloudCheckNumberStart = 5000000L;

    public static Task RunAsync(Data.AlbetroDbContext db, CloudServerOptions options, CancellationToken cancellationToken) =>
        RunAsync(db, options, new Microsoft.AspNetCore.Identity.PasswordHasher<Domain.AppUser>(), cancellationToken);

    public static async Task RunAsync(
        Data.AlbetroDbContext db,
        CloudServerOptions options,
        Microsoft.AspNetCore.Identity.IPasswordHasher<Domain.AppUser> hasher,
        CancellationToken cancellationToken)
    {
        // The seal columns are ensured first, before any business query or insert runs.
        if (db.Seal is not null)
            await db.Database.ExecuteSqlRawAsync(IdentitySeal.ColumnsSql, cancellationToken);
        // One database per business: any row with another Id stops start-up before anything is
        // written.
        var other = await db.Businesses.AsNoTracking().AnyAsync(x => x.Id != options.LocalBusinessId, cancellationToken);
        if (other)
            throw new InvalidOperationException(
                "Bu veritabanında başka bir işletme var; Bulut Server işletme başına ayrı veritabanı ister.");

        var business = await db.Businesses.SingleOrDefaultAsync(x => x.Id == options.LocalBusinessId, cancellationToken);
        // With an ambient transaction the caller owns commit and retry, so no new transaction or
        // execution strategy is started here.
        if (business is null && db.Database.CurrentTransaction is not null)
        {
            // The seed belongs to the caller's transaction.
            await SeedAsync(db, options, hasher, cancellationToken);
        }
        else if (business is null)
        {
            // The seed runs inside the strategy's own transaction so that a retried attempt starts
            // from a clean state and repeats the existence check before seeding.
            await db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                // Under a retrying execution strategy a retry replays this lambda;
                // tracked entities from a failed first attempt must not survive it.
                db.ChangeTracker.Clear();
                await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
                // Checked again inside the transaction: a concurrent start-up may have seeded the
                // row after the lookup above, and seeding twice would insert the same business Id.
                if (!await db.Businesses.AnyAsync(x => x.Id == options.LocalBusinessId, cancellationToken))
                    await SeedAsync(db, options, hasher, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            });
            // Entities tracked while seeding are dropped so the CloudConnection lookup below reads
            // from the database.
            db.ChangeTracker.Clear();
        }

        var connection = await db.CloudConnections.SingleOrDefaultAsync(
            x => x.BusinessId == options.LocalBusinessId, cancellationToken);
        if (connection is null)
        {
            // CentralTerminalId stays Guid.Empty because the cloud image has no paired terminal of
            // its own.
            db.CloudConnections.Add(new CloudConnection
            {
                BusinessId = options.LocalBusinessId,
                BusinessCode = options.BusinessCode,
                CentralBusinessId = options.CentralBusinessId,
                CentralTerminalId = Guid.Empty,
                TerminalCode = "BULUT",
                DisplayName = "Bulut Server",
                PairedAt = DateTimeOffset.UtcNow,
                IsEnabled = true
            });
        }
        else
        {
            // An existing connection keeps its terminal fields and pairing time; only the code,
            // central Id and enabled flag follow the current settings.
            connection.BusinessCode = options.BusinessCode;
            connection.CentralBusinessId = options.CentralBusinessId;
            connection.IsEnabled = true;
        }
        // One save covers both the insert and the update branch above.
        await db.SaveChangesAsync(cancellationToken);

        // See CloudCheckNumberStart. Monotone raise only.
        await db.Database.ExecuteSqlRawAsync(
            $"""
            SELECT setval('albetro.check_number_sequence', {CloudCheckNumberStart})
            WHERE (SELECT last_value FROM albetro.check_number_sequence) < {CloudCheckNumberStart}
            """,
            cancellationToken);
        // The replication store takes the raw Npgsql connection, so it is opened explicitly and
        // closed again afterwards.
        await db.Database.OpenConnectionAsync(cancellationToken);
        await ReplicationStore.AdvanceCheckNumberAsync(
            (NpgsqlConnection)db.Database.GetDbConnection(), true, cancellationToken);
        await db.Database.CloseConnectionAsync();
    }

    private static async Task SeedAsync(
        Data.AlbetroDbContext db,
        CloudServerOptions options,
        Microsoft.AspNetCore.Identity.IPasswordHasher<Domain.AppUser> hasher,
        CancellationToken cancellationToken)
    {
        db.Businesses.Add(new Business
        {
            Id = options.LocalBusinessId,
            Name = options.BusinessName,
            Profile = options.Profile,
            TimeZone = options.TimeZone
        });
        // Saved before the starter rows so the business row exists when they are added.
        await db.SaveChangesAsync(cancellationToken);

        // A business born in the cloud also gets the starter rows, with an
        // unknown admin password, and its sync state is reset.
        if (options.BornInCloud)
        {
            // The admin gets a hash of UnknownPassword, so no one can sign in with it until the
            // password is reset.
            BusinessStarterRows.Add(db, options.LocalBusinessId, admin =>
                hasher.HashPassword(admin, BusinessStarterRows.UnknownPassword()));
            await db.SaveChangesAsync(cancellationToken);
            // This update has no WHERE clause, so every sync_state row is reset.
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE albetro.sync_state SET \"Enabled\" = false, \"Phase\" = 'Ready', \"LastError\" = NULL",
                cancellationToken);
        }
    }

}

// Refuses to start when a hosted service of the program that is not allowed
// on a cloud image is registered.
public static class CloudServerGuard
{
    /// <summary>
    /// A new worker that should run on a cloud image must be added here, or start-up fails.
    /// </summary>
    private static readonly IReadOnlySet<Type> Allowed = new HashSet<Type>
    {
        typeof(RelayConnectionWorker),
        typeof(NightChargeWorker),
        typeof(GuestIdentityWorker),
        typeof(MenuSyncWorker),
        typeof(ChannelSyncWorker),
        typeof(OwnerSummaryWorker),
        typeof(EDocumentRequestWorker)
    };

    public static void Check(IEnumerable<Type> hostedServices)
    {
        var unexpected = hostedServices
            .Where(type => type.Namespace?.StartsWith("Albetro.", StringComparison.Ordinal) == true)
            .Where(type => !Allowed.Contains(type))
            .Select(type => type.Name)
            .ToArray();
        if (unexpected.Length > 0)
            throw new InvalidOperationException(
                "Bulut Server'da çalışmaması gereken işçiler var: " + string.Join(", ", unexpected) + ".");
    }
}

// One sync pass at a time within this process.
public sealed class CloudSyncGate
{
    /// <summary>
    /// A single slot: holders must release it, or every later sync pass waits.
    /// </summary>
    public SemaphoreSlim Semaphore { get; } = new(1, 1);
}
