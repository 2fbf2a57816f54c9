/*
 * Integration tests for backup, restore, replication and update rules. They drive an in-process
 * API (TestApi or BackupServer), open their own Npgsql connection to the same database, and check
 * both HTTP answers and table contents. Replication tests call ReplicationStore,
 * ReplicationApplier and ReplicationExchange directly on that connection, so each step sees the
 * rows the previous one left behind. The private helpers at the end read raw rows as JSON, build
 * incoming changes from stored rows, and read the outbox, names, counts and replication phase.
 * Update tests build a coordinator over a temporary folder holding a signed manifest and a
 * package.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Albetro.BackupCrypto;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Services;

namespace Albetro.Tests;

public sealed class BackupRuleTests
{
    [Fact]
    public async Task Maintenance_waits_for_running_work_lets_none_start_and_holds_the_API_meanwhile()
    {
        // A standalone coordinator first, without the API. One operation lease is held so that the
        // maintenance request has to wait for it.
        var maintenance = new MaintenanceModeCoordinator();
        var running = await maintenance.EnterOperationAsync(CancellationToken.None);
        // Not awaited: the maintenance entry stays pending while the operation lease is held. It
        // still turns IsActive on and cancels the worker token right away, as the next two asserts
        // show.
        var entering = maintenance.EnterMaintenanceAsync(CancellationToken.None);
        Assert.True(maintenance.IsActive);
        Assert.True(maintenance.WorkerCancellationToken.IsCancellationRequested);
        Assert.False(entering.IsCompleted);
        // While maintenance is pending or held, a new operation fails immediately with
        // OperationCanceledException instead of queueing behind it.
        await Assert.ThrowsAsync<OperationCanceledException>(() => maintenance.EnterOperationAsync(CancellationToken.None));
        await running.DisposeAsync();
        // Disposing the last running operation releases the waiting maintenance entry. The
        // five-second limit keeps the test from hanging if that release never happens.
        var lease = await entering.WaitAsync(TimeSpan.FromSeconds(5));
        // Only one maintenance lease can exist at a time: a second request throws instead of
        // waiting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => maintenance.EnterMaintenanceAsync(CancellationToken.None));
        await lease.DisposeAsync();
        Assert.False(maintenance.IsActive);
        Assert.False(maintenance.WorkerCancellationToken.IsCancellationRequested);
        // After the lease is disposed, operations are accepted again. This line fails if the
        // coordinator did not reset.
        await (await maintenance.EnterOperationAsync(CancellationToken.None)).DisposeAsync();

        // Second half: the coordinator registered in the running API gates HTTP requests the same
        // way.
        await using var api = await TestApi.StartAsync();
        var server = api.Services.GetRequiredService<MaintenanceModeCoordinator>();
        await using (await server.EnterMaintenanceAsync(CancellationToken.None))
        {
            using var call = await api.Client.GetAsync(api.B("/service-areas"));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, call.StatusCode);
            Assert.Contains("maintenance", await call.Content.ReadAsStringAsync());
            // Readiness reports 503 during maintenance while liveness stays 200. The process is
            // alive but must not take traffic.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await api.Client.GetAsync("/health/ready")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.Client.GetAsync("/health/live")).StatusCode);
        }
        Assert.Equal(HttpStatusCode.OK, (await api.Client.GetAsync(api.B("/service-areas"))).StatusCode);
    }

    [Fact]
    public async Task A_restore_is_for_the_owner_only_and_refuses_a_foreign_name_a_missing_or_a_changed_file()
    {
        // The first backup is taken by the default owner session, whose name the refusal cases
        // below reuse.
        await using var api = await BackupServer.StartAsync(new TestCentral());
        var backup = await api.PostAsync<JsonElement>(api.B("/backups"), null);
        var name = backup.GetProperty("name").GetString()!;

        // A name with a path prefix is refused with 409 before any file lookup. A well-formed but
        // absent name gets 404.
        foreach (var (backupName, status, text) in new[]
                 {
                     ("../" + name, HttpStatusCode.Conflict, "Geçersiz yedek adı."),
                     ("Albetro_Yok.albetro", HttpStatusCode.NotFound, "Yedek dosyası bulunamadı."),
                 })
        {
            var refused = await api.SendAsync(HttpMethod.Post, api.B("/backups/restore"), new { backupName, confirmation = "GERİ YÜKLE" });
            Assert.Equal(status, refused.Status);
            Assert.Contains(text, refused.Text);
        }

        // Appending one byte to the stored backup makes it differ from what was recorded at
        // creation, so restoring it now answers 409.
        await File.AppendAllTextAsync(Path.Combine(api.BackupDirectory, name), "x");
        var changed = await api.SendAsync(HttpMethod.Post, api.B("/backups/restore"), new { backupName = name, confirmation = "GERİ YÜKLE" });
        Assert.Equal(HttpStatusCode.Conflict, changed.Status);
        Assert.Contains("bozulmuş", changed.Text);

        // A manager may take and list backups but not restore one; a cashier may not even list them.
        var manager = await api.PostAsync<JsonElement>(api.B("/users"), new { displayName = "Mehmet Müdür", role = "Manager", pin = "2468" });
        var cashier = await api.PostAsync<JsonElement>(api.B("/users"), new { displayName = "Can Kasiyer", role = "Cashier", pin = "1357" });
        await SignInAsync(api, manager.GetProperty("id").GetGuid(), "2468");
        // The manager's own backup call must succeed (PostAsync is expected to fail on an error
        // status). Only restore is limited to the owner.
        await api.PostAsync<JsonElement>(api.B("/backups"), null);
        var notOwner = await api.SendAsync(HttpMethod.Post, api.B("/backups/restore"), new { backupName = name, confirmation = "GERİ YÜKLE" });
        Assert.Equal(HttpStatusCode.Forbidden, notOwner.Status);
        Assert.Contains("yalnızca işletme sahibi", notOwner.Text);
        await SignInAsync(api, cashier.GetProperty("id").GetGuid(), "1357");
        // The cashier is refused even the GET listing.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.SendAsync(HttpMethod.Get, api.B("/backups"))).Status);
    }

    /// <summary>
    /// Switches the shared client to another user by logging in with a user id and PIN and
    /// installing the returned bearer token.
    /// </summary>
    private static async Task SignInAsync(BackupServer api, Guid userId, string pin)
    {
        // Clears the previous user's token first, so the login request itself goes out without any
        // earlier session attached.
        api.Client.DefaultRequestHeaders.Authorization = null;
        var session = await api.PostAsync<JsonElement>(api.B("/auth/login"), new { userId, pin });
        api.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.GetProperty("token").GetString());
    }

    [Theory]
    [InlineData("swapped chunks")]
    [InlineData("changed header")]
    [InlineData("bytes appended")]
    [InlineData("last chunk dropped")]
    public async Task An_envelope_whose_chunks_or_header_were_tampered_with_is_refused(string tampering)
    {
        // Each case works in its own temporary folder, which the finally block deletes even when
        // an assert fails.
        var folder = Directory.CreateTempSubdirectory("albetro-envelope-").FullName;
        try
        {
            var original = Path.Combine(folder, "original.albetro");
            // 3000 random bytes with a chunk size of 1000 give three full chunks, so swapping,
            // dropping and appending each hit a chunk boundary.
            await File.WriteAllBytesAsync(original, RandomNumberGenerator.GetBytes(3000));
            var sealedPath = Path.Combine(folder, "backup.vrybak");
            await BackupEnvelope.EncryptWithLicenseAsync(original, sealedPath, BackupServer.LicenseKey, CancellationToken.None, chunkSizeBytes: 1000);
            var bytes = await File.ReadAllBytesAsync(sealedPath);
            // The envelope stores the header length as a big-endian int at byte 8, and the header
            // ends 12 bytes plus that length from the start. Example: a stored length of 200 puts
            // the first chunk at offset 212.
            var headerEnd = 12 + System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(8));
            // The test treats each sealed chunk as a 4-byte prefix, 1000 data bytes and 16
            // trailing bytes, which is 1020 bytes. The slices below cut exactly on these
            // boundaries.
            const int chunk = 4 + 1000 + 16;
            // Swapped: chunk two before chunk one. Changed header: the lowest bit of the byte
            // three before the header end is flipped. Appended: four zero bytes after the last
            // chunk. Default: the third chunk is cut off.
            byte[] tampered = tampering switch
            {
                "swapped chunks" => [.. bytes[..headerEnd], .. bytes[(headerEnd + chunk)..(headerEnd + 2 * chunk)], .. bytes[headerEnd..(headerEnd + chunk)],
                    .. bytes[(headerEnd + 2 * chunk)..]],
                "changed header" => [.. bytes[..headerEnd].Select((b, i) => i == headerEnd - 3 ? (byte)(b ^ 0x01) : b), .. bytes[headerEnd..]],
                "bytes appended" => [.. bytes, 0, 0, 0, 0],
                _ => bytes[..(headerEnd + 2 * chunk)],
            };
            await File.WriteAllBytesAsync(sealedPath, tampered);
            var restored = Path.Combine(folder, "restored.albetro");
            await Assert.ThrowsAnyAsync<CryptographicException>(() =>
                BackupEnvelope.DecryptWithLicenseAsync(sealedPath, restored, BackupServer.LicenseKey, CancellationToken.None));
            // Decryption must leave no partial output when it fails, not even the chunks that
            // checked out before the bad one.
            Assert.False(File.Exists(restored));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task Writes_are_captured_only_while_replication_is_on_and_never_while_applying_what_came_in()
    {
        await using var api = await TestApi.StartAsync();
        await using var connection = new NpgsqlConnection(api.DatabaseConnectionString);
        await connection.OpenAsync();
        // With replication off, an API write leaves the outbox empty.
        await AddAreaAsync(api, "Kapalıyken");
        Assert.Empty(await OutboxAsync(connection));

        // Turns capture on in the Ready phase. Later writes are recorded in sync_outbox.
        await ReplicationStore.SetStateAsync(connection, true, "Ready", CancellationToken.None);
        var area = await AddAreaAsync(api, "Açıkken");
        var captured = Assert.Single(await OutboxAsync(connection), x => x.Table == "service_areas");
        // An insert made through the API is captured with op "U". The outbox does not tell insert
        // from update.
        Assert.Equal(("service_areas", area, "U"), (captured.Table, captured.Id, captured.Op));
        Assert.Equal("Açıkken", captured.Data!.Value.GetProperty("Name").GetString());

        // A raw SQL delete outside the API is captured too. It is recorded as op "D" with no row
        // data.
        await Execute(connection, $"DELETE FROM albetro.service_areas WHERE \"Id\" = '{area}'");
        var deleted = (await OutboxAsync(connection))[^1];
        Assert.Equal(("D", null), (deleted.Op, deleted.Data));
        // Acknowledging every listed sequence number empties the outbox, so later checks start
        // from nothing.
        await ReplicationStore.AckAsync(connection, (await OutboxAsync(connection)).Select(x => x.Seq).ToArray(), CancellationToken.None);

        // The area is created through the API, which captures it. Its stored row is then renamed
        // as if it came from another server. The following ack clears that capture so only the
        // apply can add to the outbox.
        var incoming = await RowAsync(connection, "service_areas", await AddAreaAsync(api, "Uzaktan"), row => row["Name"] = "Uzaktan gelen");
        await ReplicationStore.AckAsync(connection, (await OutboxAsync(connection)).Select(x => x.Seq).ToArray(), CancellationToken.None);
        var result = await api.Services.GetRequiredService<ReplicationApplier>().ApplyAsync(connection, [incoming], CancellationToken.None);
        Assert.Equal((1, 0), (result.Applied, result.Conflicts));
        // Rows written by the applier are not captured again, so an incoming change is not sent
        // back.
        Assert.Empty(await OutboxAsync(connection));

        // After a restore, capture stops and the phase becomes Restored with replication disabled.
        // The next API write is not recorded.
        await ReplicationStore.AfterRestoreAsync(connection, CancellationToken.None);
        await AddAreaAsync(api, "Geri dönüşten sonra");
        Assert.Empty(await OutboxAsync(connection));
        Assert.Equal(("Restored", false), await PhaseAsync(connection));
    }

    [Fact]
    public async Task Incoming_rows_apply_by_last_writer_stay_deleted_park_until_their_parent_comes_and_a_second_table_check_becomes_a_quick_sale()
    {
        using var leaseKey = new TestLeaseKey();
        await using var api = await BackupServer.StartAsync(new TestCentral(), leaseKey);
        await api.LinkAsync();
        await using var connection = new NpgsqlConnection(api.DatabaseConnectionString);
        await connection.OpenAsync();
        var applier = api.Services.GetRequiredService<ReplicationApplier>();
        // Local shorthand that applies changes on the test connection.
        async Task<ReplicationApplyResult> Apply(params ReplicationChange[] changes) => await applier.ApplyAsync(connection, changes, CancellationToken.None);

        var area = await api.AddAreaAsync("Salon");
        var stored = await RowAsync(connection, "service_areas", area, _ => { });
        // Later edits move UpdatedAt a minute either side of the stored value to pick the winner.
        var storedAt = stored.Data!.Value.GetProperty("UpdatedAt").GetDateTimeOffset();
        // An incoming row with an older UpdatedAt than the stored one is ignored, so the name
        // stays "Salon". The next row, one minute newer, wins.
        await Apply(await RowAsync(connection, "service_areas", area, row => { row["Name"] = "Eski"; row["UpdatedAt"] = storedAt.AddMinutes(-1); }));
        Assert.Equal("Salon", await NameAsync(connection, area));
        await Apply(await RowAsync(connection, "service_areas", area, row => { row["Name"] = "Yeni"; row["UpdatedAt"] = storedAt.AddMinutes(1); }));
        Assert.Equal("Yeni", await NameAsync(connection, area));

        var gone = await api.AddAreaAsync("Silinen");
        // The row is captured with UpdatedAt five minutes ahead before the delete arrives.
        // Applying it after the delete still leaves the row absent, so a delete is not undone by a
        // later-stamped update.
        var before = await RowAsync(connection, "service_areas", gone, row => row["UpdatedAt"] = DateTimeOffset.UtcNow.AddMinutes(5));
        await Apply(new ReplicationChange(0, "service_areas", gone, "D", null));
        await Apply(before);
        Assert.Null(await NameAsync(connection, gone));

        // A table whose area has not arrived yet waits in the conflicts and applies once the area comes.
        var newAreaId = Guid.NewGuid();
        // The existing area row is copied under a new Id. The with expression is needed because
        // RowAsync keeps the original id on the change itself.
        var newArea = await RowAsync(connection, "service_areas", area, row => { row["Id"] = newAreaId; row["Name"] = "Bahçe"; }) with { Id = newAreaId };
        var tableId = Guid.NewGuid();
        // A table row pointing at the new area, which does not exist here yet, so the applier
        // parks it in sync_conflicts.
        var table = await RowAsync(connection, "service_points", await api.AddTableAsync(area, "B1"),
            row => { row["Id"] = tableId; row["AreaId"] = newAreaId; row["Code"] = "B2"; }) with { Id = tableId };
        var waiting = await Apply(table);
        Assert.Equal((0, 1), (waiting.Applied, waiting.Conflicts));
        Assert.Equal(1L, await CountAsync(connection, "sync_conflicts"));
        // Applying the area counts two applied rows: the area itself and the parked table it
        // unblocks. The conflict row is then removed.
        Assert.Equal(2, (await Apply(newArea)).Applied);
        Assert.Equal(0L, await CountAsync(connection, "sync_conflicts"));

        // A change for a table the applier does not handle is counted as a conflict, not applied.
        var unknown = await Apply(new ReplicationChange(0, "printers", Guid.NewGuid(), "U", JsonDocument.Parse("{}").RootElement));
        Assert.Equal((0, 1), (unknown.Applied, unknown.Conflicts));

        // Two servers opened a check on the same table: the one that arrives second becomes a quick sale.
        var point = await api.AddTableAsync(area, "M1");
        // One check is opened locally on table M1. The incoming row below is a copy of it with a
        // new Id, CommandId and number on the same table.
        var open = await api.PostAsync<JsonElement>(api.B($"/service-points/{point}/open-check"), new { commandId = Guid.NewGuid() });
        var other = Guid.NewGuid();
        var second = await RowAsync(connection, "sales_checks", open.GetProperty("id").GetGuid(),
            row => { row["Id"] = other; row["CommandId"] = Guid.NewGuid(); row["Number"] = 5_000_001; });
        // The second check is still applied. It is detached from the table and turned into a quick
        // sale, with a customer name that points back to the table.
        Assert.Equal(1, (await Apply(second with { Id = other })).Applied);
        var moved = await api.GetAsync<JsonElement>(api.B($"/checks/{other}"));
        Assert.Equal("QuickSale", moved.GetProperty("channel").GetString());
        Assert.Equal(JsonValueKind.Null, moved.GetProperty("servicePointId").ValueKind);
        Assert.Equal("Masa M1 (ikinci adisyon)", moved.GetProperty("customerName").GetString());
    }

    [Fact]
    public async Task The_exchange_refuses_another_protocol_early_increments_a_one_way_merge_and_unmatched_totals()
    {
        await using var api = await TestApi.StartAsync();
        // A throwaway 32-byte base64 key file is enough for IdentitySeal. The file is deleted once
        // the seal has been loaded.
        var keyFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(keyFile, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        var seal = IdentitySeal.FromFile(keyFile);
        File.Delete(keyFile);
        await using var snapshot = new ReplicationInstallSnapshot();
        await using var connection = new NpgsqlConnection(api.DatabaseConnectionString);
        await connection.OpenAsync();
        var applier = api.Services.GetRequiredService<ReplicationApplier>();
        // Sends an exchange request with empty change lists and returns only the error code, so
        // null means accepted.
        async Task<string?> Send(int protocol, string phase, ReplicationTotals? totals = null, string? table = null) =>
            (await ReplicationExchange.HandleAsync(connection, applier, new ReplicationExchangeRequest(protocol, phase, [], [], totals, table),
                seal, snapshot, CancellationToken.None)).Response.Error;

        // Any protocol other than 1, an unknown phase, and MergeRead for this table all answer
        // protocol_mismatch. Incremental and InstallProbe answer not_ready before a snapshot has
        // loaded.
        Assert.Equal("protocol_mismatch", await Send(2, "SnapshotBegin"));
        Assert.Equal("protocol_mismatch", await Send(1, "Unknown"));
        Assert.Equal("not_ready", await Send(1, "Incremental"));
        Assert.Equal("not_ready", await Send(1, "InstallProbe"));
        Assert.Equal("protocol_mismatch", await Send(1, "MergeRead", table: "terminals"));

        // A snapshot begin on protocol 1 is accepted and leaves the store in Loading with
        // replication still off.
        Assert.Null(await Send(1, "SnapshotBegin"));
        Assert.Equal(("Loading", false), await PhaseAsync(connection));
        // Ending without totals, or with totals whose service_areas row count was changed to 3, is
        // refused with a message starting totals_mismatch. The phase stays Loading.
        Assert.StartsWith("totals_mismatch", await Send(1, "SnapshotEnd"));
        var totals = await ReplicationStore.ReadTotalsAsync(connection, CancellationToken.None);
        var wrong = new ReplicationTotals(new Dictionary<string, long>(totals.Rows) { ["service_areas"] = 3 }, totals.Sums);
        Assert.StartsWith("totals_mismatch", await Send(1, "SnapshotEnd", wrong));
        Assert.Equal(("Loading", false), await PhaseAsync(connection));
        // Totals read back from the store itself match, so the snapshot ends, the phase becomes
        // Ready and replication turns on. A second begin is then refused and Incremental is
        // accepted.
        Assert.Null(await Send(1, "SnapshotEnd", totals));
        Assert.Equal(("Ready", true), await PhaseAsync(connection));
        Assert.Equal("already_loaded", await Send(1, "SnapshotBegin"));
        Assert.Null(await Send(1, "Incremental"));
    }

    [Theory]
    [InlineData("signed", null)]
    [InlineData("unsigned", "imzasız")]
    [InlineData("other algorithm", "tanınmayan")]
    [InlineData("unknown key", "tanınmayan")]
    [InlineData("stranger's key", "doğrulanamadı")]
    [InlineData("size changed", "doğrulanamadı")]
    [InlineData("profile changed", "doğrulanamadı")]
    [InlineData("not base64", "doğrulanamadı")]
    public void An_update_release_verifies_only_with_a_trusted_key_over_its_own_fields(string release, string? refusal)
    {
        // The signature is made over the upper-case hash while verification gets the lower-case
        // one. The accepted "signed" case shows the hash is compared regardless of case.
        const string sha = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";
        // Only the "stranger's key" case signs with a different key. Every other case signs with
        // the trusted key.
        var signature = UpdateKeys.Sign(release == "stranger's key" ? UpdateKeys.Stranger : UpdateKeys.Trusted,
            "1.4.0", "Albetro-POS-Server-Patch-1.4.0.exe", sha.ToUpperInvariant(), 1000, "PosServer");
        // Each case changes exactly one input from the signed values: size, profile, algorithm,
        // key id, or the signature itself, which is missing or not base64.
        var verify = () => new UpdateSignatureVerifier().Verify("1.4.0", "Albetro-POS-Server-Patch-1.4.0.exe", sha,
            release == "size changed" ? 1001 : 1000, release == "profile changed" ? "Server" : "PosServer",
            release == "other algorithm" ? "RS256" : "ES256", release == "unknown key" ? "albetro-2026" : UpdateKeys.TrustedId,
            release switch { "unsigned" => null, "not base64" => "%%%", _ => signature });
        // A null refusal means verification must not throw. Otherwise the thrown message must
        // contain the expected text.
        if (refusal is null)
            verify();
        else
            Assert.Contains(refusal, Assert.Throws<InvalidDataException>(verify).Message);
    }

    [Theory]
    [InlineData("newer", "Available", "1.1.0 sürümü kullanılabilir.")]
    [InlineData("older", "UpToDate", "Albetro güncel.")]
    [InlineData("test channel", "UpToDate", "Albetro güncel.")]
    [InlineData("no manifest", "NotConfigured", "Yerel güncelleme kaynağı henüz yapılandırılmadı.")]
    [InlineData("schema 2", "Error", "Desteklenmeyen güncelleme manifesti: 2.")]
    [InlineData("path outside", "Error", "Patch paket yolu güvenli değil.")]
    [InlineData("other version's file", "Error", "Patch paket adı sürümle uyuşmuyor.")]
    [InlineData("terminal profile", "Error", "Patch paketi bu Albetro bilgisayar profiliyle uyuşmuyor.")]
    [InlineData("full package", "Error", "Uygulama içinden yalnızca doğrulanmış Patch paketi kurulabilir.")]
    public async Task An_update_check_offers_only_a_newer_patch_for_this_profile_and_channel(string manifest, string state, string message)
    {
        var folder = Directory.CreateTempSubdirectory("albetro-update-rule-").FullName;
        try
        {
            var source = Path.Combine(folder, "source");
            // The coordinator below runs as version 1.0.0, so 1.1.0 counts as newer and 0.9.0 as
            // older.
            var version = manifest == "older" ? "0.9.0" : "1.1.0";
            var name = manifest == "other version's file" ? "Albetro-POS-Server-Patch-1.2.0.exe" : $"Albetro-POS-Server-Patch-{version}.exe";
            var package = UpdateFiles.Package(source, name, 500);
            // A relative path that climbs out of the source folder is refused.
            if (manifest == "path outside") package = package with { Relative = "../" + name };
            var release = JsonSerializer.SerializeToNode(UpdateFiles.Release(version, manifest == "test channel" ? "Test" : "Stable", package,
                manifest == "terminal profile" ? "PosTerminal" : "PosServer", UpdateKeys.Trusted, UpdateKeys.TrustedId))!;
            // The package type is changed after signing, so only a Patch package is offered from
            // inside the app.
            if (manifest == "full package") release["packageType"] = "Full";
            // The "no manifest" case writes no manifest file at all. The "schema 2" case writes a
            // schema version the coordinator does not support.
            if (manifest != "no manifest") UpdateFiles.Manifest(source, release, schemaVersion: manifest == "schema 2" ? 2 : 1);

            var status = await Coordinator(folder).CheckAsync(CancellationToken.None);
            Assert.Equal((state, message), (status.State, status.Message));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task A_package_that_differs_from_its_signed_manifest_is_not_prepared()
    {
        var folder = Directory.CreateTempSubdirectory("albetro-update-rule-").FullName;
        try
        {
            var source = Path.Combine(folder, "source");
            var package = UpdateFiles.Package(source, "Albetro-POS-Server-Patch-1.1.0.exe", 500);
            UpdateFiles.Manifest(source, UpdateFiles.Release("1.1.0", "Stable", package, "PosServer", UpdateKeys.Trusted, UpdateKeys.TrustedId));
            var coordinator = Coordinator(folder);
            // The first check succeeds, so the failures below come from the package bytes only,
            // not from the manifest.
            Assert.Equal("Available", (await coordinator.CheckAsync(CancellationToken.None)).State);

            // Same size, different bytes: preparation fails on the SHA-256 comparison. With 501
            // bytes it fails on the size instead.
            await File.WriteAllBytesAsync(package.Path, RandomNumberGenerator.GetBytes(500));
            Assert.Contains("SHA-256", (await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.PrepareAsync(CancellationToken.None))).Message);
            await File.WriteAllBytesAsync(package.Path, RandomNumberGenerator.GetBytes(501));
            Assert.Contains("boyutu", (await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.PrepareAsync(CancellationToken.None))).Message);
            // Neither failed preparation leaves a file in the packages folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "data", "packages")));
            // With nothing prepared, starting the installer throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.StartInstallerAsync(Environment.ProcessId, CancellationToken.None));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Builds an UpdateCoordinator over a folder laid out as data/ for its working files and
    /// source/manifest.json for the manifest. It runs as version 1.0.0 with a plain
    /// HttpClientFactory and the real signature verifier.
    /// </summary>
    private static UpdateCoordinator Coordinator(string folder)
    {
        _ = UpdateKeys.Trusted;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Update:DataDirectory"] = Path.Combine(folder, "data"), ["Update:ManifestSource"] = Path.Combine(folder, "source", "manifest.json"),
            ["Update:CurrentVersion"] = "1.0.0",
        }).Build();
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        return new UpdateCoordinator(configuration, http, NullLogger<UpdateCoordinator>.Instance, new UpdateSignatureVerifier());
    }

    /// <summary>
    /// Creates a service area through the API with a fresh commandId and returns the new row's id.
    /// </summary>
    private static async Task<Guid> AddAreaAsync(TestApi api, string name) =>
        (await api.PostAsync<JsonElement>(api.B("/service-areas"), new { commandId = Guid.NewGuid(), name })).GetProperty("id").GetGuid();

    /// <summary>
    /// The captured rows, read directly: a batch holds only rows older than every running transaction of the
    /// cluster, and other tests run transactions of their own meanwhile.
    /// </summary>
    private static async Task<IReadOnlyList<ReplicationChange>> OutboxAsync(NpgsqlConnection connection)
    {
        // Data is read as text so it can be parsed into a JsonElement. A NULL becomes a null Data
        // value, which is what delete entries carry.
        await using var command = new NpgsqlCommand("SELECT \"Seq\", \"TableName\", \"RowId\", \"Op\", \"Data\"::text FROM albetro.sync_outbox ORDER BY \"Seq\"", connection);
        await using var reader = await command.ExecuteReaderAsync();
        var changes = new List<ReplicationChange>();
        while (await reader.ReadAsync())
            changes.Add(new ReplicationChange(reader.GetInt64(0), reader.GetString(1), reader.GetGuid(2), reader.GetString(3),
                reader.IsDBNull(4) ? null : JsonDocument.Parse(reader.GetString(4)).RootElement.Clone()));
        return changes;
    }

    /// <summary>A stored row as replication sends it, changed by <paramref name="change"/>.</summary>
    private static async Task<ReplicationChange> RowAsync(NpgsqlConnection connection, string table, Guid id, Action<JsonObject> change)
    {
        // to_jsonb keeps the column names as JSON keys, such as "Name" and "UpdatedAt", which
        // callers edit by name. The table name is put into the SQL text, and only the id is a
        // parameter.
        await using var command = new NpgsqlCommand($"SELECT to_jsonb(row)::text FROM albetro.\"{table}\" AS row WHERE \"Id\" = @id", connection);
        command.Parameters.AddWithValue("id", id);
        var row = JsonNode.Parse((string)(await command.ExecuteScalarAsync())!)!.AsObject();
        change(row);
        // Sequence 0 and op "U" mark an incoming upsert. The change carries the id given here, so
        // callers that change "Id" in the JSON also set it with a with expression.
        return new ReplicationChange(0, table, id, "U", JsonSerializer.SerializeToElement(row));
    }

    private static async Task<string?> NameAsync(NpgsqlConnection connection, Guid area)
    {
        await using var command = new NpgsqlCommand("SELECT \"Name\" FROM albetro.service_areas WHERE \"Id\" = @id", connection);
        command.Parameters.AddWithValue("id", area);
        // Returns null when the row is absent, which lets the delete test check that a row stays
        // gone.
        return await command.ExecuteScalarAsync() as string;
    }

    private static async Task<long> CountAsync(NpgsqlConnection connection, string table)
    {
        await using var command = new NpgsqlCommand($"SELECT count(*) FROM albetro.{table}", connection);
        // count(*) returns a bigint, so the result is unboxed as long.
        return (long)(await command.ExecuteScalarAsync())!;
    }

    private static async Task<(string Phase, bool Enabled)> PhaseAsync(NpgsqlConnection connection)
    {
        // Reduces the stored replication state to its phase and enabled flag, so asserts can
        // compare one tuple.
        var state = await ReplicationStore.ReadStateAsync(connection, CancellationToken.None);
        return (state.Phase, state.Enabled);
    }

    private static async Task Execute(NpgsqlConnection connection, string sql)
    {
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}
