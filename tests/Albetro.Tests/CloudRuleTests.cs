/*
 * Exercises the local API's cloud features against an in-process API and a fake central. It covers
 * outbox sync and sequence realignment, how central refusals are mapped, applying central menu
 * changes, the push-subscription cap and batched ready notices, and relay forwarding rules. The
 * first five tests start a CloudApi and seed state through HTTP calls or through a database
 * context taken from a fresh scope. They then assert on HTTP results and on what the fake central
 * recorded. The remaining tests call the relay policy, relay socket and e-document helpers
 * directly, the socket test over a real loopback WebSocket pair.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.Relay;

namespace Albetro.Tests;

public sealed class CloudRuleTests
{
    [Fact]
    public async Task A_sequence_gap_realigns_the_outbox_to_what_the_central_expects_and_resends_are_not_counted_twice()
    {
        // Each test owns its API instance, so outbox counters, central recordings and
        // subscriptions never leak between tests.
        await using var api = await CloudApi.StartAsync();
        await api.AddOutboxEventsAsync("check.opened");
        // This first sync establishes the central's baseline: after it, the central holds
        // sequences 1 and 2.
        await api.PostAsync<JsonElement>(api.B("/cloud/sync-now"), null);

        // After a restore the server's counter runs ahead of the central: the central answers with the sequence it expects.
        await using (var scope = api.Services.CreateAsyncScope())
        {
            // A separate scope gives a context whose write goes straight to the database, outside
            // any request the API is handling.
            var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            // Raises the assigned counter from 2 to 10, so the next events are numbered after 10
            // while the central still expects 3.
            await db.CloudConnections.ExecuteUpdateAsync(x => x.SetProperty(c => c.LastAssignedSequence, 10));
        }
        await api.AddOutboxEventsAsync("check.closed", "payment.created");
        var gap = await api.SendAsync(HttpMethod.Post, api.B("/cloud/sync-now"));
        // The jump past 3 must surface to the caller as 409 Conflict, carrying the central's
        // expected number in the body.
        Assert.Equal(HttpStatusCode.Conflict, gap.Status);
        Assert.Equal(3, JsonDocument.Parse(gap.Text).RootElement.GetProperty("expectedNextSequence").GetInt64());
        var status = await api.GetAsync<JsonElement>(api.B("/cloud/status"));
        // After the refusal the connection is in Error, both new events are still pending, and the
        // counter has been pulled back to 2, which is the expected 3 minus one.
        Assert.Equal(("Error", 2L, 2L), (status.GetProperty("state").GetString(), status.GetProperty("pendingEventCount").GetInt64(), status.GetProperty("lastAssignedSequence").GetInt64()));

        // The retry renumbers the two pending events as 3 and 4 from the realigned counter.
        var synced = await api.PostAsync<JsonElement>(api.B("/cloud/sync-now"), null);
        Assert.Equal(("Synced", 4L), (synced.GetProperty("state").GetString(), synced.GetProperty("lastAssignedSequence").GetInt64()));
        // Each sequence appears once: the refused batch numbered after 10 left nothing on the
        // central, so the resend does not duplicate events.
        Assert.Equal([("business.created", 1L), ("check.opened", 2), ("check.closed", 3), ("payment.created", 4)], api.Central.Events);
    }

    [Fact]
    public async Task Central_refusals_map_to_the_gateway_statuses_and_are_kept_on_the_connection()
    {
        await using var api = await CloudApi.StartAsync();
        // Each row pairs a central status with the expected local HTTP status and a fragment of
        // the message. A central code of 0 stands for no answer at all, which is expected as 503.
        foreach (var (central, expected, text) in new[]
        {
            (401, HttpStatusCode.BadGateway, "Anahtarı Yenile"),
            (403, HttpStatusCode.BadGateway, "Anahtarı Yenile"),
            (429, HttpStatusCode.TooManyRequests, "Çok fazla istek"),
            (500, HttpStatusCode.BadGateway, "Albetro bulut işlemi tamamlanamadı."),
            (0, HttpStatusCode.ServiceUnavailable, "İnternet bağlantısı veya Albetro bulut sunucusu kullanılamıyor."),
        })
        {
            // The fake central refuses every call until Failure is cleared, and the second and
            // third values of the tuple are not used here.
            api.Central.Failure = (central, "refused", null);
            // One event is added per row, so five events pile up unsent across the loop.
            await api.AddOutboxEventsAsync("check.opened");
            var refused = await api.SendAsync(HttpMethod.Post, api.B("/cloud/sync-now"));
            Assert.Equal(expected, refused.Status);
            Assert.Contains(text, JsonDocument.Parse(refused.Text).RootElement.GetProperty("message").GetString());
        }

        // The last refusal stays on the connection until a sync goes through.
        Assert.Equal("İnternet bağlantısı veya Albetro bulut sunucusu kullanılamıyor.",
            (await api.GetAsync<JsonElement>(api.B("/cloud/status"))).GetProperty("lastSyncError").GetString());
        // Clearing the failure lets the following sync carry the whole backlog.
        api.Central.Failure = null;
        var synced = await api.PostAsync<JsonElement>(api.B("/cloud/sync-now"), null);
        // A successful sync clears lastSyncError to JSON null and leaves nothing pending.
        Assert.Equal((JsonValueKind.Null, 0L), (synced.GetProperty("lastSyncError").ValueKind, synced.GetProperty("pendingEventCount").GetInt64()));
        // There are six central events: business.created plus the five check.opened events queued
        // while the central refused, each sent once.
        Assert.Equal(6, api.Central.Events.Count);
    }

    [Fact]
    public async Task Menu_changes_apply_each_kind_reject_what_cannot_apply_and_are_never_applied_twice()
    {
        await using var api = await CloudApi.StartAsync();
        // Prices are integers in kuruş, so 2_500 is 25.00.
        var drinks = (await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "İçecekler" })).GetProperty("id").GetGuid();
        var tea = await api.CreateProductAsync(drinks, "Çay", 2_500);
        var coffee = await api.CreateProductAsync(drinks, "Kahve", 6_000);
        // The create change is kept in a variable so that exactly the same change can be sent
        // again later to test idempotence.
        var created = FakeCentral.MenuChange("product.create", Guid.NewGuid(), 0, new { categoryId = drinks, name = "Limonata", priceKurus = 4_000 });
        // The changes are answered in this order: options for tea, an update to an empty name, a
        // reorder putting coffee before tea, the create, a delete of tea, and an update for an
        // unknown product.
        api.Central.MenuChanges.AddRange(
        [
            FakeCentral.MenuChange("product.options", tea, 1, new { optionGroups = new[] { new { name = "Şeker", isRequired = true, minimumSelection = 1, maximumSelection = 1,
                options = new[] { new { name = "Şekerli", priceDeltaKurus = 0 }, new { name = "Limonlu", priceDeltaKurus = 200 } } } } }),
            FakeCentral.MenuChange("product.update", coffee, 1, new { name = "" }),
            FakeCentral.MenuChange("category.product-order", drinks, 1, new { productIds = new[] { coffee, tea } }),
            created,
            FakeCentral.MenuChange("product.delete", tea, 1, new { }),
            FakeCentral.MenuChange("product.update", Guid.NewGuid(), 1, new { name = "Yok" }),
        ]);
        var result = await api.PostAsync<JsonElement>(api.B("/cloud/menu-sync-now"), null);
        // Applied and rejected counts come from the six results: options, reorder and create
        // apply, while the empty name, the delete kind and the unknown product are rejected.
        Assert.Equal((3, 3), (result.GetProperty("applied").GetInt32(), result.GetProperty("rejected").GetInt32()));
        // Results are recorded in the same order the changes were queued, so indexes 1, 4 and 5
        // are the three rejections.
        Assert.Equal(["Applied", "Rejected", "Applied", "Applied", "Rejected", "Rejected"], api.Central.MenuResults.Select(x => x.Status));
        Assert.DoesNotContain("kasada değişti", api.Central.MenuResults[1].Message);
        // A delete is refused as a kind this server cannot apply, rather than being treated as a
        // missing product.
        Assert.StartsWith("Bu değişiklik türünü bu Server sürümü uygulayamıyor", api.Central.MenuResults[4].Message);
        Assert.Equal("Ürün Server'da bulunamadı.", api.Central.MenuResults[5].Message);

        var catalog = await api.GetAsync<JsonElement>(api.B("/catalog"));
        var products = catalog.GetProperty("products").EnumerateArray().ToList();
        // Sort order follows the reorder, coffee then tea, with the new product placed after them.
        Assert.Equal(["Kahve", "Çay", "Limonata"], products.OrderBy(x => x.GetProperty("sortOrder").GetInt32()).Select(x => x.GetProperty("name").GetString()));
        // Tea is still present because the delete was rejected, and its option group carries the
        // prices from the options change.
        var options = products.Single(x => x.GetProperty("name").GetString() == "Çay").GetProperty("optionGroups")[0].GetProperty("options");
        Assert.Equal(200, options[1].GetProperty("priceDeltaKurus").GetInt64());

        // The central sends an applied change again (its answer was lost): reported applied, nothing made twice.
        api.Central.MenuChanges.Add(created);
        // Resending a change already applied must not create a second product.
        await api.PostAsync<JsonElement>(api.B("/cloud/menu-sync-now"), null);
        // The duplicate is still reported as Applied, so the central does not keep retrying it.
        Assert.Equal("Applied", api.Central.MenuResults[^1].Status);
        Assert.Single((await api.GetAsync<JsonElement>(api.B("/catalog"))).GetProperty("products").EnumerateArray(), x => x.GetProperty("name").GetString() == "Limonata");
    }

    [Fact]
    public async Task Push_subscriptions_stay_within_the_business_limit_and_a_ready_notice_goes_to_all_in_one_batch()
    {
        // Licensing is requested here, and the ready notice later in this test is sent through the
        // central.
        await using var api = await CloudApi.StartAsync(licensed: true);
        await using (var scope = api.Services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            // Creation times are spaced one minute apart from a day ago, which makes subscription
            // 0 the oldest.
            var start = DateTimeOffset.UtcNow.AddDays(-1);
            // Exactly one non-admin user belongs to the business, and SingleAsync throws if that
            // is not so.
            var owner = await db.Users.Where(x => x.BusinessId == api.BusinessId && !x.IsSystemAdmin).Select(x => x.Id).SingleAsync();
            for (var i = 0; i < 200; i++)
                db.WebPushSubscriptions.Add(new WebPushSubscription
                {
                    Id = Guid.NewGuid(), BusinessId = api.BusinessId, UserId = owner, TerminalId = $"telefon-{i}", Endpoint = $"https://push.example.com/{i}",
                    P256dh = "k", Auth = "a", CreatedAt = start.AddMinutes(i), UpdatedAt = start.AddMinutes(i), Version = 1,
                });
            await db.SaveChangesAsync();
        }
        await api.PutAsync<JsonElement>(api.B("/push-subscription"), CloudApi.PushSubscription("https://push.example.com/kasa"));
        // The same endpoint is put twice; the second put must not add a row.
        await api.PutAsync<JsonElement>(api.B("/push-subscription"), CloudApi.PushSubscription("https://push.example.com/kasa"));
        await using (var scope = api.Services.CreateAsyncScope())
        {
            var endpoints = await scope.ServiceProvider.GetRequiredService<AlbetroDbContext>().WebPushSubscriptions.Select(x => x.Endpoint).ToListAsync();
            // There are 201 candidates in total (200 seeded plus the new endpoint). The count
            // stays at 200 because the oldest was dropped and the repeat put made no duplicate.
            Assert.Equal(200, endpoints.Count);
            Assert.DoesNotContain("https://push.example.com/0", endpoints);
            Assert.Contains("https://push.example.com/kasa", endpoints);
        }

        // Giving the product the first preparation group is what sends its order to a kitchen
        // ticket.
        var group = (await api.GetAsync<JsonElement>(api.B("/preparation-groups")))[0].GetProperty("id").GetGuid();
        var category = (await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "Yemek" })).GetProperty("id").GetGuid();
        var soup = await api.CreateProductAsync(category, "Çorba", 9_000, group);
        var (check, version) = await api.OpenCheckAsync();
        // The order must state the check version returned when the check was opened.
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/orders"), new { commandId = Guid.NewGuid(), expectedCheckVersion = version, items = new[] { new { productId = soup, quantity = 2m } } });
        var ticket = (await api.GetAsync<JsonElement>(api.B("/kitchen/tickets"))).EnumerateArray().Single();
        // Only the move to Ready sends a notice.
        foreach (var status in new[] { "InPreparation", "Ready" })
            ticket = await api.PostAsync<JsonElement>(api.B($"/kitchen/tickets/{ticket.GetProperty("id").GetGuid()}/status"),
                new { commandId = Guid.NewGuid(), expectedVersion = ticket.GetProperty("version").GetInt32(), status });
        var push = (await api.Central.WaitForAsync("/api/v1/web-push")).Json;
        // All 200 kept subscriptions are addressed in a single call.
        Assert.Equal(200, push.GetProperty("subscriptions").GetArrayLength());
        // InPreparation produced no web-push call and Ready produced exactly one.
        Assert.Single(api.Central.Calls, x => x.Path == "/api/v1/web-push");
    }

    [Fact]
    public async Task The_forwarder_keeps_relayed_requests_to_what_each_identity_may_reach()
    {
        // This instance is left unpaired, and the forwarder is then called directly with business
        // id as its last argument.
        await using var api = await CloudApi.StartAsync(paired: false);
        var forwarder = api.Services.GetRequiredService<RelayForwarder>();
        // The helper builds a minimal request header with an unrelated Host value and a
        // zero-filled body of the given size, then returns only the response status.
        async Task<int?> Status(string method, string path, RelayWebUser? user = null, RelayRoomGuest? guest = null, int bodyBytes = 0) =>
            (await forwarder.ForwardAsync(new RelayHeader
            {
                Type = "request", Id = "r", Method = method, Path = path, Query = "", WebUser = user, RoomGuest = guest,
                Headers = new Dictionary<string, string> { ["Content-Type"] = "application/json", ["Host"] = "kotu.example" },
            }, new byte[bodyBytes], default, api.BusinessId)).Header.Status;

        var owner = new RelayWebUser("sahip@example.com", "Owner");
        var room = new RelayRoomGuest("abcdefghjk");
        Assert.Equal(200, await Status("GET", api.B("/service-areas"), owner));
        // An unusual method is a bad request before any identity check.
        Assert.Equal(400, await Status("TRACE", api.B("/service-areas"), owner));
        // A dot segment is refused with 400 even for an owner.
        Assert.Equal(400, await Status("GET", "/api/v1/businesses/../system/info", owner));
        // Deleting a product through the relay is forbidden for the owner.
        Assert.Equal(403, await Status("DELETE", api.B($"/products/{Guid.NewGuid()}"), owner));
        // An unknown role string is refused rather than mapped to a nearby role.
        Assert.Equal(403, await Status("GET", api.B("/catalog"), new RelayWebUser("sahip@example.com", "Owner1")));
        // Sending a web user and a room guest together is refused.
        Assert.Equal(403, await Status("GET", api.B("/catalog"), owner, room));
        Assert.Equal(403, await Status("GET", api.B("/catalog"), guest: room));
        // The body is one byte over 1 MiB, which gives 413.
        Assert.Equal(413, await Status("POST", api.B("/service-areas"), owner, bodyBytes: 1024 * 1024 + 1));
        // Without an identity a relayed call is no one: no session, no device and no local trust.
        Assert.Equal(401, await Status("GET", api.B("/catalog")));
        // With no identity, the onboarding path gives 403 where the business path gives 401.
        Assert.Equal(403, await Status("GET", "/api/v1/onboarding/cloud-backups"));
    }

    /// <summary>
    /// Only a business path passes. Empty segments, dot segments whether literal or
    /// percent-encoded, backslashes, spaces and the health route are all refused.
    /// </summary>
    [Theory]
    [InlineData("/api/v1/businesses/9c8f0b7e-0000-4000-8000-000000000001/catalog", true)]
    [InlineData("/health/live", false)]
    [InlineData("/api/v1//businesses", false)]
    [InlineData("/api/v1/businesses/../system", false)]
    [InlineData("/api/v1/businesses/%2e%2e/system", false)]
    [InlineData("/api/v1/businesses\\x", false)]
    [InlineData("/api/v1/a b", false)]
    public void Only_the_plain_REST_surface_is_relayed(string path, bool allowed) => Assert.Equal(allowed, RelayPolicy.IsAllowedPath(path));

    /// <summary>
    /// An IPv4-mapped IPv6 address is unwrapped to plain IPv4. Private, shared, loopback,
    /// link-local and unique-local ranges, and text that does not parse, give null.
    /// </summary>
    [Theory]
    [InlineData("8.8.8.8", "8.8.8.8")]
    [InlineData("::ffff:8.8.4.4", "8.8.4.4")]
    [InlineData("2001:4860::8888", "2001:4860::8888")]
    [InlineData("10.1.2.3", null)]
    [InlineData("172.20.0.1", null)]
    [InlineData("192.168.1.5", null)]
    [InlineData("100.64.0.1", null)]
    [InlineData("127.0.0.1", null)]
    [InlineData("::1", null)]
    [InlineData("fe80::1", null)]
    [InlineData("fd00::2", null)]
    [InlineData("not an address", null)]
    public void Only_a_public_client_address_is_passed_on(string forwarded, string? expected) =>
        Assert.Equal(expected, RelayPolicy.PublicClientAddress(forwarded)?.ToString());

    [Fact]
    public void Relayed_identities_travel_intact_and_malformed_ones_are_dropped()
    {
        var user = new RelayWebUser("şule@example.com", "Waiter", "Şule Çağlar", "garson");
        // Encoding then decoding must return an equal record, including non-ASCII characters.
        Assert.Equal(user, RelayPolicy.DecodeWebUser(RelayPolicy.EncodeWebUser(user)));
        Assert.Null(RelayPolicy.DecodeWebUser(RelayPolicy.EncodeWebUser(user with { Email = "iki@@example.com" })));
        Assert.Null(RelayPolicy.DecodeWebUser(RelayPolicy.EncodeWebUser(user with { Surface = "garson web" })));
        Assert.Null(RelayPolicy.DecodeWebUser("bozuk*"));
        // This room code differs only in its last character from the one the forwarder test
        // accepts, yet it does not survive the round trip.
        Assert.Null(RelayPolicy.DecodeRoomGuest(RelayPolicy.EncodeRoomGuest(new RelayRoomGuest("abcdefghj1"))));
        var business = Guid.NewGuid();
        // BusinessPath strips the matching business prefix, and a product image PUT is a permitted
        // web write.
        Assert.True(RelayPolicy.IsWebWriteAllowed("PUT", RelayPolicy.BusinessPath($"/api/v1/businesses/{business}/products/{Guid.NewGuid()}/image", business)));
        Assert.False(RelayPolicy.IsWebWriteAllowed("POST", RelayPolicy.BusinessPath($"/api/v1/businesses/{business}/categories", business)));
        // A path for another business id gives null.
        Assert.Null(RelayPolicy.BusinessPath($"/api/v1/businesses/{Guid.NewGuid()}/stock-items", business));
    }

    [Fact]
    public async Task A_relay_socket_passes_whole_binary_frames_and_refuses_text_and_oversized_ones()
    {
        // Port 0 lets the system pick a free loopback port, so the test needs no fixed port.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync((IPEndPoint)listener.LocalEndpoint);
        using var accepted = await listener.AcceptTcpClientAsync();
        // A zero keep-alive interval keeps pings out of the stream, and the server and peer
        // sockets are the two ends of one TCP connection.
        using var server = WebSocket.CreateFromStream(accepted.GetStream(), isServer: true, null, TimeSpan.Zero);
        using var peer = WebSocket.CreateFromStream(client.GetStream(), isServer: false, null, TimeSpan.Zero);
        // RelaySocket.SendAsync takes the semaphore so that concurrent senders cannot interleave
        // their frames.
        using var sendLock = new SemaphoreSlim(1, 1);

        await peer.SendAsync(Encoding.UTF8.GetBytes("merhaba"), WebSocketMessageType.Text, endOfMessage: true, default);
        // Text messages are refused whatever their size; only binary frames are relay messages.
        Assert.Equal("İleti ikili değil.", (await Assert.ThrowsAsync<RelayProtocolException>(() => RelaySocket.ReceiveMessageAsync(server, 1024, default))).Message);

        var frame = new RelayFrame(new RelayHeader { Type = "response", Id = "1", Status = 200 }, new byte[40_000]);
        await RelaySocket.SendAsync(peer, sendLock, frame, default);
        // A 40,000-byte body plus its header fits under the 64 KiB limit and decodes whole.
        var received = RelayFrame.Decode((await RelaySocket.ReceiveMessageAsync(server, 64 * 1024, default))!);
        Assert.Equal((200, 40_000), (received.Header.Status, received.Body.Length));

        await RelaySocket.SendAsync(peer, sendLock, frame, default);
        // The same frame sent again is over a 20,000-byte limit and is refused rather than cut
        // short.
        Assert.Equal("İleti çok büyük.", (await Assert.ThrowsAsync<RelayProtocolException>(() => RelaySocket.ReceiveMessageAsync(server, 20_000, default))).Message);
    }

    /// <summary>
    /// A pair of ids differing only in the last digit, one valid and one not, shows that the check
    /// digit is verified. Nine digits, a leading zero on the eleven-digit form and a non-ASCII
    /// digit are all refused.
    /// </summary>
    [Theory]
    [InlineData("1234567890", true)]
    [InlineData("1234567891", false)]
    [InlineData("10000000146", true)]
    [InlineData("10000000147", false)]
    [InlineData("01000000146", false)]
    [InlineData("11111111111", true)]
    [InlineData("123456789", false)]
    [InlineData("12345678٩0", false)]
    public void Tax_numbers_pass_only_with_their_check_digits(string taxId, bool valid) => Assert.Equal(valid, EDocumentTaxIds.IsValid(taxId));

    /// <summary>
    /// Each row gives the expected failed field and message, with null meaning the buyer is
    /// accepted. The taxId row checks only the field, because its message is null.
    /// </summary>
    [Theory]
    [InlineData("1234567890", "Deneme Ltd", null, null, null, null)]
    [InlineData("10000000146", "Ali", " Kaya ", null, null, null)]
    [InlineData("11111111111", "Ali", null, null, null, null)]
    [InlineData("10000000146", "Ali", null, null, "familyName", "Alıcının soyadı zorunludur.")]
    [InlineData("1234567890", " ", null, null, "name", "Şirket unvanı zorunludur.")]
    [InlineData("1234567890", "Deneme Ltd", null, "ali@", "email", "E-posta adresi geçersiz.")]
    [InlineData("1234567891", "Deneme Ltd", null, null, "taxId", null)]
    public void A_buyer_is_read_whole_or_refused_at_its_first_faulty_field(string taxId, string name, string? familyName, string? email, string? field, string? message)
    {
        // Read returns either a buyer or the first failing field with its message; the middle
        // address inputs are left null.
        var (buyer, failedField, failure) = EDocumentBuyerRules.Read(new EDocumentBuyerInput(taxId, name, familyName, null, null, null, null, email));
        Assert.Equal(field, failedField);
        if (message is not null) Assert.Equal(message, failure);
        if (field is null)
        {
            // Ten digits mark a company, and the family name is trimmed, so " Kaya " becomes
            // "Kaya".
            Assert.Equal((taxId.Length == 10, familyName?.Trim()), (buyer!.IsCompany, buyer.FamilyName));
            // The mask keeps the first two and last two digits and stars the six in between.
            Assert.Equal("12******90", EDocumentTaxIds.Mask("1234567890"));
        }
    }
}
