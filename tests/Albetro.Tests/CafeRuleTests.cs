/*
 * Tests the café sales rules in two ways: the pure rule classes are called directly, and the rest
 * of the checks go through an in-process API host that is started per test and disposed with await
 * using. CafeMenu seeds a menu and wraps the check calls. The Id and Text JSON helpers come from
 * CafeJobTests through the static using. Each mutating request carries a fresh commandId and the
 * check version read just before it is sent, so every call in a sequence sees the version left by
 * the previous one.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;
using static Albetro.Tests.CafeJobTests;

namespace Albetro.Tests;

/// <summary>The rules the café sales jobs rest on: status moves, cash, allocation, reversal pairing, discounts, totals, stock and names.</summary>
public sealed class CafeRuleTests
{
    /// <summary>
    /// Open to Open is false, so a move to the same status is refused. Closed to Open is false, so
    /// a closed check cannot be reopened.
    /// </summary>
    [Theory]
    [InlineData(CheckStatus.Open, CheckStatus.PartiallyPaid, true)]
    [InlineData(CheckStatus.PaymentPending, CheckStatus.Open, true)]
    [InlineData(CheckStatus.PartiallyPaid, CheckStatus.Open, false)]
    [InlineData(CheckStatus.Open, CheckStatus.Closed, false)]
    [InlineData(CheckStatus.Paid, CheckStatus.Closed, true)]
    [InlineData(CheckStatus.Closed, CheckStatus.Open, false)]
    [InlineData(CheckStatus.Open, CheckStatus.Open, false)]
    public void A_check_moves_only_along_its_transition_table(CheckStatus from, CheckStatus to, bool allowed) =>
        Assert.Equal(allowed, StateTransitionRules.CanTransition(from, to));

    /// <summary>
    /// Succeeded cannot jump straight to Reversed; it has to pass through ReversalPending, which
    /// may still fall back to Succeeded. An OutcomeUnknown payment may settle as Succeeded. Failed
    /// and Reversed payments cannot become Succeeded.
    /// </summary>
    [Theory]
    [InlineData(PaymentStatus.Succeeded, PaymentStatus.Reversed, false)]
    [InlineData(PaymentStatus.Succeeded, PaymentStatus.ReversalPending, true)]
    [InlineData(PaymentStatus.ReversalPending, PaymentStatus.Succeeded, true)]
    [InlineData(PaymentStatus.OutcomeUnknown, PaymentStatus.Succeeded, true)]
    [InlineData(PaymentStatus.Failed, PaymentStatus.Succeeded, false)]
    [InlineData(PaymentStatus.Reversed, PaymentStatus.Succeeded, false)]
    public void A_payment_moves_only_along_its_transition_table(PaymentStatus from, PaymentStatus to, bool allowed) =>
        Assert.Equal(allowed, StateTransitionRules.CanTransition(from, to));

    /// <summary>
    /// Columns are total, already paid, pending flag and tendered, then the expected accepted flag,
    /// outstanding, applied and change. In the second row 10000 minus 4000 leaves 6000 outstanding,
    /// and 10000 tendered applies 6000 with 4000 change. When cash is rejected, applied and change
    /// are 0. Outstanding is still reported as 6000 for short cash, but it is 0 when a payment is
    /// pending, when the check is already covered or overpaid, or when the total is zero.
    /// </summary>
    [Theory]
    [InlineData(10000, 0, false, 10000, true, 10000, 10000, 0)]
    [InlineData(10000, 4000, false, 10000, true, 6000, 6000, 4000)]
    [InlineData(10000, 4000, false, 5000, false, 6000, 0, 0)]
    [InlineData(10000, 4000, true, 10000, false, 0, 0, 0)]
    [InlineData(10000, 10000, false, 1000, false, 0, 0, 0)]
    [InlineData(10000, 12000, false, 1000, false, 0, 0, 0)]
    [InlineData(0, 0, false, 1000, false, 0, 0, 0)]
    public void Cash_closes_a_check_only_when_it_covers_the_outstanding_balance(
        long total, long paid, bool pending, long tendered, bool accepted, long outstanding, long applied, long change)
    {
        var decision = CashPaymentRules.EvaluateAndClose(total, paid, pending, tendered);
        Assert.Equal((accepted, outstanding, applied, change), (decision.Accepted, decision.OutstandingAmountKurus, decision.AppliedAmountKurus, decision.ChangeAmountKurus));
        // An error is present exactly when the decision is rejected.
        Assert.Equal(accepted, decision.Error is null);
    }

    /// <summary>
    /// Each tuple is a payment id, its status, an error code and the id of the payment it reverses.
    /// </summary>
    [Fact]
    public void Only_a_reversal_of_a_succeeded_payment_locks_the_pair()
    {
        Guid purchase = Guid.NewGuid(), reversal = Guid.NewGuid(), refund = Guid.NewGuid(), failed = Guid.NewGuid(),
            onFailed = Guid.NewGuid(), severed = Guid.NewGuid(), other = Guid.NewGuid();
        // Only reversal carries the reversal error code and points at a Succeeded payment. refund
        // lacks the code, onFailed points at a Failed payment, and severed has no target, so none
        // of these is paired.
        var paired = ReversalPairing.PairedIds(
        [
            (purchase, PaymentStatus.Succeeded, null, null),
            (reversal, PaymentStatus.Reversed, ReversalPairing.ReversalErrorCode, purchase),
            (refund, PaymentStatus.Reversed, null, purchase),
            (failed, PaymentStatus.Failed, null, null),
            (onFailed, PaymentStatus.Reversed, ReversalPairing.ReversalErrorCode, failed),
            (severed, PaymentStatus.Reversed, ReversalPairing.ReversalErrorCode, null),
            (other, PaymentStatus.Succeeded, null, null),
        ]);
        Assert.Equal(new HashSet<Guid> { purchase, reversal }, paired);
    }

    /// <summary>
    /// With the cap at 10 percent, the seeded baklava and tea give a 10500 subtotal. That makes
    /// 1050 the largest discount a manager may set.
    /// </summary>
    [Fact]
    public async Task A_discount_stays_within_the_cap_the_subtotal_and_the_payments_taken()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        await menu.SettingsAsync(("maxDiscountPercent", 10));
        // A second user with the Manager role is added, so the cap can be checked for that role.
        var (_, managerToken) = await api.AddUserAsync("Mert Müdür", "Manager", "5678");
        var check = await menu.OpenAsync(0);
        await menu.OrderAsync(check, (menu.Baklava, 1m), (menu.Tea, 1m));
        // The version is read inside the helper so each discount request matches the check's
        // current version.
        async Task<(HttpStatusCode Status, string Text)> Discount(long amount) =>
            await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/discount"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), discountKurus = amount, reason = "İndirim" });

        api.Use(managerToken);
        Assert.Equal(HttpStatusCode.OK, (await Discount(1050)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await Discount(1051)).Status);
        // The discount replaces the earlier one rather than adding to it: 500 leaves a 10000
        // total.
        Assert.Equal(HttpStatusCode.OK, (await Discount(500)).Status);
        Assert.Equal((500L, 10000L), ((await menu.CheckAsync(check)).GetProperty("discountKurus").GetInt64(), await menu.TotalAsync(check)));
        // Under the host's own token, 5000 passes even though it exceeds the 10 percent cap, so
        // here the cap binds the manager.
        api.Use(api.Token);
        Assert.Equal(HttpStatusCode.OK, (await Discount(5000)).Status);
        // 10501 is refused because it exceeds the 10500 subtotal.
        Assert.Equal(HttpStatusCode.BadRequest, (await Discount(10501)).Status);
        await menu.PayAsync(check, "Card", 5000);
        // After 5000 is paid by card, a 6000 discount would leave a 4500 total below the amount
        // paid. The error text shows the paid amount as 50,00.
        var (status, text) = await Discount(6000);
        Assert.Equal((HttpStatusCode.BadRequest, true), (status, text.Contains("50,00")));
    }

    /// <summary>
    /// The seeded prices are baklava 9000, tea 1500 and coffee 4500, so the subtotal starts at
    /// 15000 and a 6500 discount is set.
    /// </summary>
    [Fact]
    public async Task Check_totals_refuse_a_change_that_would_fall_below_the_discount_or_the_payments()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        var check = await menu.OpenAsync(0);
        await menu.OrderAsync(check, (menu.Baklava, 1m), (menu.Tea, 1m), (menu.Coffee, 1m));
        // Maps each line's name to its order item id, so lines can be voided by name.
        var items = (await menu.CheckAsync(check)).GetProperty("items").EnumerateArray().ToDictionary(x => Text(x, "name"), Id);
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/discount"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), discountKurus = 6500L, reason = "Dost" });
        async Task<(HttpStatusCode Status, string Text)> Void(string name) =>
            await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/items/{items[name]}/void"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), quantity = 1m, reason = "İptal" });

        // Voiding baklava would drop the subtotal to 6000, below the 6500 discount.
        var (status, text) = await Void("Baklava");
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("check_total_rule")));
        // Voiding tea leaves 13500, which still covers the discount.
        Assert.Equal(HttpStatusCode.OK, (await Void("Çay")).Status);
        // Voiding coffee after 6000 is paid would leave a 2500 grand total below the payments, so
        // it is refused.
        await menu.PayAsync(check, "Card", 6000);
        (status, text) = await Void("Türk Kahvesi");
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("check_total_rule")));
        var after = await menu.CheckAsync(check);
        // 13500 minus the 6500 discount gives 7000, and minus the 6000 paid leaves a 1000 balance.
        Assert.Equal((13500L, 6500L, 7000L, 1000L), (after.GetProperty("subtotalKurus").GetInt64(), after.GetProperty("discountKurus").GetInt64(), after.GetProperty("grandTotalKurus").GetInt64(), after.GetProperty("balanceKurus").GetInt64()));
    }

    [Fact]
    public async Task A_paid_item_stays_locked_until_its_payment_is_reversed()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        var check = await menu.OpenAsync(0);
        await menu.OrderAsync(check, (menu.Baklava, 2m), (menu.Tea, 1m));
        var baklava = Id((await menu.CheckAsync(check)).GetProperty("items").EnumerateArray().First(x => Text(x, "name") == "Baklava"));
        // The 18000 card payment is allocated to both baklava units at 9000 each.
        var payment = await menu.PayAsync(check, "Card", 18000, new[] { new { orderItemId = baklava, quantity = 2m } });
        // Cash allocated to a baklava unit that is already fully paid is rejected as a bad
        // request.
        var (status, _) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/payments"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), method = "Cash", amountKurus = 1500L, tenderedAmountKurus = 1500L, actorLabel = "Kasa 1", itemAllocations = new[] { new { orderItemId = baklava, quantity = 1m } } });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        async Task<(HttpStatusCode Status, string Text)> Adjust(string action) =>
            await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/items/{baklava}/{action}"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), quantity = 1m, reason = action });
        // Both void and comp are refused with a conflict while the unit is covered by a payment.
        Assert.Equal(HttpStatusCode.Conflict, (await Adjust("void")).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await Adjust("comp")).Status);

        // Reversing the card payment frees the allocation, so the void that follows succeeds.
        await api.PostAsync<JsonElement>(api.B($"/payments/{payment.GetProperty("paymentId").GetGuid()}/reverse"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), reason = "Yanlış", actorLabel = "Kasa 1" });
        Assert.Equal(HttpStatusCode.OK, (await Adjust("void")).Status);
        // One baklava at 9000 plus tea at 1500 leaves 10500.
        Assert.Equal(10500, await menu.TotalAsync(check));
    }

    [Fact]
    public async Task Stock_saves_rebase_on_the_locked_row_so_concurrent_changes_both_count()
    {
        // Uses the plain test host, because this test writes entities straight through the
        // context.
        await using var api = await TestApi.StartAsync();
        var item = new StockItem { BusinessId = api.BusinessId, Name = "Un", Unit = "kg", Quantity = 10m };
        using (var scope = api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
            db.StockItems.Add(item);
            await db.SaveChangesAsync();
            // The row lock is expected to throw when called on this context, where no transaction
            // has been started.
            await Assert.ThrowsAsync<InvalidOperationException>(() => StockRowLock.LockAsync(db, [item.Id], CancellationToken.None));
        }

        using var first = api.Services.CreateScope();
        using var second = api.Services.CreateScope();
        var firstDb = first.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        var secondDb = second.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        // Both contexts load the same row at quantity 10, so each holds its own stale copy.
        var purchase = await firstDb.StockItems.SingleAsync(x => x.Id == item.Id);
        var waste = await secondDb.StockItems.SingleAsync(x => x.Id == item.Id);
        purchase.Quantity += 5m;
        waste.Quantity -= 2m;
        // QuantityAfter is first computed from the stale copy, which gives 8.
        var movement = new StockMovement { BusinessId = api.BusinessId, StockItemId = item.Id, CommandId = Guid.NewGuid(), QuantityDelta = -2m, QuantityAfter = waste.Quantity, MovementType = "waste" };
        secondDb.StockMovements.Add(movement);
        // The first save writes 15. The second save rebases its -2 change on the locked row's 15
        // instead of writing 8, and the movement's QuantityAfter is rewritten to match.
        await StockRowLock.SaveChangesAsync(firstDb, CancellationToken.None);
        await StockRowLock.SaveChangesAsync(secondDb, CancellationToken.None);

        using var check = api.Services.CreateScope();
        var checkDb = check.ServiceProvider.GetRequiredService<AlbetroDbContext>();
        Assert.Equal(13m, (await checkDb.StockItems.SingleAsync(x => x.Id == item.Id)).Quantity);
        Assert.Equal(13m, (await checkDb.StockMovements.SingleAsync(x => x.Id == movement.Id)).QuantityAfter);
    }

    [Fact]
    public async Task A_recipe_uses_stock_on_sale_blocks_an_order_the_stock_cannot_cover_and_a_void_gives_it_back()
    {
        await using var api = await LicensedCafe.StartAsync();
        var menu = await CafeMenu.SeedAsync(api);
        // Stock is only used up by sales when both inventory and recipes are switched on.
        await menu.SettingsAsync(("inventoryEnabled", true), ("recipeEnabled", true));
        // The dough starts at 2 portions, and the recipe uses 1 per künefe, so two künefe use it
        // all.
        var dough = Id(await api.PostAsync<JsonElement>(api.B("/stock-items"), new { commandId = Guid.NewGuid(), name = "Künefe Hamuru", unit = "porsiyon", initialQuantity = 2m, minQuantity = 1m, costKurus = 2000L }));
        var kunefe = Id(await api.PostAsync<JsonElement>(api.B("/products"), new { commandId = Guid.NewGuid(), categoryId = menu.Desserts, name = "Künefe", priceKurus = 12000L, blockWhenOutOfStock = true }));
        await api.PutAsync<JsonElement>(api.B($"/products/{kunefe}/recipe"), new { commandId = Guid.NewGuid(), lines = new[] { new { stockItemId = dough, quantity = 1m } } });
        // Reads the first stock item, which is the dough, since this host has no other stock item.
        async Task<decimal> Stock() => (await api.GetAsync<JsonElement>(api.B("/stock-items")))[0].GetProperty("quantity").GetDecimal();

        var check = await menu.OpenAsync(0);
        // Two lines of the same product ask for 3 portions in total against 2 in stock. The whole
        // order is refused, with the stock item named in the message and nothing deducted.
        var (status, text) = await api.SendAsync(HttpMethod.Post, api.B($"/checks/{check}/orders"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), items = new[] { new { productId = kunefe, quantity = 2m }, new { productId = kunefe, quantity = 1m } } });
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.Contains("Künefe Hamuru", text);
        Assert.Equal(2m, await Stock());
        await menu.OrderAsync(check, (kunefe, 2m));
        Assert.Equal(0m, await Stock());
        var product = (await api.GetAsync<JsonElement>(api.B("/catalog"))).GetProperty("products").EnumerateArray().First(x => Id(x) == kunefe);
        // With 0 dough and 1 needed per portion, the catalog reports no portions available.
        Assert.Equal(0, product.GetProperty("availablePortions").GetInt32());

        var line = Id((await menu.CheckAsync(check)).GetProperty("items")[0]);
        // Voiding one of the two units returns its single recipe portion to stock.
        await api.PostAsync<JsonElement>(api.B($"/checks/{check}/items/{line}/void"), new { commandId = Guid.NewGuid(), expectedCheckVersion = await menu.VersionAsync(check), quantity = 1m, reason = "Yanlış" });
        Assert.Equal(1m, await Stock());
    }

    [Fact]
    public async Task Names_are_unique_per_business_ignoring_case_spaces_and_the_Turkish_dotted_I()
    {
        await using var api = await TestApi.StartAsync();
        async Task<(HttpStatusCode Status, string Text)> Category(string name) =>
            await api.SendAsync(HttpMethod.Post, api.B("/categories"), new { commandId = Guid.NewGuid(), name });
        var light = await Category("Işık Menü");
        Assert.Equal(HttpStatusCode.Created, light.Status);
        // Case, surrounding spaces and the dotless ı are all folded, so these names all collide
        // with the first one.
        foreach (var taken in new[] { "ışık menü", "  IŞIK MENÜ ", "ışık MENÜ" })
            Assert.Equal(HttpStatusCode.Conflict, (await Category(taken)).Status);
        // Isik Menu is a separate name: ı is not folded to i and ü is not folded to u.
        Assert.Equal(HttpStatusCode.Created, (await Category("Isik Menu")).Status);

        var lightId = JsonDocument.Parse(light.Text).RootElement.GetProperty("id").GetGuid();
        // The category is renamed in capitals and deactivated, to show that an inactive name stays
        // taken.
        await api.PutAsync<JsonElement>(api.B($"/categories/{lightId}"), new { commandId = Guid.NewGuid(), name = "IŞIK MENÜ", sortOrder = 1, isActive = false });
        var (status, text) = await Category("ışık menü");
        // The conflict message for the inactive category contains the word pasif.
        Assert.Equal((HttpStatusCode.Conflict, true), (status, text.Contains("pasif")));

        Assert.Equal(HttpStatusCode.Created, (await api.SendAsync(HttpMethod.Post, api.B("/service-areas"), new { commandId = Guid.NewGuid(), name = "İç Salon" })).Status);
        // The dotted capital İ folds to i, so iç salon collides with İç Salon.
        Assert.Equal(HttpStatusCode.Conflict, (await api.SendAsync(HttpMethod.Post, api.B("/service-areas"), new { commandId = Guid.NewGuid(), name = "iç salon" })).Status);
    }
}
