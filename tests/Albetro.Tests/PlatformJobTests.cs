/*
 * Drives the platform and access endpoints of the local API end to end over HTTP, with each test
 * starting the real Program through PlatformHost on a database of its own. PlatformHost answers
 * every outgoing cloud call with FakeCentral, keeps credentials in a temporary folder, and
 * installs RemoteAddressFilter so a request can carry a LAN address in a header. Requests without
 * that header are treated as coming from this machine. CreateBusinessAsync must run before B is
 * used, because B builds business paths from the BusinessId it sets, and most owner steps need the
 * token it returns. The maintenance test skips HTTP: it runs the server's DLL as a child process
 * and reads the schema directly through Npgsql.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.Tests;

/// <summary>
/// The platform and access jobs (J1–J9, J42) through the real Program: start and health, the
/// maintenance verbs, activation and business creation, terminal activation, staff sign-in, users
/// and role permissions, the audit trail, settings and the licence status.
/// </summary>
public sealed class PlatformJobTests
{
    /// <summary>
    /// Remote address given to requests that should look like another device on the local network;
    /// routes limited to this machine answer Forbidden or Unauthorized for it.
    /// </summary>
    private const string Lan = "192.168.1.40";

    [Fact]
    public async Task J1_J3_the_console_start_answers_health_system_info_and_tls()
    {
        // TLS is switched on with port 6181 so the tls answer below can be checked against that
        // exact port.
        await using var host = await PlatformHost.StartAsync(("Security:LocalApiTlsEnabled", "true"), ("Security:LocalApiTlsPort", "6181"));
        // The owner token returned here is needed for the heartbeat and the device and sync lists
        // further down.
        var owner = await host.CreateBusinessAsync();

        // The root answers with a redirect; the client is built with AllowAutoRedirect off, so the
        // redirect status itself is seen instead of being followed.
        Assert.Equal(HttpStatusCode.Redirect, (await host.SendAsync(null, HttpMethod.Get, "/")).Status);
        // Liveness and readiness are separate: live only says the process answers, ready also
        // needs the database, as the end of this test shows.
        Assert.Equal("ok", (await host.OkAsync(null, HttpMethod.Get, "/health/live")).GetProperty("status").GetString());
        Assert.Equal("ready", (await host.OkAsync(null, HttpMethod.Get, "/health/ready")).GetProperty("status").GetString());
        // Without a remote address the request counts as local, so system info answers with no
        // device token; the same call from the LAN is refused below.
        var info = await host.OkAsync(null, HttpMethod.Get, "/api/v1/system/info");
        Assert.True(info.GetProperty("databaseConnected").GetBoolean());
        Assert.Equal("Albetro.LocalApi", info.GetProperty("product").GetString());
        // The fingerprint is the one of the certificate the server keeps in its credential folder.
        var tls = await host.OkAsync(null, HttpMethod.Get, "/api/v1/system/tls", remote: Lan);
        // The certificate is loaded with a null password, and its SHA-256 hash as
        // GetCertHashString gives it in hex must equal the fingerprint string the endpoint
        // reports.
        using (var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                   Path.Combine(host.SecretDirectory, "local-api.pfx"), null))
            Assert.Equal(certificate.GetCertHashString(HashAlgorithmName.SHA256), tls.GetProperty("localApiTlsFingerprint").GetString());
        // The port comes back as the number set in the start-up settings above.
        Assert.Equal(6181, tls.GetProperty("localApiTlsPort").GetInt32());
        // System info is for activated devices only.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(null, HttpMethod.Get, "/api/v1/system/info", remote: Lan)).Status);

        // The heartbeat records the owner session's device with the mode, kind and web app sent
        // here, which the device list then reports.
        await host.OkAsync(owner, HttpMethod.Post, host.B("/auth/heartbeat"), new { deviceMode = "Terminal", deviceKind = "Web", webApp = "Waiter" });
        // Exactly one device is expected, since only the owner's session has sent a heartbeat on
        // this fresh server.
        var device = Assert.Single((await host.OkAsync(owner, HttpMethod.Get, host.B("/health/devices"))).EnumerateArray());
        Assert.Equal("Terminal", device.GetProperty("deviceMode").GetString());
        Assert.Equal("Waiter", device.GetProperty("webApp").GetString());
        Assert.True(device.GetProperty("isOnline").GetBoolean());
        // No replication has been set up on this server, so the phase is None and sync is not
        // enabled.
        var sync = await host.OkAsync(owner, HttpMethod.Get, host.B("/health/sync"));
        Assert.Equal("None", sync.GetProperty("phase").GetString());
        Assert.False(sync.GetProperty("enabled").GetBoolean());

        // With the database gone the server is alive but not ready.
        var missing = new TestDatabase();
        // This TestDatabase is never initialised, unlike the one in J2, and migration at start-up
        // is turned off, so the server starts with no database to reach.
        await using var down = missing.StartServer(("Database:AutoMigrate", "false"));
        // A plain client on the second server, with no PlatformHost and so no remote-address
        // header.
        using var client = down.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/health/live")).StatusCode);
        var ready = await client.GetAsync("/health/ready");
        // Readiness fails with 503 while liveness still answers 200.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, ready.StatusCode);
        // The body carries a not_ready marker, checked here as text because the test does not
        // parse it.
        Assert.Contains("not_ready", await ready.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task J2_the_maintenance_verbs_build_the_schema_once_and_reset_replication_after_a_restore()
    {
        // The database is made by hand rather than through PlatformHost, because the verbs run in
        // a separate process that only gets a connection string.
        var database = new TestDatabase();
        // InitializeAsync creates the empty database; with no using, the finally block below has
        // to drop it.
        await database.InitializeAsync();
        try
        {
            // The first run builds the whole schema on an empty database.
            await RunVerbAsync(database, "database-migrate");
            // The snapshot taken here is compared after a second run, so any column, index,
            // trigger or migration entry that changes shows up as a difference.
            var schema = await SchemaAsync(database);
            Assert.Contains("albetro.sync_outbox", schema);
            await using (var db = Context(database))
            {
                // No migration is left to apply, and the model has no changes missing from the
                // last migration.
                Assert.Empty(await db.Database.GetPendingMigrationsAsync());
                Assert.False(db.Database.HasPendingModelChanges());
            }

            // A second run finds nothing to do and changes nothing.
            await RunVerbAsync(database, "database-migrate");
            // Equality also covers the list of applied migrations, so a migration recorded twice
            // would fail here as well.
            Assert.Equal(schema, await SchemaAsync(database));

            // Seeds the replication state as if a replica had been running: sync enabled in phase
            // Ready and one row in each of the four sync tables. pg_current_xact_id supplies the
            // current transaction id for TxId.
            await ExecuteAsync(database, """
                UPDATE albetro.sync_state SET "Enabled" = true, "Phase" = 'Ready';
                INSERT INTO albetro.sync_outbox ("TableName", "RowId", "Op", "TxId") VALUES ('products', gen_random_uuid(), 'I', pg_current_xact_id());
                INSERT INTO albetro.sync_conflicts ("TableName", "RowId", "Op", "Error") VALUES ('products', gen_random_uuid(), 'U', 'çakışma');
                INSERT INTO albetro.sync_kitchen_queue ("OrderId") VALUES (gen_random_uuid());
                INSERT INTO albetro.sync_tombstones ("TableName", "RowId") VALUES ('products', gen_random_uuid());
                """);
            // The after-restore verb runs on the seeded state just as the start would run it.
            await RunVerbAsync(database, "database-after-restore");
            // Expected result: sync disabled, phase Restored, the outbox, conflicts and kitchen
            // queue emptied, and the single tombstone kept. concat_ws joins the six values with
            // spaces, and the boolean cast to text gives "false".
            Assert.Equal("false Restored 0 0 0 1", await ScalarAsync(database, """
                SELECT concat_ws(' ', s."Enabled"::text, s."Phase",
                    (SELECT count(*) FROM albetro.sync_outbox), (SELECT count(*) FROM albetro.sync_conflicts),
                    (SELECT count(*) FROM albetro.sync_kitchen_queue), (SELECT count(*) FROM albetro.sync_tombstones))
                FROM albetro.sync_state s
                """));
        }
        finally
        {
            // The database is dropped even when a verb fails its assertion or times out.
            await database.DisposeAsync();
        }
    }

    [Fact]
    public async Task J4_activation_is_refused_by_the_central_and_businesses_are_made_only_from_this_machine()
    {
        // Default settings: no TLS, and FakeCentral has no lease set.
        await using var host = await PlatformHost.StartAsync();

        // A fresh installation has nothing to resume.
        Assert.False((await host.OkAsync(null, HttpMethod.Get, "/api/v1/activation/resume-available")).GetProperty("available").GetBoolean());
        // A key that is too short is refused with 400.
        var malformed = await host.SendAsync(null, HttpMethod.Post, "/api/v1/activation", new { licenseKey = "VRY-1234" });
        Assert.Equal(HttpStatusCode.BadRequest, malformed.Status);
        // A well-formed lowercase key gets through to the cloud call. FakeCentral refuses business
        // activation with 403, and the server turns that into 502 with its own error text.
        var refused = await host.SendAsync(null, HttpMethod.Post, "/api/v1/activation", new { licenseKey = "vry-ab12-cd34-ef56-gh78-ij90" });
        Assert.Equal(HttpStatusCode.BadGateway, refused.Status);
        Assert.Equal("Albetro bulut işlemi tamamlanamadı.", refused.Body.GetProperty("error").GetString());
        // Confirms the refusal came from the cloud call, which FakeCentral logs as method and
        // path.
        Assert.Contains("POST /api/v1/businesses/activate", host.Central.Calls);
        // The same key from a LAN address is refused outright, before any business exists.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(null, HttpMethod.Post, "/api/v1/activation",
            new { licenseKey = "VRY-AB12-CD34-EF56-GH78-IJ90" }, remote: Lan)).Status);

        // The name has spaces around it; the created business comes back trimmed. The commandId is
        // what makes the repeat below idempotent.
        var request = new { commandId = Guid.NewGuid(), name = " Deneme Kafe ", profile = "Restaurant" };
        // Creating a business from the LAN is forbidden.
        var fromLan = await host.SendAsync(null, HttpMethod.Post, "/api/v1/businesses", request, remote: Lan);
        Assert.Equal(HttpStatusCode.Forbidden, fromLan.Status);
        // The first call answers 201 Created.
        var created = await host.SendAsync(null, HttpMethod.Post, "/api/v1/businesses", request);
        Assert.Equal(HttpStatusCode.Created, created.Status);
        Assert.Equal("Deneme Kafe", created.Body.GetProperty("name").GetString());
        // The same command again gives the same business.
        var replayed = await host.OkAsync(null, HttpMethod.Post, "/api/v1/businesses", request);
        Assert.Equal(created.Body.GetProperty("id").GetGuid(), replayed.GetProperty("id").GetGuid());
        // An empty name is refused with 400; a timeZone field is also sent in this request.
        var invalid = await host.SendAsync(null, HttpMethod.Post, "/api/v1/businesses", new { commandId = Guid.NewGuid(), name = "", profile = "Restaurant", timeZone = "Europe/Berlin" });
        Assert.Equal(HttpStatusCode.BadRequest, invalid.Status);
        // Only one business exists: neither the replay nor the invalid request added another.
        Assert.Single((await host.OkAsync(null, HttpMethod.Get, "/api/v1/businesses")).EnumerateArray());
        // Once a business exists the installation can no longer be activated.
        Assert.Equal(HttpStatusCode.Conflict, (await host.SendAsync(null, HttpMethod.Post, "/api/v1/activation",
            new { licenseKey = "VRY-AB12-CD34-EF56-GH78-IJ90" })).Status);
    }

    [Fact]
    public async Task J5_a_second_device_activates_with_a_manager_pin_and_its_headers_pass_the_device_policy()
    {
        // Pairing below is needed for the terminal registration call to the cloud, which the end
        // of the test checks.
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        await host.PairAsync(owner);
        // The manager's PIN 4567 is the one that can authorise a new terminal; 9999 belongs to no
        // user.
        await host.AddUserAsync(owner, "Ali Müdür", "Manager", "4567");
        var terminalId = Guid.NewGuid();
        var activation = new { businessId = host.BusinessId, terminalId, terminalName = "Teras Kasa", authorizerPin = "9999" };

        // Terminal activation is called from the LAN, as a second device would call it.
        var wrong = await host.SendAsync(null, HttpMethod.Post, "/api/v1/terminal-activation", activation, remote: Lan);
        // A PIN that matches no authoriser gives 403 with a machine-readable errorCode beside the
        // message.
        Assert.Equal(HttpStatusCode.Forbidden, wrong.Status);
        Assert.Equal("authorizer_pin_rejected", wrong.Body.GetProperty("errorCode").GetString());
        // A with expression on the anonymous type copies the request and changes only the PIN.
        var activated = await host.OkAsync(null, HttpMethod.Post, "/api/v1/terminal-activation", activation with { authorizerPin = "4567" }, remote: Lan);
        Assert.True(activated.GetProperty("isActivated").GetBoolean());
        // POS-1 comes from FakeCentral's registration counter, which starts at zero, and this is
        // the first registration call.
        Assert.Equal("POS-1", activated.GetProperty("terminalCode").GetString());
        // The terminal id and device token together identify the activated device on later LAN
        // requests.
        var device = new Dictionary<string, string>
        {
            ["X-Albetro-Terminal-Id"] = terminalId.ToString(),
            ["X-Albetro-Terminal-Token"] = activated.GetProperty("deviceToken").GetString()!,
        };

        // Without the device headers, a LAN request to system info is still refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(null, HttpMethod.Get, "/api/v1/system/info", remote: Lan)).Status);
        Assert.True((await host.OkAsync(null, HttpMethod.Get, "/api/v1/system/info", remote: Lan, headers: device)).GetProperty("databaseConnected").GetBoolean());
        // Keeps the real terminal id but replaces the token with 43 'x' characters, which must not
        // authenticate.
        var forged = new Dictionary<string, string>(device) { ["X-Albetro-Terminal-Token"] = new string('x', 43) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(null, HttpMethod.Get, "/api/v1/system/info", remote: Lan, headers: forged)).Status);
        // The status route accepts the device headers and reports the terminal as Active.
        var status = await host.OkAsync(null, HttpMethod.Get, "/api/v1/terminal-activation/status", remote: Lan, headers: device);
        Assert.Equal("Active", status.GetProperty("state").GetString());
        // Staff sign-in from the new device starts by listing the business's login users with the
        // device headers.
        var users = await host.OkAsync(null, HttpMethod.Get, host.B("/auth/login-users"), remote: Lan, headers: device);
        var manager = users.EnumerateArray().Single(x => x.GetProperty("displayName").GetString() == "Ali Müdür").GetProperty("id").GetGuid();
        // The manager signs in on the activated terminal, giving the same terminal id and name as
        // at activation.
        var session = await host.OkAsync(null, HttpMethod.Post, host.B("/auth/login"),
            new { userId = manager, pin = "4567", terminalId = terminalId.ToString(), terminalName = "Teras Kasa" }, remote: Lan, headers: device);
        Assert.Equal("Manager", session.GetProperty("user").GetProperty("role").GetString());
        Assert.Contains(host.Central.Calls, call => call == "POST /api/v1/terminals/register");
    }

    [Fact]
    public async Task Wrong_authorizer_pins_are_throttled_per_business_even_before_an_account_locks()
    {
        // Only the owner exists, with PIN 1234, so 0000 matches nobody.
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        await host.PairAsync(owner);
        // The terminal id is fixed for all five calls, so every attempt is for the same new
        // terminal.
        var request = new { businessId = host.BusinessId, terminalId = Guid.NewGuid(), terminalName = "Bahçe", authorizerPin = "0000" };

        var messages = new List<string?>();
        // Four wrong tries, each answered with 403 and a message that changes with the count.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var refused = await host.SendAsync(null, HttpMethod.Post, "/api/v1/terminal-activation", request, remote: Lan);
            Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
            messages.Add(refused.Body.GetProperty("error").GetString());
        }
        // The first miss says only that the PIN is wrong, the second and third count down the
        // tries left, and the fourth names a 15-minute wait, so the per-business limit is four
        // misses.
        Assert.Equal(["PIN hatalı.", "PIN hatalı. 2 deneme hakkı kaldı.", "PIN hatalı. 1 deneme hakkı kaldı.",
            "PIN hatalı. Çok fazla hatalı PIN denendi; 15 dakika sonra yeniden deneyin."], messages);
        // The fifth try is refused before the PIN is looked at, the right one included.
        var throttled = await host.SendAsync(null, HttpMethod.Post, "/api/v1/terminal-activation", request with { authorizerPin = "1234" }, remote: Lan);
        // The fifth call gets 429 even though 1234 is the owner's real PIN.
        Assert.Equal((HttpStatusCode)429, throttled.Status);
        Assert.Equal("authorizer_pin_rate_limited", throttled.Body.GetProperty("errorCode").GetString());
        // Each miss also counts against the owner's own account, which locks only at the fifth.
        var account = (await host.OkAsync(owner, HttpMethod.Get, host.B("/users"))).EnumerateArray().Single();
        // The four misses from the activation route are recorded on the owner's account too.
        Assert.Equal(4, account.GetProperty("failedPinAttempts").GetInt32());
        // No lock time is set yet.
        Assert.Equal(JsonValueKind.Null, account.GetProperty("lockedUntil").ValueKind);
    }

    [Fact]
    public async Task J6_staff_sign_in_with_pins_heartbeat_verify_a_manager_and_sign_out()
    {
        await using var host = await PlatformHost.StartAsync();
        // With bootstrap false no owner is created, and the returned business id string is not
        // used.
        await host.CreateBusinessAsync(bootstrap: false);
        // Until an owner exists, the status route says owner setup is required.
        Assert.True((await host.OkAsync(null, HttpMethod.Get, host.B("/auth/status"))).GetProperty("requiresOwnerSetup").GetBoolean());
        // Creates the owner Ayşe Sahip with PIN 1234 on the server terminal and returns that
        // session's token.
        var owner = await host.BootstrapOwnerAsync();
        // A second bootstrap is refused once an owner exists.
        Assert.Equal(HttpStatusCode.Conflict, (await host.SendAsync(null, HttpMethod.Post, host.B("/auth/bootstrap-owner"), new { displayName = "İkinci", pin = "1111" })).Status);
        var cashier = await host.AddUserAsync(owner, "Mehmet Kasiyer", "Cashier", "2345");
        var waiter = await host.AddUserAsync(owner, "Zeynep Garson", "Waiter", "3456");

        // A wrong PIN at login answers 401 with the text in a message field, not in error.
        var wrong = await host.SendAsync(null, HttpMethod.Post, host.B("/auth/login"), new { userId = cashier, pin = "9999", terminalId = "bar", terminalName = "Bar" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.Status);
        Assert.Equal("PIN hatalı.", wrong.Body.GetProperty("message").GetString());
        // The two staff sign in on different terminals, bar and salon, so both show up as separate
        // devices.
        var cashierToken = await host.LoginAsync(cashier, "2345", "bar");
        var waiterToken = await host.LoginAsync(waiter, "3456", "salon");
        await host.OkAsync(cashierToken, HttpMethod.Post, host.B("/auth/heartbeat"), new { deviceMode = "Terminal" });
        // An empty heartbeat body is accepted.
        await host.OkAsync(waiterToken, HttpMethod.Post, host.B("/auth/heartbeat"), new { });
        var session = await host.OkAsync(waiterToken, HttpMethod.Get, host.B("/auth/session"));
        Assert.Equal("Zeynep Garson", session.GetProperty("user").GetProperty("displayName").GetString());
        // Only bar and salon are counted, so the owner's own device does not affect the count.
        Assert.Equal(2, (await host.OkAsync(owner, HttpMethod.Get, host.B("/health/devices"))).EnumerateArray()
            .Count(x => x.GetProperty("terminalId").GetString() is "bar" or "salon"));

        // The session route names the id userId, while the bootstrap answer names it id.
        var ownerId = (await host.OkAsync(owner, HttpMethod.Get, host.B("/auth/session"))).GetProperty("user").GetProperty("userId").GetGuid();
        // verify-manager answers 204 with no body when the user is a manager and the PIN is right.
        Assert.Equal(HttpStatusCode.NoContent, (await host.SendAsync(cashierToken, HttpMethod.Post, host.B("/auth/verify-manager"), new { userId = ownerId, pin = "1234" })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(cashierToken, HttpMethod.Post, host.B("/auth/verify-manager"), new { userId = ownerId, pin = "4321" })).Status);
        // A waiter's right PIN does not make them a manager.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(cashierToken, HttpMethod.Post, host.B("/auth/verify-manager"), new { userId = waiter, pin = "3456" })).Status);

        // Support sign-in by username and password, which needs no existing session, on the server
        // terminal.
        var admin = await host.OkAsync(null, HttpMethod.Post, host.B("/auth/admin-login"), new { username = "Albetro", password = "TestDestek-12345", terminalId = "server" });
        Assert.Equal("Albetro Yönetici", admin.GetProperty("user").GetProperty("displayName").GetString());
        // A lowercase username with a different password is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(null, HttpMethod.Post, host.B("/auth/admin-login"), new { username = "albetro", password = "YanlisDestek-123" })).Status);

        // Logout answers 204 and ends the waiter's session.
        Assert.Equal(HttpStatusCode.NoContent, (await host.SendAsync(waiterToken, HttpMethod.Post, host.B("/auth/logout"))).Status);
        var afterLogout = await host.SendAsync(waiterToken, HttpMethod.Get, host.B("/auth/session"));
        Assert.Equal(HttpStatusCode.Unauthorized, afterLogout.Status);
        // After a plain logout the 401 has no error property, unlike a session replaced by a new
        // sign-in in the next test.
        Assert.False(afterLogout.Body.TryGetProperty("error", out _));
    }

    [Fact]
    public async Task A_session_replaced_by_a_new_sign_in_is_told_apart_and_a_live_one_blocks_another_terminal()
    {
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        var cashier = await host.AddUserAsync(owner, "Mehmet Kasiyer", "Cashier", "2345");
        // The cashier's first session is on terminal bar.
        var first = await host.LoginAsync(cashier, "2345", "bar");

        // While that session is live, the same user cannot sign in on another terminal.
        var elsewhere = await host.SendAsync(null, HttpMethod.Post, host.B("/auth/login"), new { userId = cashier, pin = "2345", terminalId = "teras", terminalName = "Teras" });
        Assert.Equal(HttpStatusCode.Conflict, elsewhere.Status);
        // Signing in again on the same terminal is allowed and replaces the first session.
        var second = await host.LoginAsync(cashier, "2345", "bar");
        var replaced = await host.SendAsync(first, HttpMethod.Get, host.B("/auth/session"));
        Assert.Equal(HttpStatusCode.Unauthorized, replaced.Status);
        // The old token gets a 401 whose error tells a replaced session apart from an expired or
        // logged-out one.
        Assert.Equal(LocalApiAccessMiddleware.SessionReplacedError, replaced.Body.GetProperty("error").GetString());
        // The new session works.
        await host.OkAsync(second, HttpMethod.Get, host.B("/auth/session"));
    }

    [Fact]
    public async Task J7_users_and_role_permissions_are_managed_and_a_role_without_the_right_is_refused()
    {
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        var waiter = await host.AddUserAsync(owner, "Zeynep Garson", "Waiter", "3456");
        var kitchen = await host.AddUserAsync(owner, "Kemal Mutfak", "Kitchen", "5678");
        // The name differs from an existing one only in letter case and spacing, yet it is
        // refused, so names are compared after both are normalised.
        var duplicate = await host.SendAsync(owner, HttpMethod.Post, host.B("/users"), new { displayName = "zeynep  GARSON", role = "Cashier", pin = "1111" });
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.Status);

        // The edit makes the waiter a Cashier and sets a new PIN in one request.
        var edited = await host.OkAsync(owner, HttpMethod.Put, host.B($"/users/{waiter}"), new { displayName = "Zeynep Şef", role = "Cashier", isActive = true, newPin = "3457" });
        Assert.Equal("Cashier", edited.GetProperty("role").GetString());
        // The new PIN works at login. The token is still named waiterToken, but the role is now
        // Cashier.
        var waiterToken = await host.LoginAsync(waiter, "3457", "salon");
        var kitchenToken = await host.LoginAsync(kitchen, "5678", "mutfak");
        // The Cashier role may not list users.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(waiterToken, HttpMethod.Get, host.B("/users"))).Status);

        var permissions = await host.OkAsync(kitchenToken, HttpMethod.Get, host.B("/role-permissions"));
        // By default the Kitchen role holds only KitchenDisplay.
        Assert.Equal(["KitchenDisplay"], permissions.GetProperty("grants").GetProperty("Kitchen").EnumerateArray().Select(x => x.GetString()));
        // Without the Orders grant, Kitchen is refused the catalog.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(kitchenToken, HttpMethod.Get, host.B("/catalog"))).Status);
        // Only the owner may change role permissions.
        var notOwner = await host.SendAsync(waiterToken, HttpMethod.Put, host.B("/role-permissions"), new { grants = new { Kitchen = new[] { "KitchenDisplay", "Orders" } } });
        Assert.Equal(HttpStatusCode.Forbidden, notOwner.Status);
        // A permission name the server does not know is refused with 400.
        var unknown = await host.SendAsync(owner, HttpMethod.Put, host.B("/role-permissions"), new { grants = new { Kitchen = new[] { "Uçmak" } } });
        Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
        // The owner's change answers with the updated grants, now including Orders.
        var changed = await host.OkAsync(owner, HttpMethod.Put, host.B("/role-permissions"), new { grants = new { Kitchen = new[] { "KitchenDisplay", "Orders" } } });
        Assert.Contains("Orders", changed.GetProperty("grants").GetProperty("Kitchen").EnumerateArray().Select(x => x.GetString()));
        // Granted orders open the operational routes to the kitchen role.
        await host.OkAsync(kitchenToken, HttpMethod.Get, host.B("/catalog"));

        // Deleting a user answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await host.SendAsync(owner, HttpMethod.Delete, host.B($"/users/{kitchen}"))).Status);
        // The deleted user's token stops working at once, with 401 rather than 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(kitchenToken, HttpMethod.Get, host.B("/catalog"))).Status);
        var ownerId = (await host.OkAsync(owner, HttpMethod.Get, host.B("/auth/session"))).GetProperty("user").GetProperty("userId").GetGuid();
        // The owner cannot delete their own account.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.SendAsync(owner, HttpMethod.Delete, host.B($"/users/{ownerId}"))).Status);
        // After the deletions only the owner and the edited user remain, listed by display name.
        Assert.Equal(["Ayşe Sahip", "Zeynep Şef"], (await host.OkAsync(owner, HttpMethod.Get, host.B("/users"))).EnumerateArray().Select(x => x.GetProperty("displayName").GetString()));
    }

    [Fact]
    public async Task The_access_policy_gives_each_route_its_guard()
    {
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        // One token per role; none maps to null, so SendAsync sends no Authorization header for
        // it.
        var tokens = new Dictionary<string, string?>
        {
            ["none"] = null,
            ["Owner"] = owner,
            ["Cashier"] = await host.LoginAsync(await host.AddUserAsync(owner, "Kasiyer", "Cashier", "2345"), "2345", "kasa"),
            ["Waiter"] = await host.LoginAsync(await host.AddUserAsync(owner, "Garson", "Waiter", "3456"), "3456", "salon"),
            ["Kitchen"] = await host.LoginAsync(await host.AddUserAsync(owner, "Mutfak", "Kitchen", "5678"), "5678", "mutfak"),
        };
        (string Who, string Method, string Path, string? Remote, HttpStatusCode Expected)[] cases =
        [
            ("none", "GET", "/api/v1/anything-else", Lan, HttpStatusCode.Forbidden),
            ("none", "GET", "/api/v1/anything-else", null, HttpStatusCode.NotFound),
            ("none", "GET", "/api/v1/businesses/not-a-guid/settings", Lan, HttpStatusCode.Forbidden),
            ("none", "GET", "/api/v1/businesses", Lan, HttpStatusCode.Unauthorized),
            ("none", "GET", "/api/v1/businesses", null, HttpStatusCode.OK),
            ("none", "GET", "/api/v1/terminal-activation/status", Lan, HttpStatusCode.OK),
            ("none", "GET", "B/auth/status", Lan, HttpStatusCode.Unauthorized),
            ("none", "GET", "B/auth/status", null, HttpStatusCode.OK),
            ("none", "GET", "B/settings", null, HttpStatusCode.Unauthorized),
            ("Kitchen", "GET", "B/settings", null, HttpStatusCode.OK),
            ("Kitchen", "PUT", "B/settings", null, HttpStatusCode.Forbidden),
            ("Kitchen", "GET", "B/kitchen/tickets", null, HttpStatusCode.OK),
            ("Kitchen", "GET", "B/service-areas", null, HttpStatusCode.Forbidden),
            ("Kitchen", "GET", "B/license/status", null, HttpStatusCode.OK),
            ("Waiter", "GET", "B/service-areas", null, HttpStatusCode.OK),
            ("Waiter", "POST", "B/service-areas", null, HttpStatusCode.Forbidden),
            ("Waiter", "GET", "B/cash-shifts/current/status", null, HttpStatusCode.OK),
            ("Waiter", "GET", "B/cash-shifts/history", null, HttpStatusCode.Forbidden),
            ("Waiter", "GET", "B/audit-events", null, HttpStatusCode.OK),
            ("Cashier", "GET", "B/cash-shifts/history", null, HttpStatusCode.OK),
            ("Cashier", "GET", "B/users", null, HttpStatusCode.Forbidden),
            ("Cashier", "POST", "B/license/refresh", null, HttpStatusCode.Forbidden),
            ("Owner", "GET", "B/users", null, HttpStatusCode.OK),
        ];
        // Mismatches are collected rather than asserted one by one, so a single run reports every
        // route that fails.
        var failures = new List<string>();
        foreach (var (who, method, path, remote, expected) in cases)
        {
            // PUT and POST get an empty JSON object as body, enough for the guard to run.
            var body = method is "PUT" or "POST" ? new { } : null;
            // B/ becomes the business prefix; for example B/users turns into
            // /api/v1/businesses/{id}/users, while paths without B/ are sent as written.
            var actual = (await host.SendAsync(tokens[who], new HttpMethod(method), path.Replace("B/", host.B("/")), body, remote)).Status;
            // A handler may still refuse a body the guard let through; only the guard's answer counts here.
            if (actual == HttpStatusCode.BadRequest && expected == HttpStatusCode.OK) continue;
            // Each failure line names the caller, method, path, remote address and both status
            // codes.
            if (actual != expected) failures.Add($"{who} {method} {path} {remote}: {(int)actual}, expected {(int)expected}");
        }
        Assert.Empty(failures);
    }

    [Fact]
    public async Task J8_the_audit_trail_lists_the_actions_and_summarises_money_events()
    {
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        // Each step below is meant to leave one audit event type: the edit (user.updated and
        // user.pin_changed), the bad login, the permission change and the deletion.
        var waiter = await host.AddUserAsync(owner, "Zeynep Garson", "Waiter", "3456");
        var cashier = await host.AddUserAsync(owner, "Mehmet Kasiyer", "Cashier", "2345");
        await host.OkAsync(owner, HttpMethod.Put, host.B($"/users/{waiter}"), new { displayName = "Zeynep Şef", role = "Waiter", isActive = true, newPin = "3457" });
        // This login has no terminal fields and a wrong PIN; it still has to be logged as
        // auth.pin_failed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(null, HttpMethod.Post, host.B("/auth/login"), new { userId = cashier, pin = "0000" })).Status);
        await host.OkAsync(owner, HttpMethod.Put, host.B("/role-permissions"), new { grants = new { Kitchen = new[] { "KitchenDisplay", "Orders" } } });
        // The result is not checked here; the user.deleted event below shows that the deletion
        // took place.
        await host.SendAsync(owner, HttpMethod.Delete, host.B($"/users/{cashier}"));
        var waiterToken = await host.LoginAsync(waiter, "3457", "salon");

        var events = await host.OkAsync(owner, HttpMethod.Get, host.B("/audit-events"));
        var types = events.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("eventType").GetString()).ToList();
        foreach (var expected in new[] { "business.created", "user.created", "user.updated", "user.pin_changed", "auth.pin_failed", "role_permissions.updated", "user.deleted" })
            Assert.Contains(expected, types);
        // Users are created by the owner, so the first user.created event names Ayşe Sahip as
        // actor.
        var created = events.GetProperty("items").EnumerateArray().First(x => x.GetProperty("eventType").GetString() == "user.created");
        Assert.Equal("Ayşe Sahip", created.GetProperty("actorName").GetString());
        // The type filter keeps only the two user.created events, for the waiter and the cashier,
        // under the limit of five.
        Assert.Equal(2, (await host.OkAsync(owner, HttpMethod.Get, host.B("/audit-events?types=user.created&limit=5"))).GetProperty("items").GetArrayLength());
        // A waiter sees only their own events, whoever they ask for.
        Assert.Empty((await host.OkAsync(waiterToken, HttpMethod.Get, host.B($"/audit-events?userId={host.OwnerId}"))).GetProperty("items").EnumerateArray());

        // Money events are written straight through the app's own DbContext in a service scope;
        // the rows are stored by the SaveChangesAsync call after the Add calls.
        await using (var scope = host.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            // Two discounts by the owner, 1500 and 250 kurus.
            AuditTrail.Add(db, host.BusinessId, host.OwnerId, "check.discount_applied", "SalesCheck", Guid.NewGuid(), new { DiscountKurus = 1500 });
            AuditTrail.Add(db, host.BusinessId, host.OwnerId, "check.discount_applied", "SalesCheck", Guid.NewGuid(), new { DiscountKurus = 250 });
            // A refund and a move recorded with the waiter as actor, so the waiter's own summary
            // has something to show.
            AuditTrail.Add(db, host.BusinessId, waiter, "payment.refunded", "Payment", Guid.NewGuid(), new { AmountKurus = 4000 });
            AuditTrail.Add(db, host.BusinessId, waiter, "check.moved_to_room", "SalesCheck", Guid.NewGuid(), new { });
            await db.SaveChangesAsync();
        }
        // Each summary item becomes a pair of count and amount, with a null amount kept as null.
        var summary = (await host.OkAsync(owner, HttpMethod.Get, host.B("/audit-events/summary"))).GetProperty("items").EnumerateArray()
            .ToDictionary(x => x.GetProperty("kind").GetString()!, x => (x.GetProperty("count").GetInt32(), x.GetProperty("amountKurus").ValueKind == JsonValueKind.Null ? (long?)null : x.GetProperty("amountKurus").GetInt64()));
        // Worked totals: Discount is 2 events, 1500 + 250 = 1750 kurus; Refund is 1 event of 4000;
        // Move is 1 event with no amount.
        Assert.Equal(new Dictionary<string, (int, long?)> { ["Discount"] = (2, 1750), ["Refund"] = (1, 4000), ["Move"] = (1, null) }, summary);
        var own = (await host.OkAsync(waiterToken, HttpMethod.Get, host.B("/audit-events/summary"))).GetProperty("items");
        // The waiter's summary holds only their own two events, in the order Refund then Move.
        Assert.Equal(["Refund", "Move"], own.EnumerateArray().Select(x => x.GetProperty("kind").GetString()));
    }

    [Fact]
    public async Task J9_settings_are_read_and_changed_and_licensed_devices_need_the_entitlement()
    {
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        // A manager on terminal ofis and a waiter on terminal salon, each signed in.
        var manager = await host.LoginAsync(await host.AddUserAsync(owner, "Ali Müdür", "Manager", "4567"), "4567", "ofis");
        var waiter = await host.LoginAsync(await host.AddUserAsync(owner, "Zeynep Garson", "Waiter", "3456"), "3456", "salon");
        // A fresh business has the Light theme, and a waiter may read settings.
        Assert.Equal("Light", (await host.OkAsync(waiter, HttpMethod.Get, host.B("/settings"))).GetProperty("uiTheme").GetString());

        // One save that exercises normalisation: a spaced IBAN, a footer with padding and blank
        // lines, quick notes with a case-only duplicate, and a fiscal device id that needs no
        // lease.
        var saved = await host.OkAsync(owner, HttpMethod.Put, host.B("/settings"), new
        {
            iban = "TR33 0006 1005 1978 6457 8413 26", accountHolder = "Deneme Kafe Ltd.", customerDisplayEnabled = true, uiTheme = "Dark",
            maxDiscountPercent = 20, receiptFooter = "  Yine bekleriz \n Afiyet olsun \n\n", quickNotes = "Acısız\nACISIZ\n Bol soslu ",
            fiscalPosEnabled = true, fiscalPosDeviceId = "albetro-sim",
        });
        // The spaces are taken out of the IBAN.
        Assert.Equal("TR330006100519786457841326", saved.GetProperty("iban").GetString());
        // Each footer line is trimmed and the trailing empty lines are dropped.
        Assert.Equal("Yine bekleriz\nAfiyet olsun", saved.GetProperty("receiptFooter").GetString());
        // Lines are trimmed, and ACISIZ is dropped as a duplicate of Acısız, which keeps its first
        // spelling.
        Assert.Equal("Acısız\nBol soslu", saved.GetProperty("quickNotes").GetString());
        // The waiter now reads the owner's Dark theme.
        Assert.Equal("Dark", (await host.OkAsync(waiter, HttpMethod.Get, host.B("/settings"))).GetProperty("uiTheme").GetString());

        // Turning on Beko X30 without a lease granting it is forbidden, and the error names the
        // device.
        var beko = await host.SendAsync(owner, HttpMethod.Put, host.B("/settings"), new { customerDisplayEnabled = true, uiTheme = "Dark", maxDiscountPercent = 20, bekoX30Enabled = true });
        Assert.Equal(HttpStatusCode.Forbidden, beko.Status);
        Assert.Contains("Beko X30", beko.Body.GetProperty("error").GetString());
        // The fiscal device ingenico-move5000 with host and port is also refused without the
        // entitlement, while albetro-sim was accepted above.
        var fiscal = await host.SendAsync(owner, HttpMethod.Put, host.B("/settings"), new
        {
            customerDisplayEnabled = true, uiTheme = "Dark", maxDiscountPercent = 20, fiscalPosEnabled = true,
            fiscalPosDeviceId = "ingenico-move5000", fiscalPosHost = "127.0.0.1", fiscalPosPort = 4001,
        });
        Assert.Equal(HttpStatusCode.Forbidden, fiscal.Status);
        // An unknown theme and a short IBAN fail validation.
        var invalid = await host.SendAsync(owner, HttpMethod.Put, host.B("/settings"), new { customerDisplayEnabled = true, uiTheme = "Pembe", iban = "TR00" });
        // Errors come back keyed by field in this order; AccountHolder is reported too, although
        // no holder was sent.
        Assert.Equal(["Iban", "AccountHolder", "UiTheme"], invalid.Body.GetProperty("errors").EnumerateObject().Select(x => x.Name));
        // Only the owner moves the discount ceiling; the waiter may not change settings at all.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(manager, HttpMethod.Put, host.B("/settings"), new { customerDisplayEnabled = true, uiTheme = "Dark", maxDiscountPercent = 50 })).Status);
        // The manager may save other settings as long as the discount ceiling stays at 20.
        await host.OkAsync(manager, HttpMethod.Put, host.B("/settings"), new { customerDisplayEnabled = false, uiTheme = "Outdoor", maxDiscountPercent = 20 });
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(waiter, HttpMethod.Put, host.B("/settings"), new { customerDisplayEnabled = true, uiTheme = "Dark" })).Status);
        // Twenty items are enough to reach the settings events written by the owner's save.
        var audit = (await host.OkAsync(owner, HttpMethod.Get, host.B("/audit-events?limit=20"))).GetProperty("items").EnumerateArray().Select(x => x.GetProperty("eventType").GetString());
        Assert.Contains("settings.max_discount_updated", audit);
        Assert.Contains("settings.fiscal_pos_updated", audit);
    }

    [Fact]
    public async Task J42_the_licence_status_answers_without_a_lease_and_a_refused_refresh_leaves_it_so()
    {
        await using var host = await PlatformHost.StartAsync();
        var owner = await host.CreateBusinessAsync();
        // A business with no lease reports the none state and may not start new sales.
        var status = await host.OkAsync(owner, HttpMethod.Get, host.B("/license/status"));
        Assert.Equal("none", status.GetProperty("state").GetString());
        Assert.False(status.GetProperty("canStartNewSales").GetBoolean());

        // A refresh before pairing is refused with 409.
        var unpaired = await host.SendAsync(owner, HttpMethod.Post, host.B("/license/refresh"));
        Assert.Equal(HttpStatusCode.Conflict, unpaired.Status);
        Assert.Contains("eşleştirilmemiş", unpaired.Body.GetProperty("message").GetString());
        await host.PairAsync(owner);
        // After pairing, FakeCentral refuses the lease call, which reaches the owner as 502.
        var refused = await host.SendAsync(owner, HttpMethod.Post, host.B("/license/refresh"));
        Assert.Equal(HttpStatusCode.BadGateway, refused.Status);
        Assert.Contains("POST /api/v1/licenses/lease", host.Central.Calls);
        // The failed refresh leaves the licence state at none.
        var after = await host.OkAsync(owner, HttpMethod.Get, host.B("/license/status"));
        Assert.Equal("none", after.GetProperty("state").GetString());
        Assert.StartsWith("Bu işletmenin imzalı Albetro lisansı yok. Yeni satış açılamaz", after.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Behind_the_licence_a_signed_lease_grants_its_entitlements_and_limits_the_seats()
    {
        // TestLeaseKey is disposable; it both signs leases and supplies a verifier for the same
        // key.
        using var key = new TestLeaseKey();
        // The key's verifier is added to the server's services, so leases signed below with this
        // key can pass.
        await using var host = await PlatformHost.StartAsync(services => services.AddSingleton(key.Verifier));
        var owner = await host.CreateBusinessAsync();
        await host.PairAsync(owner);

        // A lease signed for some other cloud business is refused with 409.
        host.Central.Lease = SignedLease(key, Guid.NewGuid());
        Assert.Equal(HttpStatusCode.Conflict, (await host.SendAsync(owner, HttpMethod.Post, host.B("/license/refresh"))).Status);
        // A lease for FakeCentral.BusinessId, the id pairing returned, is accepted.
        host.Central.Lease = SignedLease(key, host.Central.BusinessId);
        var refreshed = await host.OkAsync(owner, HttpMethod.Post, host.B("/license/refresh"));
        Assert.Equal("active", refreshed.GetProperty("state").GetString());
        Assert.True(refreshed.GetProperty("canStartNewSales").GetBoolean());
        Assert.Equal("Albetro lisansı etkin.", (await host.OkAsync(owner, HttpMethod.Get, host.B("/license/status"))).GetProperty("message").GetString());

        // The lease grants bekoX30, so the setting that was forbidden in J9 is now saved.
        var beko = await host.OkAsync(owner, HttpMethod.Put, host.B("/settings"), new { customerDisplayEnabled = false, uiTheme = "Light", bekoX30Enabled = true });
        Assert.True(beko.GetProperty("bekoX30Enabled").GetBoolean());
        // fiscalPos is false in the lease, so the fiscal device stays forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.SendAsync(owner, HttpMethod.Put, host.B("/settings"), new
        {
            customerDisplayEnabled = false, uiTheme = "Light", fiscalPosEnabled = true,
            fiscalPosDeviceId = "ingenico-move5000", fiscalPosHost = "127.0.0.1", fiscalPosPort = 4001,
        })).Status);

        // The lease allows one terminal, which the owner's session already holds.
        var cashier = await host.AddUserAsync(owner, "Mehmet Kasiyer", "Cashier", "2345");
        // maxTerminals is 1, so a new terminal is refused with 409.
        var seat = await host.SendAsync(null, HttpMethod.Post, host.B("/auth/login"), new { userId = cashier, pin = "2345", terminalId = "bar", terminalName = "Bar" });
        Assert.Equal(HttpStatusCode.Conflict, seat.Status);
        // Signing in on the owner's own terminal uses no new seat and succeeds.
        await host.LoginAsync(cashier, "2345", PlatformHost.OwnerTerminal);
    }

    /// <summary>
    /// Builds the answer of a lease call: one active pro lease for the given cloud business, with
    /// one seat, bekoX30 granted and fiscalPos not.
    /// </summary>
    private static CentralSignedLicenseLeaseResponseBody SignedLease(TestLeaseKey key, Guid centralBusinessId)
    {
        var now = DateTimeOffset.UtcNow;
        // Refresh after one day, expiry after seven and grace until fourteen, all counted from the
        // same moment.
        var payload = JsonSerializer.Serialize(new
        {
            leaseId = Guid.NewGuid(), subscriptionId = Guid.NewGuid(), businessId = centralBusinessId, state = "active",
            planCode = "pro", planName = "Profesyonel", maxTerminals = 1, activeTerminalCount = 1,
            entitlements = new Dictionary<string, bool> { ["bekoX30"] = true, ["fiscalPos"] = false },
            issuedAt = now, serverUtc = now, refreshAfter = now.AddDays(1), expiresAt = now.AddDays(7), graceUntil = now.AddDays(14),
        }, TestApi.Json);
        // The payload is serialised once and signed as that exact string, so the signature covers
        // the text the server reads back.
        return new CentralSignedLicenseLeaseResponseBody(EcdsaLicenseSignatureVerifier.Algorithm, TestLeaseKey.KeyId, payload, key.Sign(payload));
    }

    /// <summary>
    /// Runs one maintenance verb and asserts that it exits with code 0.
    /// </summary>
    private static async Task RunVerbAsync(TestDatabase database, string verb)
    {
        // The server's own program, as the start runs it, with only the verb as argument.
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Albetro.LocalApi.dll"), verb },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The child process finds the database only through this environment variable.
        start.Environment["ALBETRO_DB_CONNECTION"] = database.ConnectionString;
        using var process = Process.Start(start)!;
        // Both streams are read while the process runs, so a full output pipe cannot stall the
        // child before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After two minutes WaitForExitAsync throws on the cancelled token, so a hung verb fails
        // the test instead of blocking it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        await process.WaitForExitAsync(timeout.Token);
        // On failure, the message carries the verb, its exit code and everything it printed.
        Assert.True(process.ExitCode == 0, $"{verb} exited with {process.ExitCode}: {await output}{await error}");
    }

    /// <summary>
    /// A context of its own on the test database, apart from any server's services.
    /// </summary>
    private static AlbetroDbContext Context(TestDatabase database) =>
        new(new DbContextOptionsBuilder<AlbetroDbContext>().UseNpgsql(database.ConnectionString).Options);

    /// <summary>Every column, index and trigger of the schema, with the applied migrations.</summary>
    private static async Task<string> SchemaAsync(TestDatabase database)
    {
        // One line per column, index and non-internal trigger, sorted and joined with newlines, so
        // the text does not depend on catalog order.
        var schema = await ScalarAsync(database, """
            SELECT string_agg(line, E'\n' ORDER BY line) FROM (
                SELECT format('%s.%s.%s %s %s %s', table_schema, table_name, column_name, data_type, is_nullable, column_default) AS line
                FROM information_schema.columns WHERE table_schema = 'albetro'
                UNION ALL SELECT indexdef FROM pg_indexes WHERE schemaname = 'albetro'
                UNION ALL SELECT format('%s %s', tgrelid::regclass, tgname) FROM pg_trigger WHERE NOT tgisinternal) lines
            """);
        await using var db = Context(database);
        // The applied migration ids are appended after the schema lines.
        return schema + "\n" + string.Join("\n", await db.Database.GetAppliedMigrationsAsync());
    }

    /// <summary>
    /// Opens a new connection for each call and returns the first column of the first row as text.
    /// </summary>
    private static async Task<string> ScalarAsync(TestDatabase database, string sql)
    {
        await using var connection = new NpgsqlConnection(database.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return Convert.ToString(await command.ExecuteScalarAsync())!;
    }

    /// <summary>
    /// Runs the whole text as one command, so several statements separated by semicolons go in one
    /// call.
    /// </summary>
    private static async Task ExecuteAsync(TestDatabase database, string sql)
    {
        await using var connection = new NpgsqlConnection(database.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>The lease answer of the central, as its client reads it.</summary>
    private sealed record CentralSignedLicenseLeaseResponseBody(string Algorithm, string KeyId, string Payload, string Signature);

    /// <summary>
    /// The central cloud API answered in the test: pairing and terminal registration succeed, and
    /// the licence and activation calls refuse the way the central stand-in does unless the test
    /// set a signed lease.
    /// </summary>
    private sealed class FakeCentral
    {
        /// <summary>
        /// Counts registration calls; Interlocked keeps the POS numbers distinct if calls overlap.
        /// </summary>
        private int _terminals;

        /// <summary>
        /// The same id is returned by every pairing answer, and a lease must name it to be
        /// accepted.
        /// </summary>
        public Guid BusinessId { get; } = Guid.NewGuid();

        /// <summary>
        /// Each call is logged as "METHOD path"; a concurrent queue is used because the server's
        /// requests can run on several threads.
        /// </summary>
        public ConcurrentQueue<string> Calls { get; } = new();

        /// <summary>
        /// While null, lease calls are refused; tests set it to make the lease call succeed.
        /// </summary>
        public CentralSignedLicenseLeaseResponseBody? Lease { get; set; }

        public async Task<HttpResponseMessage> AnswerAsync(HttpRequestMessage request)
        {
            var path = request.RequestUri!.AbsolutePath;
            Calls.Enqueue($"{request.Method} {path}");
            // The body is parsed only when the request has content; the pair route reads
            // terminalCode from it.
            var body = request.Content is null ? default : JsonDocument.Parse(await request.Content.ReadAsStringAsync()).RootElement;
            // Arms are tried in order, so the lease arm with Lease set wins over the refusing arm
            // for the same path.
            return path switch
            {
                "/health/ready" => Json(HttpStatusCode.OK, new { status = "ready" }),
                "/api/v1/terminals/pair" => Json(HttpStatusCode.OK, Paired(body.GetProperty("terminalCode").GetString()!)),
                "/api/v1/terminals/register" => Json(HttpStatusCode.OK, Paired($"POS-{Interlocked.Increment(ref _terminals)}")),
                "/api/v1/licenses/lease" when Lease is not null => Json(HttpStatusCode.OK, Lease),
                "/api/v1/licenses/lease" or "/api/v1/businesses/activate" =>
                    Json(HttpStatusCode.Forbidden, new { error = "license_unavailable", message = "Lisans merkezi bu ortamda yok." }),
                _ => Json(HttpStatusCode.NotFound, new { error = "not_found", message = "Yok." }),
            };
        }

        /// <summary>
        /// The pairing answer echoes the terminal code and builds a credential from it.
        /// </summary>
        private object Paired(string terminalCode) => new
        {
            businessId = BusinessId, terminalId = Guid.NewGuid(), terminalCode, credential = "credential-" + terminalCode, pairedAt = DateTimeOffset.UtcNow,
        };

        /// <summary>
        /// Bodies are written with the same JSON options the tests use to read answers.
        /// </summary>
        private static HttpResponseMessage Json(HttpStatusCode status, object body) =>
            new(status) { Content = JsonContent.Create(body, options: TestApi.Json) };
    }

    /// <summary>
    /// Every request through this handler goes to FakeCentral, whatever Cloud:BaseUrl says.
    /// </summary>
    private sealed class FakeCentralHandler(FakeCentral central) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            central.AnswerAsync(request);
    }

    /// <summary>Gives a request the remote address the test names, as a device on the LAN would have.</summary>
    private sealed class RemoteAddressFilter : IStartupFilter
    {
        /// <summary>
        /// Request header that carries the address a test wants the server to see.
        /// </summary>
        public const string Header = "X-Test-Remote-Address";

        /// <summary>
        /// The middleware is added before next(app), so the address is set before any of the app's
        /// own middleware reads it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((HttpContext context, RequestDelegate following) =>
            {
                if (context.Request.Headers.TryGetValue(Header, out var address))
                    context.Connection.RemoteIpAddress = IPAddress.Parse(address.ToString());
                return following(context);
            });
            next(app);
        };
    }

    /// <summary>
    /// Status and parsed body of one HTTP answer; the body is an empty object when the answer was
    /// not JSON.
    /// </summary>
    private sealed record Answer(HttpStatusCode Status, JsonElement Body);

    /// <summary>
    /// The real Program on its own database, like <see cref="TestApi"/>, with the central answered
    /// in the test, secrets in a folder of its own and requests that can come from the LAN.
    /// </summary>
    private sealed class PlatformHost : IAsyncDisposable
    {
        /// <summary>
        /// Terminal id of the owner's session; signing in on it takes no new seat in the lease
        /// test.
        /// </summary>
        public const string OwnerTerminal = "server-kasa";

        private readonly TestDatabase _database;
        private readonly WebApplicationFactory<Program> _server;
        private readonly HttpClient _client;

        private PlatformHost(TestDatabase database, WebApplicationFactory<Program> server, FakeCentral central, string secrets)
        {
            _database = database;
            _server = server;
            Central = central;
            SecretDirectory = secrets;
            // Redirects are not followed, so tests see redirect statuses as they are.
            _client = server.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public FakeCentral Central { get; }

        public string SecretDirectory { get; }

        /// <summary>
        /// Set by CreateBusinessAsync; until then it is Guid.Empty and B builds paths that name no
        /// business.
        /// </summary>
        public Guid BusinessId { get; private set; }

        /// <summary>
        /// Set by BootstrapOwnerAsync from the bootstrap answer.
        /// </summary>
        public Guid OwnerId { get; private set; }

        public IServiceProvider Services => _server.Services;

        public static Task<PlatformHost> StartAsync(params (string Key, string Value)[] settings) => StartAsync(null, settings);

        /// <summary>
        /// Extra services, if any, are registered after the test's own, so a test can add its own
        /// registrations.
        /// </summary>
        public static async Task<PlatformHost> StartAsync(Action<IServiceCollection>? services, params (string Key, string Value)[] settings)
        {
            // A new temporary folder for each host; DisposeAsync deletes it.
            var secrets = Directory.CreateTempSubdirectory("albetro-platform-").FullName;
            var central = new FakeCentral();
            var (database, server) = await TestApi.StartServerAsync(collection =>
                {
                    // Registered as an IStartupFilter so it wraps the app's pipeline.
                    collection.AddSingleton<IStartupFilter, RemoteAddressFilter>();
                    // The cloud client keeps its real type, but its primary handler is swapped for
                    // one that answers in process.
                    collection.AddHttpClient<ICentralApiClient, CentralApiClient>()
                        .ConfigurePrimaryHttpMessageHandler(() => new FakeCentralHandler(central));
                    services?.Invoke(collection);
                },
                [("Cloud:CredentialDirectory", secrets), ("Cloud:BaseUrl", "http://127.0.0.1:9"), .. settings]);
            return new PlatformHost(database, server, central, secrets);
        }

        /// <summary>
        /// For example, B("/users") gives /api/v1/businesses/{BusinessId}/users, and B() gives the
        /// business path itself.
        /// </summary>
        public string B(string relative = "") => $"/api/v1/businesses/{BusinessId}{relative}";

        /// <summary>Makes a Restaurant business from this machine and, unless told not to, signs its owner in.</summary>
        public async Task<string> CreateBusinessAsync(bool bootstrap = true)
        {
            // A fresh command id on each call, so every call makes a new business and replaces
            // BusinessId.
            var business = await OkAsync(null, HttpMethod.Post, "/api/v1/businesses", new { commandId = Guid.NewGuid(), name = "Deneme Kafe", profile = "Restaurant" });
            BusinessId = business.GetProperty("id").GetGuid();
            // Without bootstrap, the business id is returned as a string in place of a token.
            return bootstrap ? await BootstrapOwnerAsync() : BusinessId.ToString();
        }

        public async Task<string> BootstrapOwnerAsync()
        {
            // Always the same owner name, PIN 1234 and terminal OwnerTerminal; tests rely on these
            // values.
            var session = await OkAsync(null, HttpMethod.Post, B("/auth/bootstrap-owner"), new { displayName = "Ayşe Sahip", pin = "1234", terminalId = OwnerTerminal, terminalName = "Server Kasa" });
            OwnerId = session.GetProperty("user").GetProperty("id").GetGuid();
            return session.GetProperty("token").GetString()!;
        }

        /// <summary>
        /// Pairs with fixed codes; FakeCentral echoes SERVER-01 back as the terminal code.
        /// </summary>
        public async Task PairAsync(string owner) =>
            await OkAsync(owner, HttpMethod.Post, B("/cloud/pair"), new { businessCode = "ALBETRO01", pairingCode = "ABCD-EFGH-IJKL-MNOP", terminalCode = "SERVER-01", displayName = "Ana Server" });

        public async Task<Guid> AddUserAsync(string owner, string name, string role, string pin) =>
            (await OkAsync(owner, HttpMethod.Post, B("/users"), new { displayName = name, role, pin })).GetProperty("id").GetGuid();

        /// <summary>
        /// The terminal name is set equal to its id.
        /// </summary>
        public async Task<string> LoginAsync(Guid userId, string pin, string terminal) =>
            (await OkAsync(null, HttpMethod.Post, B("/auth/login"), new { userId, pin, terminalId = terminal, terminalName = terminal })).GetProperty("token").GetString()!;

        /// <summary>
        /// Any 2xx passes; anything else fails the test with the status, method, path and body.
        /// </summary>
        public async Task<JsonElement> OkAsync(string? token, HttpMethod method, string path, object? body = null, string? remote = null,
            IReadOnlyDictionary<string, string>? headers = null)
        {
            var answer = await SendAsync(token, method, path, body, remote, headers);
            Assert.True((int)answer.Status is >= 200 and < 300, $"{(int)answer.Status} {method} {path}: {answer.Body}");
            return answer.Body;
        }

        public async Task<Answer> SendAsync(string? token, HttpMethod method, string path, object? body = null, string? remote = null,
            IReadOnlyDictionary<string, string>? headers = null)
        {
            using var request = new HttpRequestMessage(method, path);
            // The body is sent as JSON only when one is given; null sends no content.
            if (body is not null) request.Content = JsonContent.Create(body, options: TestApi.Json);
            if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (remote is not null) request.Headers.Add(RemoteAddressFilter.Header, remote);
            // Extra headers such as the device id and token are added as given.
            foreach (var (name, value) in headers ?? new Dictionary<string, string>())
                request.Headers.Add(name, value);
            using var response = await _client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // An empty or non-JSON body becomes an empty object, so tests can call TryGetProperty
            // on any answer; Clone keeps the element valid after the parsed document goes out of
            // scope.
            var json = text.Length > 0 && text.TrimStart()[0] is '{' or '[' ? JsonDocument.Parse(text).RootElement.Clone() : JsonDocument.Parse("{}").RootElement.Clone();
            return new Answer(response.StatusCode, json);
        }

        /// <summary>
        /// Disposal runs in order: client, server, database, then the credential folder.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _client.Dispose();
            await _server.DisposeAsync();
            await _database.DisposeAsync();
            Directory.Delete(SecretDirectory, recursive: true);
        }
    }
}
