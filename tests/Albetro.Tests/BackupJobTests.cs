/*
 * Starts the real server on its own database and drives its backup, restore, cloud backup, cloud
 * install, replication and update jobs over HTTP, checking results through the API and the
 * database. TestCentral answers every call the server's central HttpClient makes: it stores
 * uploaded backups and relays replication exchanges into a second, cloud-mode server started with
 * StartCloudAsync. TestCredentials keeps credentials and licence keys in memory, and UpdateKeys
 * and UpdateFiles write signed manifests and packages into temporary folders. A cloud copy takes
 * the on-site server's business id and registers itself on the shared TestCentral, so it is
 * started after the on-site server.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using Albetro.BackupCrypto;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.Tests;

public sealed class BackupJobTests
{
    [Fact]
    public async Task J32_Two_backups_are_listed_one_is_restored_in_maintenance_and_the_worker_makes_one()
    {
        // Each test builds its own TestCentral, so uploaded backups and cloud settings never leak
        // between tests.
        await using var api = await BackupServer.StartAsync(new TestCentral());
        await api.AddAreaAsync("Bahçe");
        var first = await api.PostAsync<JsonElement>(api.B("/backups"), null);
        await api.AddAreaAsync("Salon");
        var second = await api.PostAsync<JsonElement>(api.B("/backups"), null);

        var listed = await api.GetAsync<JsonElement[]>(api.B("/backups"));
        // The listing shows the newer backup first: the second, then the first.
        Assert.Equal([second.GetProperty("name").GetString()!, first.GetProperty("name").GetString()!],
            listed.Select(x => x.GetProperty("name").GetString()!).ToArray());

        // The phrase lacks the dotted İ and the Ü, so it is refused with 400, and the message
        // quotes the exact phrase the API wants.
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.B("/backups/restore"),
            new { backupName = first.GetProperty("name").GetString(), confirmation = "GERI YUKLE" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("GERİ YÜKLE", text);

        // Readiness is watched while the restore runs: the API is in maintenance meanwhile.
        using var watching = new CancellationTokenSource();
        // Polls readiness every 10 ms until cancelled and collects each status seen; a 503 among
        // them shows that the restore put the API into maintenance.
        var watcher = Task.Run(async () =>
        {
            var seen = new HashSet<HttpStatusCode>();
            while (!watching.IsCancellationRequested)
            {
                using var ready = await api.Client.GetAsync("/health/ready");
                seen.Add(ready.StatusCode);
                await Task.Delay(10);
            }
            return seen;
        });
        var restored = await api.PostAsync<JsonElement>(api.B("/backups/restore"),
            new { backupName = first.GetProperty("name").GetString(), confirmation = "GERİ YÜKLE" });
        // Cancelled only after the restore has answered, so the watcher has covered the whole
        // restore.
        await watching.CancelAsync();
        Assert.Contains(HttpStatusCode.ServiceUnavailable, await watcher);
        // The restore first takes a safety backup whose name starts with Albetro_BeforeRestore_.
        Assert.StartsWith("Albetro_BeforeRestore_", restored.GetProperty("safetyBackupName").GetString());
        // The first backup was taken before "Salon" was added, so after restoring it only "Bahçe"
        // remains.
        Assert.Equal(["Bahçe"], await api.AreaNamesAsync());

        // The automatic worker, on its own folder, takes a backup once its first delay has passed.
        var folder = Path.Combine(api.Folder, "auto");
        // The worker gets its own folder, so its listing holds only what it makes, and a 1-second
        // first delay so the test waits only briefly.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Backup:Directory"] = folder, ["Backup:InitialDelaySeconds"] = "1",
        }).Build();
        // Built by hand on the same database, scope factory and maintenance coordinator as the
        // running API, but reading the configuration above.
        var backups = new PostgresBackupService(api.DatabaseConnectionString, configuration,
            api.Services.GetRequiredService<IServiceScopeFactory>(), api.Services.GetRequiredService<MaintenanceModeCoordinator>());
        using var worker = new AutomaticBackupWorker(backups, api.Services.GetRequiredService<MaintenanceModeCoordinator>(), configuration,
            NullLogger<AutomaticBackupWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        // Waits up to 100 rounds of 100 ms, about 10 seconds, until the worker's folder lists a
        // backup.
        for (var i = 0; i < 100 && (await backups.ListAsync(CancellationToken.None)).Count == 0; i++)
            await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);
        // Exactly one backup must exist after the worker stops, named with the Albetro_Auto_
        // prefix.
        Assert.StartsWith("Albetro_Auto_", Assert.Single(await backups.ListAsync(CancellationToken.None)).Name);
    }

    [Fact]
    public async Task J33_The_latest_backup_goes_to_the_cloud_sealed_and_comes_back_to_the_original()
    {
        var central = new TestCentral();
        await using var api = await BackupServer.StartAsync(central);
        // Stores the licence key with the link; the upload seals the backup under it and the test
        // later opens the download with the same key.
        await api.LinkAsync(licenseKey: BackupServer.LicenseKey);
        await api.AddAreaAsync("Bahçe");
        var local = await api.PostAsync<JsonElement>(api.B("/backups"), null);

        // TestCentral marks the upload Verified only when the bytes match the registered size and
        // SHA-256.
        var uploaded = await api.PostAsync<JsonElement>(api.B("/cloud-backups/upload-latest"), null);
        Assert.Equal("Verified", uploaded.GetProperty("state").GetString());
        Assert.Equal(local.GetProperty("name").GetString(), uploaded.GetProperty("sourceBackupName").GetString());
        // A remaining backlog of 0 means no other local backup still waits for upload.
        Assert.Equal(0, uploaded.GetProperty("backlog").GetProperty("remaining").GetInt32());

        var listed = Assert.Single(await api.GetAsync<JsonElement[]>(api.B("/cloud-backups")));
        var backupId = listed.GetProperty("backupId").GetGuid();
        Assert.Equal(uploaded.GetProperty("backupId").GetGuid(), backupId);
        // The central holds the envelope, never the plain backup.
        var original = await File.ReadAllBytesAsync(Path.Combine(api.BackupDirectory, local.GetProperty("name").GetString()!));
        Assert.NotEqual(original, central.Content(backupId));
        // The hash the central lists is taken over the sealed bytes it holds, not over the
        // original backup.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(central.Content(backupId))), listed.GetProperty("sha256").GetString());

        var downloaded = await api.PostAsync<JsonElement>(api.B($"/cloud-backups/{backupId}/download"), null);
        var opened = Path.Combine(api.Folder, "opened.albetro");
        // Opens the downloaded envelope outside the server with the licence key alone.
        var info = await BackupEnvelope.DecryptWithLicenseAsync(downloaded.GetProperty("filePath").GetString()!, opened, BackupServer.LicenseKey, CancellationToken.None);
        Assert.Equal(original, await File.ReadAllBytesAsync(opened));
        // The hash in the envelope equals the hash the local backup reported, tying the cloud copy
        // to that exact file.
        Assert.Equal(local.GetProperty("sha256").GetString(), info.OriginalSha256);
    }

    [Fact]
    public async Task J34_A_box_in_set_up_restores_from_the_cloud_and_from_a_local_file_and_refuses_once_set_up()
    {
        var central = new TestCentral();
        await using var api = await BackupServer.StartAsync(central);
        await api.LinkAsync(licenseKey: BackupServer.LicenseKey);
        await api.AddAreaAsync("Bahçe");
        // Only "Bahçe" exists when this backup is taken and uploaded, so the cloud holds that
        // state alone.
        await api.PostAsync<JsonElement>(api.B("/backups"), null);
        var uploaded = await api.PostAsync<JsonElement>(api.B("/cloud-backups/upload-latest"), null);
        await api.AddAreaAsync("Salon");
        var local = await api.PostAsync<JsonElement>(api.B("/backups"), null);
        var file = Path.Combine(api.Folder, "elde.albetro");
        // This local copy holds "Bahçe" and "Salon"; "Teras", added next, is in neither backup, so
        // each restore is recognised by the areas left.
        File.Copy(Path.Combine(api.BackupDirectory, local.GetProperty("name").GetString()!), file);
        await api.AddAreaAsync("Teras");

        // Set-up is not finished yet, so the onboarding routes are open and offer the one uploaded
        // backup.
        var offered = Assert.Single(await api.GetAsync<JsonElement[]>("/api/v1/onboarding/cloud-backups"));
        Assert.Equal(uploaded.GetProperty("backupId").GetGuid(), offered.GetProperty("backupId").GetGuid());
        await api.PostAsync<JsonElement>("/api/v1/onboarding/cloud-restore", new { backupId = offered.GetProperty("backupId").GetGuid() });
        // The cloud restore removes "Salon" and "Teras".
        Assert.Equal(["Bahçe"], await api.AreaNamesAsync());

        var restored = await api.PostAsync<JsonElement>("/api/v1/onboarding/local-restore", new { filePath = file });
        Assert.Equal("Yerel yedekten geri yükleme tamamlandı.", restored.GetProperty("message").GetString());
        Assert.Equal(["Bahçe", "Salon"], await api.AreaNamesAsync());

        // Once set-up is marked finished, each of the four onboarding routes must answer 409 with
        // "zaten yapılandırılmış" and leave the data as it was.
        await api.SetUpAsync();
        foreach (var (method, path, body) in new (HttpMethod, string, object?)[]
                 {
                     (HttpMethod.Get, "/api/v1/onboarding/cloud-backups", null),
                     (HttpMethod.Post, "/api/v1/onboarding/cloud-restore", new { backupId = offered.GetProperty("backupId").GetGuid() }),
                     (HttpMethod.Post, "/api/v1/onboarding/local-restore", new { filePath = file }),
                     (HttpMethod.Post, "/api/v1/onboarding/cloud-install", null),
                 })
        {
            var (status, text) = await api.SendAsync(method, path, body);
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("zaten yapılandırılmış", text);
        }
        Assert.Equal(["Bahçe", "Salon"], await api.AreaNamesAsync());
    }

    [Fact]
    public async Task J34_A_box_in_set_up_installs_the_business_live_from_its_cloud_server()
    {
        // Origin is reported by TestCentral's replication status; here the cloud copy counts as
        // the source of the business's data.
        var central = new TestCentral { Origin = "Central" };
        await using var box = await BackupServer.StartAsync(central);
        await using var cloud = await BackupServer.StartCloudAsync(central, box.BusinessId, "Central");
        // "Teras" is written straight into the cloud copy's database; the box must end with
        // exactly this list after the install.
        await cloud.WithDbAsync(async db =>
        {
            db.ServiceAreas.Add(new ServiceArea { BusinessId = box.BusinessId, Name = "Teras", SortOrder = 1 });
            await db.SaveChangesAsync();
        });
        await box.LinkAsync();

        // While PeerOnline is false TestCentral answers exchanges with 503, and the probe must
        // report the install as unavailable with a reason containing "ulaşılamadı".
        central.PeerOnline = false;
        var offline = await box.GetAsync<JsonElement>("/api/v1/onboarding/cloud-install");
        Assert.False(offline.GetProperty("available").GetBoolean());
        Assert.Contains("ulaşılamadı", offline.GetProperty("reason").GetString());
        central.PeerOnline = true;
        var probe = await box.GetAsync<JsonElement>("/api/v1/onboarding/cloud-install");
        Assert.True(probe.GetProperty("available").GetBoolean(), probe.ToString());
        Assert.True(probe.GetProperty("required").GetBoolean());
        // Starting answers 202 Accepted; the install then runs on its own and is followed through
        // the same probe route.
        using (var started = await box.Client.PostAsync("/api/v1/onboarding/cloud-install", null))
            Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var state = probe;
        // Polls up to 200 times at 100 ms, about 20 seconds, while the state is Idle or Running.
        for (var i = 0; i < 200 && state.GetProperty("state").GetString() is "Idle" or "Running"; i++)
        {
            await Task.Delay(100);
            state = await box.GetAsync<JsonElement>("/api/v1/onboarding/cloud-install");
        }
        Assert.Equal("Done", state.GetProperty("state").GetString());
        Assert.True(state.GetProperty("rows").GetInt64() > 0);
        Assert.Equal(["Teras"], await box.WithDbAsync(db => db.ServiceAreas.Select(x => x.Name).ToListAsync()));
        // After the install the box's replication must be Ready and enabled.
        Assert.Equal(("Ready", true), await box.SyncStateAsync());
    }

    [Fact]
    public async Task J37_An_on_site_server_and_its_cloud_copy_exchange_checks_and_the_cloud_becomes_active_when_told()
    {
        // Both servers get the same lease key, so each accepts the lease the test signs for it.
        using var leaseKey = new TestLeaseKey();
        var central = new TestCentral();
        await using var site = await BackupServer.StartAsync(central, leaseKey);
        await site.LinkAsync();
        // Started with origin "Server", so the on-site server is the source whose snapshot goes up
        // first.
        await using var cloud = await BackupServer.StartCloudAsync(central, site.BusinessId, "Server", leaseKey);

        var area = await site.AddAreaAsync("Salon");
        var table1 = await site.AddTableAsync(area, "M1");
        var table2 = await site.AddTableAsync(area, "M2");
        var siteCheck = await site.PostAsync<JsonElement>(site.B($"/service-points/{table1}/open-check"), new { commandId = Guid.NewGuid() });

        // The first round sends the whole snapshot up, then changes flow both ways.
        await site.ReplicateUntilAsync(async () => await cloud.WithDbAsync(db => db.Checks.AnyAsync(x => x.Id == siteCheck.GetProperty("id").GetGuid())));
        Assert.Equal(("Ready", true), await cloud.SyncStateAsync());
        var upThere = await cloud.WithDbAsync(db => db.Checks.SingleAsync(x => x.Id == siteCheck.GetProperty("id").GetGuid()));
        Assert.Equal(table1, upThere.ServicePointId);

        // The owner signs in on the cloud copy (the user came with the snapshot) and opens a check there.
        var owner = await site.WithDbAsync(db => db.Users.SingleAsync(x => !x.IsSystemAdmin));
        var session = await cloud.PostAsync<JsonElement>(cloud.B("/auth/login"), new { userId = owner.Id, pin = "1234" });
        // The bearer token stays on the cloud client's default headers, so every later call to the
        // cloud copy is signed in.
        cloud.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.GetProperty("token").GetString());
        var cloudCheck = await cloud.PostAsync<JsonElement>(cloud.B($"/service-points/{table2}/open-check"), new { commandId = Guid.NewGuid() });
        await site.ReplicateUntilAsync(async () => await site.WithDbAsync(db => db.Checks.AnyAsync(x => x.Id == cloudCheck.GetProperty("id").GetGuid())));
        var downHere = await site.GetAsync<JsonElement>(site.B($"/checks/{cloudCheck.GetProperty("id").GetGuid()}"));
        // The test expects checks opened on the cloud copy to be numbered from 5,000,000 upwards.
        Assert.True(downHere.GetProperty("number").GetInt64() >= 5_000_000, downHere.ToString());

        // Told by the central, the on-site server stands down and the cloud copy runs the jobs.
        Assert.True(await site.RunsCloudJobsAsync());
        // TestCentral now attaches "Active" as X-Albetro-Cloud-Mode to each exchange response,
        // which the on-site server reads on its next round.
        central.Mode = "Active";
        await site.ReplicateUntilAsync(async () => !await site.RunsCloudJobsAsync());
        // The cloud copy is not told by the exchange, so it keeps standing by until its
        // CloudModeState is set directly.
        Assert.False(await cloud.RunsCloudJobsAsync());
        cloud.Services.GetRequiredService<CloudModeState>().Set(true);
        Assert.True(await cloud.RunsCloudJobsAsync());
    }

    [Fact]
    public async Task J41_Updates_are_checked_prepared_snoozed_and_terminal_packages_are_served_from_the_cache()
    {
        var updates = Directory.CreateTempSubdirectory("albetro-updates-").FullName;
        try
        {
            var source = Path.Combine(updates, "source");
            // The manifest source and the terminal base URL are plain folders, and the server
            // starts at version 1.0.0.
            await using var api = await BackupServer.StartAsync(new TestCentral(), settings:
            [
                ("Update:ManifestSource", Path.Combine(source, "manifest.json")), ("Update:CurrentVersion", "1.0.0"),
                ("Update:TerminalBaseUrl", Path.Combine(updates, "terminal-source")),
            ]);
            var status = await api.GetAsync<JsonElement>(api.B("/updates/status"));
            Assert.Equal("1.0.0", status.GetProperty("currentVersion").GetString());
            var saved = await api.PutAsync<JsonElement>(api.B("/updates/preferences"), new { automaticChecksEnabled = false, channel = "Test" });
            Assert.Equal("Test", saved.GetProperty("channel").GetString());
            Assert.False(saved.GetProperty("automaticChecksEnabled").GetBoolean());
            // "Test" is accepted as a channel, while "Beta" is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.SendAsync(HttpMethod.Put, api.B("/updates/preferences"), new { automaticChecksEnabled = true, channel = "Beta" })).Status);

            // A release signed with a key this server does not know is refused at check and at prepare.
            var package = UpdateFiles.Package(source, "Albetro-POS-Server-Patch-1.1.0.exe", 4000);
            // Signed with UpdateKeys.Stranger under a key id the verifier does not hold.
            UpdateFiles.Manifest(source, UpdateFiles.Release("1.1.0", "Test", package, "PosServer", UpdateKeys.Stranger, "albetro-unknown"));
            var refused = await api.PostAsync<JsonElement>(api.B("/updates/check"), null);
            Assert.Equal("Error", refused.GetProperty("state").GetString());
            Assert.Contains("tanınmayan", refused.GetProperty("message").GetString());
            // Preparing after a refused check answers 409 with the same reason.
            var (status409, text) = await api.SendAsync(HttpMethod.Post, api.B("/updates/prepare"));
            Assert.Equal(HttpStatusCode.Conflict, status409);
            Assert.Contains("tanınmayan", text);

            // The same release, now signed with the trusted key, replaces the manifest, so the
            // next check finds it Available.
            UpdateFiles.Manifest(source, UpdateFiles.Release("1.1.0", "Test", package, "PosServer", UpdateKeys.Trusted, UpdateKeys.TrustedId));
            var available = await api.PostAsync<JsonElement>(api.B("/updates/check"), null);
            Assert.Equal("Available", available.GetProperty("state").GetString());
            Assert.Equal("1.1.0", available.GetProperty("release").GetProperty("version").GetString());
            var snoozed = await api.PostAsync<JsonElement>(api.B("/updates/remind-later"), new { version = "1.1.0" });
            // Remind-later pushes the reminder more than two days ahead.
            Assert.True(snoozed.GetProperty("reminderSnoozedUntil").GetDateTimeOffset() > DateTimeOffset.UtcNow.AddDays(2));
            var prepared = await api.PostAsync<JsonElement>(api.B("/updates/prepare"), null);
            Assert.Equal("ReadyToInstall", prepared.GetProperty("state").GetString());
            // Preparing copies the package byte for byte into the packages folder under the update
            // directory.
            Assert.Equal(await File.ReadAllBytesAsync(package.Path), await File.ReadAllBytesAsync(Path.Combine(api.UpdateDirectory, "packages", package.Name)));

            // Terminal packages: fetched once, then served from the server's cache with the source gone.
            var terminalSource = Path.Combine(updates, "terminal-source", "posterminalpatch");
            var terminalPackage = UpdateFiles.Package(Path.Combine(terminalSource, "1.2.0"), "Albetro-POS-Terminal-Patch-1.2.0.exe", 3000);
            // The manifest names the package by the relative path "1.2.0/<name>", and the
            // signature covers that relative path.
            UpdateFiles.Manifest(terminalSource, UpdateFiles.Release("1.2.0", "Stable", terminalPackage with { Relative = "1.2.0/" + terminalPackage.Name },
                "PosTerminal", UpdateKeys.Trusted, UpdateKeys.TrustedId), "update-manifest.json");
            // Every later request of this client carries a terminal id, as a terminal's own
            // requests would.
            api.Client.DefaultRequestHeaders.Add("X-Albetro-Terminal-Id", Guid.NewGuid().ToString());
            var manifestPath = api.B("/terminal-updates/posterminalpatch/update-manifest.json");
            var packagePath = api.B("/terminal-updates/posterminalpatch/packages/1.2.0/Albetro-POS-Terminal-Patch-1.2.0.exe");
            var manifest = await api.Client.GetStringAsync(manifestPath);
            var bytes = await api.Client.GetByteArrayAsync(packagePath);
            // With the source gone, the second reads can only come from the server's cache.
            Directory.Delete(terminalSource, recursive: true);
            Assert.Equal(manifest, await api.Client.GetStringAsync(manifestPath));
            Assert.Equal(bytes, await api.Client.GetByteArrayAsync(packagePath));
            // The cached package sits under terminal/posterminalpatch/1.2.0 in the update
            // directory.
            Assert.Equal(await File.ReadAllBytesAsync(Path.Combine(api.UpdateDirectory, "terminal", "posterminalpatch", "1.2.0", terminalPackage.Name)), bytes);
        }
        finally
        {
            // Runs even when an assertion fails; the server has already been disposed, since its
            // await using ends inside the try.
            Directory.Delete(updates, recursive: true);
        }
    }
}

/// <summary>
/// The real server on its own database for the backup, replication and update jobs, with the outside
/// parts replaced in the test's own service collection: the central cloud API (<see cref="TestCentral"/>),
/// the DPAPI credential store (in memory) and, when a lease key is given, the licence signature check,
/// which then trusts only leases the test signs with that key. Backups and updates live in a temporary folder.
/// </summary>
internal sealed class BackupServer : TestApi
{
    /// <summary>
    /// Linked by J33 and J34 and used by the test itself to open downloaded envelopes.
    /// </summary>
    public const string LicenseKey = "VRY-TEST-AAAA-BBBB-CCCC-DDDD";
    /// <summary>One identity key for every cloud copy of the test process, so the cached sealed model always matches.</summary>
    private static readonly string IdentityKey = Convert.ToBase64String(SHA256.HashData("albetro-backup-tests"u8));

    private readonly TestCentral _central;
    private readonly TestLeaseKey? _leaseKey;

    /// <summary>
    /// Private: instances come only from StartCoreAsync, which has already started the server and
    /// created its folder.
    /// </summary>
    private BackupServer(TestDatabase database, WebApplicationFactory<Program> server, TestCentral central, TestLeaseKey? leaseKey, string folder,
        TestCredentials credentials) : base(database, server)
    {
        Credentials = credentials;
        _central = central;
        _leaseKey = leaseKey;
        Folder = folder;
    }

    /// <summary>
    /// Temporary root of this server; backups and updates live under it, matching the settings
    /// given at start.
    /// </summary>
    public string Folder { get; }
    public string BackupDirectory => Path.Combine(Folder, "backups");
    public string UpdateDirectory => Path.Combine(Folder, "updates");
    public TestCredentials Credentials { get; }
    public TestServer Server => Factory.Server;

    /// <summary>An on-site server with a Restaurant business and its owner signed in (PIN 1234).</summary>
    public static async Task<BackupServer> StartAsync(TestCentral central, TestLeaseKey? leaseKey = null, params (string Key, string Value)[] settings)
    {
        // onSite makes the server use the in-memory TestCredentials, which LinkAsync fills.
        var server = await StartCoreAsync(central, leaseKey, onSite: true, settings);
        await server.CreateBusinessAsync("Deneme Lokanta", "Restaurant");
        return server;
    }

    /// <summary>
    /// The business's cloud copy: Deployment:Mode=Cloud with the Cloud:* settings on its own database; the
    /// central's replication exchange reaches it (see <see cref="TestCentral"/>).
    /// </summary>
    public static async Task<BackupServer> StartCloudAsync(TestCentral central, Guid businessId, string origin, TestLeaseKey? leaseKey = null)
    {
        var folder = Directory.CreateTempSubdirectory("albetro-cloud-").FullName;
        // The cloud copy reads its credential and identity key from these files, which the Cloud:*
        // settings below point at.
        await File.WriteAllTextAsync(Path.Combine(folder, "credential"), "bulut-kimligi");
        await File.WriteAllTextAsync(Path.Combine(folder, "identity.key"), IdentityKey);
        var server = await StartCoreAsync(central, leaseKey, onSite: false,
        [
            ("Deployment:Mode", "Cloud"), ("Cloud:LocalBusinessId", businessId.ToString()),
            ("Cloud:CentralBusinessId", central.CentralBusinessId.ToString()), ("Cloud:BusinessCode", "ALBETRO01"),
            ("Cloud:BusinessName", "Deneme Lokanta"), ("Cloud:ServerCredentialFile", Path.Combine(folder, "credential")),
            ("Cloud:IdentityKeyFile", Path.Combine(folder, "identity.key")), ("Cloud:Origin", origin), ("Cloud:BusinessProfile", "Restaurant"),
            ("NightCharges:WorkerEnabled", "false"), ("GuestIdentity:WorkerEnabled", "false"), ("Cloud:OwnerSummaryWorkerEnabled", "false"),
            ("Cloud:MenuSyncWorkerEnabled", "false"), ("Cloud:ChannelSyncWorkerEnabled", "false"), ("Cloud:EDocumentWorkerEnabled", "false"),
        ]);
        server.BusinessId = businessId;
        // Reading Server makes the factory build and start the host now, before TestCentral can
        // relay exchanges to it.
        _ = server.Server;
        // Registers the cloud copy on TestCentral, so status reports replication enabled and
        // exchanges reach this server.
        central.Cloud = server;
        central.ReplicationBusinessId = businessId;
        if (leaseKey is not null) await server.SignLeaseAsync();
        return server;
    }

    private static async Task<BackupServer> StartCoreAsync(TestCentral central, TestLeaseKey? leaseKey, bool onSite, (string Key, string Value)[] settings)
    {
        var folder = Directory.CreateTempSubdirectory("albetro-backup-").FullName;
        var credentials = new TestCredentials();
        var (database, factory) = await StartServerAsync(services =>
        {
            // The central client's primary handler is the TestCentral instance, so every central
            // call stays inside the test process.
            services.AddHttpClient<ICentralApiClient, CentralApiClient>().ConfigurePrimaryHttpMessageHandler(() => central);
            // Only the on-site server gets TestCredentials; the cloud copy keeps its own store and
            // reads its credential from the file.
            if (onSite) services.Replace(ServiceDescriptor.Singleton<ITerminalCredentialStore>(credentials));
            // With a lease key the server's lease verifier is replaced, so it accepts leases
            // signed by that key.
            if (leaseKey is not null) services.Replace(ServiceDescriptor.Singleton(leaseKey.Verifier));
        },
        [
            ("Backup:Directory", Path.Combine(folder, "backups")), ("Update:DataDirectory", Path.Combine(folder, "updates")),
            ("Cloud:BaseUrl", "http://central.test"), .. settings,
        ]);
        return new BackupServer(database, factory, central, leaseKey, folder, credentials);
    }

    /// <summary>
    /// What pairing leaves on this server: an enabled cloud link and the terminal credential, and, where
    /// activation would have stored it, the licence key; with a lease key, an active lease signed by the test.
    /// </summary>
    public async Task LinkAsync(string? licenseKey = null)
    {
        await WithDbAsync(async db =>
        {
            db.CloudConnections.Add(new CloudConnection
            {
                BusinessId = BusinessId, CentralBusinessId = _central.CentralBusinessId, CentralTerminalId = Guid.NewGuid(),
                BusinessCode = "ALBETRO01", TerminalCode = "KASA-1", DisplayName = "Ana Kasa", PairedAt = DateTimeOffset.UtcNow, IsEnabled = true,
            });
            await db.SaveChangesAsync();
        });
        // The credential must equal TestCentral.Credential, or every central call is answered 401.
        await Credentials.SaveAsync(BusinessId, _central.Credential, CancellationToken.None);
        if (licenseKey is not null) await Credentials.SaveLicenseKeyAsync(BusinessId, licenseKey, CancellationToken.None);
        // With a lease key each linked server also gets a signed, active lease row.
        if (_leaseKey is not null) await SignLeaseAsync();
    }

    private async Task SignLeaseAsync()
    {
        await WithDbAsync(async db =>
        {
            db.LicenseLeases.Add(_leaseKey!.Lease(BusinessId, _central.CentralBusinessId));
            await db.SaveChangesAsync();
        });
    }

    /// <summary>
    /// Rounds of this on-site server's replication worker until <paramref name="done"/> holds: a change travels
    /// once every transaction older than it has ended, in any database of the cluster (other tests run too).
    /// </summary>
    public async Task ReplicateUntilAsync(Func<Task<bool>> done)
    {
        // Up to 50 rounds, each a replication pass of at most one second followed by a 200 ms
        // pause; on failure the stored last replication error becomes the message.
        for (var round = 0; round < 50; round++)
        {
            // Each round resolves the client from a new scope, so it works on a new database
            // context.
            using (var scope = Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<ReplicationClient>().RunOnceAsync(TimeSpan.FromSeconds(1), CancellationToken.None);
            if (await done()) return;
            await Task.Delay(200);
        }
        Assert.Fail("Eşitleme bitmedi: " + await WithDbAsync(async db =>
        {
            // ReadStateAsync works on the raw Npgsql connection, which EF Core does not open on
            // its own, so it is opened first.
            await db.Database.OpenConnectionAsync();
            return (await ReplicationStore.ReadStateAsync((Npgsql.NpgsqlConnection)db.Database.GetDbConnection(), CancellationToken.None)).LastError;
        }));
    }

    public async Task<(string Phase, bool Enabled)> SyncStateAsync() => await WithDbAsync(async db =>
    {
        await db.Database.OpenConnectionAsync();
        var state = await ReplicationStore.ReadStateAsync((Npgsql.NpgsqlConnection)db.Database.GetDbConnection(), CancellationToken.None);
        return (state.Phase, state.Enabled);
    });

    /// <summary>
    /// CloudJobGate decides through the given context whether this server runs the cloud jobs.
    /// </summary>
    public async Task<bool> RunsCloudJobsAsync() =>
        await WithDbAsync(db => Services.GetRequiredService<CloudJobGate>().RunsHereAsync(db, CancellationToken.None));

    public async Task<T> WithDbAsync<T>(Func<AlbetroDbContext, Task<T>> work)
    {
        // A new scope per call gives a new context, so no tracked entities carry over between
        // calls.
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>());
    }

    /// <summary>
    /// Wraps work without a result by returning 0 through the generic overload.
    /// </summary>
    public async Task WithDbAsync(Func<AlbetroDbContext, Task> work) => await WithDbAsync(async db => { await work(db); return 0; });

    public async Task<Guid> AddAreaAsync(string name) =>
        (await PostAsync<JsonElement>(B("/service-areas"), new { commandId = Guid.NewGuid(), name })).GetProperty("id").GetGuid();

    public async Task<Guid> AddTableAsync(Guid areaId, string code) =>
        (await PostAsync<JsonElement>(B("/service-points"), new { commandId = Guid.NewGuid(), areaId, code, name = "Masa " + code })).GetProperty("id").GetGuid();

    public async Task<string[]> AreaNamesAsync() =>
        (await GetAsync<JsonElement[]>(B("/service-areas"))).Select(x => x.GetProperty("name").GetString()!).ToArray();

    /// <summary>Marks the set-up as finished, as the set-up wizard's last step does.</summary>
    public async Task SetUpAsync() => await WithDbAsync(async db =>
    {
        // Adds the business's settings row if there is none, then stamps the set-up as completed.
        var settings = await db.BusinessSettings.SingleOrDefaultAsync(x => x.BusinessId == BusinessId);
        if (settings is null) db.BusinessSettings.Add(settings = new BusinessSettings { BusinessId = BusinessId });
        settings.SetupCompletedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync();
    });

    public override async ValueTask DisposeAsync()
    {
        // The base is disposed first, so the server has stopped before its folder is deleted.
        await base.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>The Windows DPAPI credential store of the server PC, in memory.</summary>
internal sealed class TestCredentials : ITerminalCredentialStore
{
    /// <summary>
    /// Keys are prefixed by kind and hold the ids, so terminal, remote, licence and recovery values
    /// of different businesses never share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _values = new();

    private Task Save(string key, string value) { _values[key] = value; return Task.CompletedTask; }
    private Task<string?> Read(string key) => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);
    private Task Delete(string key) { _values.TryRemove(key, out _); return Task.CompletedTask; }

    public Task SaveAsync(Guid businessId, string credential, CancellationToken cancellationToken) => Save($"terminal-{businessId}", credential);
    public Task<string?> ReadAsync(Guid businessId, CancellationToken cancellationToken) => Read($"terminal-{businessId}");
    public Task DeleteAsync(Guid businessId, CancellationToken cancellationToken) => Delete($"terminal-{businessId}");
    public Task SaveRemoteAsync(Guid businessId, Guid terminalId, string credential, CancellationToken cancellationToken) => Save($"remote-{businessId}-{terminalId}", credential);
    public Task<string?> ReadRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken) => Read($"remote-{businessId}-{terminalId}");
    public Task DeleteRemoteAsync(Guid businessId, Guid terminalId, CancellationToken cancellationToken) => Delete($"remote-{businessId}-{terminalId}");
    public Task SaveLicenseKeyAsync(Guid businessId, string licenseKey, CancellationToken cancellationToken) => Save($"license-{businessId}", licenseKey);
    public Task<string?> ReadLicenseKeyAsync(Guid businessId, CancellationToken cancellationToken) => Read($"license-{businessId}");
    /// <summary>
    /// Returns the first licence key found for any business, or null when there is none; with
    /// several stored, which one comes back is not fixed.
    /// </summary>
    public Task<string?> ReadAnyPreservedLicenseKeyAsync(CancellationToken cancellationToken) =>
        Task.FromResult<string?>(_values.FirstOrDefault(x => x.Key.StartsWith("license-", StringComparison.Ordinal)).Value);
    public Task SaveRecoveryCodeAsync(Guid businessId, string recoveryCode, CancellationToken cancellationToken) => Save($"recovery-{businessId}", recoveryCode);
    public Task<string?> ReadRecoveryCodeAsync(Guid businessId, CancellationToken cancellationToken) => Read($"recovery-{businessId}");
}

/// <summary>
/// The central cloud API, in the test: it keeps uploaded backups (Verified once the bytes match the
/// registered size and SHA-256) and passes replication exchanges on to the business's cloud copy the way
/// the relay delivers them there, answering with the cloud mode it is told.
/// </summary>
internal sealed class TestCentral : HttpMessageHandler
{
    /// <summary>
    /// Uploaded backups by id; kept for the life of this TestCentral instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, StoredBackup> _backups = new();

    public string Credential { get; } = "kasa-kimligi";
    public Guid CentralBusinessId { get; } = Guid.NewGuid();
    public BackupServer? Cloud { get; set; }
    public Guid? ReplicationBusinessId { get; set; }
    /// <summary>
    /// Reported by the status route and attached to each exchange response; J37 switches it to
    /// "Active".
    /// </summary>
    public string Mode { get; set; } = "Standby";
    public string? Origin { get; set; }
    public bool PeerOnline { get; set; } = true;

    /// <summary>
    /// Bytes stay null until the content upload has matched the registration.
    /// </summary>
    public byte[] Content(Guid backupId) => _backups[backupId].Bytes!;

    private sealed record StoredBackup(Guid BackupId, string OriginalFileName, long SizeBytes, string Sha256, DateTimeOffset CapturedAt,
        DateTimeOffset ReceivedAt, byte[]? Bytes = null, DateTimeOffset? VerifiedAt = null);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Every call must carry Credential as the Authorization parameter; the answer otherwise is
        // 401 terminal_authentication_failed.
        if (request.Headers.Authorization?.Parameter != Credential)
            return Json(HttpStatusCode.Unauthorized, new { error = "terminal_authentication_failed", message = "Terminal anahtarı tanınmadı." });
        // The path is split into segments so the switch can match method and route together.
        var path = request.RequestUri!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        switch (request.Method.Method, path)
        {
            case ("GET", ["api", "v1", "replication", "status"]):
                // Replication counts as enabled only once a cloud copy has registered.
                return Json(HttpStatusCode.OK, new { enabled = Cloud is not null, mode = Mode, localBusinessId = ReplicationBusinessId, origin = Origin });
            case ("POST", ["api", "v1", "replication", "exchange"]):
                return await ExchangeAsync(await request.Content!.ReadAsByteArrayAsync(cancellationToken), cancellationToken);
            case ("POST", ["api", "v1", "backups", "registrations"]):
            {
                var body = await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken);
                var backup = new StoredBackup(body.GetProperty("backupId").GetGuid(), body.GetProperty("originalFileName").GetString()!,
                    body.GetProperty("sizeBytes").GetInt64(), body.GetProperty("sha256").GetString()!,
                    body.GetProperty("capturedAt").GetDateTimeOffset(), DateTimeOffset.UtcNow);
                // Registering an existing id keeps the first record; duplicate is true only when
                // that record is already verified.
                var held = _backups.GetOrAdd(backup.BackupId, backup);
                return Json(HttpStatusCode.OK, new
                {
                    backupId = held.BackupId, storageKey = "backups/" + held.BackupId, state = held.VerifiedAt is null ? "Registered" : "Verified",
                    expiresAt = held.ReceivedAt.AddDays(30), duplicate = held.VerifiedAt is not null,
                });
            }
            case ("PUT", ["api", "v1", "backups", var id, "content"]) when _backups.TryGetValue(Guid.Parse(id), out var backup):
            {
                var bytes = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
                // Both the size and the SHA-256 must match the registration; otherwise the answer
                // is 422 and the backup stays Registered.
                if (bytes.Length != backup.SizeBytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != backup.Sha256)
                    return Json(HttpStatusCode.UnprocessableEntity, new { error = "backup_integrity_failed", message = "Yüklenen yedek kayıttaki boyut ve özetle uyuşmuyor." });
                // Replaces the record with one holding the bytes and the verification time.
                _backups[backup.BackupId] = backup = backup with { Bytes = bytes, VerifiedAt = DateTimeOffset.UtcNow };
                return Json(HttpStatusCode.OK, new { backupId = backup.BackupId, state = "Verified", verifiedAt = backup.VerifiedAt, duplicate = false });
            }
            case ("GET", ["api", "v1", "backups"]):
                // Newest capture first; each expires 30 days after it was received.
                return Json(HttpStatusCode.OK, _backups.Values.OrderByDescending(x => x.CapturedAt).Select(x => new
                {
                    backupId = x.BackupId, terminalId = Guid.Empty, terminalCode = "KASA-1", originalFileName = x.OriginalFileName,
                    sizeBytes = x.SizeBytes, sha256 = x.Sha256, state = x.VerifiedAt is null ? "Registered" : "Verified", capturedAt = x.CapturedAt,
                    receivedAt = x.ReceivedAt, verifiedAt = x.VerifiedAt, expiresAt = x.ReceivedAt.AddDays(30),
                }));
            // Content is served only once verified; an unverified or unknown id falls through to
            // the 404 below.
            case ("GET", ["api", "v1", "backups", var id, "content"]) when _backups.TryGetValue(Guid.Parse(id), out var backup) && backup.Bytes is not null:
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(backup.Bytes) };
            default:
                return Json(HttpStatusCode.NotFound, new { error = "not_found", message = "Bulunamadı." });
        }
    }

    /// <summary>
    /// The relay hands a replication exchange to the cloud copy's own endpoint, marked as replication
    /// (which the relay listener does for a request carrying its gate token and the replication header).
    /// </summary>
    private async Task<HttpResponseMessage> ExchangeAsync(byte[] body, CancellationToken cancellationToken)
    {
        // With no cloud copy registered or PeerOnline false, the exchange answers 503
        // replication_peer_offline.
        if (Cloud is null || !PeerOnline) return Json(HttpStatusCode.ServiceUnavailable, new { error = "replication_peer_offline", message = "Bulut sunucusu bağlı değil." });
        // The handler comes from the cloud copy's TestServer, so the request goes straight into
        // that server's pipeline with the relay flag set on its context.
        using var relay = new HttpClient(Cloud.Server.CreateHandler(http => http.Items["Albetro.RelayReplication"] = true))
        {
            BaseAddress = Cloud.Server.BaseAddress,
        };
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // The body goes on unchanged to the business id the cloud copy registered.
        var response = await relay.PostAsync($"/api/v1/businesses/{ReplicationBusinessId}/replication/exchange", content, cancellationToken);
        // Attaches the current Mode to the cloud copy's answer, so the on-site server learns it
        // from the reply.
        response.Headers.Add("X-Albetro-Cloud-Mode", Mode);
        return response;
    }

    /// <summary>
    /// Web defaults write the anonymous objects with camel-case property names.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = JsonContent.Create(body, options: new JsonSerializerOptions(JsonSerializerDefaults.Web)) };
}

/// <summary>
/// Update signing keys of the test: the server's verifier carries no maker's key, so the test adds its own
/// key to the verifier's trusted keys of this test process (once, before any of its tests verifies).
/// </summary>
internal static class UpdateKeys
{
    /// <summary>
    /// Key id under which the trusted public key is registered and which trusted releases name.
    /// </summary>
    public const string TrustedId = "backup-test-update";

    /// <summary>
    /// All static initializers run in the type initializer, so touching any member of UpdateKeys
    /// registers the trusted key first.
    /// </summary>
    public static ECDsa Trusted { get; } = Trust(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    private static ECDsa Trust(ECDsa key)
    {
        // Reads the verifier's private static TrustedKeys dictionary by reflection and adds the
        // key id with the public key as base64 SubjectPublicKeyInfo.
        var keys = (Dictionary<string, string>)typeof(UpdateSignatureVerifier)
            .GetField("TrustedKeys", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        keys[TrustedId] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        return key;
    }

    /// <summary>
    /// Never registered, so releases signed with it are refused.
    /// </summary>
    public static ECDsa Stranger { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The signature over what <see cref="UpdateSignatureVerifier"/> checks: version, package, sha256, size and profile lines.</summary>
    public static string Sign(ECDsa key, string version, string package, string sha256, long size, string profile) =>
        Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes($"{version}\n{package}\n{sha256.ToLowerInvariant()}\n{size}\n{profile}\n"),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
}

/// <summary>Update sources in a folder: packages of random bytes and schema 1 manifests.</summary>
internal static class UpdateFiles
{
    /// <summary>
    /// Relative is the path written into the manifest; it starts equal to Name.
    /// </summary>
    public sealed record PackageFile(string Path, string Name, string Relative, string Sha256, long Size);

    /// <summary>
    /// Writes a package of random bytes and returns its path, name, lower-case hex SHA-256 and
    /// size.
    /// </summary>
    public static PackageFile Package(string folder, string name, int size)
    {
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, name);
        var bytes = RandomNumberGenerator.GetBytes(size);
        File.WriteAllBytes(path, bytes);
        return new PackageFile(path, name, name, Convert.ToHexStringLower(SHA256.HashData(bytes)), size);
    }

    /// <summary>
    /// The signature covers Relative, so a release pointing into a subfolder has to be built with
    /// that relative path.
    /// </summary>
    public static object Release(string version, string channel, PackageFile package, string profile, ECDsa key, string keyId) => new
    {
        version, channel, package = package.Relative, sha256 = package.Sha256, sizeBytes = package.Size, releaseNotes = "Düzeltmeler",
        publishedAt = DateTimeOffset.UtcNow, packageType = "Patch", targetProfile = profile,
        signature = new { algorithm = "ES256", keyId, value = UpdateKeys.Sign(key, version, package.Relative, package.Sha256, package.Size, profile) },
    };

    /// <summary>
    /// Rewrites the whole file with one release, so a second call replaces the earlier release.
    /// </summary>
    public static void Manifest(string folder, object release, string name = "manifest.json", int schemaVersion = 1)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(System.IO.Path.Combine(folder, name), JsonSerializer.Serialize(new { schemaVersion, releases = new[] { release } }));
    }
}
