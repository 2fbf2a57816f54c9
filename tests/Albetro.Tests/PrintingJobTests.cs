/*
 * Exercises printing end to end through the real server and in isolated unit checks of rendering,
 * retry rules, status-bit mapping and printer discovery. The end-to-end tests run DeviceApi, which
 * swaps in RecordingSpooler so that printer status bits can be set and every spooled document can
 * be read back. SpooledTextAsync re-renders the stored payload and compares it byte for byte with
 * what was spooled, then returns its text lines for the assertions. Background work is observed by
 * polling: WaitForJobAsync waits for a job status, and ExpirePrinterWaitAsync moves jobs past the
 * printer wait window until the worker fails them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Services;

namespace Albetro.Tests;

public sealed class PrintingJobTests
{
    /// <summary>
    /// Printer names double as keys in RecordingSpooler.Status and Documents, so the same constants
    /// must be used when setting status bits and when looking up dispatched tickets.
    /// </summary>
    private const string Kasa = "Kasa Yazıcısı";
    private const string Mutfak = "Mutfak Yazıcısı";

    [Fact]
    public async Task Printers_routing_tickets_receipts_failures_and_the_terminal_agent_work_end_to_end()
    {
        var spooler = new RecordingSpooler(Kasa, Mutfak);
        await using var api = await DeviceApi.StartAsync(entitlements: [], spooler: spooler);

        // Installed printers, the two roles with their test pages, confirmed; a sample receipt.
        var installed = await api.GetAsync<JsonElement>(api.B("/printers/installed"));
        // The names come back in the spooler's key order, and "Kasa" sorts before "Mutfak".
        Assert.Equal([Kasa, Mutfak], installed.EnumerateArray().Select(x => x.GetProperty("name").GetString()!).ToArray());
        foreach (var (role, printer) in new[] { ("Check", Kasa), ("Kitchen", Mutfak) })
        {
            var assignment = await api.PostAsync<JsonElement>(api.B("/printer-assignments"), new { commandId = Guid.NewGuid(), role, windowsPrinterName = printer, actorLabel = "Mehmet" });
            // Each assignment queues a test page, and confirm-test is accepted only after that
            // page has spooled; the second test shows that confirming earlier returns Conflict.
            await api.WaitForJobAsync(assignment.GetProperty("lastTestPrintJobId").GetGuid(), "Spooled");
            var confirmed = await api.PostAsync<JsonElement>(api.B($"/printer-assignments/{role}/confirm-test"), new { commandId = Guid.NewGuid(), success = true, actorLabel = "Mehmet" });
            Assert.Equal("Confirmed", confirmed.GetProperty("status").GetString());
        }
        var sample = await api.PostAsync<JsonElement>(api.B("/printer-assignments/Check/sample-receipt"), new { commandId = Guid.NewGuid(), footer = "Teşekkürler" });
        var sampleJob = sample.GetProperty("id").GetGuid();
        await api.WaitForJobAsync(sampleJob, "Spooled");
        Assert.Contains("ÖRNEK FİŞ", await api.SpooledTextAsync(spooler, sampleJob));

        // A preparation group with its confirmed printer, and products routed to the groups.
        var groups = await api.GetAsync<JsonElement>(api.B("/preparation-groups"));
        // After the Kitchen role is confirmed, the first preparation group already lists Mutfak as
        // its printer, so kitchen products route there without further setup.
        var kitchenGroup = groups[0].GetProperty("id").GetGuid();
        Assert.Equal(Mutfak, groups[0].GetProperty("printers")[0].GetProperty("windowsPrinterName").GetString());
        var bar = (await api.PostAsync<JsonElement>(api.B("/preparation-groups"), new { commandId = Guid.NewGuid(), name = "Bar", sortOrder = 1 })).GetProperty("id").GetGuid();
        var barPrinter = await api.PostAsync<JsonElement>(api.B($"/preparation-groups/{bar}/printers"), new { commandId = Guid.NewGuid(), windowsPrinterName = Kasa, actorLabel = "Mehmet" });
        await api.WaitForJobAsync(barPrinter.GetProperty("lastTestPrintJobId").GetGuid(), "Spooled");
        await api.PostAsync<JsonElement>(api.B($"/preparation-group-printers/{barPrinter.GetProperty("id").GetGuid()}/confirm-test"), new { commandId = Guid.NewGuid(), success = true, actorLabel = "Mehmet" });
        var coffee = await api.CreateProductAsync("Türk Kahvesi", 6_000, bar);
        var meatballs = await api.CreateProductAsync("Köfte", 25_000, kitchenGroup);
        // Su is created without preparation groups, so the order cannot route it; it appears only
        // in the order's notice and on no ticket.
        var water = await api.CreateProductAsync("Su", 1_000);

        // An order prints one ticket per printer with that printer's lines; an unrouted product is named once.
        var check = await api.OpenCheckAsync();
        var order = await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/orders"), new
        {
            commandId = Guid.NewGuid(),
            expectedCheckVersion = check.Version,
            items = new[] { new { productId = coffee, quantity = 2m }, new { productId = meatballs, quantity = 1m }, new { productId = water, quantity = 1m } }
        });
        Assert.Contains("Su", order.GetProperty("notice").GetString());
        // One dispatch per printer, keyed by printer name: coffee goes to Kasa through the Bar
        // group and meatballs go to Mutfak through the kitchen group.
        var tickets = order.GetProperty("printDispatches").EnumerateArray().ToDictionary(x => x.GetProperty("printerName").GetString()!, x => x.GetProperty("printJobId").GetGuid());
        Assert.Equal([Kasa, Mutfak], tickets.Keys.Order().ToArray());
        await api.WaitForJobAsync(tickets[Kasa], "Spooled");
        await api.WaitForJobAsync(tickets[Mutfak], "Spooled");
        var barTicket = await api.SpooledTextAsync(spooler, tickets[Kasa]);
        Assert.Contains("2 x Türk Kahvesi", barTicket);
        Assert.Contains("Bar", barTicket);
        Assert.DoesNotContain("Köfte", barTicket);
        Assert.Contains("1 x Köfte", await api.SpooledTextAsync(spooler, tickets[Mutfak]));

        // The fiscal card payment on the built-in simulator closes the check and prints its receipt.
        await api.PutAsync<JsonElement>(api.B("/settings"), new { customerDisplayEnabled = false, fiscalPosEnabled = true, fiscalPosDeviceId = "albetro-sim" });
        // The grand total is 2 × 6_000 + 25_000 + 1_000 = 38_000 kuruş, which the receipt prints
        // as 380,00 TL.
        var total = order.GetProperty("checkGrandTotalKurus").GetInt64();
        await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/fiscal-pos/card-payment"), new
        {
            commandId = Guid.NewGuid(), expectedCheckVersion = order.GetProperty("checkVersion").GetInt32(),
            method = "Card", amountKurus = total, tenderedAmountKurus = total, actorLabel = "Mehmet"
        });
        // This is the first check receipt the test causes, so SingleAsync finds exactly one
        // CheckReceipt job.
        var receiptJob = await api.QueryAsync(db => db.PrintJobs.Where(x => x.Type == PrintJobType.CheckReceipt).Select(x => x.Id).SingleAsync());
        await api.WaitForJobAsync(receiptJob, "Spooled");
        var receipt = await api.SpooledTextAsync(spooler, receiptJob);
        Assert.Contains("ADİSYON", receipt);
        Assert.Contains("TOPLAM 380,00 TL", receipt);
        Assert.Contains("Kart: 380,00 TL", receipt);

        // Two tickets fail for good while the kitchen printer stays offline: one is reprinted, one dismissed.
        spooler.Status[Mutfak] = PrinterStatusWatch.Offline;
        var failed = new List<Guid>();
        foreach (var quantity in new[] { 2m, 3m })
        {
            // Tables "2" and "3" give these service points codes M2 and M3, distinct from the
            // first table's M1.
            var current = await api.GetAsync<JsonElement>(api.B($"/checks/{(await api.OpenCheckAsync(quantity.ToString())).Id}"));
            var sent = await api.PostAsync<JsonElement>(api.B($"/checks/{current.GetProperty("id").GetGuid()}/orders"), new
            {
                commandId = Guid.NewGuid(), expectedCheckVersion = current.GetProperty("version").GetInt32(),
                items = new[] { new { productId = meatballs, quantity } }
            });
            // Only meatballs are ordered, so each order yields a single dispatch, the Mutfak
            // ticket.
            failed.Add(sent.GetProperty("printDispatches")[0].GetProperty("printJobId").GetGuid());
        }
        foreach (var id in failed) await api.WaitForJobAsync(id, "RetryWait");
        // Jobs that wait for a printer fail only after fifteen minutes from creation, so the
        // helper back-dates them instead of waiting.
        await api.ExpirePrinterWaitAsync(failed);
        var listed = await api.GetAsync<JsonElement>(api.B("/print-jobs/failed"));
        Assert.Equal(["2 x Köfte", "3 x Köfte"], listed.EnumerateArray().Select(x => x.GetProperty("summary").GetString()!).Order().ToArray());
        Assert.All(listed.EnumerateArray(), x => Assert.Equal("PRINTER_OFFLINE", x.GetProperty("errorCode").GetString()));

        // Clearing the status bits brings the printer back online before the reprint is sent.
        spooler.Status[Mutfak] = 0;
        var reprint = await api.PostAsync<JsonElement>(api.B($"/print-jobs/{failed[0]}/reprint"), new { commandId = Guid.NewGuid(), reason = "Yazıcı kapalıydı", actorLabel = "Mehmet" });
        var reprintJob = reprint.GetProperty("id").GetGuid();
        await api.WaitForJobAsync(reprintJob, "Spooled");
        var reprinted = await api.SpooledTextAsync(spooler, reprintJob);
        Assert.Contains("TEKRAR BASKI", reprinted);
        Assert.Contains("2 x Köfte", reprinted);
        using (var dismissed = await api.Client.PostAsJsonAsync(api.B($"/print-jobs/{failed[1]}/dismiss"), new { commandId = Guid.NewGuid(), actorLabel = "Mehmet" }))
            Assert.Equal(HttpStatusCode.NoContent, dismissed.StatusCode);
        // Both failed jobs have left the failed list: one because it was reprinted, the other
        // because it was dismissed.
        Assert.Empty((await api.GetAsync<JsonElement>(api.B("/print-jobs/failed"))).EnumerateArray());
        // A second dismiss of the same job returns Conflict, even though it carries a fresh
        // command id.
        using (var again = await api.Client.PostAsJsonAsync(api.B($"/print-jobs/{failed[1]}/dismiss"), new { commandId = Guid.NewGuid(), actorLabel = "Mehmet" }))
            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);

        // A terminal's print agent reports its printer, claims the job queued for it and completes it.
        var terminalId = Guid.NewGuid();
        var inventory = new { terminalName = "Kasa 2", printers = new[] { new { printerName = "EPSON TM-T20", driverName = "EPSON", portName = "USB001", connectionType = "Usb", state = "Ready", isDefault = true } } };
        // Nothing is queued for this terminal yet, so the claim returns NoContent; the call still
        // reports the terminal's printer inventory.
        using (var first = await api.TerminalAsync(terminalId, "claim", inventory))
            Assert.Equal(HttpStatusCode.NoContent, first.StatusCode);
        // printAgentId binds the group printer to the reporting terminal, whose name is taken from
        // the inventory just reported.
        var terminalPrinter = await api.PostAsync<JsonElement>(api.B($"/preparation-groups/{bar}/printers"), new { commandId = Guid.NewGuid(), windowsPrinterName = "EPSON TM-T20", actorLabel = "Mehmet", printAgentId = terminalId.ToString() });
        Assert.Equal("Kasa 2", terminalPrinter.GetProperty("printAgentName").GetString());
        JsonElement claim;
        using (var claimed = await api.TerminalAsync(terminalId, "claim", inventory))
            claim = await TestApi.ReadAsync<JsonElement>(claimed);
        // The test page queued by that assignment is the job the terminal claims on its next call.
        Assert.Equal(terminalPrinter.GetProperty("lastTestPrintJobId").GetGuid(), claim.GetProperty("printJobId").GetGuid());
        // The claimed content is raw ESC/POS and starts with the same two bytes as a locally
        // rendered receipt.
        Assert.Equal([0x1b, 0x40], Convert.FromBase64String(claim.GetProperty("contentBase64").GetString()!)[..2]);
        // The attempt id from the claim identifies which attempt is being completed.
        var completion = new { attemptId = claim.GetProperty("attemptId").GetGuid(), success = true, windowsJobId = "7" };
        using (var completed = await api.TerminalAsync(terminalId, $"{claim.GetProperty("printJobId").GetGuid()}/complete", completion))
            Assert.Equal("Spooled", (await TestApi.ReadAsync<JsonElement>(completed)).GetProperty("status").GetString());
        // Replaying the same completion returns Conflict, because the job is already Spooled.
        using (var twice = await api.TerminalAsync(terminalId, $"{claim.GetProperty("printJobId").GetGuid()}/complete", completion))
            Assert.Equal(HttpStatusCode.Conflict, twice.StatusCode);
    }

    [Fact]
    public async Task A_failed_ticket_whose_group_moved_is_reprinted_on_the_groups_current_printer()
    {
        var spooler = new RecordingSpooler(Kasa, Mutfak);
        await using var api = await DeviceApi.StartAsync(entitlements: [], spooler: spooler);
        // A test page that has not reached the printer cannot be confirmed as printed.
        spooler.Status[Mutfak] = PrinterStatusWatch.Offline;
        var kitchen = await api.PostAsync<JsonElement>(api.B("/printer-assignments"), new { commandId = Guid.NewGuid(), role = "Kitchen", windowsPrinterName = Mutfak, actorLabel = "Mehmet" });
        var testPage = kitchen.GetProperty("lastTestPrintJobId").GetGuid();
        await api.WaitForJobAsync(testPage, "RetryWait");
        using (var early = await api.Client.PostAsJsonAsync(api.B("/printer-assignments/Kitchen/confirm-test"), new { commandId = Guid.NewGuid(), success = true, actorLabel = "Mehmet" }))
            Assert.Equal(HttpStatusCode.Conflict, early.StatusCode);
        spooler.Status[Mutfak] = 0;
        await api.WaitForJobAsync(testPage, "Spooled");
        await api.PostAsync<JsonElement>(api.B("/printer-assignments/Kitchen/confirm-test"), new { commandId = Guid.NewGuid(), success = true, actorLabel = "Mehmet" });
        var group = (await api.GetAsync<JsonElement>(api.B("/preparation-groups")))[0];
        var meatballs = await api.CreateProductAsync("Köfte", 25_000, group.GetProperty("id").GetGuid());

        // PaperOut makes the order's ticket wait and then, once expired, fail with the kitchen
        // group still on Mutfak.
        spooler.Status[Mutfak] = PrinterStatusWatch.PaperOut;
        var check = await api.OpenCheckAsync();
        var order = await api.PostAsync<JsonElement>(api.B($"/checks/{check.Id}/orders"), new
        {
            commandId = Guid.NewGuid(), expectedCheckVersion = check.Version, items = new[] { new { productId = meatballs, quantity = 2m } }
        });
        var ticket = order.GetProperty("printDispatches")[0].GetProperty("printJobId").GetGuid();
        await api.WaitForJobAsync(ticket, "RetryWait");
        await api.ExpirePrinterWaitAsync([ticket]);

        // The kitchen group now prints on the till printer only.
        var moved = await api.PostAsync<JsonElement>(api.B($"/preparation-groups/{group.GetProperty("id").GetGuid()}/printers"), new { commandId = Guid.NewGuid(), windowsPrinterName = Kasa, actorLabel = "Mehmet" });
        await api.WaitForJobAsync(moved.GetProperty("lastTestPrintJobId").GetGuid(), "Spooled");
        await api.PostAsync<JsonElement>(api.B($"/preparation-group-printers/{moved.GetProperty("id").GetGuid()}/confirm-test"), new { commandId = Guid.NewGuid(), success = true, actorLabel = "Mehmet" });
        // Removing the group's original Mutfak printer leaves Kasa as the group's only printer.
        using (var removed = await api.Client.DeleteAsync(api.B($"/preparation-group-printers/{group.GetProperty("printers")[0].GetProperty("id").GetGuid()}")))
            Assert.Equal(HttpStatusCode.NoContent, removed.StatusCode);

        var reprint = await api.PostAsync<JsonElement>(api.B($"/print-jobs/{ticket}/reprint"), new { commandId = Guid.NewGuid(), reason = "Kâğıt bitti", actorLabel = "Mehmet" });
        // The reprint follows the group's current printers rather than the failed job's printer,
        // and it reports that it was rerouted.
        Assert.True(reprint.GetProperty("rerouted").GetBoolean());
        Assert.Equal([Kasa], reprint.GetProperty("printerNames").EnumerateArray().Select(x => x.GetString()!).ToArray());
        await api.WaitForJobAsync(reprint.GetProperty("id").GetGuid(), "Spooled");
        Assert.Contains("2 x Köfte", await api.SpooledTextAsync(spooler, reprint.GetProperty("id").GetGuid()));
        // The failed original is set to Cancelled once its reprint has been created.
        Assert.Equal("Cancelled", (await api.GetAsync<JsonElement>(api.B($"/print-jobs/{ticket}"))).GetProperty("status").GetString());
    }

    // ---- ESC/POS rendering ----

    private static ReceiptPayload Receipt(PrintJobType type = PrintJobType.CheckReceipt, IReadOnlyList<ReceiptItem>? items = null) => new(
        type, "Deneme Kafe", "Masa 4", 12, 3, new DateTimeOffset(2026, 5, 1, 9, 30, 0, TimeSpan.Zero),
        items ?? [new("Çay", 2, 2_000, 4_000, null), new("Çay", 3, 2_000, 6_000, " "), new("Tost", 1, 12_345, 12_345, "Bol peynirli", 1)],
        GrandTotalKurus: 20_345, SubtotalKurus: 22_345, DiscountKurus: 2_000);

    /// <summary>
    /// Receipt payload shared by the rendering tests. The two Çay lines have the same price, and a
    /// null note and a whitespace-only note still let them merge. Tost carries an extra argument of
    /// 1, which renders as "(ikram)". The totals are 22_345 subtotal − 2_000 discount = 20_345.
    /// </summary>
    [Fact]
    public void A_receipt_renders_as_one_esc_pos_raster_image_packed_in_24_dot_bands_then_feed_cut_and_beep()
    {
        var renderer = new EscPosReceiptRenderer();
        var payload = Receipt();
        var bytes = renderer.Render(payload);
        // The reference bitmap comes from rasterizing the composed lines directly; the band
        // decoding below must reproduce it exactly.
        var raster = new WindowsUnicodeRasterizer().Render(renderer.Compose(payload));

        // Fixed five-byte prefix before the first image band.
        Assert.Equal([0x1b, 0x40, 0x1b, 0x33, 0x18], bytes[..5]);
        // Fixed eighteen-byte trailer after the last band, holding the feed, cut and beep commands
        // named in the test.
        Assert.Equal([0x1b, 0x32, 0x1b, 0x64, 0x04, 0x1d, 0x56, 0x00, 0x1b, 0x28, 0x41, 0x05, 0x00, 0x61, 0x64, 0x02, 0x05, 0x03], bytes[^18..]);
        // Each band is a five-byte command header, 576 columns of three bytes (24 vertical dots),
        // and one trailing line-feed byte: 5 + 1728 + 1 = 1734 bytes.
        const int band = 5 + (576 * 3) + 1;
        var bands = (bytes.Length - 5 - 18) / band;
        // The band count is the raster height rounded up to a multiple of 24; for example, a
        // height of 50 needs (50 + 23) / 24 = 3 bands.
        Assert.Equal((raster.Height + 23) / 24, bands);
        var decoded = new byte[raster.Data.Length];
        for (var b = 0; b < bands; b++)
        {
            var start = 5 + (b * band);
            Assert.Equal([0x1b, 0x2a, 0x21, 0x40, 0x02], bytes[start..(start + 5)]);
            Assert.Equal(0x0a, bytes[start + band - 1]);
            // Unpacks column-major bands into row-major bits. For example, x = 10 and bit = 9 read
            // byte start + 5 + 30 + 1 with mask 0x40, then set row b×24+9, byte 1 of that row,
            // with mask 0x20; each 576-dot row is 72 bytes.
            for (var x = 0; x < 576; x++)
                for (var bit = 0; bit < 24; bit++)
                {
                    var y = (b * 24) + bit;
                    // Dots below the raster height in the last band are padding and are not
                    // copied.
                    if (y < raster.Height && (bytes[start + 5 + (x * 3) + (bit / 8)] & (0x80 >> (bit % 8))) != 0)
                        decoded[(y * 72) + (x / 8)] |= (byte)(0x80 >> (x % 8));
                }
        }
        Assert.Equal(raster.Data, decoded);
        // Guards against an all-blank image, which would make the equality above pass trivially.
        Assert.Contains(raster.Data, x => x != 0);
    }

    [Fact]
    public void A_check_receipt_merges_equal_lines_and_shows_discount_payments_tips_change_refund_and_footer()
    {
        var payload = Receipt() with
        {
            IsReprint = true, ReprintReason = "Müşteri istedi",
            Payments = [new("Cash", 10_000, 500), new("Card", 10_345)], ChangeKurus = 1_000, RefundKurus = 345,
            Footer = "Teşekkürler\n\n  Yine bekleriz  "
        };
        var lines = new EscPosReceiptRenderer().Compose(payload).Select(x => x.TwoColumnRight is null ? x.Text : $"{x.Text} | {x.TwoColumnRight}").ToList();
        // A reprint puts the banner and its reason above the business name and the document title.
        Assert.Equal(["*** TEKRAR BASKI ***", "Müşteri istedi", "Deneme Kafe", "ADİSYON"], lines[..4]);
        // The two Çay lines merge to 2 + 3 = 5 cups and 4_000 + 6_000 = 10_000 kuruş, shown as
        // 100,00 TL.
        Assert.Contains("5 x Çay | 100,00 TL", lines);
        Assert.Contains("1 x Tost (ikram) | 123,45 TL", lines);
        Assert.Contains("  Not: Bol peynirli", lines);
        Assert.Equal(["Ara toplam: 223,45 TL", "İndirim: -20,00 TL", "TOPLAM 203,45 TL"], lines.SkipWhile(x => !x.StartsWith("Ara toplam")).Take(3).ToArray());
        // Each payment is listed, and a cash tip of 500 kuruş gets its own line after its payment.
        // Refund and change follow the payments, each divided by 100 for display.
        Assert.Equal(["ÖDEME", "Nakit: 100,00 TL", "Bahşiş (Nakit): 5,00 TL", "Kart: 103,45 TL", "İade: -3,45 TL", "Para üstü: 10,00 TL"],
            lines.SkipWhile(x => x != "ÖDEME").Take(6).ToArray());
        // Footer lines are trimmed and blank ones dropped, so "  Yine bekleriz  " prints trimmed
        // and the empty line vanishes.
        Assert.Equal(["Teşekkürler", "Yine bekleriz"], lines.Where(x => x.Contains("bekleriz") || x == "Teşekkürler").ToArray());
        Assert.Equal("Albetro", lines[^1]);
    }

    [Fact]
    public void Kitchen_refund_and_list_slips_take_their_own_layouts()
    {
        var renderer = new EscPosReceiptRenderer();
        var kitchen = renderer.Compose(Receipt(PrintJobType.KitchenOrder, [new("Köfte", 3, 25_000, 75_000, "Acısız", 0, 1, "Pilav")]) with { OutputGroupName = "Mutfak + Izgara" })
            .Select(x => x.Text).ToList();
        Assert.Equal(["Deneme Kafe", "SİPARİŞ", "Mutfak + Izgara"], kitchen[..3]);
        // The item's 1 is shown as one cancelled unit and "Pilav" as a sub-line, and the note uses
        // the upper-case "NOT:" prefix that kitchen slips use.
        Assert.Equal(["3 x Köfte", "  (1 iptal edildi)", "  Pilav", "  NOT: Acısız"], kitchen.SkipWhile(x => x != "3 x Köfte").Take(4).ToArray());
        Assert.DoesNotContain(kitchen, x => x.Contains("TL"));
        Assert.Contains("Sipariş: 3", kitchen);

        var refund = renderer.Compose(Receipt() with { IsRefund = true, GrandTotalKurus = 4_000, Payments = [new("Card", 4_000)] }).Select(x => x.Text).ToList();
        Assert.Equal(["Deneme Kafe", "İADE FİŞİ", "Mali belge değildir"], refund[..3]);
        Assert.Contains("İADE 40,00 TL", refund);
        Assert.Contains("Yöntem: Kart", refund);

        // ListTitle wins over IsRefund: the list layout is used even though the refund flag is
        // set.
        var list = renderer.Compose(Receipt() with { IsRefund = true, ListTitle = "ALINACAKLAR", ListLines = ["Un: bitti", "   "] }).Select(x => x.Text).ToList();
        Assert.Equal(["Deneme Kafe", "ALINACAKLAR"], list[..2]);
        // Each list line gets a "- " bullet, and a whitespace-only line prints as "- -".
        Assert.Equal(["- Un: bitti", "- -"], list.Where(x => x.StartsWith("- ")).ToArray());
    }

    // ---- Retry and outcome rules ----

    [Theory]
    [InlineData(1, "RetryWait", 2)]
    [InlineData(3, "RetryWait", 8)]
    [InlineData(4, "RetryWait", 16)]
    [InlineData(5, "Failed", null)]
    public void A_failed_attempt_backs_off_exponentially_until_the_fifth_fails_for_good(int attempt, string status, int? delaySeconds)
    {
        var (job, record) = Attempt(attempt, DateTimeOffset.UtcNow);
        var before = DateTimeOffset.UtcNow;
        PrintJobOutcomeService.ApplyFailure(job, record, false, "PRINTER_WRITE_FAILED");
        Assert.Equal(status, job.Status.ToString());
        Assert.Equal((PrintAttemptOutcome.Failed, "PRINTER_WRITE_FAILED"), (record.Outcome, record.ErrorCode));
        // before is read just before ApplyFailure, so NextAttemptAt − before is at least the
        // delay; the extra second absorbs the time the call takes.
        if (delaySeconds is { } delay) Assert.InRange(job.NextAttemptAt!.Value - before, TimeSpan.FromSeconds(delay), TimeSpan.FromSeconds(delay + 1));
    }

    [Fact]
    public void An_attempt_that_may_have_printed_is_never_retried_and_error_codes_are_normalized()
    {
        var (job, record) = Attempt(1, DateTimeOffset.UtcNow);
        // The true argument marks an attempt that may have printed, so the job becomes
        // OutcomeUnknown with no next attempt. A blank error code becomes "PRINT_FAILED".
        PrintJobOutcomeService.ApplyFailure(job, record, true, "  ");
        Assert.Equal((PrintJobStatus.OutcomeUnknown, PrintAttemptOutcome.OutcomeUnknown, "PRINT_FAILED", (DateTimeOffset?)null), (job.Status, record.Outcome, job.ErrorCode, job.NextAttemptAt));
        PrintJobOutcomeService.ApplyFailure(job, record, true, new string('E', 100));
        // Error codes longer than 80 characters are cut to 80.
        Assert.Equal(80, job.ErrorCode!.Length);
    }

    [Theory]
    [InlineData(1, 1, "RetryWait", 2)]
    [InlineData(9, 14, "RetryWait", 15)]
    [InlineData(2, 15, "Failed", null)]
    public void An_unavailable_printer_is_waited_for_fifteen_minutes_from_the_jobs_creation(int attempt, int minutesOld, string status, int? delaySeconds)
    {
        var now = DateTimeOffset.UtcNow;
        var (job, record) = Attempt(attempt, now.AddMinutes(-minutesOld));
        PrintJobOutcomeService.ApplyPrinterUnavailable(job, record, "PRINTER_OFFLINE", now);
        Assert.Equal(status, job.Status.ToString());
        // now is passed into ApplyPrinterUnavailable, so NextAttemptAt can be compared exactly,
        // with no tolerance.
        Assert.Equal(delaySeconds is { } delay ? now.AddSeconds(delay) : null, job.NextAttemptAt);
    }

    [Theory]
    [InlineData(0u, null)]
    [InlineData(PrinterStatusWatch.Offline | PrinterStatusWatch.PaperOut, "PRINTER_OFFLINE")]
    [InlineData(PrinterStatusWatch.PaperJam | PrinterStatusWatch.PaperOut, "PRINTER_PAPER_JAM")]
    [InlineData(PrinterStatusWatch.PaperProblem, "PRINTER_PAPER_OUT")]
    [InlineData(PrinterStatusWatch.Paused, "PRINTER_PAUSED")]
    [InlineData(PrinterStatusWatch.DoorOpen, "PRINTER_NEEDS_ATTENTION")]
    [InlineData(PrinterStatusWatch.Error, "PRINTER_ERROR")]
    [InlineData(0x00000200u, null)]
    public void A_printers_status_bits_map_to_the_code_of_its_most_telling_fault(uint status, string? code) =>
        Assert.Equal(code, PrinterStatusWatch.ErrorCodeFor(status));

    [Fact]
    public void A_spooled_jobs_status_is_polled_until_it_prints_fails_or_the_reads_run_out()
    {
        var reads = 0;
        var pauses = 0;
        // The first read sees 0 and the second sees Offline together with Printed; the failure is
        // still reported even though Printed is also set.
        uint?[] statuses = [0, PrintJobWatch.Offline | PrintJobWatch.Printed];
        Assert.Equal(PrintJobWatch.Offline | PrintJobWatch.Printed, PrintJobWatch.FindFailure(() => statuses[reads++], 4, () => pauses++));
        // A pause falls only between reads, so two reads take one pause.
        Assert.Equal((2, 1), (reads, pauses));
        Assert.Equal("PRINTER_OFFLINE", PrintJobWatch.ErrorCodeFor(PrintJobWatch.Offline | PrintJobWatch.Printed));

        reads = pauses = 0;
        Assert.Null(PrintJobWatch.FindFailure(() => { reads++; return 0; }, 4, () => pauses++));
        // With every read 0, all four reads are used with three pauses, and the result is null.
        Assert.Equal((4, 3), (reads, pauses));
        // A Complete status on the first read returns null at once; the pause throws, which proves
        // no pause happens.
        Assert.Null(PrintJobWatch.FindFailure(() => PrintJobWatch.Complete, 4, () => throw new InvalidOperationException()));

        // A job that has not printed on a paused printer is reported as stuck. A job that has
        // printed, or whose status cannot be read (null), is not.
        Assert.Equal("PRINTER_PAUSED", PrinterStatusWatch.StuckJobFailure(0, PrinterStatusWatch.Paused));
        Assert.Null(PrinterStatusWatch.StuckJobFailure(PrintJobWatch.Printed, PrinterStatusWatch.Paused));
        Assert.Null(PrinterStatusWatch.StuckJobFailure(null, PrinterStatusWatch.Paused));
    }

    [Fact]
    public void Discovery_lists_server_printers_first_then_live_terminal_printers_and_finds_them_by_agent_and_name()
    {
        var registry = new TerminalPrinterRegistry();
        var discovery = new PrinterDiscoveryService(new RecordingSpooler(Mutfak, Kasa), registry);
        var business = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // The inactive "Gizli", the terminal reporting under agent id "server", and the printer of
        // another business must all stay out of the list.
        Printer(registry, business, "B-TERM", "Bar", now.AddSeconds(-10), ("Zebra", true), ("Gizli", false));
        Printer(registry, business, "A-term", "Arka", now.AddSeconds(-16), ("Epson", true));
        Printer(registry, business, "server", "Sahte", now, ("Hayalet", true));
        Printer(registry, Guid.NewGuid(), "c-term", "Başka", now, ("Yabancı", true));

        var listed = discovery.GetAvailable(business);
        // Server printers come first in spooler order, then terminal printers: Epson from a-term
        // before Zebra from b-term.
        Assert.Equal([Kasa, Mutfak, "Epson", "Zebra"], listed.Select(x => x.Name).ToArray());
        // Agent ids are lower-cased when stored: "A-term" lists as "a-term".
        Assert.Equal(["server", "server", "a-term", "b-term"], listed.Select(x => x.PrintAgentId).ToArray());
        // a-term was last seen 16 s ago and reads as offline, while b-term, seen 10 s ago, does
        // not; the cut-off lies between those ages.
        Assert.True(listed[2].IsOffline);
        Assert.False(listed[3].IsOffline);
        // Find trims and ignores case on both the agent and the printer name. A null agent looks
        // among server printers, and a name under the wrong agent returns null.
        Assert.Equal("Zebra", discovery.Find(business, " B-Term ", " zebra ")?.Name);
        Assert.Equal(Kasa, discovery.Find(business, null, Kasa)?.Name);
        Assert.Null(discovery.Find(business, "a-term", "Zebra"));
    }

    private static void Printer(TerminalPrinterRegistry registry, Guid business, string agent, string terminal, DateTimeOffset seen, params (string Name, bool Active)[] printers) =>
        registry.Report(business, agent, terminal,
            printers.Select(x => new Albetro.LocalApi.Contracts.HeartbeatPrinterInventory(x.Name, "ESC/POS", "USB001", "Usb", null, null, "Ready", false, IsConfiguredActive: x.Active)).ToArray(), seen);

    /// <summary>
    /// Builds a job in Processing with a 30-second lease and a matching attempt whose outcome is
    /// still unknown, the state the outcome rules expect to act on.
    /// </summary>
    private static (PrintJob Job, PrintAttempt Attempt) Attempt(int number, DateTimeOffset createdAt) =>
        (new PrintJob { Status = PrintJobStatus.Processing, AttemptCount = number, CreatedAt = createdAt, LeaseUntil = createdAt.AddSeconds(30) },
         new PrintAttempt { AttemptNumber = number, Outcome = PrintAttemptOutcome.OutcomeUnknown });
}

/// <summary>
/// The Windows spooler replaced inside the test: named printers whose status bits the test sets,
/// keeping every RAW document handed to them.
/// </summary>
internal sealed class RecordingSpooler(params string[] printers) : IWindowsPrinterSpooler
{
    /// <summary>
    /// Shared by concurrent SendRaw calls, so it is advanced with Interlocked; the first job id is
    /// 1.
    /// </summary>
    private int _lastJobId;

    /// <summary>
    /// Printer name to Windows status bits, starting at 0 for every printer. Tests set the bits
    /// while the server is running, hence a concurrent dictionary.
    /// </summary>
    public ConcurrentDictionary<string, uint> Status { get; } = new(printers.ToDictionary(x => x, _ => 0u));

    /// <summary>
    /// Keyed by document name, so a second send under the same name replaces the first document.
    /// </summary>
    public ConcurrentDictionary<string, byte[]> Documents { get; } = new();

    public IReadOnlyList<InstalledPrinter> GetInstalledPrinters() =>
        Status.OrderBy(x => x.Key).Select(x => new InstalledPrinter(x.Key, "ESC/POS", "USB001", x.Value, (x.Value & PrinterStatusWatch.Offline) != 0)).ToArray();

    public SpoolResult SendRaw(string printerName, string documentName, byte[] content)
    {
        // Unknown printer names fail the way a real open would, with the code PRINTER_NOT_FOUND.
        if (!Status.ContainsKey(printerName)) throw new PrinterSpoolException("Yazıcı açılamadı", false, 1801, "PRINTER_NOT_FOUND");
        Documents[documentName] = content;
        return new SpoolResult(Interlocked.Increment(ref _lastJobId));
    }

    /// <summary>
    /// Every spooled job reports Printed and Complete, so print failures in these tests come only
    /// from printer status bits.
    /// </summary>
    public uint? GetJobStatus(string printerName, int windowsJobId) => PrintJobWatch.Printed | PrintJobWatch.Complete;

    /// <summary>
    /// Returns null for a printer name the spooler does not know.
    /// </summary>
    public uint? GetPrinterStatus(string printerName) => Status.TryGetValue(printerName, out var status) ? status : null;
}

/// <summary>
/// The real server on its own database, with a business, its owner and a manager signed in (the
/// manager's session is used), and, when entitlements are given, a licence lease the test signs
/// with its own key and a verifier in the test's service collection that trusts only that key.
/// </summary>
internal sealed class DeviceApi : TestApi
{
    private DeviceApi(TestDatabase database, WebApplicationFactory<Program> server) : base(database, server)
    {
    }

    /// <summary>
    /// The licence verifier is always replaced by the test key's verifier; the spooler is replaced
    /// only when one is passed. An empty entitlements array still seeds a lease, with no
    /// entitlements, while null seeds none.
    /// </summary>
    public static async Task<DeviceApi> StartAsync(string[]? entitlements, IWindowsPrinterSpooler? spooler = null, params (string Key, string Value)[] settings)
    {
        var key = new TestLeaseKey();
        var (database, server) = await StartServerAsync(services =>
        {
            services.RemoveAll<ILicenseSignatureVerifier>();
            services.AddSingleton(key.Verifier);
            if (spooler is not null)
            {
                services.RemoveAll<IWindowsPrinterSpooler>();
                services.AddSingleton(spooler);
            }
        }, settings);
        var api = new DeviceApi(database, server);
        await api.CreateBusinessAsync("Deneme Kafe", "Restaurant");
        if (entitlements is not null) await api.SeedLeaseAsync(key, entitlements);
        var manager = await api.PostAsync<JsonElement>(api.B("/users"), new { displayName = "Mehmet Müdür", role = "Manager", pin = "4826" });
        var session = await api.PostAsync<JsonElement>(api.B("/auth/login"), new { userId = manager.GetProperty("id").GetGuid(), pin = "4826" });
        api.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.GetProperty("token").GetString());
        return api;
    }

    public async Task<T> QueryAsync<T>(Func<AlbetroDbContext, Task<T>> query)
    {
        // Each call gets its own scope and resolves the context from it, and the scope is disposed
        // after the query.
        await using var scope = Services.CreateAsyncScope();
        return await query(scope.ServiceProvider.GetRequiredService<AlbetroDbContext>());
    }

    public Task<HttpResponseMessage> TerminalAsync(Guid terminalId, string relative, object body)
    {
        // Terminal endpoints are addressed by the X-Albetro-Terminal-Id header rather than by the
        // path, and the caller must dispose the response.
        var request = new HttpRequestMessage(HttpMethod.Post, B($"/terminal-print/{relative}")) { Content = JsonContent.Create(body, options: TestApi.Json) };
        request.Headers.Add("X-Albetro-Terminal-Id", terminalId.ToString());
        return Client.SendAsync(request);
    }

    public async Task<Guid> CreateProductAsync(string name, long priceKurus, params Guid[] preparationGroupIds)
    {
        var categories = await GetAsync<JsonElement>(B("/catalog"));
        // Reuses the first category if one exists, otherwise creates "Menü". With no group ids,
        // the product is unrouted.
        var category = categories.GetProperty("categories").GetArrayLength() > 0
            ? categories.GetProperty("categories")[0].GetProperty("id").GetGuid()
            : (await PostAsync<JsonElement>(B("/categories"), new { commandId = Guid.NewGuid(), name = "Menü" })).GetProperty("id").GetGuid();
        var product = await PostAsync<JsonElement>(B("/products"), new { commandId = Guid.NewGuid(), categoryId = category, name, priceKurus, preparationGroupIds });
        return product.GetProperty("id").GetGuid();
    }

    /// <summary>Opens the check of a new table.</summary>
    public async Task<(Guid Id, int Version)> OpenCheckAsync(string table = "1")
    {
        var areas = await GetAsync<JsonElement>(B("/service-areas"));
        var area = areas.GetArrayLength() > 0
            ? areas[0].GetProperty("id").GetGuid()
            : (await PostAsync<JsonElement>(B("/service-areas"), new { commandId = Guid.NewGuid(), name = "Salon" })).GetProperty("id").GetGuid();
        // Each call creates a new service point with code "M" + table, then opens a check on it.
        var point = await PostAsync<JsonElement>(B("/service-points"), new { commandId = Guid.NewGuid(), areaId = area, code = "M" + table, name = "Masa " + table });
        var check = await PostAsync<JsonElement>(B($"/service-points/{point.GetProperty("id").GetGuid()}/open-check"), new { commandId = Guid.NewGuid() });
        return (check.GetProperty("id").GetGuid(), check.GetProperty("version").GetInt32());
    }

    public async Task WaitForJobAsync(Guid printJobId, string status)
    {
        // Polls every 100 ms for up to 20 s; on timeout the message carries the job's last JSON.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var job = await GetAsync<JsonElement>(B($"/print-jobs/{printJobId}"));
            if (job.GetProperty("status").GetString() == status) return;
            Assert.True(DateTime.UtcNow < deadline, $"Print job {printJobId} stayed {job}");
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// The job's spooled bytes, checked to be exactly its stored payload rendered to ESC/POS,
    /// returned as the text lines that image carries.
    /// </summary>
    public async Task<string> SpooledTextAsync(RecordingSpooler spooler, Guid printJobId)
    {
        var job = await QueryAsync(db => db.PrintJobs.AsNoTracking().SingleAsync(x => x.Id == printJobId));
        // The spooled document name is "Albetro-{type}-{id without dashes}", so this lookup must
        // match the name the server gives the job.
        var bytes = spooler.Documents[$"Albetro-{job.Type}-{job.Id:N}"];
        var payload = JsonSerializer.Deserialize<ReceiptPayload>(job.PayloadJson, ReceiptSerialization.Options)!;
        var renderer = new EscPosReceiptRenderer();
        Assert.Equal(renderer.Render(payload), bytes);
        // A two-column line is joined with a single space, so "TOPLAM" and "380,00 TL" read as
        // "TOPLAM 380,00 TL".
        return string.Join('\n', renderer.Compose(payload).Select(x => x.TwoColumnRight is null ? x.Text : $"{x.Text} {x.TwoColumnRight}"));
    }

    /// <summary>
    /// Moves the given waiting jobs to the end of the printer wait window (created 16 minutes ago,
    /// due now) until the worker has failed them for good.
    /// </summary>
    public async Task ExpirePrinterWaitAsync(IReadOnlyList<Guid> printJobIds)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            // Only jobs still in RetryWait are rewritten, each time through the loop, so a job the
            // worker is processing is caught on a later pass. CreatedAt 16 minutes back is past
            // the fifteen-minute window, and NextAttemptAt now makes the job due at once.
            await QueryAsync(db => db.PrintJobs
                .Where(x => printJobIds.Contains(x.Id) && x.Status == PrintJobStatus.RetryWait)
                .ExecuteUpdateAsync(x => x
                    .SetProperty(job => job.CreatedAt, DateTimeOffset.UtcNow.AddMinutes(-16))
                    .SetProperty(job => job.NextAttemptAt, DateTimeOffset.UtcNow)));
            // The loop ends when the count of Failed jobs equals the list's length, so the ids
            // passed in must be distinct.
            if (await QueryAsync(db => db.PrintJobs.CountAsync(x => printJobIds.Contains(x.Id) && x.Status == PrintJobStatus.Failed)) == printJobIds.Count)
                return;
            Assert.True(DateTime.UtcNow < deadline, "The print jobs did not fail.");
            await Task.Delay(200);
        }
    }

    private async Task SeedLeaseAsync(TestLeaseKey key, string[] entitlements)
    {
        var centralBusinessId = Guid.NewGuid();
        await QueryAsync(async db =>
        {
            // The cloud connection is stored disabled; together with the lease, it ties the local
            // business to a generated central business id.
            db.CloudConnections.Add(new CloudConnection { BusinessId = BusinessId, CentralBusinessId = centralBusinessId, BusinessCode = "TEST", TerminalCode = "T1", DisplayName = "Deneme", PairedAt = DateTimeOffset.UtcNow, IsEnabled = false });
            // The lease is signed with the test key for the "pro" plan, with every requested
            // entitlement set to true, expiring in 7 days with 14 days of grace.
            db.LicenseLeases.Add(key.Lease(BusinessId, centralBusinessId, "pro", "Pro", entitlements.ToDictionary(x => x, _ => true), expiresInDays: 7, graceDays: 14));
            return await db.SaveChangesAsync();
        });
    }
}
