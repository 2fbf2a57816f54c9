using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using Albetro.LocalApi.Services.Gmp3;
using Albetro.LocalApi.Services.Gmp3.Models;

namespace Albetro.Tests;

public sealed class DeviceJobTests
{
    [Fact]
    public async Task The_fiscal_pos_simulator_is_tested_and_takes_a_card_payment_and_a_wrong_port_fails_the_test()
    {
        // The fiscalPos entitlement is what lets the settings call below enable a fiscal device;
        // the third test shows the same settings refused with no entitlements.
        await using var api = await DeviceApi.StartAsync(entitlements: ["fiscalPos"]);

        // The simulator must be the first catalog entry and flagged as a simulator, so it can be
        // picked without any hardware.
        var catalog = await api.GetAsync<JsonElement>(api.B("/fiscal-pos/catalog"));
        Assert.Equal("albetro-sim", catalog[0].GetProperty("id").GetString());
        Assert.True(catalog[0].GetProperty("isSimulator").GetBoolean());
        // While settings still have the fiscal POS disabled, a connection test is answered with
        // 409 instead of being attempted.
        using (var disabled = await api.Client.PostAsync(api.B("/fiscal-pos/test-connection"), null))
            Assert.Equal(HttpStatusCode.Conflict, disabled.StatusCode);

        // Choosing the simulator by its catalog id is what the status label and the connection
        // test that follow reflect.
        await api.PutAsync<JsonElement>(api.B("/settings"), new { customerDisplayEnabled = false, fiscalPosEnabled = true, fiscalPosDeviceId = "albetro-sim" });
        Assert.Equal("Albetro GMP-3 Simülatör (test)", (await api.GetAsync<JsonElement>(api.B("/fiscal-pos/status"))).GetProperty("deviceLabel").GetString());
        // A passing connection test reports both an opened secure channel and a ready device.
        var tested = await api.PostAsync<JsonElement>(api.B("/fiscal-pos/test-connection"), null);
        Assert.True(tested.GetProperty("secureChannelOpen").GetBoolean());
        Assert.True(tested.GetProperty("isReady").GetBoolean());

        // Prices are in kuruş: two units at 12,500 make a check total of 25,000, which both
        // payment attempts below are measured against.
        var product = await api.CreateProductAsync("Lahmacun", 12_500);
        var check = await api.OpenCheckAsync();
        var order = await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/orders"), new
        {
            commandId = Guid.NewGuid(), expectedCheckVersion = check.Version, items = new[] { new { productId = product, quantity = 2m } }
        });
        // The order raises the check version, and each payment must quote this new value as
        // expectedCheckVersion.
        var version = order.GetProperty("checkVersion").GetInt32();
        // Paying 10,000 of the 25,000 total is refused with 400, so a fiscal POS card payment has
        // to cover the whole check.
        using (var partial = await api.Client.PostAsJsonAsync(api.B($"/checks/{check.Id}/fiscal-pos/card-payment"), Card(version, 10_000), TestApi.Json))
            Assert.Equal(HttpStatusCode.BadRequest, partial.StatusCode);
        var paid = await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/fiscal-pos/card-payment"), Card(version, 25_000));
        Assert.Equal("Closed", paid.GetProperty("checkStatus").GetString());
        // SingleAsync proves the refused partial attempt left no payment row; the one row's
        // reference holds the device id and six-digit AUTH and STAN values.
        var reference = await api.QueryAsync(db => db.Payments.Select(x => x.ExternalReference).SingleAsync());
        Assert.Matches(@"^GMP3:albetro-sim:AUTH\d{6}:STAN\d{6}:B000001$", reference);

        // A real device answers through its own host and port; nothing listens on this one.
        var closedPort = FreePort();
        // For a non-simulator device id, the connection test targets the configured host and port
        // and reports them back as endpoint in host:port form.
        await api.PutAsync<JsonElement>(api.B("/settings"), new { customerDisplayEnabled = false, fiscalPosEnabled = true, fiscalPosDeviceId = "ingenico-desk5000", fiscalPosHost = "127.0.0.1", fiscalPosPort = closedPort });
        var failed = await api.PostAsync<JsonElement>(api.B("/fiscal-pos/test-connection"), null);
        Assert.Equal($"127.0.0.1:{closedPort}", failed.GetProperty("endpoint").GetString());
        Assert.False(failed.GetProperty("deviceReachable").GetBoolean());
        // The expected text comes from a SocketException built for ConnectionRefused, so the
        // comparison follows whatever wording the runtime and operating system give that error.
        Assert.Equal(new SocketException((int)SocketError.ConnectionRefused).Message, failed.GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task The_beko_x30_stand_in_connects_and_takes_a_card_payment_for_the_whole_check()
    {
        await using var api = await DeviceApi.StartAsync(entitlements: ["bekoX30"], spooler: null, ("BekoX30:NativeLibraryDirectory", BekoStandIn.Value));

        // In this environment the SDK is loaded by the first reconnect; the second one renews the USB link.
        Assert.True((await api.PostAsync<JsonElement>(api.B("/beko-x30/reconnect"), null)).GetProperty("libraryAvailable").GetBoolean());
        // The first reconnect's work finishes in the background, so readiness is awaited before
        // the second reconnect is sent.
        await WaitForBekoAsync(api);
        // The second reconnect answers while the link is being renewed, so its immediate reply has
        // deviceConnected false; the next wait sees the device come back ready.
        Assert.False((await api.PostAsync<JsonElement>(api.B("/beko-x30/reconnect"), null)).GetProperty("deviceConnected").GetBoolean());
        var status = await WaitForBekoAsync(api);
        Assert.Equal("BX30TR000001", status.GetProperty("fiscalId").GetString());
        Assert.Equal(4, status.GetProperty("sections").GetArrayLength());

        await api.PutAsync<JsonElement>(api.B("/settings"), new { customerDisplayEnabled = false, bekoX30Enabled = true });
        // 1.5 units at 18,000 make 27,000, the exact amount paid below, so the whole check is
        // settled and closes.
        var product = await api.CreateProductAsync("Mantı", 18_000);
        var check = await api.OpenCheckAsync();
        var order = await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/orders"), new
        {
            commandId = Guid.NewGuid(), expectedCheckVersion = check.Version, items = new[] { new { productId = product, quantity = 1.5m } }
        });
        var paid = await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/beko-x30/card-payment"), Card(order.GetProperty("checkVersion").GetInt32(), 27_000));
        Assert.Equal("Closed", paid.GetProperty("checkStatus").GetString());
        var reference = await api.QueryAsync(db => db.Payments.Select(x => x.ExternalReference).SingleAsync());
        // The reference holds the fiscal id, a 36-character GUID-shaped id and a fixed suffix.
        Assert.Matches(@"^BEKO:BX30TR000001:[0-9a-f-]{36}:Z1:F1$", reference);
    }

    [Fact]
    public async Task Without_the_entitlements_beko_and_a_real_fiscal_device_stay_closed()
    {
        await using var api = await DeviceApi.StartAsync(entitlements: null);

        // With no entitlements, the beko-x30 status and reconnect routes answer 404, as if absent.
        using (var status = await api.Client.GetAsync(api.B("/beko-x30/status")))
            Assert.Equal(HttpStatusCode.NotFound, status.StatusCode);
        using (var reconnect = await api.Client.PostAsync(api.B("/beko-x30/reconnect"), null))
            Assert.Equal(HttpStatusCode.NotFound, reconnect.StatusCode);
        // A random check id is sent, and the payment route still answers 403, not a not-found
        // status.
        using (var payment = await api.Client.PostAsJsonAsync(api.B($"/checks/{Guid.NewGuid()}/beko-x30/card-payment"), Card(1, 100), TestApi.Json))
            Assert.Equal(HttpStatusCode.Forbidden, payment.StatusCode);
        // Enabling either device through settings, the beko-x30 switch or a networked fiscal
        // device id, is refused with 403 and the message fragment checked below.
        foreach (var settings in new object[]
                 {
                     new { customerDisplayEnabled = false, bekoX30Enabled = true },
                     new { customerDisplayEnabled = false, fiscalPosEnabled = true, fiscalPosDeviceId = "hugin-nova", fiscalPosHost = "10.0.0.5", fiscalPosPort = 4001 }
                 })
        {
            using var refused = await api.Client.PutAsJsonAsync(api.B("/settings"), settings, TestApi.Json);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Contains("Albetro yönetiminden açılmamış", await refused.Content.ReadAsStringAsync());
        }
    }

    /// <summary>
    /// Builds a card-payment body whose tendered amount equals the paid amount; each call gets a
    /// fresh commandId, so every request is a new command.
    /// </summary>
    private static object Card(int expectedCheckVersion, long amountKurus) => new
    {
        commandId = Guid.NewGuid(), expectedCheckVersion, method = "Card", amountKurus, tenderedAmountKurus = amountKurus, actorLabel = "Mehmet"
    };

    /// <summary>
    /// Returns a loopback port number that nothing listens on once the method returns.
    /// </summary>
    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port; LocalEndpoint gives its number after
        // Start, and Stop releases it again.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls the status route every 100 ms and returns the first status with isReady true; after
    /// about ten seconds the assert fails and shows the last status JSON.
    /// </summary>
    private static async Task<JsonElement> WaitForBekoAsync(DeviceApi api)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            var status = await api.GetAsync<JsonElement>(api.B("/beko-x30/status"));
            if (status.GetProperty("isReady").GetBoolean()) return status;
            Assert.True(DateTime.UtcNow < deadline, $"Beko X30 did not get ready: {status}");
            await Task.Delay(100);
        }
    }

    /// <summary>The Beko X30 SDK stand-in under stubs/bekox30, built once for this run.</summary>
    private static readonly Lazy<string> BekoStandIn = new(() =>
    {
        // Walks up parent folders from the test binary folder until one holds
        // stubs/bekox30/build.sh.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "bekox30", "build.sh"))) root = root.Parent!;
        var folder = Path.Combine(root.FullName, "stubs", "bekox30");
        // Runs build.sh through sh and blocks until it ends; a non-zero exit fails the test that
        // first reads the value, otherwise the bin folder is returned as the native library
        // directory.
        using var build = Process.Start(new ProcessStartInfo("sh", [Path.Combine(folder, "build.sh")]))!;
        build.WaitForExit();
        Assert.Equal(0, build.ExitCode);
        return Path.Combine(folder, "bin");
    });

    // ---- GMP-3: framing, TLV, key agreement and the financial messages ----

    [Fact]
    public void A_gmp3_frame_round_trips_with_its_length_and_lrc_and_a_damaged_one_is_refused()
    {
        // Layout: 2-byte length, 12-byte serial, 3-byte message type, the 3-byte body and 1 LRC
        // byte, 21 bytes in all; the prefix holds 19 (0x0013), the count of bytes after itself.
        var frame = new Gmp3Frame(Gmp3Frame.SerialFromText("AB12"), Gmp3Protocol.MessageType.EchoRequest, [0x01, 0x02, 0x03]);
        var bytes = frame.ToBytes();
        Assert.Equal(2 + 12 + 3 + 3 + 1, bytes.Length);
        Assert.Equal([0x00, 0x13], bytes[..2]);
        // A short serial is padded with spaces to its 12 bytes.
        Assert.Equal("AB12        "u8.ToArray(), bytes[2..14]);
        // The LRC covers the serial through the body: the span starts at index 2 and runs Length -
        // 3 bytes, leaving out the prefix and the LRC byte itself.
        Assert.Equal(Gmp3Protocol.Lrc(bytes.AsSpan(2, bytes.Length - 3)), bytes[^1]);

        var parsed = Gmp3Frame.Parse(bytes);
        Assert.True(parsed.IsType(Gmp3Protocol.MessageType.EchoRequest));
        Assert.Equal([0x01, 0x02, 0x03], parsed.Body);
        Assert.Equal("ECHO", Gmp3Protocol.MessageType.Describe(parsed.MessageType));
        // A type with no known name is described as its hex bytes.
        Assert.Equal("0xFF8A99", Gmp3Protocol.MessageType.Describe([0xFF, 0x8A, 0x99]));
        // A serial longer than 12 characters is cut to its first 12.
        Assert.Equal(Gmp3Frame.SerialFromText("ABCDEFGHIJKLMNOP"), "ABCDEFGHIJKL"u8.ToArray());

        var badLrc = (byte[])bytes.Clone();
        // Flipping every bit of the LRC byte must make Parse reject the frame.
        badLrc[^1] ^= 0xFF;
        Assert.Throws<InvalidDataException>(() => Gmp3Frame.Parse(badLrc));
        // Dropping the last byte leaves fewer bytes than the length prefix declares.
        Assert.Throws<InvalidDataException>(() => Gmp3Frame.Parse(bytes[..^1]));
        // Serial framing must round-trip a frame, and Unwrap rejects a frame that was never
        // wrapped.
        Assert.Equal(bytes, Gmp3SerialFraming.Unwrap(Gmp3SerialFraming.Wrap(bytes)));
        Assert.Throws<InvalidDataException>(() => Gmp3SerialFraming.Unwrap(bytes));
    }

    [Fact]
    public async Task The_gmp3_transport_reads_frames_split_across_reads_and_refuses_a_bad_length()
    {
        // A 300-byte body gives a 318-byte frame, and TrickleStream hands it out three bytes per
        // read, so ReadFrameAsync must keep reading until the declared length is in.
        var first = new Gmp3Frame(Gmp3Frame.SerialFromText("T1"), Gmp3Protocol.MessageType.InitRequest, new byte[300]);
        var second = Gmp3Messages.BuildSimpleFrame("T1", Gmp3Protocol.MessageType.CloseResponse);
        var transport = new Gmp3Transport(new TrickleStream([.. first.ToBytes(), .. second.ToBytes()]));
        Assert.Equal(300, (await transport.ReadFrameAsync(CancellationToken.None)).Body.Length);
        Assert.True((await transport.ReadFrameAsync(CancellationToken.None)).IsType(Gmp3Protocol.MessageType.CloseResponse));
        // Once both frames are read the stream is empty, and a further read ends in
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => transport.ReadFrameAsync(CancellationToken.None));
        // A declared length of 15 is shorter than serial, type and LRC together (16 bytes in the
        // layout above), so the transport refuses it.
        await Assert.ThrowsAsync<InvalidDataException>(() => new Gmp3Transport(new MemoryStream([0x00, 0x0F, .. new byte[15]])).ReadFrameAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData(127, new byte[] { 0x7F })]
    [InlineData(200, new byte[] { 0x81, 0xC8 })]
    [InlineData(300, new byte[] { 0x82, 0x01, 0x2C })]
    public void A_tlv_field_takes_the_length_form_its_size_needs_and_reads_back(int size, byte[] lengthBytes)
    {
        // The content is random; only the size decides the length form.
        var value = RandomNumberGenerator.GetBytes(size);
        var bytes = new Gmp3TlvWriter().Field(Gmp3Protocol.Tag.MaskedPan, value).ToArray();
        // After the 3-byte tag: 127 fits the one-byte short form 0x7F; 200 needs 0x81 and then one
        // byte, 0xC8; 300 needs 0x82 and then two big-endian bytes, 0x01 0x2C.
        Assert.Equal([.. Gmp3Protocol.Tag.MaskedPan, .. lengthBytes], bytes[..(3 + lengthBytes.Length)]);
        var node = Assert.Single(Gmp3TlvReader.Parse(bytes));
        Assert.Equal(value, node.Value);
    }

    [Fact]
    public void Tlv_groups_nest_and_are_searched_depth_first_and_malformed_lengths_are_refused()
    {
        // SequenceNo sits in both groups, 7 in the first and 9 in the second, so the depth-first
        // search order can be checked.
        var bytes = new Gmp3TlvWriter()
            .Group(Gmp3Protocol.Tag.TransactionGroup, t => t.Field(Gmp3Protocol.Tag.SequenceNo, [0, 0, 7]))
            .Group(Gmp3Protocol.Tag.BankingGroup, b => b.Field(Gmp3Protocol.Tag.AuthCode, "123456"u8).Field(Gmp3Protocol.Tag.SequenceNo, [0, 0, 9]))
            .ToArray();
        var nodes = Gmp3TlvReader.Parse(bytes);
        // Only the two group tags are at the top level; the fields are children.
        Assert.Equal(["DF02", "DF6E"], nodes.Select(x => x.TagHex).ToArray());
        Assert.Equal(2, nodes[1].Children.Count);
        // Find returns the first match in depth-first order: 7 from the first group, not the 9
        // from the second.
        Assert.Equal([0, 0, 7], Gmp3TlvReader.Find(nodes, Gmp3Protocol.Tag.SequenceNo)!.Value);
        Assert.Equal("123456"u8.ToArray(), Gmp3TlvReader.Find(nodes, Gmp3Protocol.Tag.AuthCode)!.Value);
        // A tag found nowhere in the tree gives null.
        Assert.Null(Gmp3TlvReader.Find(nodes, Gmp3Protocol.Tag.Stan));

        // The declared length of 5 is longer than the single value byte left.
        Assert.Throws<InvalidDataException>(() => Gmp3TlvReader.Parse([0xDF, 0xEE, 0x30, 0x05, 0x01]));
        // Three length bytes declaring 00 00 01 are followed by no value byte, and Parse refuses
        // it.
        Assert.Throws<InvalidDataException>(() => Gmp3TlvReader.Parse([0xDF, 0xEE, 0x30, 0x83, 0x00, 0x00, 0x01]));
    }

    [Fact]
    public void Both_sides_of_the_key_agreement_derive_the_same_session_keys_only_with_the_same_randoms()
    {
        // Two instances play the client and the device ends of one exchange.
        using var client = new Gmp3KeyAgreement();
        using var device = new Gmp3KeyAgreement();
        Assert.Equal(32, client.Random.Length);
        // Each side combines its own key with the other's public key, and both must reach the same
        // shared secret.
        var shared = client.DeriveSharedSecret(device.PublicKey);
        Assert.Equal(shared, device.DeriveSharedSecret(client.PublicKey));

        // Derive takes the client random first and the device random second; both sides must pass
        // them in that order.
        var clientContext = Gmp3SecurityContext.Derive(shared, client.Random, device.Random);
        var deviceContext = Gmp3SecurityContext.Derive(device.DeriveSharedSecret(client.PublicKey), client.Random, device.Random);
        var swapped = Gmp3SecurityContext.Derive(shared, device.Random, client.Random);
        // The text is 10 UTF-8 bytes (Ş takes two), so it fits one 16-byte block, and the test
        // expects 16 more bytes beside it.
        var cipher = clientContext.EncryptWithIv("SATIŞ 150"u8);
        Assert.Equal(16 + 16, cipher.Length);
        Assert.Equal("SATIŞ 150"u8.ToArray(), deviceContext.DecryptWithIv(cipher));
        // Encrypting the same text again must give different bytes.
        Assert.NotEqual(cipher, clientContext.EncryptWithIv("SATIŞ 150"u8));
        Assert.True(deviceContext.VerifyHmac("x"u8, clientContext.ComputeHmac("x"u8)));
        // Swapping the randoms yields different keys, so the HMAC no longer verifies.
        Assert.False(swapped.VerifyHmac("x"u8, clientContext.ComputeHmac("x"u8)));
        // A context made by Unestablished throws instead of encrypting.
        Assert.Throws<InvalidOperationException>(() => Gmp3SecurityContext.Unestablished().EncryptWithIv("x"u8));
    }

    [Fact]
    public void A_sale_request_and_its_answer_travel_encrypted_and_signed_and_a_tampered_one_is_refused()
    {
        using var client = new Gmp3KeyAgreement();
        using var device = new Gmp3KeyAgreement();
        var security = Gmp3SecurityContext.Derive(client.DeriveSharedSecret(device.PublicKey), client.Random, device.Random);

        // The encrypted body must be a whole number of 16-byte blocks; parsing back with the same
        // context returns the sequence number 0x010005, the amount and a currency value.
        var request = Gmp3Messages.BuildPaymentRequest("SW-ALBETRO1", new Gmp3PaymentRequest { SequenceNo = 0x010005, LocalTime = DateTimeOffset.Now, AmountKurus = 150, MerchantId = "M1" }, security);
        Assert.Equal(0, request.Body.Length % 16);
        Assert.Equal((0x010005, 150L, 949), Gmp3Messages.ParsePaymentRequest(request, security));

        // Arguments after the serial: sequence number, amount, approved flag, response code,
        // message, auth code, two six-digit numbers and a masked card number.
        var approved = Gmp3Messages.ParsePaymentResponse(Gmp3Messages.BuildPaymentResponse("SIM1", 5, 150, true, "00", "ONAY", "A1", "000001", "000001", "4000****0002", security), security);
        Assert.True(approved.Approved);
        Assert.Equal(("A1", 150L, 5), (approved.AuthCode, approved.AmountKurus, approved.SequenceNo));
        // An approval summary carries the response code, auth code and STAN; a refusal's carries
        // the code and message.
        Assert.Equal("ONAY (kod 00, auth A1, STAN 000001)", approved.Summary);
        var declined = Gmp3Messages.ParsePaymentResponse(Gmp3Messages.BuildPaymentResponse("SIM1", 6, 150, false, "51", "LIMIT YETERSIZ", null, null, null, null, security), security);
        Assert.False(declined.Approved);
        Assert.Equal("RET (kod 51: LIMIT YETERSIZ)", declined.Summary);
        // Response code 99 with the flag set still counts as approved, so the approval follows the
        // flag, not the code.
        Assert.True(Gmp3Messages.ParsePaymentResponse(Gmp3Messages.BuildPaymentResponse("SIM1", 7, 150, true, "99", null, null, null, null, null, security), security).Approved);

        // A context derived with the randoms swapped cannot read the request, and parsing throws.
        var other = Gmp3SecurityContext.Derive(client.DeriveSharedSecret(device.PublicKey), device.Random, client.Random);
        Assert.ThrowsAny<Exception>(() => Gmp3Messages.ParsePaymentRequest(request, other));
    }

    [Fact]
    public async Task The_client_pairs_with_the_simulator_and_the_simulator_approves_a_sale()
    {
        // Default options; the simulator listens on the Port it reports once started.
        await using var simulator = new Gmp3DeviceSimulator(new Gmp3SimulatorOptions(), null);
        simulator.Start();
        await using var client = await Gmp3Client.ConnectTcpAsync("127.0.0.1", simulator.Port, "SW-TEST", "Albetro POS", "1.0", TimeSpan.FromSeconds(5), null, CancellationToken.None);
        // A fresh connection has no secure channel until OpenSecureChannelAsync is called.
        Assert.False(client.IsSecureChannelOpen);
        await client.OpenSecureChannelAsync(CancellationToken.None);
        Assert.True(client.IsSecureChannelOpen);
        Assert.True(await client.EchoAsync(CancellationToken.None));
        // On a fresh simulator the sequence number and STAN start at 1 and grow with each sale;
        // merchant and terminal ids may be left null.
        var first = await client.SendPaymentAsync(4_250, null, null, CancellationToken.None);
        var second = await client.SendPaymentAsync(100, "M1", "T1", CancellationToken.None);
        Assert.Equal((true, 4_250L, 1, "000001"), (first.Approved, first.AmountKurus, first.SequenceNo, first.Stan));
        Assert.Equal((2, "000002"), (second.SequenceNo, second.Stan));
    }

    // ---- Beko X30 basket ----

    private static readonly BekoX30Section[] Sections = [new(1, "GENEL %20", 2000), new(2, "YİYECEK %10", 1000), new(3, "YİYECEK 2", 1000)];

    [Fact]
    public void The_beko_basket_carries_lines_in_thousandths_on_the_section_of_their_tax_with_payments_and_discount()
    {
        var basketId = Guid.NewGuid().ToString();
        // Arguments: basket id, check number 42, lines as name, unit price, quantity, line total
        // and tax, then the payments, a subtotal of 6,250 = 2,250 + 4,000, a discount of 1,000 and
        // a grand total of 5,250 = 1,000 + 4,250 paid.
        var json = BekoX30BasketBuilder.Build(basketId, 42,
            [new("  Çay  ", 1_500, 1.5m, 2_250, 1000), new("Kola", 4_000, 1m, 4_000, 2000)],
            [new(PaymentMethod.Cash, 1_000), new(PaymentMethod.Card, 4_250)],
            6_250, 1_000, 5_250, Sections);
        using var basket = JsonDocument.Parse(json);
        var root = basket.RootElement;
        Assert.Equal(basketId, root.GetProperty("basketID").GetString());
        Assert.Equal("Albetro Adisyon #42", root.GetProperty("note").GetString());
        // Without an info receipt the document type is 0 and no customerInfo is written.
        Assert.Equal(0, root.GetProperty("documentType").GetInt32());
        Assert.False(root.TryGetProperty("customerInfo", out _));
        var items = root.GetProperty("items");
        // The name is trimmed, 1.5 becomes 1,500 thousandths, and tax 1000 lands on section 2, the
        // first of the two sections at that rate.
        Assert.Equal(("Çay", 1500, 2, 1000), (items[0].GetProperty("name").GetString(), items[0].GetProperty("quantity").GetInt32(), items[0].GetProperty("sectionNo").GetInt32(), items[0].GetProperty("taxPercent").GetInt32()));
        Assert.Equal(1, items[1].GetProperty("sectionNo").GetInt32());
        // In this mapping Cash is payment type 1 and Card type 3.
        Assert.Equal([(1, 1_000), (3, 4_250)], root.GetProperty("paymentItems").EnumerateArray().Select(x => (x.GetProperty("type").GetInt32(), x.GetProperty("amount").GetInt32())).ToArray());
        Assert.Equal(1_000, root.GetProperty("adjust").GetProperty("value").GetInt32());

        // Passing an info receipt switches to document type 1 with the customer's tax id;
        // BankTransfer maps to type 18, and a zero discount writes no adjust.
        using var invoice = JsonDocument.Parse(BekoX30BasketBuilder.Build(basketId, 1, [new("Su", 1_000, 1m, 1_000, 1000)],
            [new(PaymentMethod.BankTransfer, 1_000)], 1_000, 0, 1_000, Sections, new BekoX30InfoReceipt(true, "1234567890", "FSD")));
        Assert.Equal(1, invoice.RootElement.GetProperty("documentType").GetInt32());
        Assert.Equal("1234567890", invoice.RootElement.GetProperty("customerInfo").GetProperty("taxID").GetString());
        Assert.Equal(18, invoice.RootElement.GetProperty("paymentItems")[0].GetProperty("type").GetInt32());
        Assert.False(invoice.RootElement.TryGetProperty("adjust", out _));
    }

    /// <summary>
    /// Each row breaks one rule of an otherwise consistent one-line basket of 1,000: non-UUID id,
    /// no lines, zero grand total, discount above subtotal, 900 paid, subtotal 900 against lines of
    /// 1,000, a Deposit payment, a tax rate no section has, and a quantity finer than thousandths.
    /// </summary>
    [Theory]
    [InlineData("not-a-uuid", 1, 1_000, 0, 1_000, "Card", 1000, "UUID")]
    [InlineData(null, 0, 1_000, 0, 1_000, "Card", 1000, "Boş adisyon")]
    [InlineData(null, 1, 1_000, 0, 0, "Card", 1000, "sıfırdan büyük")]
    [InlineData(null, 1, 1_000, 1_500, 1_000, "Card", 1000, "indirimi")]
    [InlineData(null, 1, 1_000, 0, 1_000, "Card", 900, "ödeme planı")]
    [InlineData(null, 1, 900, 0, 1_000, "Card", 1000, "ürün toplamı")]
    [InlineData(null, 1, 1_000, 0, 1_000, "Deposit", 1000, "desteklenmiyor")]
    [InlineData(null, 2, 1_000, 0, 1_000, "Card", 1000, "KDV")]
    [InlineData(null, 3, 1_000, 0, 1_000, "Card", 1000, "hassasiyet")]
    public void A_basket_the_device_would_refuse_is_not_built(string? basketId, int lineCase, long subtotal, long discount, long grandTotal, string method, long paid, string message)
    {
        // lineCase 0 gives no lines, 2 a tax of 800 that no section carries, 3 a quantity of
        // 1.2345 that would be 1,234.5 thousandths; any other value gives a valid line.
        IReadOnlyList<BekoX30OrderLine> lines = lineCase switch
        {
            0 => [],
            2 => [new("Rakı", 1_000, 1m, 1_000, 800)],
            3 => [new("Peynir", 1_000, 1.2345m, 1_000, 1000)],
            _ => [new("Su", 1_000, 1m, 1_000, 1000)]
        };
        var exception = Assert.Throws<BekoX30Exception>(() => BekoX30BasketBuilder.Build(basketId ?? Guid.NewGuid().ToString(), 1, lines,
            [new(Enum.Parse<PaymentMethod>(method), paid)], subtotal, discount, grandTotal, Sections));
        // The last row argument is a fragment the refusal message must contain.
        Assert.Contains(message, exception.Message);
        // These refusals are flagged as having a known outcome.
        Assert.False(exception.OutcomeUnknown);
    }

    /// <summary>A stream that hands out at most three bytes a read.</summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        /// <summary>
        /// Caps each async read at three bytes, so a reader has to loop to assemble a frame.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            base.ReadAsync(buffer[..Math.Min(3, buffer.Length)], cancellationToken);
    }
}
