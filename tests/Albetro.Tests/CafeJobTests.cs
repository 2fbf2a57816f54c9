/*
 * Drives the café and restaurant sales features end to end over HTTP against a started server,
 * asserting status codes, JSON fields and worked kuruş totals for the catalogue, floor plan,
 * checks, item adjustments, payments, kitchen tickets, customer display, cash shifts and stock.
 * Tests that open sales start a LicensedCafe, which swaps in a lease verifier and a fake Windows
 * spooler before the business is created and a signed lease is stored; the others start a plain
 * TestApi. CafeMenu seeds a fixed menu and four tables, and its order and payment helpers read a
 * check's current version just before each write so the concurrency field matches. The shared
 * HttpClient's bearer header decides whose session a request runs under, so a Use call changes the
 * actor for every request after it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;
using Albetro.LocalApi.Services;

namespace Albetro.Tests;

/// <summary>
/// The café and restaurant sales jobs (J10–J15, J18, J19, J21, J22), each through the real Program over HTTP.
/// Jobs that open sales run behind the licence check (<see cref="LicensedCafe"/>); the refusal without a
/// lease is checked on its own.
/// </summary>
public sealed class CafeJobTests
{
    /// <summary>
    /// Image bytes shared by three tests: uploaded as a product image and compared byte for byte on
    /// readback, and embedded as the photo in the generated menu PDF; being internal, other tests
    /// in the assembly can reuse them.
    /// </summary>
    internal static readonly byte[] OnePixelPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Builds a catalogue by hand, then imports a PDF menu and checks that both land in one
    /// catalogue listing. Category names clash without regard to case: TATLILAR is refused beside
    /// Tatlılar, yet the imported Tatlilar is kept as a separate category next to Tatlılar.
    /// </summary>
    [Fact]
    public async Task J10_the_catalogue_keeps_categories_products_prices_options_images_and_imports_a_pdf_menu()
    {
        // The server is disposed when the method ends through await using, even when an assertion
        // throws.
        await using var api = await TestApi.StartAsync();
        var drinks = Id(await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "Sıcak İçecekler" }));
        var desserts = Id(await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "Tatlılar" }));
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B("/categories"), new { commandId = Guid.NewGuid(), name = "TATLILAR" });
        Assert.Equal(HttpStatusCode.Conflict, status);
        // Local helper: creates a product in the given category at a price in kuruş and returns
        // its id; no other product fields are sent.
        async Task<Guid> Product(Guid category, string name, long price) =>
            Id(await api.PostAsync<JsonElement>(api.B("/products"), new { commandId = Guid.NewGuid(), categoryId = category, name, priceKurus = price }));
        var tea = await Product(drinks, "Çay", 1500);
        var coffee = await Product(drinks, "Türk Kahvesi", 4500);
        var baklava = await Product(desserts, "Baklava", 9000);

        // Renames the coffee and raises it from 4500 to 5000 kuruş; the tax rate, a null routing
        // key and isActive true are sent with it, and the catalogue assertions read the new name
        // and price back.
        await api.PutAsync<JsonElement>(api.B($"/products/{coffee}"), new { commandId = Guid.NewGuid(), categoryId = drinks, name = "Türk Kahvesi (Orta)", priceKurus = 5000, taxRateBasisPoints = 1000, kitchenRoutingKey = (string?)null, isActive = true });
        // Bulk price change guarded per item by the price the caller last saw: tea moves from 1500
        // to 2000 because 1500 is still current, and updatedCount reports one changed item.
        var prices = await api.PostAsync<JsonElement>(api.B("/products/prices"), new { commandId = Guid.NewGuid(), items = new[] { new { productId = tea, expectedPriceKurus = 1500L, priceKurus = 2000L } } });
        Assert.Equal(1, prices.GetProperty("updatedCount").GetInt32());
        (status, var stale) = await api.SendAsync(HttpMethod.Post, api.B("/products/prices"), new { commandId = Guid.NewGuid(), items = new[] { new { productId = tea, expectedPriceKurus = 1500L, priceKurus = 2500L } } });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Contains("prices_changed", stale);
        // Replaces the coffee's option groups with one required group taking exactly one choice;
        // both options add nothing to the price, and the catalogue later lists two options in the
        // first group.
        await api.PutAsync<JsonElement>(api.B($"/products/{coffee}/options"), new
        {
            commandId = Guid.NewGuid(),
            groups = new[] { new { name = "Şeker", isRequired = true, minimumSelection = 1, maximumSelection = 1, options = new[] { new { name = "Sade", priceDeltaKurus = 0L }, new { name = "Orta", priceDeltaKurus = 0L } } } },
        });
        // Uploads the image as base64 inside JSON; reading the same path back must return the
        // identical bytes.
        await api.PutAsync<JsonElement>(api.B($"/products/{baklava}/image"), new { contentType = "image/png", dataBase64 = Convert.ToBase64String(OnePixelPng) });
        Assert.Equal(OnePixelPng, await api.Client.GetByteArrayAsync(api.B($"/products/{baklava}/image")));
        // Category order is set by listing ids; putting desserts first makes Tatlılar lead the
        // catalogue ahead of Sıcak İçecekler.
        await api.PutAsync<JsonElement>(api.B("/categories/order"), new { commandId = Guid.NewGuid(), categoryIds = new[] { desserts, drinks } });
        // Puts coffee before tea within drinks; the last assertion filters the catalogue by this
        // category and expects exactly this order.
        await api.PutAsync<JsonElement>(api.B($"/categories/{drinks}/product-order"), new { commandId = Guid.NewGuid(), productIds = new[] { coffee, tea } });
        (status, _) = await api.SendAsync(HttpMethod.Delete, api.B($"/categories/{desserts}"), new { commandId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.Conflict, status);
        (status, _) = await api.SendAsync(HttpMethod.Delete, api.B($"/products/{baklava}"), new { commandId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NoContent, status);

        // The preview parses the PDF and returns candidates plus a preview id; nothing appears in
        // the catalogue until the commit below.
        var preview = await api.PostAsync<JsonElement>(api.B("/catalog/import/pdf/preview"), new { dataBase64 = Convert.ToBase64String(MenuPdf()) });
        var candidates = preview.GetProperty("items").EnumerateArray().Select(x => (Category: Text(x, "category"), Name: Text(x, "name"), Price: x.GetProperty("priceKurus").GetInt64())).ToList();
        // Candidates in page order. Headings lose the English part after the separator, the small
        // description line yields no item, and prices are lira times 100: 85 TL → 8500 and 1.250
        // TL → 125000, so the dot is read as a thousands separator, not as 12.50 lira.
        Assert.Equal(new[] { ("Sicak Icecekler", "Turk Kahvesi", 8500L), ("Sicak Icecekler", "Salep", 125000L), ("Soguk Icecekler", "Limonata", 9000L), ("Tatlilar", "Fistikli Baklava", 24000L) }, candidates);
        // The preview id ties both the image download and the commit to this one parse.
        var previewId = preview.GetProperty("previewId").GetGuid();
        // The photo placed beside Turk Kahvesi is served under index 0 of the preview; only its
        // first four bytes are compared, against the fixed header of the image format.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, (await api.Client.GetByteArrayAsync(api.B($"/catalog/import/pdf/preview/{previewId}/image/0")))[..4]);
        // An empty items list commits every candidate as previewed: all four are created.
        var committed = await api.PostAsync<JsonElement>(api.B("/catalog/import/pdf/commit"), new { commandId = Guid.NewGuid(), previewId, items = Array.Empty<object>() });
        // Four products, one carrying the photo, spread over three newly made categories.
        Assert.Equal((4, 1, 3), (committed.GetProperty("createdCount").GetInt32(), committed.GetProperty("withImageCount").GetInt32(), committed.GetProperty("categoryCount").GetInt32()));

        var catalog = await api.GetAsync<JsonElement>(api.B("/catalog"));
        // The hand-made categories keep the order set above and come first; the three imported
        // ones follow. Sıcak İçecekler and Sicak Icecekler count as different names, so nothing is
        // merged.
        Assert.Equal(["Tatlılar", "Sıcak İçecekler", "Sicak Icecekler", "Soguk Icecekler", "Tatlilar"], catalog.GetProperty("categories").EnumerateArray().Select(x => Text(x, "name")));
        // Keyed by product name, so every name in the catalogue must be unique here or
        // ToDictionary throws.
        var products = catalog.GetProperty("products").EnumerateArray().ToDictionary(x => Text(x, "name"));
        // The deleted baklava is still listed but inactive; the price changes above and the
        // imported 1.250 TL price read back in kuruş.
        Assert.False(products["Baklava"].GetProperty("isActive").GetBoolean());
        Assert.Equal(2000, products["Çay"].GetProperty("priceKurus").GetInt64());
        Assert.Equal(5000, products["Türk Kahvesi (Orta)"].GetProperty("priceKurus").GetInt64());
        Assert.Equal(2, products["Türk Kahvesi (Orta)"].GetProperty("optionGroups")[0].GetProperty("options").GetArrayLength());
        // The imported coffee, not the hand-made one, carries the image taken from the PDF.
        Assert.True(products["Turk Kahvesi"].GetProperty("hasImage").GetBoolean());
        Assert.Equal(125000, products["Salep"].GetProperty("priceKurus").GetInt64());
        // Filters on the hand-made drinks category id, so the imported hot-drinks category is not
        // part of the comparison.
        var drinkOrder = catalog.GetProperty("products").EnumerateArray().Where(x => x.GetProperty("categoryId").GetGuid() == drinks).Select(Id);
        Assert.Equal([coffee, tea], drinkOrder);
    }

    /// <summary>
    /// Builds two areas with tables, renames and reorders them, and checks that an area with tables
    /// cannot be deleted while an emptied one is archived and still listed.
    /// </summary>
    [Fact]
    public async Task J11_the_floor_plan_keeps_areas_and_tables_in_order_and_archives_them()
    {
        await using var api = await TestApi.StartAsync();
        var garden = Id(await api.PostAsync<JsonElement>(api.B("/service-areas"), new { commandId = Guid.NewGuid(), name = "Bahçe" }));
        var terrace = Id(await api.PostAsync<JsonElement>(api.B("/service-areas"), new { commandId = Guid.NewGuid(), name = "Teras" }));
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B("/service-areas"), new { commandId = Guid.NewGuid(), name = "BAHÇE" });
        Assert.Equal(HttpStatusCode.Conflict, status);
        // Local helper: creates a table of capacity 4 in an area and returns its id.
        async Task<Guid> Table(Guid area, string code, string name) =>
            Id(await api.PostAsync<JsonElement>(api.B("/service-points"), new { commandId = Guid.NewGuid(), areaId = area, code, name, capacity = 4 }));
        var b1 = await Table(garden, "B1", "Bahçe 1");
        var b2 = await Table(garden, "B2", "Bahçe 2");
        var t1 = await Table(terrace, "T1", "Teras 1");
        (status, var taken) = await api.SendAsync(HttpMethod.Post, api.B("/service-points"), new { commandId = Guid.NewGuid(), areaId = terrace, code = "b1", name = "Teras 2" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("Bahçe 1", taken);

        // Renames the terrace while keeping it active; the final listing shows the new name.
        await api.PutAsync<JsonElement>(api.B($"/service-areas/{terrace}"), new { commandId = Guid.NewGuid(), name = "Üst Teras", sortOrder = 2, isActive = true });
        // Renames B2 and lowers its capacity to 2, leaving it in the garden.
        await api.PutAsync<JsonElement>(api.B($"/service-points/{b2}"), new { commandId = Guid.NewGuid(), areaId = garden, code = "B2", name = "Bahçe İki", type = "Table", capacity = 2, sortOrder = 2, isActive = true });
        // Area order is sent as a full id list, terrace then garden; the listing keeps this order
        // even after the terrace is archived.
        await api.PutAsync<JsonElement>(api.B("/service-areas/order"), new { commandId = Guid.NewGuid(), areaIds = new[] { terrace, garden } });
        // Reverses the garden tables so B2 lists before B1.
        await api.PutAsync<JsonElement>(api.B($"/service-areas/{garden}/point-order"), new { commandId = Guid.NewGuid(), servicePointIds = new[] { b2, b1 } });
        (status, _) = await api.SendAsync(HttpMethod.Delete, api.B($"/service-areas/{terrace}"), new { commandId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.Conflict, status);
        (status, _) = await api.SendAsync(HttpMethod.Delete, api.B($"/service-points/{t1}"), new { commandId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NoContent, status);
        (status, _) = await api.SendAsync(HttpMethod.Delete, api.B($"/service-areas/{terrace}"), new { commandId = Guid.NewGuid() });
        Assert.Equal(HttpStatusCode.NoContent, status);

        // The archived terrace stays in the listing at its place in the order, inactive and with
        // no tables; the deleted table is not shown.
        var areas = await api.GetAsync<JsonElement>(api.B("/service-areas"));
        Assert.Equal([("Üst Teras", false), ("Bahçe", true)], areas.EnumerateArray().Select(x => (Text(x, "name"), x.GetProperty("isActive").GetBoolean())));
        Assert.Equal(["Bahçe İki", "Bahçe 1"], areas[1].GetProperty("servicePoints").EnumerateArray().Select(x => Text(x, "name")));
        Assert.Empty(areas[0].GetProperty("servicePoints").EnumerateArray());
    }

    /// <summary>
    /// Runs on a plain TestApi, whose business has no stored lease, so opening a table check, a
    /// direct check or a cash shift each fails with 403 and a licence code in the body.
    /// </summary>
    [Fact]
    public async Task Without_a_lease_new_checks_and_shifts_are_refused()
    {
        await using var api = await TestApi.StartAsync();
        // Setting up an area and a table needs no lease; only the sales and shift calls below are
        // blocked.
        var area = Id(await api.PostAsync<JsonElement>(api.B("/service-areas"), new { commandId = Guid.NewGuid(), name = "Salon" }));
        var table = Id(await api.PostAsync<JsonElement>(api.B("/service-points"), new { commandId = Guid.NewGuid(), areaId = area, code = "M1", name = "Masa 1" }));
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.B($"/service-points/{table}/open-check"), new { commandId = Guid.NewGuid() });
        Assert.Equal((HttpStatusCode.Forbidden, true), (status, text.Contains("license_new_sales_blocked")));
        (status, text) = await api.SendAsync(HttpMethod.Post, api.B("/checks/open-direct"), new { commandId = Guid.NewGuid(), channel = "Takeaway", customerName = "Mehmet" });
        Assert.Equal((HttpStatusCode.Forbidden, true), (status, text.Contains("license_new_sales_blocked")));
        (status, text) = await api.SendAsync(HttpMethod.Post, api.B("/cash-shifts/open"), new { commandId = Guid.NewGuid(), openingCashKurus = 50000 });
        Assert.Equal((HttpStatusCode.Forbidden, true), (status, text.Contains("license_new_shift_blocked")));
    }

    /// <summary>
    /// Table check life cycle: two order rounds, a stale write, guest count, bill request, receipt
    /// print and lookups. The first round costs 2 × 1500 + 4500 = 7500 and the second 9000 + 1500 =
    /// 10500, so the bill shows 18000.
    /// </summary>
    [Fact]
    public async Task J12_table_orders_open_add_print_request_the_bill_and_read_back()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        await api.ConfirmReceiptPrinterAsync();
        var check = await api.PostAsync<JsonElement>(api.B($"/service-points/{menu.Tables[0]}/open-check"), new { commandId = Guid.NewGuid() });
        // Opening a check on a table that already has an open one returns that same check rather
        // than a second.
        Assert.Equal(Id(check), Id(await api.PostAsync<JsonElement>(api.B($"/service-points/{menu.Tables[0]}/open-check"), new { commandId = Guid.NewGuid() })));
        // A direct check carrying a customer name; it is the only one the open-named list returns,
        // the table check is not.
        var takeaway = await api.PostAsync<JsonElement>(api.B("/checks/open-direct"), new { commandId = Guid.NewGuid(), channel = "Takeaway", customerName = "Mehmet Yılmaz" });
        var first = await menu.OrderAsync(Id(check), (menu.Tea, 2m), (menu.Coffee, 1m));
        // Version 1 is stale once the first round has been added, so this write is refused with
        // 409 and nothing is added; the totals below come to 18000 without this baklava.
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{Id(check)}/orders"), new { commandId = Guid.NewGuid(), expectedCheckVersion = 1, items = new[] { new { productId = menu.Baklava, quantity = 1m } } });
        Assert.Equal(HttpStatusCode.Conflict, status);
        var second = await menu.OrderAsync(Id(check), (menu.Baklava, 1m), (menu.Tea, 1m));
        // Each accepted round on a check gets the next sequence number from 1; the refused round
        // took none.
        Assert.Equal((1, 2), (first.GetProperty("sequenceNumber").GetInt32(), second.GetProperty("sequenceNumber").GetInt32()));
        await api.PutAsync<JsonElement>(api.B($"/checks/{Id(check)}/guest-count"), new { commandId = Guid.NewGuid(), guestCount = 3 });
        await api.PostAsync<JsonElement>(api.B($"/checks/{Id(check)}/bill-request"), new { commandId = Guid.NewGuid() });
        var bills = await api.GetAsync<JsonElement>(api.B("/checks/bill-requests"));
        // The bill request shows the full balance of 18000, as nothing has been paid.
        Assert.Equal((Id(check), 18000L), (bills[0].GetProperty("checkId").GetGuid(), bills[0].GetProperty("balanceKurus").GetInt64()));
        var print = await api.PostAsync<JsonElement>(api.B($"/checks/{Id(check)}/print"), new { commandId = Guid.NewGuid() });
        // The print reply carries a job id; reading the job back shows it was made as a
        // CheckReceipt.
        var job = await api.GetAsync<JsonElement>(api.B($"/print-jobs/{print.GetProperty("printJobId").GetGuid()}"));
        Assert.Equal("CheckReceipt", Text(job, "type"));

        var read = await api.GetAsync<JsonElement>(api.B($"/checks/{Id(check)}"));
        // Four item lines, because tea ordered in two rounds stays as two lines instead of being
        // summed; guest count 3 and the table's name also come back.
        Assert.Equal((18000L, 4, 3, "Masa 1"), (read.GetProperty("grandTotalKurus").GetInt64(), read.GetProperty("items").GetArrayLength(), read.GetProperty("guestCount").GetInt32(), Text(read, "servicePointName")));
        // A check can also be fetched by its number, which resolves to the same id.
        var byNumber = await api.GetAsync<JsonElement>(api.B($"/checks/number/{read.GetProperty("number").GetInt64()}"));
        Assert.Equal(Id(check), Id(byNumber));
        Assert.Equal([Id(takeaway)], (await api.GetAsync<JsonElement>(api.B("/checks/open-named"))).EnumerateArray().Select(Id));
        // Cancelling the takeaway moves it out of open-named and into recent; the still-open table
        // check does not appear in recent.
        await api.PostAsync<JsonElement>(api.B($"/checks/{Id(takeaway)}/cancel"), new { commandId = Guid.NewGuid(), reason = "Vazgeçti" });
        Assert.Equal([Id(takeaway)], (await api.GetAsync<JsonElement>(api.B("/checks/recent"))).EnumerateArray().Select(Id));
        Assert.Empty((await api.GetAsync<JsonElement>(api.B("/checks/open-named"))).EnumerateArray());
    }

    /// <summary>
    /// Check a starts at 2 × 1500 + 9000 = 12000 and check b at 4500; each structural change is
    /// undone and the totals are traced back to these values.
    /// </summary>
    [Fact]
    public async Task J13_checks_move_merge_split_share_cancel_and_close_at_zero()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        var a = await menu.OpenAsync(0);
        await menu.OrderAsync(a, (menu.Tea, 2m), (menu.Baklava, 1m));
        // The move carries the version read just before it and reports the name of the table the
        // check now sits on.
        var moved = await api.PostAsync<JsonElement>(api.B($"/checks/{a}/move"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(a), targetServicePointId = menu.Tables[1], reason = "Cam kenarı" });
        Assert.Equal("Masa 2", Text(moved, "targetServicePointName"));

        var b = await menu.OpenAsync(2);
        await menu.OrderAsync(b, (menu.Coffee, 1m));
        // Merging b into a needs both versions; a's total becomes 12000 + 4500 = 16500 and b
        // remains with status Merged.
        var merged = await api.PostAsync<JsonElement>(api.B($"/checks/{b}/merge"), new { commandId = Guid.NewGuid(), expectedSourceVersion = await menu.VersionAsync(b), targetCheckId = a, expectedTargetVersion = await menu.VersionAsync(a), reason = "Birlikte" });
        Assert.Equal((16500L, "Merged"), (merged.GetProperty("targetGrandTotalKurus").GetInt64(), Text(await menu.CheckAsync(b), "status")));
        // Unmerge is called on the source and names only the target's version; both totals and b's
        // Open status return to their values before the merge.
        await api.PostAsync<JsonElement>(api.B($"/checks/{b}/unmerge"), new { commandId = Guid.NewGuid(), expectedTargetVersion = await menu.VersionAsync(a) });
        Assert.Equal((12000L, 4500L, "Open"), (await menu.TotalAsync(a), await menu.TotalAsync(b), Text(await menu.CheckAsync(b), "status")));

        // Picks the tea line so one of its two units can be split off.
        var tea = (await menu.CheckAsync(a)).GetProperty("items").EnumerateArray().First(x => Text(x, "name") == "Çay");
        // Kept because unsplit names the split it undoes by this command id.
        var splitCommand = Guid.NewGuid();
        // Moves one tea onto a new check on the fourth table: 12000 − 1500 = 10500 stays on a and
        // 1500 goes to the new check.
        var split = await api.PostAsync<JsonElement>(api.B($"/checks/{a}/split-items"), new { commandId = splitCommand, expectedSourceVersion = await menu.VersionAsync(a), items = new[] { new { orderItemId = Id(tea), quantity = 1m } }, reason = "Ayrı ödeyecek", targetServicePointId = menu.Tables[3] });
        var target = split.GetProperty("targetCheckId").GetGuid();
        Assert.Equal((10500L, 1500L), (await menu.TotalAsync(a), await menu.TotalAsync(target)));
        // Undoing the split brings the tea back to a (12000 again) and leaves the check it created
        // behind as Cancelled.
        await api.PostAsync<JsonElement>(api.B($"/checks/{a}/unsplit-items"), new { commandId = Guid.NewGuid(), splitCommandId = splitCommand, expectedSourceVersion = await menu.VersionAsync(a), expectedTargetVersion = await menu.VersionAsync(target) });
        Assert.Equal((12000L, "Cancelled"), (await menu.TotalAsync(a), Text(await menu.CheckAsync(target), "status")));

        // Equal split is a PUT with no command id or version; it records three people against the
        // current balance of 12000.
        var equal = await api.PutAsync<JsonElement>(api.B($"/checks/{a}/equal-split"), new { people = 3 });
        Assert.Equal((3, 12000L), (equal.GetProperty("people").GetInt32(), equal.GetProperty("startBalanceKurus").GetInt64()));
        // Fewer than two people is refused with 400.
        var (status, _) = await api.SendAsync(HttpMethod.Put, api.B($"/checks/{a}/equal-split"), new { people = 1 });
        Assert.Equal(HttpStatusCode.BadRequest, status);

        (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{a}/cancel"), new { commandId = Guid.NewGuid(), reason = "x" });
        // A check with items cannot be cancelled (409), while an empty quick-sale check can and
        // comes back Cancelled.
        Assert.Equal(HttpStatusCode.Conflict, status);
        var empty = Id(await api.PostAsync<JsonElement>(api.B("/checks/open-direct"), new { commandId = Guid.NewGuid(), channel = "QuickSale" }));
        Assert.Equal("Cancelled", Text(await api.PostAsync<JsonElement>(api.B($"/checks/{empty}/cancel"), new { commandId = Guid.NewGuid(), reason = "Boş" }), "status"));

        (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{a}/close-zero"), new { commandId = Guid.NewGuid() });
        // Closing at zero is refused while a still owes 12000.
        Assert.Equal(HttpStatusCode.Conflict, status);
        var coffee = (await menu.CheckAsync(b)).GetProperty("items")[0];
        // Comping b's only coffee brings its balance from 4500 to 0, after which close-zero
        // succeeds and the check is Closed.
        await api.PostAsync<JsonElement>(api.B($"/checks/{b}/items/{Id(coffee)}/comp"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(b), quantity = 1m, reason = "İkram" });
        Assert.Equal("Closed", Text(await api.PostAsync<JsonElement>(api.B($"/checks/{b}/close-zero"), new { commandId = Guid.NewGuid() }), "status"));
    }

    /// <summary>
    /// Item voids and comps run under a waiter's session with manager approval, and the discount is
    /// capped at 10 percent. The order costs 2 × 1500 + 4500 + 9000 = 16500.
    /// </summary>
    [Fact]
    public async Task J14_item_adjustments_need_approval_and_the_discount_stays_within_the_limit()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        // The discount cap is set before the check is opened.
        await menu.SettingsAsync(("maxDiscountPercent", 10));
        // AddUserAsync runs under the owner's session; the returned tokens are only switched in
        // later with Use.
        var (managerId, managerToken) = await api.AddUserAsync("Mert Müdür", "Manager", "5678");
        var (_, waiterToken) = await api.AddUserAsync("Veli Garson", "Waiter", "2468");
        var check = await menu.OpenAsync(0);
        await menu.OrderAsync(check, (menu.Tea, 2m), (menu.Coffee, 1m), (menu.Baklava, 1m));
        // Item ids keyed by name; each product was ordered on one line, so the names are unique.
        var items = (await menu.CheckAsync(check)).GetProperty("items").EnumerateArray().ToDictionary(x => Text(x, "name"), Id);

        // From here the waiter is the actor for every request, including those the Adjust helper
        // makes.
        api.Use(waiterToken);
        var voidTea = new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), quantity = 1m, reason = "Yanlış sipariş" };
        // Without approver fields the waiter's void is refused with 403.
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/items/{items["Çay"]}/void"), voidTea);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // Local helper: reads the version, sends the adjustment under the current session with the
        // manager and their PIN as approver, and returns the new grand total.
        async Task<long> Adjust(string action, Guid item) => (await api.PostAsync<JsonElement>(api.B($"/checks/{check}/items/{item}/{action}"),
            new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), quantity = 1m, reason = action, approverUserId = managerId, approverPin = "5678" })).GetProperty("grandTotalKurus").GetInt64();
        // Voiding one tea: 16500 − 1500 = 15000.
        Assert.Equal(15000, await Adjust("void", items["Çay"]));
        // Comping the coffee takes 4500 off (15000 → 10500); uncomping puts it back to 15000.
        Assert.Equal(10500, await Adjust("comp", items["Türk Kahvesi"]));
        Assert.Equal(15000, await Adjust("uncomp", items["Türk Kahvesi"]));
        // A note on an item is sent without an approver and does not show up among the adjustments
        // below.
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/items/{items["Baklava"]}/note"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), note = "Dondurmalı" });

        // The manager now acts for the discount calls.
        api.Use(managerToken);
        (status, var above) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/discount"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), discountKurus = 5000L, reason = "Yüksek" });
        // 5000 is above 10 percent of 15000, which is 1500, so even the manager is refused with
        // 403, and the message quotes the limit.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Contains("%10", above);
        // Exactly at the limit: 1500 off 15000 leaves 13500.
        var discounted = await api.PostAsync<JsonElement>(api.B($"/checks/{check}/discount"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), discountKurus = 1500L, reason = "Bekleme" });
        Assert.Equal((15000L, 1500L, 13500L), (discounted.GetProperty("subtotalKurus").GetInt64(), discounted.GetProperty("discountKurus").GetInt64(), discounted.GetProperty("grandTotalKurus").GetInt64()));

        var adjustments = await api.GetAsync<JsonElement>(api.B($"/checks/{check}/adjustments"));
        // Adjustments come back oldest first, with the discount recorded next to the item changes.
        Assert.Equal(["Void", "Comp", "Uncomp", "Discount"], adjustments.EnumerateArray().Select(x => Text(x, "kind")));
        // The void was made under the waiter's session with manager approval, so actor and
        // approver differ; its amount is one tea, 1500.
        Assert.Equal(("Çay", 1500L, "Veli Garson", "Mert Müdür"), (Text(adjustments[0], "itemName"), adjustments[0].GetProperty("amountKurus").GetInt64(), Text(adjustments[0], "actorName"), Text(adjustments[0], "approverName")));
        // The discount entry records the 1500 taken off.
        Assert.Equal(1500, adjustments[3].GetProperty("amountKurus").GetInt64());
    }

    /// <summary>
    /// Payments against a check of 2 × 1500 + 9000 = 12000, a reversal, a cash close with change, a
    /// refund, and a bank transfer that is cancelled once and confirmed the second time.
    /// </summary>
    [Fact]
    public async Task J15_payments_are_taken_reversed_transferred_and_refunded_with_a_receipt()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        // The bank account stored here is returned with the pending transfer further down.
        await menu.SettingsAsync(("iban", "TR330006100519786457841326"), ("accountHolder", "Deneme Lokanta"));
        await api.ConfirmReceiptPrinterAsync();
        var (managerId, _) = await api.AddUserAsync("Mert Müdür", "Manager", "5678");
        var (_, cashierToken) = await api.AddUserAsync("Kadir Kasiyer", "Cashier", "1357");
        // Every payment call after this runs as the cashier.
        api.Use(cashierToken);
        var check = await menu.OpenAsync(0);
        await menu.OrderAsync(check, (menu.Tea, 2m), (menu.Baklava, 1m));
        var baklava = (await menu.CheckAsync(check)).GetProperty("items").EnumerateArray().First(x => Text(x, "name") == "Baklava");

        // 2000 in cash leaves 10000 and the check PartiallyPaid.
        var cash = await menu.PayAsync(check, "Cash", 2000);
        Assert.Equal(("PartiallyPaid", 10000L), (Text(cash, "checkStatus"), cash.GetProperty("balanceKurus").GetInt64()));
        // 10001 is one kuruş over the 10000 balance; the card payment is refused with 400 and a
        // message containing aşamaz.
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/payments"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), method = "Card", amountKurus = 10001L, tenderedAmountKurus = 10001L, actorLabel = "Kasa 1" });
        Assert.Equal((HttpStatusCode.BadRequest, true), (status, text.Contains("aşamaz")));
        // A card payment of 9000 allocated to the baklava line leaves 1000.
        var card = await menu.PayAsync(check, "Card", 9000, new[] { new { orderItemId = Id(baklava), quantity = 1m } });
        Assert.Equal(1000, card.GetProperty("balanceKurus").GetInt64());

        // Built once so the refused attempt and the approved one share a command id.
        var reverse = new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), reason = "Yanlış kart", actorLabel = "Kasa 1" };
        (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/payments/{card.GetProperty("paymentId").GetGuid()}/reverse"), reverse);
        // The cashier without approval cannot reverse a payment: 403.
        Assert.Equal(HttpStatusCode.Forbidden, status);
        // The same command id as the refused call, now with manager approval, goes through, so a
        // refused command does not use up its id. The 9000 card payment is undone and the balance
        // goes back to 10000.
        var reversed = await api.PostAsync<JsonElement>(api.B($"/payments/{card.GetProperty("paymentId").GetGuid()}/reverse"), new { reverse.commandId, reverse.expectedCheckVersion, reverse.reason, reverse.actorLabel, approverUserId = managerId, approverPin = "5678" });
        Assert.Equal(10000, reversed.GetProperty("balanceKurus").GetInt64());
        // Tendered 20000 against a balance of 10000: 10000 is applied, 10000 is returned as
        // change, and the check closes in the same call.
        var closed = await api.PostAsync<JsonElement>(api.B($"/checks/{check}/cash-payment-and-close"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), tenderedAmountKurus = 20000L, actorLabel = "Kasa 1" });
        Assert.Equal(("Closed", 10000L, 10000L), (Text(closed, "checkStatus"), closed.GetProperty("appliedAmountKurus").GetInt64(), closed.GetProperty("changeAmountKurus").GetInt64()));

        var tea = (await menu.CheckAsync(check)).GetProperty("items").EnumerateArray().First(x => Text(x, "name") == "Çay");
        // Refunds one tea's 1500 on the closed check, tied to that line and sent with manager
        // approval but without a check version.
        var refund = await api.PostAsync<JsonElement>(api.B($"/checks/{check}/refund"), new { commandId = Guid.NewGuid(), amountKurus = 1500L, reason = "Soğuk geldi", approverUserId = managerId, approverPin = "5678", items = new[] { new { orderItemId = Id(tea), quantity = 1m } } });
        // The refund receipt is addressed by the refund payment id and comes back Queued as a
        // RefundReceipt.
        var receipt = await api.PostAsync<JsonElement>(api.B($"/checks/{check}/refunds/{refund.GetProperty("refundPaymentId").GetGuid()}/receipt"), new { commandId = Guid.NewGuid() });
        Assert.Equal(("Queued", "RefundReceipt"), (Text(receipt, "status"), Text(receipt, "type")));
        Assert.Equal(1500, (await menu.CheckAsync(check)).GetProperty("refundedTotalKurus").GetInt64());

        // A second check for the transfer flow: 2 × 4500 = 9000, the amount each transfer claims.
        var transfer = await menu.OpenAsync(1);
        await menu.OrderAsync(transfer, (menu.Coffee, 2m));
        // Local helper: starts a bank transfer for the full 9000; it is called twice because the
        // first transfer is cancelled.
        async Task<JsonElement> StartTransfer() => await api.PostAsync<JsonElement>(api.B($"/checks/{transfer}/bank-transfer"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(transfer), amountKurus = 9000L, actorLabel = "Kasa 1" });
        var pending = await StartTransfer();
        // While a transfer is pending the check is PaymentPending, and the reply carries the IBAN
        // from settings.
        Assert.Equal(("PaymentPending", "TR330006100519786457841326"), (Text(await menu.CheckAsync(transfer), "status"), Text(pending, "iban")));
        (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/payments/{pending.GetProperty("paymentId").GetGuid()}/bank-transfer/cancel"), new { commandId = Guid.NewGuid(), actorLabel = "Kasa 1" });
        // Cancelling the pending transfer answers 204 and returns the check to Open.
        Assert.Equal((HttpStatusCode.NoContent, "Open"), (status, Text(await menu.CheckAsync(transfer), "status")));
        // A fresh transfer, confirmed, settles the 9000 and closes the check with method
        // BankTransfer.
        var confirmed = await api.PostAsync<JsonElement>(api.B($"/payments/{(await StartTransfer()).GetProperty("paymentId").GetGuid()}/bank-transfer/confirm"), new { commandId = Guid.NewGuid(), actorLabel = "Kasa 1" });
        Assert.Equal(("Closed", "BankTransfer"), (Text(confirmed, "checkStatus"), Text(confirmed, "method")));
    }

    /// <summary>
    /// A product routed to a preparation group produces a kitchen ticket whose status can only
    /// advance one step per call at the current version; an order alert appears once the check has
    /// a payment.
    /// </summary>
    [Fact]
    public async Task J18_kitchen_tickets_move_through_their_statuses_and_raise_order_alerts()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        // Uses the first preparation group the server lists; the test creates none itself.
        var kitchen = Id((await api.GetAsync<JsonElement>(api.B("/preparation-groups")))[0]);
        // Künefe is routed to that group; tea and the other seeded products are created without
        // one.
        var kunefe = Id(await api.PostAsync<JsonElement>(api.B("/products"), new { commandId = Guid.NewGuid(), categoryId = menu.Desserts, name = "Künefe", priceKurus = 12000L, preparationGroupIds = new[] { kitchen } }));
        var check = await menu.OpenAsync(0);
        var order = await menu.OrderAsync(check, (kunefe, 2m), (menu.Tea, 1m));
        Assert.True(order.GetProperty("reachedPreparation").GetBoolean());

        // The ticket holds only Künefe, one line for both portions; tea, which has no preparation
        // group, is not on it.
        var ticket = (await api.GetAsync<JsonElement>(api.B("/kitchen/tickets")))[0];
        Assert.Equal(("Masa 1", "Künefe", 1), (Text(ticket, "servicePointName"), Text(ticket.GetProperty("items")[0], "name"), ticket.GetProperty("items").GetArrayLength()));
        // Local helper: posts a status change with the ticket version the caller expects.
        async Task<(HttpStatusCode, string)> Move(int version, string status) =>
            await api.SendAsync(HttpMethod.Post, api.B($"/kitchen/tickets/{Id(ticket)}/status"), new { commandId = Guid.NewGuid(), expectedVersion = version, status });
        // The ticket starts at version 1 and each accepted change raises it by one.
        Assert.Equal(HttpStatusCode.OK, (await Move(1, "InPreparation")).Item1);
        // Version 1 is stale after the first change, so 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Move(1, "Ready")).Item1);
        // Version 2 is current, yet going from InPreparation straight to Served is refused with
        // 409: Ready cannot be skipped.
        Assert.Equal(HttpStatusCode.Conflict, (await Move(2, "Served")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await Move(2, "Ready")).Item1);
        Assert.Equal(HttpStatusCode.OK, (await Move(3, "Served")).Item1);
        // The ticket's final status also shows on the check's first item, Künefe.
        Assert.Equal("Served", Text((await menu.CheckAsync(check)).GetProperty("items")[0], "preparationStatus"));

        Assert.Empty((await api.GetAsync<JsonElement>(api.B("/order-alerts"))).EnumerateArray());
        // Pays 1500 of 2 × 12000 + 1500 = 25500, leaving the check PartiallyPaid; the order then
        // appears in the alerts with that check status.
        await menu.PayAsync(check, "Cash", 1500);
        var alerts = await api.GetAsync<JsonElement>(api.B("/order-alerts"));
        Assert.Equal(order.GetProperty("orderId").GetGuid(), Id(alerts[0]));
        Assert.Equal("PartiallyPaid", Text(alerts[0], "checkStatus"));
    }

    /// <summary>
    /// Runs on a plain TestApi, since the customer display needs no lease; the state sent is read
    /// back, product images are served, and an anonymous write is refused.
    /// </summary>
    [Fact]
    public async Task J19_the_customer_display_shows_the_state_it_was_sent_and_product_images()
    {
        await using var api = await TestApi.StartAsync();
        var category = Id(await api.PostAsync<JsonElement>(api.B("/categories"), new { commandId = Guid.NewGuid(), name = "Tatlılar" }));
        var baklava = Id(await api.PostAsync<JsonElement>(api.B("/products"), new { commandId = Guid.NewGuid(), categoryId = category, name = "Baklava", priceKurus = 9000L }));
        await api.PutAsync<JsonElement>(api.B($"/products/{baklava}/image"), new { contentType = "image/png", dataBase64 = Convert.ToBase64String(OnePixelPng) });
        // Before any state is sent the display reports Idle.
        Assert.Equal("Idle", Text(await api.GetAsync<JsonElement>(api.B("/customer-display/state")), "mode"));

        // The body carries an empty business id; the read-back must show the session's business
        // instead.
        var state = new
        {
            businessId = Guid.Empty, businessName = "Deneme Kafe", checkLabel = "Masa 1",
            items = new[] { new { name = "Baklava", quantity = 2m, lineTotalKurus = 18000L, optionSummary = (string?)null, productId = (Guid?)baklava, hasImage = true } },
            totalKurus = 18000L, mode = "Basket", message = (string?)null, iban = (string?)null, accountHolder = (string?)null,
            transferReference = (string?)null, qrPayload = (string?)null, updatedAt = DateTimeOffset.UtcNow,
        };
        // The PUT answers 204 with no body.
        var (status, _) = await api.SendAsync(HttpMethod.Put, api.B("/customer-display/state"), state);
        Assert.Equal(HttpStatusCode.NoContent, status);
        var shown = await api.GetAsync<JsonElement>(api.B("/customer-display/state"));
        Assert.Equal((api.BusinessId, "Basket", 18000L, "Baklava"), (shown.GetProperty("businessId").GetGuid(), Text(shown, "mode"), shown.GetProperty("totalKurus").GetInt64(), Text(shown.GetProperty("items")[0], "name")));
        // The display has its own image path for products, which returns the same bytes as the
        // upload.
        Assert.Equal(OnePixelPng, await api.Client.GetByteArrayAsync(api.B($"/customer-display/product-image/{baklava}")));

        // Removing the bearer header makes the client anonymous, so the same PUT is refused with
        // 401; the header is not restored, as the server is disposed right after.
        api.Client.DefaultRequestHeaders.Authorization = null;
        (status, _) = await api.SendAsync(HttpMethod.Put, api.B("/customer-display/state"), state);
        Assert.Equal(HttpStatusCode.Unauthorized, status);
    }

    /// <summary>
    /// A cash shift follows one cash sale and two drawer movements to a counted close, then the
    /// day's sales report is checked against the same sale.
    /// </summary>
    [Fact]
    public async Task J21_a_cash_shift_opens_records_movements_closes_on_the_count_and_reports_the_day()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        // The shift opens with 50000 in the drawer.
        var shift = Id(await api.PostAsync<JsonElement>(api.B("/cash-shifts/open"), new { commandId = Guid.NewGuid(), openingCashKurus = 50000L }));
        Assert.True((await api.GetAsync<JsonElement>(api.B("/cash-shifts/current/status"))).GetProperty("isOpen").GetBoolean());
        var check = await menu.OpenAsync(0);
        await menu.OrderAsync(check, (menu.Tea, 2m), (menu.Baklava, 1m));
        // Closes a 12000 check with 20000 tendered; only the 12000 applied counts as cash sales,
        // not the amount tendered.
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/cash-payment-and-close"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), tenderedAmountKurus = 20000L, actorLabel = "Kasa 1" });
        // Cash in adds 10000 to the drawer and the cash-out below takes 3000.
        await api.PostAsync<JsonElement>(api.B($"/cash-shifts/{shift}/movements"), new { commandId = Guid.NewGuid(), type = "CashIn", amountKurus = 10000L, reason = "Bozuk para" });
        await api.PostAsync<JsonElement>(api.B($"/cash-shifts/{shift}/movements"), new { commandId = Guid.NewGuid(), type = "CashOut", amountKurus = 3000L, reason = "Ekmek" });
        // A cash-out of 1,000,000, far above the 69000 the drawer should hold, is refused with
        // 400.
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/cash-shifts/{shift}/movements"), new { commandId = Guid.NewGuid(), type = "CashOut", amountKurus = 1_000_000L, reason = "Fazla" });
        Assert.Equal(HttpStatusCode.BadRequest, status);

        // Expected cash is 50000 opening + 12000 sales + 10000 in − 3000 out = 69000; counting
        // 68500 gives a difference of −500.
        var closed = await api.PostAsync<JsonElement>(api.B($"/cash-shifts/{shift}/close"), new { commandId = Guid.NewGuid(), countedCashKurus = 68500L, note = "Eksik" });
        Assert.Equal((12000L, 69000L, -500L, "Closed"), (closed.GetProperty("cashSalesKurus").GetInt64(), closed.GetProperty("expectedCashKurus").GetInt64(), closed.GetProperty("differenceKurus").GetInt64(), Text(closed, "status")));
        // After the close there is no open shift, and the history lists just this one.
        Assert.False((await api.GetAsync<JsonElement>(api.B("/cash-shifts/current/status"))).GetProperty("isOpen").GetBoolean());
        Assert.Equal([shift], (await api.GetAsync<JsonElement>(api.B("/cash-shifts/history"))).EnumerateArray().Select(Id));

        var report = await api.GetAsync<JsonElement>(api.B("/reports/sales"));
        // One closed check, with gross and net sales both 12000, all of it under the cash method.
        Assert.Equal((1, 12000L, 12000L), (report.GetProperty("closedCheckCount").GetInt32(), report.GetProperty("grossSalesKurus").GetInt64(), report.GetProperty("netSalesKurus").GetInt64()));
        Assert.Equal(("Cash", 12000L), (Text(report.GetProperty("paymentMethods")[0], "method"), report.GetProperty("paymentMethods")[0].GetProperty("netKurus").GetInt64()));
        // Baklava (9000) ranks above Çay (2 × 1500 = 3000) although fewer were sold, so top
        // products are not ordered by quantity.
        Assert.Equal(["Baklava", "Çay"], report.GetProperty("topProducts").EnumerateArray().Select(x => Text(x, "productName")));
    }

    /// <summary>
    /// Stock quantities move with purchases, waste, counts and recipe sales, raise a low-stock
    /// alert, feed the stock report, and a purchase list is printed.
    /// </summary>
    [Fact]
    public async Task J22_stock_moves_with_purchases_waste_counts_and_recipe_sales_and_prints_the_purchase_list()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        // Stock, recipes and stock alerts are turned on before any stock item or recipe is
        // created.
        await menu.SettingsAsync(("inventoryEnabled", true), ("recipeEnabled", true), ("stockAlertsEnabled", true));
        // Local helper: creates a stock item with an opening quantity, a minimum and a unit cost
        // in kuruş, and returns its id.
        async Task<Guid> Item(string name, string unit, decimal quantity, decimal min, long cost) =>
            Id(await api.PostAsync<JsonElement>(api.B("/stock-items"), new { commandId = Guid.NewGuid(), name, unit, initialQuantity = quantity, minQuantity = min, costKurus = cost }));
        var milk = await Item("Süt", "L", 10m, 2m, 3000);
        var powder = await Item("Salep Tozu", "kg", 1m, 0.5m, 40000);
        // Stock names clash without regard to case: süt is refused beside Süt with 409.
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B("/stock-items"), new { commandId = Guid.NewGuid(), name = "süt", unit = "L", initialQuantity = 1m, minQuantity = 1m, costKurus = 0L });
        Assert.Equal(HttpStatusCode.Conflict, status);
        // Local helper: posts a movement and returns the item's quantity after it.
        async Task<decimal> Move(Guid item, string type, decimal quantity) =>
            (await api.PostAsync<JsonElement>(api.B($"/stock-items/{item}/movements"), new { commandId = Guid.NewGuid(), type, quantity, reason = type })).GetProperty("quantity").GetDecimal();
        // A purchase adds and waste subtracts: 10 + 5 = 15, then 15 − 1 = 14.
        Assert.Equal(15m, await Move(milk, "purchase", 5m));
        Assert.Equal(14m, await Move(milk, "waste", 1m));
        // A count sets the quantity outright: the powder goes from 1 to 0.8.
        Assert.Equal(0.8m, await Move(powder, "count", 0.8m));
        (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/stock-items/{milk}/movements"), new { commandId = Guid.NewGuid(), type = "sale", quantity = 1m });
        // A movement of type sale cannot be posted by hand: 400.
        Assert.Equal(HttpStatusCode.BadRequest, status);
        // Milk's movements newest first; the oldest, count, is the opening quantity given when the
        // item was created.
        Assert.Equal(["waste", "purchase", "count"], (await api.GetAsync<JsonElement>(api.B($"/stock-items/{milk}/movements"))).EnumerateArray().Select(x => Text(x, "movementType")));

        var salep = Id(await api.PostAsync<JsonElement>(api.B("/products"), new { commandId = Guid.NewGuid(), categoryId = menu.Drinks, name = "Salep", priceKurus = 6000L }));
        // Cost of one salep: 0.25 × 3000 + 0.02 × 40000 = 750 + 800 = 1550 kuruş.
        var recipe = await api.PutAsync<JsonElement>(api.B($"/products/{salep}/recipe"), new { commandId = Guid.NewGuid(), lines = new[] { new { stockItemId = milk, quantity = 0.25m }, new { stockItemId = powder, quantity = 0.02m } } });
        Assert.Equal(1550, recipe.GetProperty("totalCostKurus").GetInt64());
        Assert.Equal(2, (await api.GetAsync<JsonElement>(api.B($"/products/{salep}/recipe"))).GetProperty("lines").GetArrayLength());
        // Ordering four saleps draws 4 × 0.25 = 1 L of milk (14 → 13) and 4 × 0.02 = 0.08 kg of
        // powder (0.8 → 0.72) from stock with no payment made.
        await menu.OrderAsync(await menu.OpenAsync(0), (salep, 4m));
        var stock = (await api.GetAsync<JsonElement>(api.B("/stock-items"))).EnumerateArray().ToDictionary(x => Text(x, "name"), x => x.GetProperty("quantity").GetDecimal());
        Assert.Equal((13m, 0.72m), (stock["Süt"], stock["Salep Tozu"]));

        // 0.72 − 0.5 leaves 0.22 kg, below the 0.5 minimum, so the powder appears in the alerts
        // along with the product whose recipe uses it.
        await Move(powder, "waste", 0.5m);
        var alerts = await api.GetAsync<JsonElement>(api.B("/stock-alerts"));
        Assert.Equal(("Salep Tozu", "Salep"), (Text(alerts.GetProperty("items")[0], "name"), Text(alerts.GetProperty("items")[0].GetProperty("products")[0], "name")));
        // Milk's row shows 1 used by the recipe sale, 1 wasted and 5 purchased; only the powder is
        // low, since milk's 13 stays above its minimum of 2.
        var report = await api.GetAsync<JsonElement>(api.B("/stock-report"));
        var milkRow = report.GetProperty("items").EnumerateArray().First(x => Text(x, "name") == "Süt");
        Assert.Equal((1m, 1m, 5m, 1), (milkRow.GetProperty("consumedQuantity").GetDecimal(), milkRow.GetProperty("wastedQuantity").GetDecimal(), milkRow.GetProperty("purchasedQuantity").GetDecimal(), report.GetProperty("lowStockCount").GetInt32()));
        // An opening balance entered after a report's end stands at both of its ends.
        milkRow = (await api.GetAsync<JsonElement>(api.B("/stock-report?to=2020-01-31T00:00:00Z"))).GetProperty("items").EnumerateArray().First(x => Text(x, "name") == "Süt");
        Assert.Equal((10m, 10m), (milkRow.GetProperty("openingQuantity").GetDecimal(), milkRow.GetProperty("closingQuantity").GetDecimal()));

        await api.ConfirmReceiptPrinterAsync();
        // The milk line sends no quantity, and the list still comes back Queued.
        var print = await api.PostAsync<JsonElement>(api.B("/stock-items/purchase-list/print"), new { commandId = Guid.NewGuid(), lines = new object[] { new { stockItemId = powder, quantity = 2m }, new { stockItemId = milk } } });
        Assert.Equal("Queued", Text(print, "status"));
    }

    /// <summary>
    /// Reads the id field of a JSON object; GetProperty throws when it is missing, so a reply
    /// without an id fails the test at once.
    /// </summary>
    internal static Guid Id(JsonElement element) => element.GetProperty("id").GetGuid();

    /// <summary>
    /// Reads a string field; the null-forgiving operator only quiets the compiler, so a JSON null
    /// still comes back as null.
    /// </summary>
    internal static string Text(JsonElement element, string name) => element.GetProperty(name).GetString()!;

    /// <summary>A menu PDF in the program's own layout: category headings, names, prices, a description and a photo.</summary>
    private static byte[] MenuPdf()
    {
        // Two A4 pages of 595 × 842 points with text at fixed positions; PDF y grows upward, so
        // smaller values sit lower on the page.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var drinks = builder.AddPage(595, 842);
        // Headings in size 16 carry a Turkish name and an English one after a separator; only the
        // Turkish part becomes the category.
        drinks.AddText("Sicak Icecekler · Hot Drinks", 16, new PdfPoint(120, 780), font);
        drinks.AddText("Turk Kahvesi", 11, new PdfPoint(120, 740), font);
        // Each price sits 15 points below its name in the same column.
        drinks.AddText("85 TL", 11, new PdfPoint(120, 725), font);
        // A size-7 description right under the price; it does not become a candidate of its own.
        drinks.AddText("Kozde pisirilir", 7, new PdfPoint(120, 712), font);
        // The photo's box spans y 715 to 755, beside the coffee's name and price, and it is the
        // one image the commit counts.
        drinks.AddPng(OnePixelPng, new PdfRectangle(20, 715, 80, 755));
        drinks.AddText("Salep", 11, new PdfPoint(120, 680), font);
        // Written with a dot as thousands separator; the preview reads it as 1250 lira, 125000
        // kuruş.
        drinks.AddText("1.250 TL", 11, new PdfPoint(120, 665), font);
        drinks.AddText("Soguk Icecekler · Cold Drinks", 16, new PdfPoint(120, 620), font);
        drinks.AddText("Limonata", 11, new PdfPoint(120, 580), font);
        drinks.AddText("90 TL", 11, new PdfPoint(120, 565), font);
        // Desserts are on a second page; the preview lists them after all the drinks.
        var desserts = builder.AddPage(595, 842);
        desserts.AddText("Tatlilar · Desserts", 16, new PdfPoint(120, 780), font);
        desserts.AddText("Fistikli Baklava", 11, new PdfPoint(120, 740), font);
        desserts.AddText("240 TL", 11, new PdfPoint(120, 725), font);
        return builder.Build();
    }
}

/// <summary>A small menu and floor on a licensed business, with the calls the sales jobs repeat.</summary>
internal sealed class CafeMenu(LicensedCafe api)
{
    /// <summary>
    /// Ids filled once by SeedAsync; the private setters leave tests only reading them.
    /// </summary>
    public Guid Drinks { get; private set; }
    public Guid Desserts { get; private set; }
    public Guid Tea { get; private set; }
    public Guid Coffee { get; private set; }
    public Guid Baklava { get; private set; }
    /// <summary>
    /// Tables in creation order: index 0 is Masa 1 through index 3, Masa 4; OpenAsync takes these
    /// indexes.
    /// </summary>
    public Guid[] Tables { get; private set; } = [];

    /// <summary>Çay 15 ₺, Türk Kahvesi 45 ₺, Baklava 90 ₺, and Masa 1–4 in the Salon.</summary>
    public static async Task<CafeMenu> SeedAsync(LicensedCafe api)
    {
        // Seeding goes through the public API, so each call passes the same server checks as the
        // tests' own requests.
        var menu = new CafeMenu(api);
        menu.Drinks = await menu.PostIdAsync("/categories", new { commandId = Guid.NewGuid(), name = "Sıcak İçecekler" });
        menu.Desserts = await menu.PostIdAsync("/categories", new { commandId = Guid.NewGuid(), name = "Tatlılar" });
        menu.Tea = await menu.PostIdAsync("/products", new { commandId = Guid.NewGuid(), categoryId = menu.Drinks, name = "Çay", priceKurus = 1500L });
        menu.Coffee = await menu.PostIdAsync("/products", new { commandId = Guid.NewGuid(), categoryId = menu.Drinks, name = "Türk Kahvesi", priceKurus = 4500L });
        menu.Baklava = await menu.PostIdAsync("/products", new { commandId = Guid.NewGuid(), categoryId = menu.Desserts, name = "Baklava", priceKurus = 9000L });
        var area = await menu.PostIdAsync("/service-areas", new { commandId = Guid.NewGuid(), name = "Salon" });
        var tables = new List<Guid>();
        // Four tables, M1 to M4, in one area, created in order so Tables[i] is Masa i+1.
        for (var number = 1; number <= 4; number++)
            tables.Add(await menu.PostIdAsync("/service-points", new { commandId = Guid.NewGuid(), areaId = area, code = $"M{number}", name = $"Masa {number}" }));
        // Copied into an array once every table exists.
        menu.Tables = [.. tables];
        return menu;
    }

    /// <summary>
    /// Posts a body and returns the id field of the reply.
    /// </summary>
    private async Task<Guid> PostIdAsync(string path, object body) => CafeJobTests.Id(await api.PostAsync<JsonElement>(api.B(path), body));

    /// <summary>
    /// Opens the check on the table at index 0 to 3, or gets back the open one, as J12 shows; an
    /// index past 3 throws IndexOutOfRangeException before any request.
    /// </summary>
    public async Task<Guid> OpenAsync(int table) => await PostIdAsync($"/service-points/{Tables[table]}/open-check", new { commandId = Guid.NewGuid() });

    /// <summary>
    /// Fetches the whole check; the two helpers below read single fields from it.
    /// </summary>
    public async Task<JsonElement> CheckAsync(Guid check) => await api.GetAsync<JsonElement>(api.B($"/checks/{check}"));

    /// <summary>
    /// The check's current version, read fresh on every call, for writes that must name the version
    /// they expect.
    /// </summary>
    public async Task<int> VersionAsync(Guid check) => (await CheckAsync(check)).GetProperty("version").GetInt32();

    public async Task<long> TotalAsync(Guid check) => (await CheckAsync(check)).GetProperty("grandTotalKurus").GetInt64();

    /// <summary>
    /// Posts one order round with the version read just before the post, so a change in between
    /// fails with 409; each tuple becomes one item line.
    /// </summary>
    public async Task<JsonElement> OrderAsync(Guid check, params (Guid Product, decimal Quantity)[] items) =>
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/orders"), new
        {
            commandId = Guid.NewGuid(),
            expectedCheckVersion = await VersionAsync(check),
            items = items.Select(x => new { productId = x.Product, quantity = x.Quantity }).ToArray(),
        });

    /// <summary>
    /// Posts a payment whose tendered amount equals its amount, so no change is due; allocations,
    /// when given, tie it to item lines and are otherwise sent as null.
    /// </summary>
    public async Task<JsonElement> PayAsync(Guid check, string method, long amount, object? allocations = null) =>
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/payments"), new
        {
            commandId = Guid.NewGuid(), expectedCheckVersion = await VersionAsync(check), method, amountKurus = amount,
            tenderedAmountKurus = amount, actorLabel = "Kasa 1", itemAllocations = allocations,
        });

    /// <summary>Changes the named business settings and keeps the rest.</summary>
    public async Task SettingsAsync(params (string Name, object Value)[] changes)
    {
        // Reads every setting into a dictionary, overwrites the named ones and sends the whole set
        // back, so unnamed settings keep their values; a name not yet present is added.
        var settings = await api.GetAsync<Dictionary<string, object?>>(api.B("/settings"));
        foreach (var (name, value) in changes) settings[name] = value;
        await api.PutAsync<JsonElement>(api.B("/settings"), settings);
    }
}

/// <summary>
/// The real server with a Restaurant business behind its licence check. The test makes its own
/// signing key, signs an active lease for the business with it and replaces the signature verifier
/// in its own service collection with one that trusts only that key; no product class or setting
/// is changed. The owner is signed in (PIN 1234).
/// </summary>
internal sealed class LicensedCafe : TestApi
{
    /// <summary>
    /// The signing key whose verifier the server uses; disposed together with the server.
    /// </summary>
    private readonly TestLeaseKey _key;

    /// <summary>
    /// Private: instances come only from StartAsync, which stores the lease before returning.
    /// </summary>
    private LicensedCafe(TestDatabase database, WebApplicationFactory<Program> server, TestLeaseKey key) : base(database, server) => _key = key;

    /// <summary>
    /// With a port, the server also listens through Kestrel on that port, with the relay one port
    /// above; without one, no extra settings are passed.
    /// </summary>
    public static async Task<LicensedCafe> StartAsync(int? kestrelPort = null, string profile = "Restaurant")
    {
        // A fresh key for each server, so the verifier of one test trusts no lease signed for
        // another.
        var key = new TestLeaseKey();
        (string, string)[] settings = kestrelPort is { } port
            ? [("LocalApi:HttpPort", port.ToString()), ("LocalApi:LoopbackOnly", "true"), ("Relay:Port", (port + 1).ToString())]
            : [];
        // Both replacements are registered while services are configured, so every resolution of
        // the verifier or the spooler yields the test's singletons.
        var (database, server) = await StartServerAsync(services =>
        {
            services.Replace(ServiceDescriptor.Singleton(key.Verifier));
            services.Replace(ServiceDescriptor.Singleton<IWindowsPrinterSpooler>(new TestSpooler()));
        }, settings);
        // Kestrel is switched on before the server is started.
        if (kestrelPort is not null)
        {
            server.UseKestrel();
            server.StartServer();
        }
        var api = new LicensedCafe(database, server, key);
        // The business is created before the lease, because the lease names its id.
        await api.CreateBusinessAsync("Deneme Lokanta", profile);
        await api.SignLeaseAsync();
        return api;
    }

    /// <summary>Stores an active lease for the business, signed with the test's own key.</summary>
    private async Task SignLeaseAsync()
    {
        // A made-up central id; the connection and the lease both name it, linking the local
        // business to it.
        var centralBusinessId = Guid.NewGuid();
        // A scope of its own because the database context is resolved from a scope; disposing the
        // scope releases the context after saving.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        // The cloud connection is stored with IsEnabled false.
        db.CloudConnections.Add(new CloudConnection { BusinessId = BusinessId, CentralBusinessId = centralBusinessId, PairedAt = DateTimeOffset.UtcNow, IsEnabled = false });
        db.LicenseLeases.Add(_key.Lease(BusinessId, centralBusinessId));
        // The connection and the lease are saved in one call.
        await db.SaveChangesAsync();
    }

    /// <summary>Adds a staff member and signs them in; returns the user id and their session token.</summary>
    public async Task<(Guid Id, string Token)> AddUserAsync(string displayName, string role, string pin)
    {
        // The user is created under whatever session the client carries at that moment.
        var user = await PostAsync<JsonElement>(B("/users"), new { displayName, role, pin });
        // Logs in with the new id and PIN only to obtain a token; the client's header is left
        // unchanged until Use is called.
        var session = await PostAsync<JsonElement>(B("/auth/login"), new { userId = user.GetProperty("id").GetGuid(), pin });
        return (user.GetProperty("id").GetGuid(), session.GetProperty("token").GetString()!);
    }

    /// <summary>Later requests go out under this session (the owner's is <see cref="Token"/>).</summary>
    public void Use(string token) => Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

    /// <summary>Assigns the server's receipt printer, waits for its test page to spool and confirms it.</summary>
    public async Task ConfirmReceiptPrinterAsync()
    {
        // Assigns the Check role to the only printer the fake spooler reports.
        await PostAsync<JsonElement>(B("/printer-assignments"), new { commandId = Guid.NewGuid(), role = "Check", windowsPrinterName = "Kasa Yazıcısı", actorLabel = "Ayşe" });
        // Polls up to 100 times, 100 ms apart, about ten seconds, for the test page to spool; if
        // it never does, the loop simply ends and the confirmation is still posted.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var assignments = await GetAsync<JsonElement>(B("/printer-assignments"));
            // Reads only the first assignment, the single one this server has.
            if (assignments[0].GetProperty("lastTestPrintJobStatus").GetString() == "Spooled") break;
            await Task.Delay(100);
        }
        // Confirms the test print as successful.
        await PostAsync<JsonElement>(B("/printer-assignments/Check/confirm-test"), new { commandId = Guid.NewGuid(), success = true, actorLabel = "Ayşe" });
    }

    public override async ValueTask DisposeAsync()
    {
        // The server is shut down first, so nothing checks a lease against the key after it is
        // disposed.
        await base.DisposeAsync();
        _key.Dispose();
    }

    /// <summary>The Windows spooler of the server PC, in the test: one receipt printer that takes every job.</summary>
    private sealed class TestSpooler : IWindowsPrinterSpooler
    {
        /// <summary>
        /// Count of jobs sent; Interlocked keeps it correct when several jobs spool at once.
        /// </summary>
        private int _jobs;

        /// <summary>
        /// A single installed printer, with the name the assignment in ConfirmReceiptPrinterAsync
        /// uses.
        /// </summary>
        public IReadOnlyList<InstalledPrinter> GetInstalledPrinters() => [new("Kasa Yazıcısı", "Generic / Text Only", "USB001", 0, false)];

        /// <summary>
        /// Accepts any content and hands back job numbers 1, 2, 3 and so on.
        /// </summary>
        public SpoolResult SendRaw(string printerName, string documentName, byte[] content) => new(Interlocked.Increment(ref _jobs));

        /// <summary>
        /// Reports no job status for any job.
        /// </summary>
        public uint? GetJobStatus(string printerName, int windowsJobId) => null;

        /// <summary>
        /// Returns the same printer status for every printer name.
        /// </summary>
        public uint? GetPrinterStatus(string printerName) => 0;
    }
}
