/*
 * Runs the server's cloud-facing jobs end to end against an in-process central that answers and
 * records every outgoing call. CloudApi starts the real server on its own database and routes its
 * central HTTP client through FakeCentral. Each test drives server endpoints or resolves services
 * directly, then asserts on what FakeCentral recorded: Calls, Events, MenuResults. Tests also
 * steer the central between steps through its MenuChanges, IssueQueued, CancelledNumbers and
 * RepairProposal. TestRelay hosts a loopback WebSocket endpoint that the relay worker dials, and
 * its Session sends request frames and waits for the matching response frames.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;
using Albetro.Relay;

namespace Albetro.Tests;

/// <summary>
/// Each test starts its own CloudApi and disposes it with await using, so no database, credential
/// folder or central state is shared between tests.
/// </summary>
public sealed class CloudJobTests
{
    /// <summary>
    /// Pairing, credential rotation and manual sync. The central numbers events by its own count,
    /// so the sequences show that the whole outbox arrived in order with nothing skipped or
    /// repeated.
    /// </summary>
    [Fact]
    public async Task J35_pairing_rotation_and_sync_now_deliver_the_outbox_in_sequence()
    {
        await using var api = await CloudApi.StartAsync(paired: false);
        // Before any pairing the cloud status reports NotConfigured.
        Assert.Equal("NotConfigured", (await api.GetAsync<JsonElement>(api.B("/cloud/status"))).GetProperty("state").GetString());

        // This code differs from FakeCentral.PairingCode only in its last letter, so the pairing
        // is refused with a Bad Request and a readable message.
        var wrong = await api.SendAsync(HttpMethod.Post, api.B("/cloud/pair"), CloudApi.PairBody("ABCDEFGHIJKLMNOQ"));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.Status);
        Assert.Contains("eşleştirme kodu geçersiz", wrong.Text);

        // FakeCentral compares the code exactly with "ABCDEFGHIJKLMNOP", so this lower-case code
        // with a dash and a space is accepted only because the server strips the separators and
        // upper-cases it. The terminal code "kasa-1" in PairBody comes back as "KASA-1" for the
        // same reason. The one pending event is the business.created event that
        // CreateBusinessAsync left in the outbox.
        var paired = await api.PostAsync<JsonElement>(api.B("/cloud/pair"), CloudApi.PairBody("abcd-efgh ijkl-mnop"));
        Assert.Equal("KASA-1", paired.GetProperty("terminalCode").GetString());
        Assert.Equal(1, paired.GetProperty("pendingEventCount").GetInt64());
        // A second pairing of a terminal that is already paired is answered with Conflict, even
        // with the right code.
        Assert.Equal(HttpStatusCode.Conflict, (await api.SendAsync(HttpMethod.Post, api.B("/cloud/pair"), CloudApi.PairBody(FakeCentral.PairingCode))).Status);

        // These two events join business.created, so the sync below sends three events and the
        // central assigns them sequences 1, 2 and 3.
        await api.AddOutboxEventsAsync("check.opened", "check.closed");
        var synced = await api.PostAsync<JsonElement>(api.B("/cloud/sync-now"), null);
        Assert.Equal("Synced", synced.GetProperty("state").GetString());
        Assert.Equal(3, synced.GetProperty("lastAssignedSequence").GetInt64());
        Assert.Equal(["business.created", "check.opened", "check.closed"], api.Central.Events.Select(x => x.Type));
        Assert.Equal([1L, 2, 3], api.Central.Events.Select(x => x.Sequence));

        // The rotated credential is the one the next sync carries.
        var before = api.Central.Credential;
        // Rotation makes FakeCentral issue a new random credential. From then on the old one is
        // answered with 401, so the next sync succeeds only if it carries the new one.
        await api.PostAsync<JsonElement>(api.B("/cloud/rotate"), new { pairingCode = FakeCentral.PairingCode });
        Assert.NotEqual(before, api.Central.Credential);
        await api.AddOutboxEventsAsync("check.moved");
        await api.PostAsync<JsonElement>(api.B("/cloud/sync-now"), null);
        // The fourth event gets sequence 4, and the bearer value on the last sync call equals the
        // rotated credential.
        Assert.Equal((4L, api.Central.Credential), (api.Central.Events[^1].Sequence, api.Central.Calls.Last(x => x.Path == "/api/v1/sync/events").Credential));
    }

    /// <summary>
    /// The owner summary and the menu snapshot go to the central, and menu changes queued on the
    /// central are applied at the till or rejected there. Each change's outcome is reported back.
    /// </summary>
    [Fact]
    public async Task J36_owner_summary_and_menu_reach_the_central_and_its_menu_changes_are_applied()
    {
        await using var api = await CloudApi.StartAsync();
        // Prices are in kuruş, so 2_500 is 25.00 and 6_000 is 60.00.
        var category = (await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "İçecekler" })).GetProperty("id").GetGuid();
        var tea = await api.CreateProductAsync(category, "Çay", 2_500);
        var coffee = await api.CreateProductAsync(category, "Kahve", 6_000);
        // Fixed image bytes. They are uploaded as base64 for the tea product, and their SHA-256
        // later identifies the image in the snapshot.
        var image = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        await api.PutAsync<JsonElement>(api.B($"/products/{tea}/image"), new { contentType = "image/png", dataBase64 = Convert.ToBase64String(image) });

        // sentDays holds eight day keys. The first key names the path of the owner-summary PUT
        // that is checked below.
        var summary = await api.PostAsync<JsonElement>(api.B("/cloud/owner-summary-now"), null);
        Assert.Equal(8, summary.GetProperty("sentDays").GetArrayLength());
        var today = summary.GetProperty("sentDays")[0].GetString();
        var put = api.Central.Calls.Single(x => x.Path == $"/api/v1/owner-summaries/{today}");
        // The summary carries the business name that StartAsync gave the business.
        Assert.Equal("Deneme Kafe", put.Json.GetProperty("businessName").GetString());

        // The central holds three changes: one applies, one was made against an older version, one names no product here.
        api.Central.MenuChanges.Add(FakeCentral.MenuChange("product.update", coffee, 1, new { name = "Türk Kahvesi", priceKurus = 7_000 }));
        // The tea product was changed again by the image upload after it was created, so a change
        // based on version 1 is stale and is rejected.
        api.Central.MenuChanges.Add(FakeCentral.MenuChange("product.update", tea, 1, new { priceKurus = 3_000 }));
        // A category creation names a fresh id and base version 0. It needs no existing record, so
        // it applies and adds a new category.
        api.Central.MenuChanges.Add(FakeCentral.MenuChange("category.create", Guid.NewGuid(), 0, new { name = "Tatlılar" }));
        var synced = await api.PostAsync<JsonElement>(api.B("/cloud/menu-sync-now"), null);
        // Two changes applied and one rejected, counted from the three queued above.
        Assert.Equal((2, 1), (synced.GetProperty("applied").GetInt32(), synced.GetProperty("rejected").GetInt32()));
        // FakeCentral records the results in the order the server reports them, which here matches
        // the order the changes were queued.
        Assert.Equal(["Applied", "Rejected", "Applied"], api.Central.MenuResults.Select(x => x.Status));
        // The rejection message sent back to the central tells the user that the record changed at
        // the till, that its current form was loaded, and to try again.
        Assert.Equal("Bu kayıt kasada değişti; güncel hâli yüklendi, yeniden deneyin.", api.Central.MenuResults[1].Message);

        // Last is used because the snapshot taken after the changes were applied is the one that
        // shows the new names and categories.
        var snapshot = api.Central.Calls.Last(x => x.Path == "/api/v1/menu-snapshot").Json;
        var products = snapshot.GetProperty("products").EnumerateArray().ToDictionary(x => x.GetProperty("name").GetString()!);
        Assert.Equal(7_000, products["Türk Kahvesi"].GetProperty("priceKurus").GetInt64());
        // The snapshot names each image by its lower-case hex SHA-256. FakeCentral lists every
        // named hash as missing, so the server then uploads the raw bytes under that hash.
        var hash = Convert.ToHexStringLower(SHA256.HashData(image));
        Assert.Equal(hash, products["Çay"].GetProperty("imageSha256").GetString());
        // The upload body is the exact image bytes. It is not JSON, which is why
        // FakeCentral.Answer does not parse it.
        Assert.Equal(image, api.Central.Calls.Single(x => x.Path == $"/api/v1/menu-images/{hash}").Bytes);
        Assert.Contains(snapshot.GetProperty("categories").EnumerateArray(), x => x.GetProperty("name").GetString() == "Tatlılar");
    }

    /// <summary>
    /// A report file is shared through the central's report-shares call. Repeating a command does
    /// not share the file twice, and wrong files are refused before any call is made.
    /// </summary>
    [Fact]
    public async Task J23_a_report_file_is_shared_to_an_address_and_a_wrong_file_is_refused()
    {
        await using var api = await CloudApi.StartAsync();
        // Semicolon-separated CSV text, sent as base64 like any report content.
        var csv = Convert.ToBase64String(Encoding.UTF8.GetBytes("Ürün;Adet\nÇay;2\n"));
        // Builds a report request. A caller that passes no commandId gets a fresh one, so only
        // calls given the same id count as repeats.
        object Report(string fileName, string format, string content, Guid? commandId = null) => new
        {
            commandId = commandId ?? Guid.NewGuid(), source = "sales", recipientEmail = "sahip@example.com", title = "Günlük satış", fileName, format, content,
        };

        var command = Guid.NewGuid();
        // The first send with this command creates the share. Its content reaches the central
        // unchanged, still as base64.
        var sent = await api.PostAsync<JsonElement>(api.B("/report-emails"), Report("satis.csv", "csv", csv, command));
        Assert.Equal("sahip@example.com", sent.GetProperty("recipientEmail").GetString());
        var share = api.Central.Calls.Single(x => x.Path == "/api/v1/report-shares").Json;
        Assert.Equal(("satis.csv", csv), (share.GetProperty("fileName").GetString(), share.GetProperty("content").GetString()));
        // The same command is answered from the record without a second share.
        await api.PostAsync<JsonElement>(api.B("/report-emails"), Report("satis.csv", "csv", csv, command));
        // Still exactly one report-shares call after the repeated command.
        Assert.Single(api.Central.Calls, x => x.Path == "/api/v1/report-shares");

        // 2_097_153 bytes is one byte over 2 MiB (2_097_152), so the file is refused as too large
        // and the message names the 2 MB limit.
        var tooBig = await api.SendAsync(HttpMethod.Post, api.B("/report-emails"), Report("satis.xlsx", "xlsx", Convert.ToBase64String(new byte[2_097_153])));
        Assert.Equal(HttpStatusCode.BadRequest, tooBig.Status);
        Assert.Contains("2 MB", tooBig.Text);
        // A PDF is refused because only Excel or CSV files may be shared, even though the content
        // here is valid CSV.
        var pdf = await api.SendAsync(HttpMethod.Post, api.B("/report-emails"), Report("satis.pdf", "pdf", csv));
        Assert.Equal(HttpStatusCode.BadRequest, pdf.Status);
        Assert.Contains("Excel ya da CSV", pdf.Text);
    }

    /// <summary>
    /// E-documents: taxpayer lookup, saved buyers, and a check's e-archive invoice that first comes
    /// back queued, is later issued and is finally cancelled by the background worker. A hotel
    /// stay's request waits until check-out.
    /// </summary>
    [Fact]
    public async Task J31_a_checks_e_document_is_issued_through_the_central_and_followed_by_the_worker()
    {
        await using var api = await CloudApi.StartAsync();
        // Available because FakeCentral answers the e-documents status call as ready.
        Assert.True((await api.GetAsync<JsonElement>(api.B("/e-documents/status"))).GetProperty("available").GetBoolean());
        // The taxpayer title comes from the central's lookup, not from local data.
        var taxpayer = await api.PostAsync<JsonElement>(api.B("/e-documents/taxpayer"), new { taxId = "1234567890" });
        Assert.Equal("Deneme Ltd", taxpayer.GetProperty("title").GetString());
        var buyer = new { taxId = "1234567890", name = "Deneme Ltd", taxOffice = "Kadıköy", city = "İstanbul" };
        var saved = await api.PostAsync<JsonElement>(api.B("/e-document-buyers"), new { commandId = Guid.NewGuid(), buyer });
        // The saved buyer is listed once.
        Assert.Single((await api.GetAsync<JsonElement>(api.B("/e-document-buyers"))).EnumerateArray());

        // A closed check of today (the test's input) gets its e-archive invoice; the central first queues it.
        var check = await api.AddClosedCheckAsync(8_500);
        // The request is stored against the check first. The separate send step below is what
        // reaches the central.
        await api.PutAsync<JsonElement>(api.B($"/checks/{check}/e-document-request"), new { commandId = Guid.NewGuid(), buyer });
        // While IssueQueued is set, FakeCentral answers a new e-document with an empty number,
        // which its Document method reports as Queued.
        api.Central.IssueQueued = true;
        var queued = await api.PostAsync<JsonElement>(api.B($"/checks/{check}/e-document-request/send"), null);
        Assert.Equal("Queued", queued.GetProperty("status").GetString());
        // The issue call carries the check and the signed-in owner's display name as createdBy.
        var issue = api.Central.Calls.Single(x => x.Path == "/api/v1/e-documents").Json;
        Assert.Equal((check, "Ayşe Sahip"), (issue.GetProperty("check").GetProperty("id").GetGuid(), issue.GetProperty("createdBy").GetString()));

        // The worker's pass asks the central again once the poll is due, then takes over its cancellation.
        await using (var scope = api.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<EDocumentRequestService>().SendDueAsync(DateTimeOffset.UtcNow.AddMinutes(2), default);
        // The worker's pass runs at a time two minutes ahead, when a poll is due. It reads the
        // document by id, and that read always returns the stored number, so the request turns
        // Issued. The number is "ALA", then the current year, then 1 padded to nine digits.
        var issued = await api.GetAsync<JsonElement>(api.B($"/checks/{check}/e-document-request"));
        Assert.Equal(("Issued", "ALA2026000000001"), (issued.GetProperty("status").GetString(), issued.GetProperty("number").GetString()));
        // From now on the central's cancelled feed lists this number, so the next worker pass
        // finds the document cancelled.
        api.Central.CancelledNumbers.Add("ALA2026000000001");
        await using (var scope = api.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<EDocumentRequestService>().SendDueAsync(DateTimeOffset.UtcNow.AddMinutes(8), default);
        // A later pass at eight minutes ahead picks up the cancellation and marks the local
        // request Cancelled.
        Assert.Equal("Cancelled", (await api.GetAsync<JsonElement>(api.B($"/checks/{check}/e-document-request"))).GetProperty("status").GetString());

        // A stay's request waits for its check-out, then goes with the stay's closed room account.
        api.Central.IssueQueued = false;
        // The reservation starts tomorrow, so at this point the stay has not been checked out.
        var stay = await api.AddReservationAsync();
        await api.PutAsync<JsonElement>(api.B($"/accommodation/reservations/{stay}/e-document-request"),
            new { commandId = Guid.NewGuid(), buyer = new { taxId = "10000000146", name = "Mehmet", familyName = "Yılmaz" } });
        // Sent before check-out, the request stays Waiting.
        var waiting = await api.PostAsync<JsonElement>(api.B($"/accommodation/reservations/{stay}/e-document-request/send"), null);
        Assert.Equal("Waiting", waiting.GetProperty("status").GetString());
        // Still the single e-documents call from the check, so nothing was sent for the waiting
        // stay.
        Assert.Single(api.Central.Calls, x => x.Path == "/api/v1/e-documents");
        // Closes a room check of 300_000 kuruş against the stay and marks it checked out.
        await api.CheckOutWithRoomAccountAsync(stay, 300_000);
        // With IssueQueued off, the central returns a number at once. The number ends in 2 because
        // FakeCentral already holds one document.
        var stayIssued = await api.PostAsync<JsonElement>(api.B($"/accommodation/reservations/{stay}/e-document-request/send"), null);
        Assert.Equal(("Issued", "ALA2026000000002"), (stayIssued.GetProperty("status").GetString(), stayIssued.GetProperty("number").GetString()));
        // The stay's document carries its room number and the closed room check's total.
        var stayJson = api.Central.Calls.Last(x => x.Path == "/api/v1/e-documents").Json.GetProperty("stay");
        Assert.Equal(("101", 300_000L), (stayJson.GetProperty("roomNumber").GetString(), stayJson.GetProperty("checks")[0].GetProperty("grandTotalKurus").GetInt64()));
        // Deleting the saved buyer leaves the buyer list empty.
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Delete, api.B($"/e-document-buyers/{saved.GetProperty("id").GetGuid()}"))).Status);
        Assert.Empty((await api.GetAsync<JsonElement>(api.B("/e-document-buyers"))).EnumerateArray());
    }

    /// <summary>
    /// When a kitchen ticket reaches Ready, the server asks the central to send a web push to each
    /// saved waiter subscription. The business runs with a verified lease for this test.
    /// </summary>
    [Fact]
    public async Task J40_a_ready_kitchen_ticket_is_pushed_to_the_subscribed_waiter_phones()
    {
        await using var api = await CloudApi.StartAsync(licensed: true);
        // Subscription endpoints must use https. The same address over http is refused below.
        var subscription = CloudApi.PushSubscription("https://push.example.com/garson-1");
        Assert.True((await api.PutAsync<JsonElement>(api.B("/push-subscription"), subscription)).GetProperty("saved").GetBoolean());
        var refused = await api.SendAsync(HttpMethod.Put, api.B("/push-subscription"), CloudApi.PushSubscription("http://push.example.com/garson-1"));
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);

        // The first preparation group listed. Assigning the product to it makes an order of the
        // product produce a kitchen ticket.
        var group = (await api.GetAsync<JsonElement>(api.B("/preparation-groups")))[0].GetProperty("id").GetGuid();
        var category = (await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "Yemek" })).GetProperty("id").GetGuid();
        var meatballs = await api.CreateProductAsync(category, "Köfte", 25_000, group);
        // Opens a check on a new service point named "Masa 1", the table name the push body
        // mentions.
        var (check, version) = await api.OpenCheckAsync();
        // expectedCheckVersion must match the check's current version, which is why OpenCheckAsync
        // returns it.
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/orders"), new { commandId = Guid.NewGuid(), expectedCheckVersion = version, items = new[] { new { productId = meatballs, quantity = 1m } } });
        // One product ordered, one kitchen ticket.
        var ticket = (await api.GetAsync<JsonElement>(api.B("/kitchen/tickets"))).EnumerateArray().Single();
        // Each status change sends the version from the previous response, so the two steps must
        // run in this order.
        foreach (var status in new[] { "InPreparation", "Ready" })
            ticket = await api.PostAsync<JsonElement>(api.B($"/kitchen/tickets/{ticket.GetProperty("id").GetGuid()}/status"),
                new { commandId = Guid.NewGuid(), expectedVersion = ticket.GetProperty("version").GetInt32(), status });

        // The push is sent in the background after the status change, so the test polls for the
        // call instead of reading Calls at once.
        var push = (await api.Central.WaitForAsync("/api/v1/web-push")).Json;
        Assert.Equal("Sipariş hazır", push.GetProperty("title").GetString());
        Assert.Contains("Masa 1", push.GetProperty("body").GetString());
        // The single saved subscription is the only one sent to the central.
        Assert.Equal("https://push.example.com/garson-1", push.GetProperty("subscriptions").EnumerateArray().Single().GetProperty("endpoint").GetString());

        // The subscription is removed by its endpoint, passed in the query string.
        Assert.Equal(HttpStatusCode.NoContent, (await api.SendAsync(HttpMethod.Delete, api.B("/push-subscription?endpoint=https://push.example.com/garson-1"))).Status);
        await using var scope = api.Services.CreateAsyncScope();
        // After the delete, no subscription remains in the database.
        Assert.False(await scope.ServiceProvider.GetRequiredService<AlbetroDbContext>().WebPushSubscriptions.AnyAsync());
    }

    /// <summary>
    /// The relay worker dials the relay with the paired credential and says hello. It answers
    /// forwarded requests through this server's pipeline under the relay policy and wakes the menu
    /// worker on a notify frame.
    /// </summary>
    [Fact]
    public async Task J38_the_server_dials_the_relay_and_answers_a_request_forwarded_through_it()
    {
        await using var relay = await TestRelay.StartAsync();
        // Zero delays keep the worker from waiting before it connects or while it catches up.
        await using var api = await CloudApi.StartAsync(settings: [("Relay:ConnectUrl", relay.ConnectUrl), ("Relay:InitialDelaySeconds", "0"), ("Relay:CatchUpWaitSeconds", "0")]);
        // The worker is built from the server's services and started here by hand, so the test
        // controls exactly when it runs.
        var worker = ActivatorUtilities.CreateInstance<RelayConnectionWorker>(api.Services);
        await worker.StartAsync(default);
        try
        {
            // Waits up to 15 seconds for the worker's WebSocket connection.
            var session = await relay.AcceptAsync();
            // The connection carries the credential issued at pairing as a bearer token.
            Assert.Equal("Bearer " + api.Central.Credential, session.Authorization);
            // The first frame the worker sends is hello, naming the local business id.
            var hello = await session.ReceiveAsync();
            Assert.Equal(("hello", api.BusinessId), (hello.Header.Type, hello.Header.LocalBusinessId));

            // A web user with the Owner role, as the central attaches it to a forwarded request.
            var owner = new RelayWebUser("sahip@example.com", "Owner", "Ayşe Sahip");
            // An owner's read of the catalog passes the relay and returns the catalog JSON.
            var catalog = await session.RequestAsync("GET", api.B("/catalog"), owner);
            Assert.Equal(200, catalog.Header.Status);
            Assert.Contains("\"categories\"", Encoding.UTF8.GetString(catalog.Body.Span));
            // A session token from this machine does not pass the relay, and the policy keeps it to the REST surface.
            Assert.Equal(401, (await session.RequestAsync("GET", api.B("/catalog"), headers: new() { ["Authorization"] = "Bearer " + api.Token })).Header.Status);
            // A path outside the business REST routes, such as the health probe, is refused with
            // 400.
            Assert.Equal(400, (await session.RequestAsync("GET", "/health/live")).Header.Status);
            // A write to categories through the relay is refused with 403, even for the owner
            // role.
            Assert.Equal(403, (await session.RequestAsync("POST", api.B("/categories"), owner, """{"name":"Web"}""")).Header.Status);

            // The central's doorbell makes the menu worker look again.
            await session.SendAsync(new RelayFrame(new RelayHeader { Type = "notify", Topic = RelayTopic.MenuChanges }));
            // The notify frame with the MenuChanges topic wakes the menu snapshot state within
            // five seconds.
            Assert.True(await api.Services.GetRequiredService<MenuSnapshotState>().WaitForWakeAsync(TimeSpan.FromSeconds(5), default));
        }
        finally
        {
            // Stopped in finally so the worker's connection loop ends even when an assertion
            // fails.
            await worker.StopAsync(default);
        }
    }

    /// <summary>
    /// The public garson link returns a static notice page. A waiter whose requests arrive through
    /// the relay can read checks but cannot take payments or open a cash shift.
    /// </summary>
    [Fact]
    public async Task J39_the_garson_link_shows_the_notice_and_a_relayed_waiter_reads_checks_but_takes_no_payment()
    {
        await using var api = await CloudApi.StartAsync(paired: false);
        // Fetched without authentication and without pairing.
        using var notice = await api.Client.GetAsync("/garson/masa/3");
        Assert.Equal(HttpStatusCode.OK, notice.StatusCode);
        // The notice page is served with a Content-Security-Policy that begins from default-src
        // 'none'.
        Assert.Contains("default-src 'none'", notice.Headers.GetValues("Content-Security-Policy").Single());
        // The page points to the waiter web app address.
        Assert.Contains("https://app.albetro.example/garson/", await notice.Content.ReadAsStringAsync());

        // The forwarder is called directly, with no relay connection, to check the waiter policy
        // alone.
        var forwarder = api.Services.GetRequiredService<RelayForwarder>();
        var waiter = new RelayWebUser("ali@example.com", "Waiter", "Ali Garson", "garson");
        // Builds a request frame for the waiter and forwards it into this server's pipeline for
        // this business.
        async Task<RelayFrame> Relayed(string method, string path, string body = "") => await forwarder.ForwardAsync(
            new RelayHeader { Type = "request", Id = Guid.NewGuid().ToString("N"), Method = method, Path = path, Query = "", WebUser = waiter,
                Headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" } }, Encoding.UTF8.GetBytes(body), default, api.BusinessId);

        // Reading recent checks is allowed for the waiter.
        Assert.Equal(200, (await Relayed("GET", api.B("/checks/recent"))).Header.Status);
        // The check id is random, yet the answer is 403, not 404, so the policy refuses the
        // payment before the check is looked up.
        var payment = await Relayed("POST", api.B($"/checks/{Guid.NewGuid()}/payments"), """{"method":"Cash","amountKurus":100}""");
        Assert.Equal(403, payment.Header.Status);
        // The refusal says that no payment is taken from the waiter screen.
        Assert.Contains("garson ekranından ödeme alınmaz", Encoding.UTF8.GetString(payment.Body.Span));
        // Opening a cash shift is refused to the waiter as well.
        Assert.Equal(403, (await Relayed("POST", api.B("/cash-shifts/open"), "{}")).Header.Status);
    }

    /// <summary>
    /// The assistant chat returns the central's repair proposal. Running it needs the owner's
    /// approval by PIN, and the outcome is reported once. Support requests keep their message
    /// thread through the central.
    /// </summary>
    [Fact]
    public async Task J43_assistant_chat_support_requests_and_an_approved_repair_go_through_the_central()
    {
        await using var api = await CloudApi.StartAsync();
        var proposal = Guid.NewGuid();
        // Set before the chat so the chat reply carries this proposal as its repair suggestion.
        // The action it names runs the cloud sync.
        api.Central.RepairProposal = new { proposalId = proposal, actionCode = "RunCloudSync", title = "Bulutu eşitle", description = "Bekleyen kayıtları gönder",
            expiresAt = DateTimeOffset.UtcNow.AddMinutes(10), requiresApproval = true, rollbackSupported = false };
        var chat = await api.PostAsync<JsonElement>(api.B("/support/assist/chat"), new
        {
            conversationId = Guid.NewGuid(), clientRequestId = Guid.NewGuid(), messages = new[] { new { senderType = "Customer", body = "Bulut eşitlenmiyor" } },
        });
        // FakeCentral's reply quotes the customer's first message.
        Assert.Contains("Bulut eşitlenmiyor", chat.GetProperty("reply").GetString());

        // A cashier runs the proposal; the owner approves it with the PIN.
        var owner = (await api.GetAsync<JsonElement>(api.B("/users"))).EnumerateArray().Single(x => x.GetProperty("role").GetString() == "Owner").GetProperty("id").GetGuid();
        // A cashier with PIN 4321, who runs the repair from a separate client.
        var cashier = await api.PostAsync<JsonElement>(api.B("/users"), new { displayName = "Can Kasiyer", role = "Cashier", pin = "4321" });
        using var till = api.NewClient();
        // Signs the new client in as the cashier, so the repair is run by someone other than the
        // approving owner.
        var login = await TestApi.ReadAsync<JsonElement>(await till.PostAsJsonAsync(api.B("/auth/login"), new { userId = cashier.GetProperty("id").GetGuid(), pin = "4321" }));
        till.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        // Every execute body names the owner as approver. Only the proposal id and the PIN vary.
        object Execute(Guid id, string pin) => new { proposalId = id, approverUserId = owner, approverPin = pin, reason = "Asistan önerdi" };
        // PIN 0000 is wrong for the owner, so the request is refused with 403.
        using (var wrongPin = await till.PostAsJsonAsync(api.B($"/support/repairs/{proposal}/execute"), Execute(proposal, "0000")))
            Assert.Equal(HttpStatusCode.Forbidden, wrongPin.StatusCode);
        // A proposal id in the body that differs from the one in the path is refused with 400.
        using (var mismatch = await till.PostAsJsonAsync(api.B($"/support/repairs/{proposal}/execute"), Execute(Guid.NewGuid(), "1234")))
            Assert.Equal(HttpStatusCode.BadRequest, mismatch.StatusCode);
        // No sync has reached the central yet, so neither refused attempt ran the action.
        Assert.Empty(api.Central.Events);
        // With the owner's PIN 1234 the action runs. The sync delivers business.created and the
        // repair is marked Verified.
        var repaired = await TestApi.ReadAsync<JsonElement>(await till.PostAsJsonAsync(api.B($"/support/repairs/{proposal}/execute"), Execute(proposal, "1234")));
        Assert.Equal(("Verified", true), (repaired.GetProperty("state").GetString(), repaired.GetProperty("verified").GetBoolean()));
        Assert.Equal("business.created", api.Central.Events.Single().Type);
        // The verified outcome is reported back to the central's assist case.
        Assert.Equal("Verified", api.Central.Calls.Single(x => x.Path == "/api/v1/assist-cases/outcome").Json.GetProperty("outcome").GetString());
        // Run again, the stored result comes back and nothing is sent twice.
        var again = await TestApi.ReadAsync<JsonElement>(await till.PostAsJsonAsync(api.B($"/support/repairs/{proposal}/execute"), Execute(proposal, "1234")));
        // The repeated run returns the stored completion time.
        Assert.Equal(repaired.GetProperty("completedAt").GetDateTimeOffset(), again.GetProperty("completedAt").GetDateTimeOffset());
        // Still one sync call, so the action did not run twice.
        Assert.Single(api.Central.Calls, x => x.Path == "/api/v1/sync/events");

        var created = await api.PostAsync<JsonElement>(api.B("/support/requests/"), new { clientRequestId = Guid.NewGuid(), category = "Printing", severity = "Normal", subject = "Mutfak yazıcısı", message = "Fiş çıkmıyor" });
        // The request id is nested under supportRequest.request in the reply.
        var id = created.GetProperty("supportRequest").GetProperty("request").GetProperty("requestId").GetGuid();
        await api.PostAsync<JsonElement>(api.B($"/support/requests/{id}/messages"), new { clientMessageId = Guid.NewGuid(), message = "Kağıt var" });
        var escalated = await api.PostAsync<JsonElement>(api.B($"/support/requests/{id}/escalate"), new { clientActionId = Guid.NewGuid(), message = "Acil" });
        // The escalate call turns the request to Escalated.
        Assert.Equal("Escalated", escalated.GetProperty("supportRequest").GetProperty("request").GetProperty("status").GetString());
        var detail = await api.GetAsync<JsonElement>(api.B($"/support/requests/{id}"));
        // FakeCentral appends the text of the opening call, the message call and the escalate call
        // to one thread, so the detail lists all three in order.
        Assert.Equal(["Fiş çıkmıyor", "Kağıt var", "Acil"], detail.GetProperty("messages").EnumerateArray().Select(x => x.GetProperty("body").GetString()));
        // One support request in the list.
        Assert.Single((await api.GetAsync<JsonElement>(api.B("/support/requests/"))).EnumerateArray());
    }

    /// <summary>
    /// Device inventory, its heartbeat and the terminal log buffer are sent to the central by the
    /// reporters resolved from a scope.
    /// </summary>
    [Fact]
    public async Task J44_device_inventory_heartbeat_and_the_log_buffer_reach_the_central()
    {
        await using var api = await CloudApi.StartAsync();
        await using var scope = api.Services.CreateAsyncScope();
        var inventory = scope.ServiceProvider.GetRequiredService<DeviceInventoryReporter>();
        // Reports the full inventory and returns true on success. The heartbeat that follows names
        // the same devices.
        Assert.True(await inventory.ReportAllAsync(default));
        await inventory.ReportHeartbeatAllAsync(default);
        // This server is the only device. It reports mode Server, and its display name is " Ana
        // Kasa " from PairBody with the spaces trimmed.
        var device = api.Central.Calls.Single(x => x.Path == "/api/v1/device-inventory").Json.GetProperty("devices").EnumerateArray().Single();
        Assert.Equal(("Server", "Ana Kasa"), (device.GetProperty("deviceMode").GetString(), device.GetProperty("displayName").GetString()));
        // The heartbeat identifies the device by the same id as the inventory.
        Assert.Equal(device.GetProperty("deviceId").GetString(),
            api.Central.Calls.Single(x => x.Path == "/api/v1/device-inventory/heartbeat").Json.GetProperty("devices")[0].GetProperty("deviceId").GetString());

        var logs = scope.ServiceProvider.GetRequiredService<PosTerminalLogReporter>();
        // The log buffer already holds entries from the server's own work, so the upload sends
        // more than zero.
        Assert.True(await logs.UploadAsync(default) > 0);
        Assert.NotEmpty(api.Central.Calls.Single(x => x.Path == "/api/v1/terminal-logs").Json.GetProperty("entries").EnumerateArray());
    }
}

/// <summary>
/// The real server on its own database with a Restaurant business and its owner signed in, its
/// central cloud API replaced by <see cref="FakeCentral"/> and its credential store in a folder of
/// the test. Paired with the central unless asked not to; licensed means the business holds a lease
/// the fake central signs with the test's own key, which the replaced verifier alone trusts.
/// </summary>
internal sealed class CloudApi : TestApi
{
    /// <summary>
    /// The temporary credential folder, deleted after the server is disposed.
    /// </summary>
    private readonly string _secrets;

    private CloudApi(TestDatabase database, WebApplicationFactory<Program> server, FakeCentral central, string secrets) : base(database, server) =>
        (Central, _secrets) = (central, secrets);

    public FakeCentral Central { get; }

    /// <summary>
    /// Wires FakeCentral into the server before it starts, then creates the business. It pairs when
    /// asked and, for a licensed business, fetches a lease that FakeCentral has signed. A licensed
    /// business is always paired as well.
    /// </summary>
    public static async Task<CloudApi> StartAsync(bool paired = true, bool licensed = false, params (string Key, string Value)[] settings)
    {
        // Created first so the handler registrations below can capture this one instance.
        var central = new FakeCentral();
        // Each server gets a fresh credential folder, so a credential stored by one test never
        // reaches another.
        var secrets = Directory.CreateTempSubdirectory("albetro-cloud-").FullName;
        // Declared before the call because the relay handler lambda refers to the server. That
        // lambda runs only when the client is first built, after the server is assigned.
        WebApplicationFactory<Program>? server = null;
        (var database, server) = await StartServerAsync(services =>
            {
                // Every call the central API client makes lands in FakeCentral.SendAsync.
                services.AddHttpClient<ICentralApiClient, CentralApiClient>().ConfigurePrimaryHttpMessageHandler(() => central);
                // The licence check trusts only signatures made with FakeCentral's own key.
                services.Replace(ServiceDescriptor.Singleton<ILicenseSignatureVerifier>(central));
                // Relayed requests reach this server's pipeline as if on its loopback relay listener.
                services.AddHttpClient(RelayForwarder.HttpClientName).ConfigurePrimaryHttpMessageHandler(() => server!.Server.CreateHandler(context =>
                {
                    // The relay listener port and a loopback address make a forwarded request look
                    // as if it reached the server's relay listener.
                    context.Connection.LocalPort = RelayEndpoint.Port;
                    context.Connection.RemoteIpAddress = IPAddress.Loopback;
                }));
            },
            [("Cloud:CredentialDirectory", secrets), ("Printing:WorkerEnabled", "false"), ("Relay:Port", FreePort().ToString()), .. settings]);
        // The extra settings are appended after the defaults, so a test can add relay settings
        // without repeating the credential folder.
        var api = new CloudApi(database, server, central, secrets);
        // Creating the business leaves a business.created event in the outbox, which later shows
        // up as sequence 1.
        await api.CreateBusinessAsync("Deneme Kafe", "Restaurant");
        // Licensing also pairs, so a licensed business can call the central with its credential.
        if (paired || licensed) await api.PostAsync<JsonElement>(api.B("/cloud/pair"), PairBody(FakeCentral.PairingCode));
        // canStartNewSales is true only if the signed lease from FakeCentral passed the replaced
        // verifier.
        if (licensed) Assert.True((await api.PostAsync<JsonElement>(api.B("/license/refresh"), null)).GetProperty("canStartNewSales").GetBoolean());
        return api;
    }

    /// <summary>
    /// The lower-case terminal code and the padded display name let tests see how the server
    /// normalizes them before sending.
    /// </summary>
    public static object PairBody(string pairingCode) =>
        new { businessCode = FakeCentral.BusinessCode, pairingCode, terminalCode = "kasa-1", displayName = " Ana Kasa " };

    /// <summary>
    /// p256dh is 65 bytes, the byte 4 followed by 64 random bytes, the length of an uncompressed
    /// P-256 public key. auth is 16 random bytes. Both are encoded as base64url without padding.
    /// </summary>
    public static object PushSubscription(string endpoint) => new
    {
        endpoint,
        p256dh = Convert.ToBase64String([4, .. RandomNumberGenerator.GetBytes(64)]).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
        auth = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
    };

    /// <summary>
    /// Binds port 0 so the OS picks a free port, reads that port, and releases it when the listener
    /// is disposed.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Another screen on this machine, with no one signed in.</summary>
    public HttpClient NewClient() => Factory.CreateClient();

    /// <summary>
    /// Posts a product with a fresh command id and returns its id. Passing no group ids leaves the
    /// product in no preparation group.
    /// </summary>
    public async Task<Guid> CreateProductAsync(Guid category, string name, long priceKurus, params Guid[] preparationGroupIds) =>
        (await PostAsync<JsonElement>(B("/products"), new { commandId = Guid.NewGuid(), categoryId = category, name, priceKurus, preparationGroupIds }))
            .GetProperty("id").GetGuid();

    /// <summary>
    /// Creates a service area and a service point named "Masa 1", opens a check there, and returns
    /// the id and version needed for the first order.
    /// </summary>
    public async Task<(Guid Id, int Version)> OpenCheckAsync()
    {
        var area = (await PostAsync<JsonElement>(B("/service-areas"), new { commandId = Guid.NewGuid(), name = "Salon" })).GetProperty("id").GetGuid();
        var point = await PostAsync<JsonElement>(B("/service-points"), new { commandId = Guid.NewGuid(), areaId = area, code = "M1", name = "Masa 1" });
        var check = await PostAsync<JsonElement>(B($"/service-points/{point.GetProperty("id").GetGuid()}/open-check"), new { commandId = Guid.NewGuid() });
        return (check.GetProperty("id").GetGuid(), check.GetProperty("version").GetInt32());
    }

    /// <summary>Unpublished outbox events, as the server's writes leave them.</summary>
    public async Task AddOutboxEventsAsync(params string[] eventTypes)
    {
        // Writes directly to the database through a scope, without going through an endpoint.
        await using var scope = Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        foreach (var eventType in eventTypes)
        {
            // Each event gets a new aggregate id and the same small JSON payload. The payload is
            // hashed again on the central side.
            db.OutboxEvents.Add(new OutboxEvent
            {
                BusinessId = BusinessId, AggregateType = "Check", AggregateId = Guid.NewGuid(), EventType = eventType,
                PayloadJson = JsonSerializer.Serialize(new { ad = "Çay", tutarKurus = 2_500 }),
            });
            // Saved one at a time inside the loop, so each event is written before the next is
            // added.
            await db.SaveChangesAsync();
        }
    }

    /// <summary>A check closed just now with the given total, as a sale leaves it.</summary>
    public async Task<Guid> AddClosedCheckAsync(long totalKurus)
    {
        // Inserts the check directly with its subtotal and grand total set to the given amount.
        await using var scope = Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        var now = DateTimeOffset.UtcNow;
        var check = new SalesCheck
        {
            BusinessId = BusinessId, CommandId = Guid.NewGuid(), Channel = SalesChannel.Takeaway, Status = CheckStatus.Closed,
            SubtotalKurus = totalKurus, GrandTotalKurus = totalKurus, ClosedAt = now, FirstClosedAt = now,
        };
        db.Checks.Add(check);
        await db.SaveChangesAsync();
        // Read after the save, so the returned id is the one that was stored.
        return check.Id;
    }

    /// <summary>The stay checked out, with its room account closed at the given total, as check-out leaves them.</summary>
    public async Task CheckOutWithRoomAccountAsync(Guid reservationId, long totalKurus)
    {
        await using var scope = Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        // Throws if the reservation does not exist.
        var reservation = await db.Reservations.SingleAsync(x => x.Id == reservationId);
        var now = DateTimeOffset.UtcNow;
        (reservation.Status, reservation.CheckedOutAt) = (ReservationStatus.CheckedOut, now);
        // The room check is linked to the stay by ReservationId and RoomId, with the given total.
        db.Checks.Add(new SalesCheck
        {
            BusinessId = BusinessId, CommandId = Guid.NewGuid(), Channel = SalesChannel.Room, Status = CheckStatus.Closed, ReservationId = reservationId,
            RoomId = reservation.RoomId, SubtotalKurus = totalKurus, GrandTotalKurus = totalKurus, ClosedAt = now, FirstClosedAt = now,
        });
        await db.SaveChangesAsync();
    }

    /// <summary>A room and a reservation for it from tomorrow, with the hotel module on.</summary>
    public async Task<Guid> AddReservationAsync()
    {
        // The accommodation routes below need the module switched on first.
        await PutAsync<JsonElement>(B("/accommodation/module"), new { enabled = true });
        var type = (await PostAsync<JsonElement>(B("/accommodation/room-types"), new { commandId = Guid.NewGuid(), name = "Standart", nightlyPriceKurus = 150_000 })).GetProperty("id").GetGuid();
        var block = (await PostAsync<JsonElement>(B("/accommodation/blocks"), new { commandId = Guid.NewGuid(), name = "A Blok" })).GetProperty("id").GetGuid();
        var room = (await PostAsync<JsonElement>(B("/accommodation/rooms"), new { commandId = Guid.NewGuid(), blockId = block, number = "101", roomTypeId = type })).GetProperty("id").GetGuid();
        // Arrival tomorrow and departure three days from today, so the stay is two nights and not
        // yet started.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var reservation = await PostAsync<JsonElement>(B("/accommodation/reservations"), new
        {
            commandId = Guid.NewGuid(), roomId = room, guestName = "Mehmet Yılmaz", guestPhone = "05551234567", adults = 2, children = 0,
            arrivalDate = today.AddDays(1), departureDate = today.AddDays(3),
        });
        return reservation.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// The base disposal shuts the server down before the folder it writes credentials to is
    /// deleted.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        Directory.Delete(_secrets, recursive: true);
    }
}

/// <summary>
/// The central cloud API in the test, as an HttpMessageHandler under the server's CentralApiClient:
/// it answers the calls the cloud jobs make the way the central does (pairing codes, the sync
/// sequence rule, signed leases, e-documents, menu changes, support desk) and records every call.
/// It also stands in for the licence signature check: it trusts only leases it signed itself.
/// </summary>
internal sealed class FakeCentral : HttpMessageHandler, ILicenseSignatureVerifier
{
    /// <summary>
    /// The business code and pairing code that the pair and rotate routes accept. Any other value
    /// is answered with 400.
    /// </summary>
    public const string BusinessCode = "ALBETRO01";
    public const string PairingCode = "ABCDEFGHIJKLMNOP";
    /// <summary>
    /// A new P-256 key for each instance. It signs every lease, and Verify accepts only signatures
    /// from it.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// Held around Answer so concurrent calls from the server's background workers change the lists
    /// and dictionaries one at a time.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Central document id mapped to its request id and number. The count of entries gives the next
    /// number.
    /// </summary>
    private readonly Dictionary<Guid, (Guid RequestId, string Number)> _documents = [];
    /// <summary>
    /// The message thread of each support ticket, in the order the messages were added.
    /// </summary>
    private readonly Dictionary<Guid, List<object>> _tickets = [];

    public Guid CentralBusinessId { get; } = Guid.NewGuid();
    /// <summary>
    /// Empty until the first pair. Each pair or rotate replaces it.
    /// </summary>
    public string Credential { get; private set; } = "";
    /// <summary>
    /// Locked on itself wherever it is read or written, because server threads add calls while
    /// tests search them.
    /// </summary>
    public List<Call> Calls { get; } = [];
    /// <summary>
    /// Event type and sequence of each accepted sync event. Its count is the last accepted
    /// sequence.
    /// </summary>
    public List<(string Type, long Sequence)> Events { get; } = [];
    /// <summary>
    /// Pending changes returned by every GET until the server posts a result for them.
    /// </summary>
    public List<JsonElement> MenuChanges { get; } = [];
    public List<(Guid Id, string Status, string? Message)> MenuResults { get; } = [];
    /// <summary>
    /// When true, new e-documents are answered as Queued, with no number.
    /// </summary>
    public bool IssueQueued { get; set; }
    public List<string> CancelledNumbers { get; } = [];
    public object? RepairProposal { get; set; }

    /// <summary>When set, answers every authenticated call with this status and error code; 0 drops the connection.</summary>
    public (int Status, string Error, long? ExpectedNextSequence)? Failure { get; set; }

    /// <summary>
    /// Serialized with web defaults, so the property names match the camelCase JSON the central
    /// sends.
    /// </summary>
    public static JsonElement MenuChange(string kind, Guid targetId, int baseVersion, object fields) =>
        JsonSerializer.SerializeToElement(new { id = Guid.NewGuid(), kind, targetId, baseVersion, fields, createdAt = DateTimeOffset.UtcNow }, JsonSerializerOptions.Web);

    /// <summary>
    /// Checks Calls every 50 ms, under its lock, for up to ten seconds and returns the first call
    /// to the path. After that it throws TimeoutException.
    /// </summary>
    public async Task<Call> WaitForAsync(string path)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(50))
            lock (Calls)
                if (Calls.FirstOrDefault(x => x.Path == path) is { } call) return call;
        throw new TimeoutException($"The central got no call to {path}.");
    }

    /// <summary>
    /// Accepts only ES256 with key id "test". The signature must be in fixed r-then-s format, the
    /// format Answer uses when signing.
    /// </summary>
    public bool Verify(string algorithm, string keyId, string payload, string signature) =>
        algorithm == "ES256" && keyId == "test" && _key.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// Records each call before any other check, so refused calls also appear in Calls. The
    /// recorded credential is the Authorization parameter; the scheme is not compared.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var call = new Call(request.Method.Method, request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter,
            request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken));
        lock (Calls) Calls.Add(call);
        // Failure applies only to calls that carry a credential, so pairing, which has none, still
        // works while it is set.
        if (call.Credential is not null && Failure is { } failure)
        {
            // Status 0 turns into a connection failure instead of a reply.
            if (failure.Status == 0) throw new HttpRequestException("Bağlantı kurulamadı.");
            return Reply(failure.Status, new { error = failure.Error, message = "Merkez reddetti.", expectedNextSequence = failure.ExpectedNextSequence });
        }
        // A credential other than the current one gets 401. This is how a rotated-out credential
        // is refused.
        if (call.Credential is not null && call.Credential != Credential)
            return Reply(401, new { error = "terminal_authentication_failed" });
        lock (_gate) return Answer(call);
    }

    /// <summary>
    /// Routes on method and path. Prefix routes are guarded by when, so their order in the switch
    /// decides which one takes a path.
    /// </summary>
    private HttpResponseMessage Answer(Call call)
    {
        var now = DateTimeOffset.UtcNow;
        // Menu image uploads carry raw bytes, so only other non-empty bodies are parsed as JSON.
        // Empty bodies leave body at default.
        var body = call.Bytes.Length > 0 && call.Path != $"/api/v1/menu-images/{call.Path.Split('/')[^1]}" ? call.Json : default;
        switch (call.Method, call.Path)
        {
            case ("GET", "/health/ready"):
                return Reply(200, new { status = "ready" });
            // Pair and rotate share this code: both check the codes and issue a new random 32-byte
            // credential.
            case ("POST", "/api/v1/terminals/pair" or "/api/v1/terminals/rotate"):
                if (body.GetProperty("businessCode").GetString() != BusinessCode || body.GetProperty("pairingCode").GetString() != PairingCode)
                    return Reply(400, new { error = call.Path.EndsWith("pair") ? "terminal_pairing_failed" : "credential_rotation_failed" });
                Credential = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                return Reply(200, new { businessId = CentralBusinessId, terminalId = Guid.NewGuid(), terminalCode = body.GetProperty("terminalCode").GetString(), credential = Credential, pairedAt = now });
            case ("POST", "/api/v1/sync/events"):
                var accepted = 0;
                // Events are handled in ascending sequence. With three stored, next is 4: sequence
                // 3 is skipped as already held, 4 is stored, and a 5 arriving before any 4 returns
                // 409 with expectedNextSequence 4.
                foreach (var item in body.GetProperty("events").EnumerateArray().OrderBy(x => x.GetProperty("terminalSequence").GetInt64()))
                {
                    var sequence = item.GetProperty("terminalSequence").GetInt64();
                    var next = Events.Count + 1;
                    if (sequence < next) continue;
                    if (sequence > next) return Reply(409, new { error = "sync_sequence_gap", expectedNextSequence = next });
                    // Recomputes the lower-case hex SHA-256 of the payload as serialized here and
                    // fails the test from inside the handler if it differs from the sent hash.
                    Assert.Equal(item.GetProperty("payloadSha256").GetString(), Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(item.GetProperty("payload")))));
                    Events.Add((item.GetProperty("eventType").GetString()!, sequence));
                    accepted++;
                }
                // Events stored before a gap stay stored even when a later event returns 409.
                return Reply(200, new { acceptedCount = accepted, duplicateCount = 0, lastAcceptedSequence = (long)Events.Count });
            case ("POST", "/api/v1/licenses/lease"):
                // Issued now, to be refreshed after a day, expiring in 30 days with grace until 37
                // days.
                var payload = JsonSerializer.Serialize(new
                {
                    leaseId = Guid.NewGuid(), subscriptionId = Guid.NewGuid(), businessId = CentralBusinessId, state = "active", planCode = "test", planName = "Test",
                    maxTerminals = 5, activeTerminalCount = 1, entitlements = new Dictionary<string, bool>(), issuedAt = now, serverUtc = now,
                    refreshAfter = now.AddDays(1), expiresAt = now.AddDays(30), graceUntil = now.AddDays(37),
                });
                var signature = _key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                return Reply(200, new { algorithm = "ES256", keyId = "test", payload, signature = Convert.ToBase64String(signature) });
            case ("PUT", _) when call.Path.StartsWith("/api/v1/owner-summaries/"):
                return Reply(200, new { day = body.GetProperty("day").GetString(), generatedAt = now, stored = true });
            case ("PUT", "/api/v1/menu-snapshot"):
                // Every image hash the snapshot names is listed as missing in the reply.
                var hashes = body.GetProperty("products").EnumerateArray().Select(x => x.GetProperty("imageSha256").GetString()).OfType<string>().ToList();
                return Reply(200, new { revision = body.GetProperty("revision").GetString(), generatedAt = now, stored = true, missingImages = hashes });
            case ("PUT", _) when call.Path.StartsWith("/api/v1/menu-images/"):
                return Reply(200, new { sha256 = call.Path.Split('/')[^1], sizeBytes = call.Bytes.Length });
            case ("GET", "/api/v1/menu-changes"):
                return Reply(200, new { changes = MenuChanges.ToArray() });
            case ("POST", _) when call.Path.StartsWith("/api/v1/menu-changes/"):
                // The change id is the second-to-last path segment, just before the result action.
                var changeId = Guid.Parse(call.Path.Split('/')[^2]);
                MenuResults.Add((changeId, body.GetProperty("status").GetString()!, body.TryGetProperty("message", out var why) ? why.GetString() : null));
                // Removing the change ends its pending state, so the next GET no longer returns
                // it.
                MenuChanges.RemoveAll(x => x.GetProperty("id").GetGuid() == changeId);
                return Reply(200, new { id = changeId, status = body.GetProperty("status").GetString() });
            case ("POST", "/api/v1/report-shares"):
                return Reply(200, new { shareId = Guid.NewGuid(), recipientEmail = body.GetProperty("recipientEmail").GetString(), expiresAt = now.AddDays(7), created = true });
            case ("GET", "/api/v1/e-documents/status"):
                return Reply(200, new { ready = true, message = "e-Belge hizmeti hazır." });
            case ("POST", "/api/v1/e-documents/taxpayer"):
                return Reply(200, new { taxId = body.GetProperty("taxId").GetString(), isEInvoiceUser = false, title = "Deneme Ltd" });
            case ("POST", "/api/v1/e-documents"):
                var documentId = Guid.NewGuid();
                // For example, the first document of the year gets "ALA", the year, and then
                // 000000001.
                var number = $"ALA{now.Year}{_documents.Count + 1:D9}";
                _documents[documentId] = (body.GetProperty("requestId").GetGuid(), number);
                return Document(documentId, IssueQueued ? "" : number);
            case ("GET", "/api/v1/e-documents/cancelled"):
                // Lists every stored document whose number a test has added to CancelledNumbers.
                return Reply(200, _documents.Where(x => CancelledNumbers.Contains(x.Value.Number)).Select(x => new
                {
                    id = x.Key, requestId = x.Value.RequestId, sourceKind = "Check", sourceId = (Guid?)null, number = x.Value.Number, cancelledAt = now,
                }).ToArray());
            case ("GET", _) when call.Path.StartsWith("/api/v1/e-documents/"):
                // The document id is the last path segment.
                var known = Guid.Parse(call.Path.Split('/')[^1]);
                return Document(known, _documents[known].Number);
            case ("POST", "/api/v1/web-push"):
                return Reply(200, new { sentCount = body.GetProperty("subscriptions").GetArrayLength(), failedCount = 0, disabledCount = 0 });
            case ("PUT", "/api/v1/device-inventory"):
                return Reply(200, new { acceptedDeviceCount = body.GetProperty("devices").GetArrayLength(), acceptedPrinterCount = 0, reportedAt = now });
            case ("POST", "/api/v1/device-inventory/heartbeat"):
                return Reply(200, new { acceptedDeviceCount = body.GetProperty("devices").GetArrayLength(), reportedAt = now });
            case ("POST", "/api/v1/terminal-logs"):
                return Reply(200, new { acceptedCount = body.GetProperty("entries").GetArrayLength(), receivedAt = now });
            case ("POST", "/api/v1/support/assist/chat"):
                // The reply quotes the first message and carries whatever RepairProposal holds,
                // including null.
                return Reply(200, new
                {
                    conversationId = body.GetProperty("conversationId").GetGuid(), outcome = "Answered",
                    reply = $"Mesajınızı aldım: \"{body.GetProperty("messages")[0].GetProperty("body").GetString()}\"", supportRequest = (object?)null,
                    repairSuggestion = RepairProposal,
                });
            case ("POST", "/api/v1/assist-cases/outcome"):
                return Reply(200, new { updated = true });
            case ("POST", "/api/v1/support/requests"):
                var ticket = Guid.NewGuid();
                _tickets[ticket] = [];
                // Opens an empty thread, then adds the opening message to it.
                return Ticket(ticket, body.GetProperty("subject").GetString()!, body.GetProperty("message").GetString()!, "Open");
            case ("GET", "/api/v1/support/requests"):
                // Lists every ticket with a fixed subject and the status Open.
                return Reply(200, _tickets.Keys.Select(x => Summary(x, "Konu", "Open")).ToArray());
            case ("GET", _) when call.Path.StartsWith("/api/v1/support/requests/"):
                return Ticket(Guid.Parse(call.Path.Split('/')[^1]), "Konu", null, "Escalated");
            case ("POST", _) when call.Path.StartsWith("/api/v1/support/requests/"):
                // A message or escalate call appends its message. A path ending in escalate sets
                // the status to Escalated, anything else to Open.
                return Ticket(Guid.Parse(call.Path.Split('/')[^2]), "Konu", body.GetProperty("message").GetString(), call.Path.EndsWith("escalate") ? "Escalated" : "Open");
            default:
                return Reply(404, new { error = "not_found" });
        }
    }

    /// <summary>
    /// A non-empty number means Issued and an empty one means Queued.
    /// </summary>
    private HttpResponseMessage Document(Guid id, string number) => Reply(200, new
    {
        id, requestId = _documents[id].RequestId, kind = "EArchive", status = number.Length > 0 ? "Issued" : "Queued", number,
        issueDate = DateOnly.FromDateTime(DateTime.UtcNow), lastError = (string?)null,
    });

    /// <summary>
    /// Adds the message when one is given, then returns the summary and the thread both nested
    /// under supportRequest and at the top level.
    /// </summary>
    private HttpResponseMessage Ticket(Guid id, string subject, string? message, string status)
    {
        if (message is not null)
            _tickets[id].Add(new { messageId = Guid.NewGuid(), requestId = id, senderType = "Customer", senderReference = "KASA-1", body = message, createdAt = DateTimeOffset.UtcNow });
        return Reply(200, new { created = true, supportRequest = new { request = Summary(id, subject, status), messages = _tickets[id] }, request = Summary(id, subject, status), messages = _tickets[id] });
    }

    /// <summary>
    /// messageCount is the number of messages stored for the ticket so far.
    /// </summary>
    private object Summary(Guid id, string subject, string status) => new
    {
        requestId = id, ticketNumber = 1L, businessId = CentralBusinessId, businessCode = BusinessCode, businessName = BusinessCode, openedByTerminalId = (Guid?)null,
        terminalCode = "KASA-1", category = "Printing", severity = "Normal", status, subject, assignedTo = (string?)null, createdAt = DateTimeOffset.UtcNow,
        updatedAt = DateTimeOffset.UtcNow, lastActivityAt = DateTimeOffset.UtcNow, resolvedAt = (DateTimeOffset?)null, closedAt = (DateTimeOffset?)null,
        messageCount = (long)_tickets[id].Count, lastSenderType = "Customer", lastMessagePreview = (string?)null,
    };

    /// <summary>
    /// Web defaults give camelCase names, matching what the server's client reads.
    /// </summary>
    private static HttpResponseMessage Reply(int status, object body) =>
        new((HttpStatusCode)status) { Content = JsonContent.Create(body, options: new JsonSerializerOptions(JsonSerializerDefaults.Web)) };

    protected override void Dispose(bool disposing)
    {
        // The server's client factory recycles its handlers; the test owns this one.
    }

    /// <summary>
    /// One recorded request: method, path, bearer parameter and raw body bytes.
    /// </summary>
    internal sealed record Call(string Method, string Path, string? Credential, byte[] Bytes)
    {
        /// <summary>
        /// Parsed again on every access. A body that is not JSON throws here.
        /// </summary>
        public JsonElement Json => JsonDocument.Parse(Bytes).RootElement;
    }
}

/// <summary>
/// The relay side of the central in the test: a WebSocket endpoint on loopback that the server's
/// relay worker dials, with the frames of 002 on it.
/// </summary>
internal sealed class TestRelay : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// Completed by the first connection only. Later connections call TrySetResult, which leaves
    /// the first session in place.
    /// </summary>
    private readonly TaskCompletionSource<Session> _sessions = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Each connection's handler awaits this, so the socket stays open until the relay is disposed.
    /// </summary>
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private TestRelay(WebApplication app) => _app = app;

    /// <summary>
    /// Port 0 is bound only at start, so the URL is read from the bound addresses after StartAsync,
    /// with the scheme switched to ws.
    /// </summary>
    public string ConnectUrl => _app.Urls.First().Replace("http://", "ws://") + "/api/v1/relay/connect";

    public static async Task<TestRelay> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Loopback only, on a port the OS picks.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var relay = new TestRelay(builder.Build());
        relay._app.UseWebSockets();
        // Accepts the WebSocket, stores it with the Authorization header as the session, then
        // holds the request open.
        relay._app.Map("/api/v1/relay/connect", async (HttpContext context) =>
        {
            var socket = await context.WebSockets.AcceptWebSocketAsync();
            relay._sessions.TrySetResult(new Session(socket, context.Request.Headers.Authorization.ToString()));
            await relay._closed.Task;
        });
        await relay._app.StartAsync();
        return relay;
    }

    /// <summary>
    /// Fails with a timeout if no worker connects within 15 seconds.
    /// </summary>
    public Task<Session> AcceptAsync() => _sessions.Task.WaitAsync(TimeSpan.FromSeconds(15));

    public async ValueTask DisposeAsync()
    {
        // Releases the held connection handlers before the app shuts down.
        _closed.TrySetResult();
        await _app.DisposeAsync();
    }

    internal sealed class Session(WebSocket socket, string authorization)
    {
        /// <summary>
        /// Passed to RelaySocket.SendAsync so two sends on the socket never run at once.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public string Authorization => authorization;

        public Task SendAsync(RelayFrame frame) => RelaySocket.SendAsync(socket, _sendLock, frame, default);

        public async Task<RelayFrame> ReceiveAsync()
        {
            // Each read is limited to 15 seconds, so a missing reply fails the test instead of
            // hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // A null message means the socket closed, which is raised as a WebSocketException.
            var message = await RelaySocket.ReceiveMessageAsync(socket, RelayFrame.Unbounded, timeout.Token) ?? throw new WebSocketException("closed");
            return RelayFrame.Decode(message);
        }

        /// <summary>A request frame in, its response frame out; notify frames on the way are passed over.</summary>
        public async Task<RelayFrame> RequestAsync(string method, string path, RelayWebUser? user = null, string body = "", Dictionary<string, string>? headers = null)
        {
            // A fresh id, used to recognize this request's response among other frames.
            var id = Guid.NewGuid().ToString("N");
            headers ??= [];
            // The JSON content type is set on every request, including ones given their own
            // headers.
            headers["Content-Type"] = "application/json";
            await SendAsync(new RelayFrame(new RelayHeader { Type = "request", Id = id, Method = method, Path = path, Query = "", WebUser = user, Headers = headers },
                Encoding.UTF8.GetBytes(body)));
            // Frames that are not this request's response, such as notify frames, are read and
            // dropped. The 15-second read limit still applies to each wait.
            while (true)
            {
                var frame = await ReceiveAsync();
                if (frame.Header.Type == "response" && frame.Header.Id == id) return frame;
            }
        }
    }
}
