/*
 * Serves the per-business settings, bank-transfer payment and customer-display endpoints under one
 * route group keyed by the business id. A settings update first validates and normalizes the
 * request. It then enforces permission, entitlement and open-shift rules, copies fields onto the
 * tracked BusinessSettings row, records audit events by diffing before/after snapshots, saves
 * once, and pushes the stored fiscal device configuration to the fiscal POS service. A bank
 * transfer goes through start (a pending payment, with the check set to PaymentPending) and then
 * either confirm or cancel; each step needs an approved payment action, bumps the check version
 * and writes an audit event in the same save. Paid totals for these steps come from
 * SucceededTotalAsync, which leaves out reversed payments.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Security;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

public static partial class SettingsAndTransferEndpoints
{
    /// Receipt footer limits: lines and total characters.
    internal const int ReceiptFooterMaxLines = 4;
    /// <summary>
    /// The length limit applies to the whole normalized footer, so the newline characters between
    /// lines count too: "AB\nCD" is 5 characters.
    /// </summary>
    internal const int ReceiptFooterMaxLength = 200;

    /// <summary>
    /// Every route sits beneath the business-scoped group, so each handler receives businessId from
    /// the path; the guid constraints mean a malformed id matches none of these routes.
    /// </summary>
    public static IEndpointRouteBuilder MapSettingsAndTransferEndpoints(this IEndpointRouteBuilder routes)
    {
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}");
        // GET and PUT share the path; the GET handler also pushes the stored fiscal configuration
        // to the device service as a side effect of reading.
        group.MapGet("/settings", GetSettingsAsync);
        group.MapPut("/settings", UpdateSettingsAsync);
        // Start is addressed by check, while confirm and cancel are addressed by the pending
        // payment that start created.
        group.MapPost("/checks/{checkId:guid}/bank-transfer", StartBankTransferAsync);
        group.MapPost("/payments/{paymentId:guid}/bank-transfer/confirm", ConfirmBankTransferAsync);
        group.MapPost("/payments/{paymentId:guid}/bank-transfer/cancel", CancelBankTransferAsync);
        // Reading the display state needs no session; writing does.
        group.MapGet("/customer-display/state", GetDisplayState);
        group.MapPut("/customer-display/state", UpdateDisplayStateAsync);
        // Product image for the customer display.
        group.MapGet("/customer-display/product-image/{productId:guid}", GetDisplayProductImageAsync);
        return routes;
    }

    /// Quick note limits: 12 lines × 40 chars.
    internal const int QuickNotesMax = 12;
    /// <summary>
    /// The limit applies to the deduplicated note list, not to the raw text: 12 distinct non-empty
    /// lines pass, 13 are refused.
    /// </summary>
    internal const int QuickNoteMaxLength = 40;

    /// <summary>
    /// Returns 404 unless the business exists and is active; a business that never saved settings
    /// still gets a full response built from defaults.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(
        Guid businessId, AlbetroDbContext db,
        Albetro.LocalApi.Services.Fiscal.IFiscalPosService fiscalPos, CancellationToken cancellationToken)
    {
        var exists = await db.Businesses.AnyAsync(x => x.Id == businessId && x.IsActive, cancellationToken);
        if (!exists) return Results.NotFound();
        // Read without tracking because nothing is modified; null when no settings row exists yet.
        var settings = await db.BusinessSettings.AsNoTracking()
            .SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // Hand the stored configuration to the fiscal device dispatcher.
        fiscalPos.Configure(ToFiscalConfig(settings));
        // ToSettingsResponse accepts null settings and fills defaults, such as theme "Light",
        // kitchen and waiter displays on, and connection type "Ethernet".
        return Results.Ok(ToSettingsResponse(settings));
    }

    /// <summary>
    /// Runs in stages, and any stage can end the request: field validation (one 400 listing every
    /// field error), licensed-module entitlement (403), a cash-register-mode change while shifts
    /// are open (409), and an owner-only discount change (403). Only after all of these are fields
    /// written and audited.
    /// </summary>
    private static async Task<IResult> UpdateSettingsAsync(
        Guid businessId, UpdateBusinessSettingsRequest request,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth,
        Albetro.LocalApi.Services.RolePermissionService permissions,
        Albetro.LocalApi.Services.LicenseService licenseService,
        Albetro.LocalApi.Services.Fiscal.IFiscalPosService fiscalPos,
        CancellationToken cancellationToken)
    {
        // Management yetkisine sahip oturum zorunlu; yetkisiz = 403.
        var requester = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        var policy = await permissions.GetPolicyAsync(businessId, cancellationToken);
        // A missing session and a role without Management both produce the same 403 body.
        if (requester is null || !policy.Allows(requester.Role, Permission.Management))
            return Results.Json(new { error = "Ayarları değiştirmek için yetkiniz yok." }, statusCode: StatusCodes.Status403Forbidden);

        // The IBAN is normalized first so validation and storage both see the compact upper-case
        // form; a blank IBAN becomes null and skips every IBAN rule.
        var iban = NormalizeIban(request.Iban);
        // Errors are keyed by field name so one 400 reports every problem; a field keeps only the
        // last message assigned to it.
        var errors = new Dictionary<string, string[]>();
        if (iban is not null && !IsValidIban(iban)) errors["Iban"] = ["Geçerli bir IBAN girin."];
        // Lengths are measured after trimming; a null value passes because the lifted comparison
        // with null is false.
        if (request.AccountHolder?.Trim().Length > 160) errors["AccountHolder"] = ["Hesap sahibi en fazla 160 karakter olabilir."];
        if (request.BankName?.Trim().Length > 120) errors["BankName"] = ["Banka adı en fazla 120 karakter olabilir."];
        if (iban is not null && string.IsNullOrWhiteSpace(request.AccountHolder)) errors["AccountHolder"] = ["IBAN için hesap sahibi zorunludur."];
        // Null, or any other spelling including a different casing, fails this pattern; the later
        // theme assignment with the null-forgiving operator relies on that.
        if (request.UiTheme is not ("Light" or "Dark" or "Outdoor")) errors["UiTheme"] = ["Tema Light, Dark veya Outdoor olmalıdır."];
        // Discount upper bound (integer 1..100).
        if (request.MaxDiscountPercent is { } maxPct && (maxPct < 1 || maxPct > 100)) errors["MaxDiscountPercent"] = ["İndirim üst sınırı %1 ile %100 arasında olmalıdır."];
        // Only a supplied value is range-checked against the kitchen endpoint limits; null means
        // the stored delay is kept.
        if (request.OrderDelayMinutes is { } delay && delay is < KitchenEndpoints.MinOrderDelayMinutes or > KitchenEndpoints.MaxOrderDelayMinutes) errors["OrderDelayMinutes"] = ["Gecikme süresi 5 ile 120 dakika arasında olmalıdır."];
        // Receipt footer: up to 4 lines / 200 chars; normalized (trimmed
        // lines, empty → null) BEFORE the limit check and storage.
        var receiptFooter = request.ReceiptFooter is null
            ? null
            : NormalizeReceiptFooter(request.ReceiptFooter);
        // The line count is the number of newline-separated segments, so interior blank lines
        // count: "A\n\nB" is three lines.
        if (receiptFooter is not null
            && (receiptFooter.Split('\n').Length > ReceiptFooterMaxLines
                || receiptFooter.Length > ReceiptFooterMaxLength))
            errors["ReceiptFooter"] = [$"Fiş alt yazısı en çok {ReceiptFooterMaxLines} satır ve {ReceiptFooterMaxLength} karakter olabilir."];
        // Hazır notlar: normalize edilir (satırlar kırpılır, boşlar atılır,
        // büyük/küçük harf farkıyla aynı sayılanlar kaldırılır); en çok 12 satır ve 40 karakter.
        var quickNotes = request.QuickNotes is null
            ? null
            : NormalizeQuickNotes(request.QuickNotes);
        // Count and per-line length are checked after normalization, so dropped duplicates and
        // blank lines do not count toward the limit.
        if (quickNotes is not null
            && (quickNotes.Count > QuickNotesMax || quickNotes.Any(note => note.Length > QuickNoteMaxLength)))
            errors["QuickNotes"] = [$"Hazır notlar en çok {QuickNotesMax} satır, satır başına en çok {QuickNoteMaxLength} karakter olabilir."];
        // Fiscal POS: the device must come from the catalog; an ethernet device needs a valid endpoint
        // (the simulator and serial devices have none — host/port ignored).
        if (request.FiscalPosEnabled)
        {
            // Find returns null for an unknown or missing id; that records a device error and
            // skips the endpoint checks.
            var device = Services.Fiscal.FiscalPosCatalog.Find(request.FiscalPosDeviceId);
            if (device is null)
                errors["FiscalPosDeviceId"] = ["Geçerli bir yazarkasa POS cihazı seçin."];
            else if (!device.IsSimulator && !string.Equals(request.FiscalPosConnectionType, "Serial", StringComparison.OrdinalIgnoreCase))
            {
                // Host and port are required only for a non-simulator device whose connection type
                // is not Serial (compared case-insensitively); any other connection text is
                // treated as Ethernet.
                if (string.IsNullOrWhiteSpace(request.FiscalPosHost))
                    errors["FiscalPosHost"] = ["Cihaz IP adresi zorunludur."];
                // Accepts 1 through 65535; 0 or a negative port is refused.
                if (request.FiscalPosPort is <= 0 or > 65535)
                    errors["FiscalPosPort"] = ["Geçerli bir port girin (1-65535)."];
            }
        }
        // Returns before any entitlement or database check, so an invalid request never loads the
        // settings row.
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // Licensed-module enforcement (server-side, so a tampered client can't switch
        // a module on).
        if (request.BekoX30Enabled
            && !await licenseService.HasEntitlementAsync(businessId, "bekoX30", cancellationToken))
            return Results.Json(new { error = "Beko X30 TR özelliği bu işletme için Albetro yönetiminden açılmamış." }, statusCode: StatusCodes.Status403Forbidden);
        // As with the preceding module flag, the entitlement is consulted only when the flag is
        // on, so switching a module off never needs a license; the simulator device id is exempt
        // from the fiscalPos entitlement.
        if (request.FiscalPosEnabled
            && request.FiscalPosDeviceId != "albetro-sim"
            && !await licenseService.HasEntitlementAsync(businessId, "fiscalPos", cancellationToken))
            return Results.Json(new { error = "Yazarkasa POS entegrasyonu bu işletme için Albetro yönetiminden açılmamış. Test için simülatörü kullanabilirsiniz." }, statusCode: StatusCodes.Status403Forbidden);

        // Loaded with tracking because this same instance is modified and saved below; null when
        // the business has never saved settings.
        var settings = await db.BusinessSettings.SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // Without a stored row the mode counts as PerDevice, so a first save that chooses
        // PerDevice skips the open-shift check.
        var previousMode = settings?.CashRegisterMode ?? CashRegisterMode.PerDevice;

        // Kasa yapısı açık kasa varken değiştirilemez. Geçiş, açık kasalar
        // kapatıldıktan sonra yapılır.
        if (previousMode != request.CashRegisterMode
            && await db.CashShifts.AsNoTracking().AnyAsync(
                x => x.BusinessId == businessId && x.Status == CashShiftStatus.Open, cancellationToken))
            return Results.Conflict(new { error = "Kasa yapısını değiştirmeden önce işletmedeki açık kasaları kapatın." });

        // İndirim üst sınırını yalnız işletme sahibi değiştirebilir.
        var previousMaxDiscount = settings?.MaxDiscountPercent;
        // Nullable equality treats null to null as unchanged, so a non-owner can save other
        // settings as long as the ceiling they send matches the stored one; requester is non-null
        // here because of the earlier 403.
        if (request.MaxDiscountPercent != previousMaxDiscount
            && requester.Role != UserRole.Owner)
            return Results.Json(new { error = "İndirim üst sınırını yalnız işletme sahibi değiştirebilir." },
                statusCode: StatusCodes.Status403Forbidden);

        // For a missing row, the before-snapshot is taken from a fresh BusinessSettings with
        // default values, so the audit reports whatever modules the first save turns on.
        var before = SettingsSnapshot.Of(settings ?? new BusinessSettings());
        if (settings is null)
        {
            // The new row is added to the context so the single SaveChangesAsync below inserts it
            // rather than updating it.
            settings = new BusinessSettings { BusinessId = businessId };
            db.BusinessSettings.Add(settings);
        }
        // These fields are always overwritten from the request, unlike the nullable optional
        // fields further down, which keep the stored value when omitted.
        settings.Iban = iban;
        // Normalize trims, turns blank into null and truncates; the length rules above have
        // already refused longer values.
        settings.AccountHolder = Normalize(request.AccountHolder, 160);
        settings.BankName = Normalize(request.BankName, 120);
        settings.CustomerDisplayEnabled = request.CustomerDisplayEnabled;
        // The null-forgiving operator rests on the theme validation above, which refuses null.
        settings.UiTheme = request.UiTheme!;
        settings.BekoX30Enabled = request.BekoX30Enabled;
        settings.KitchenDisplayEnabled = request.KitchenDisplayEnabled;
        settings.WaiterDisplayEnabled = request.WaiterDisplayEnabled;
        // The open-shift check has already run, so a mode change only reaches this line when no
        // shift is open.
        settings.CashRegisterMode = request.CashRegisterMode;
        settings.MaxDiscountPercent = request.MaxDiscountPercent;
        // Inventory module (stock tracking) and recipes.
        settings.InventoryEnabled = request.InventoryEnabled;
        // RecipeEnabled is stored as sent even when inventory is off; the audit snapshot treats
        // recipes as effective only when inventory is on.
        settings.RecipeEnabled = request.RecipeEnabled;
        // Optional fields: null preserves the stored value.
        if (request.OrderAlertsEnabled is { } ordersOn) settings.OrderAlertsEnabled = ordersOn;
        // This value was already range-checked during validation.
        if (request.OrderDelayMinutes is { } delayMinutes) settings.OrderDelayMinutes = delayMinutes;
        if (request.StockAlertsEnabled is { } stockOn) settings.StockAlertsEnabled = stockOn;
        // Accommodation (Konaklama) module.
        if (request.AccommodationEnabled is { } accomOn) settings.AccommodationEnabled = accomOn;
        // Blind cash count — the cashier enters the count before seeing the
        // expected totals.
        if (request.BlindCashCount is { } blindOn) settings.BlindCashCount = blindOn;
        // Receipt footer ("Fiş alt yazısı"). Null preserves the previous footer.
        if (request.ReceiptFooter is not null) settings.ReceiptFooter = receiptFooter;
        // Quick notes: null preserves the list; an explicit empty list clears all.
        if (quickNotes is not null)
            settings.QuickNotes = quickNotes.Count > 0
                ? string.Join('\n', quickNotes)
                : null;


        // ── Fiscal POS device ──
        var fiscalPosChanged = settings.FiscalPosEnabled != request.FiscalPosEnabled
                               || settings.FiscalPosDeviceId != request.FiscalPosDeviceId
                               || settings.FiscalPosHost != Normalize(request.FiscalPosHost, 64)
                               || settings.FiscalPosPort != request.FiscalPosPort;
        // fiscalPosChanged must be computed before these assignments; once the fields are
        // overwritten, the comparison would always be false.
        settings.FiscalPosEnabled = request.FiscalPosEnabled;
        settings.FiscalPosDeviceId = request.FiscalPosDeviceId;
        // Any connection text other than Serial (case-insensitive) is stored as "Ethernet", so the
        // stored value is always one of the two.
        settings.FiscalPosConnectionType = string.Equals(request.FiscalPosConnectionType, "Serial", StringComparison.OrdinalIgnoreCase)
            ? "Serial" : "Ethernet";
        // Uses the same 64-character normalization as the change comparison above, so identical
        // input compares equal.
        settings.FiscalPosHost = Normalize(request.FiscalPosHost, 64);
        settings.FiscalPosPort = request.FiscalPosPort;
        // Terminal identifiers are trimmed, capped at 32 characters, and turned into null when
        // blank.
        settings.FiscalPosTerminalSerial = Normalize(request.FiscalPosTerminalSerial, 32);
        settings.FiscalPosMerchantId = Normalize(request.FiscalPosMerchantId, 32);
        settings.FiscalPosTerminalId = Normalize(request.FiscalPosTerminalId, 32);
        // The fiscal audit event records only the enabled flag, device id and connection type from
        // the request, not host, port or terminal identifiers.
        if (fiscalPosChanged)
            db.AuditEvents.Add(new AuditEvent
            {
                BusinessId = businessId,
                ActorUserId = requester.UserId,
                CommandId = Guid.CreateVersion7(),
                EventType = "settings.fiscal_pos_updated",
                EntityType = nameof(BusinessSettings),
                EntityId = businessId,
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { request.FiscalPosEnabled, request.FiscalPosDeviceId, request.FiscalPosConnectionType }),
                OccurredAt = DateTimeOffset.UtcNow
            });
        // A change of the discount ceiling is audited.
        if (request.MaxDiscountPercent != previousMaxDiscount)
            db.AuditEvents.Add(new AuditEvent
            {
                BusinessId = businessId,
                ActorUserId = requester.UserId,
                CommandId = Guid.CreateVersion7(),
                EventType = "settings.max_discount_updated",
                EntityType = nameof(BusinessSettings),
                EntityId = businessId,
                DataJson = System.Text.Json.JsonSerializer.Serialize(new { request.MaxDiscountPercent }),
                OccurredAt = DateTimeOffset.UtcNow
            });
        // Module, theme, mode, delay and IBAN changes are audited by diffing the effective
        // snapshots; every audit row joins the same save as the settings change.
        AddSettingsAudit(db, businessId, requester.UserId, before,
            SettingsSnapshot.Of(settings));
        // Settings and all audit events are committed together; the Configure call that follows
        // runs only after this commit, so the device service receives persisted configuration.
        await db.SaveChangesAsync(cancellationToken);
        // Hot-apply: the fiscal device dispatcher picks up the new config (no restart needed).
        fiscalPos.Configure(ToFiscalConfig(settings));
        return Results.Ok(ToSettingsResponse(settings));
    }

    // Ayar değişikliklerinin denetim kaydı için karşılaştırılan anlık görüntü.
    internal sealed record SettingsSnapshot(
        string? Iban, string UiTheme, CashRegisterMode CashRegisterMode, bool CustomerDisplay, bool KitchenDisplay,
        bool WaiterDisplay, bool Inventory, bool Recipe, bool BekoX30,
        bool OrderAlerts = false, bool StockAlerts = false, int OrderDelayMinutes = KitchenEndpoints.DefaultOrderDelayMinutes,
        bool Accommodation = false, bool BlindCount = false)
    {
        /// <summary>
        /// Copies each flag from the row. Order alerts count only while the kitchen display is on,
        /// and stock alerts only while inventory is on, so switching off a parent module also
        /// audits the dependent flag as disabled. Example: with Inventory and StockAlerts both on,
        /// turning Inventory off puts Inventory and StockAlerts in the disabled list.
        /// </summary>
        public static SettingsSnapshot Of(BusinessSettings settings) => new(
            settings.Iban,
            settings.UiTheme,
            settings.CashRegisterMode,
            settings.CustomerDisplayEnabled,
            settings.KitchenDisplayEnabled,
            settings.WaiterDisplayEnabled,
            settings.InventoryEnabled,
            // Tarifler yalnız stok açıkken etkindir; denetime bu efektif değer girer.
            settings.RecipeEnabled && settings.InventoryEnabled,
            settings.BekoX30Enabled,
            settings.OrderAlertsEnabled && settings.KitchenDisplayEnabled,
            settings.StockAlertsEnabled && settings.InventoryEnabled,
            settings.OrderDelayMinutes,
            settings.AccommodationEnabled,
            settings.BlindCashCount);
    }

    /// <summary>
    /// Adds at most two audit entries: one for module, theme, cash-register-mode or order-delay
    /// changes, and one for an IBAN change. Nothing is added when none of these changed.
    /// </summary>
    internal static void AddSettingsAudit(
        AlbetroDbContext db, Guid businessId, Guid? actorUserId,
        SettingsSnapshot before, SettingsSnapshot after)
    {
        // Each tuple pairs a key with its before/after value; a module flag added to the snapshot
        // is audited only once it has a row here.
        var modules = new (string Key, bool Before, bool After)[]
        {
            ("CustomerDisplay", before.CustomerDisplay, after.CustomerDisplay),
            ("KitchenDisplay", before.KitchenDisplay, after.KitchenDisplay),
            ("WaiterDisplay", before.WaiterDisplay, after.WaiterDisplay),
            ("Inventory", before.Inventory, after.Inventory),
            ("Recipe", before.Recipe, after.Recipe),
            ("BekoX30", before.BekoX30, after.BekoX30),
            ("OrderAlerts", before.OrderAlerts, after.OrderAlerts),
            ("StockAlerts", before.StockAlerts, after.StockAlerts),
            ("Accommodation", before.Accommodation, after.Accommodation),
            ("BlindCashCount", before.BlindCount, after.BlindCount)
        };
        // Only transitions count: false→true goes to enabled, true→false goes to disabled, and
        // unchanged flags appear in neither list.
        var enabled = modules.Where(module => !module.Before && module.After).Select(module => module.Key).ToArray();
        var disabled = modules.Where(module => module.Before && !module.After).Select(module => module.Key).ToArray();
        var themeChanged = before.UiTheme != after.UiTheme;
        // Politika ayarları: kasa yapısı ve sipariş gecikme eşiği de kaydedilir.
        var cashRegisterModeChanged = before.CashRegisterMode != after.CashRegisterMode;
        // Both the old and the new delay are recorded, whereas theme and mode record only the new
        // value.
        var orderDelayChanged = before.OrderDelayMinutes != after.OrderDelayMinutes;
        // Values that did not change are written as null in the payload.
        if (enabled.Length > 0 || disabled.Length > 0 || themeChanged
            || cashRegisterModeChanged || orderDelayChanged)
            AuditTrail.Add(
                db, businessId, actorUserId,
                "settings.modules_updated", nameof(BusinessSettings), businessId,
                new
                {
                    Enabled = enabled, Disabled = disabled,
                    UiTheme = themeChanged ? after.UiTheme : null,
                    CashRegisterMode = cashRegisterModeChanged ? after.CashRegisterMode.ToString() : null,
                    OrderDelayMinutesBefore = orderDelayChanged ? before.OrderDelayMinutes : (int?)null,
                    OrderDelayMinutesAfter = orderDelayChanged ? after.OrderDelayMinutes : (int?)null
                });
        // Only the last four characters of the new IBAN are logged, never the full number.
        // Example: a new IBAN ending "1234" logs Last4 "1234"; removing the IBAN logs Last4 null
        // and Cleared true.
        if (before.Iban != after.Iban)
            AuditTrail.Add(
                db, businessId, actorUserId,
                "settings.bank_account_updated", nameof(BusinessSettings), businessId,
                new
                {
                    Last4 = after.Iban is { Length: >= 4 } iban
                        ? iban[^4..]
                        : null,
                    Cleared = after.Iban is null
                });
    }

    // Creates a pending account-to-account transfer against the active check. Permission+PIN gated.
    private static async Task<IResult> StartBankTransferAsync(
        Guid businessId, Guid checkId, StartBankTransferRequest request, HttpContext context,
        AlbetroDbContext db, ActionApprovalService approvalService, CancellationToken cancellationToken)
    {
        // Cheap request checks run first and report every problem in one 400.
        var errors = new Dictionary<string, string[]>();
        if (request.CommandId == Guid.Empty) errors["CommandId"] = ["commandId zorunludur."];
        // Versions start at 1, so anything lower can never match a stored check.
        if (request.ExpectedCheckVersion < 1) errors["ExpectedCheckVersion"] = ["Adisyon sürümü geçersizdir."];
        // Amounts are whole kuruş; zero or a negative amount is refused.
        if (request.AmountKurus <= 0) errors["AmountKurus"] = ["Havale tutarı sıfırdan büyük olmalıdır."];
        if (string.IsNullOrWhiteSpace(request.ActorLabel) || request.ActorLabel.Trim().Length > 120) errors["ActorLabel"] = ["İşlemi yapan adı zorunludur."];
        if (errors.Count > 0) return Results.ValidationProblem(errors);

        // This lookup runs before approval, so a retried command gets its original transfer back
        // with 200 instead of creating a second one.
        var replay = await db.Payments.AsNoTracking().SingleOrDefaultAsync(x => x.CommandId == request.CommandId && x.BusinessId == businessId, cancellationToken);
        // The rebuilt response reads the check's current version, which may be higher than it was
        // at creation.
        if (replay is not null) return Results.Ok(await BuildBankTransferResponseAsync(replay, db, cancellationToken));

        // Checks the approver id and PIN for this request; a refusal is returned with the
        // outcome's own status through ApprovalError.
        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var settings = await db.BusinessSettings.AsNoTracking().SingleOrDefaultAsync(x => x.BusinessId == businessId, cancellationToken);
        // A transfer cannot be offered without a payee, so the IBAN and the account holder must
        // both be saved.
        if (settings?.Iban is null || settings.AccountHolder is null)
            return Results.Conflict(new { error = "Önce Ayarlar bölümünden IBAN ve hesap sahibi bilgilerini kaydedin." });

        var check = await db.Checks.SingleOrDefaultAsync(x => x.Id == checkId && x.BusinessId == businessId, cancellationToken);
        if (check is null) return Results.NotFound();
        // Only open or partially paid checks accept a transfer; a check that is already
        // PaymentPending, closed or in any other state is refused.
        if (check.Status is not (CheckStatus.Open or CheckStatus.PartiallyPaid))
            return Results.Conflict(new { error = "Bu adisyon için havale başlatılamaz." });
        // Optimistic concurrency: the client sends the version it last saw. Any change elsewhere
        // bumps the version, which turns this into a 409 that carries the current version so the
        // client can reload.
        if (check.Version != request.ExpectedCheckVersion)
            return Results.Conflict(new { error = "İşlem kaydedilmedi: adisyon bu arada başka bir kasada değişti. Adisyonu yenileyip kontrol edin, sonra yeniden deneyin.", currentVersion = check.Version });
        // Room deposits get a chance to act first; a non-null result is returned as it is and
        // stops the transfer.
        var depositBlocked = await RoomDeposits.ApplyBeforePaymentAsync(
            check, PaymentMethod.BankTransfer, db, cancellationToken);
        if (depositBlocked is not null) return depositBlocked;

        // At most one pending payment per check, whatever its method.
        if (await db.Payments.AnyAsync(x => x.CheckId == checkId && x.Status == PaymentStatus.Pending, cancellationToken))
            return Results.Conflict(new { error = "Bu adisyonda bekleyen bir ödeme zaten var." });

        // Example: with a grand total of 10000 and 4000 already succeeded, up to 6000 kuruş may be
        // requested; 6001 is refused.
        var succeeded = await SucceededTotalAsync(checkId, db, cancellationToken);
        if (request.AmountKurus > check.GrandTotalKurus - succeeded)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["AmountKurus"] = ["Havale tutarı kalan bakiyeyi aşamaz."] });

        // Item allocations are validated first, then recorded against the pending payment.
        var allocationError = await AddPendingAllocationsAsync(businessId, checkId, request.AmountKurus, request.ItemAllocations, null, db, cancellationToken);
        // This is the validation pass: it is called with a null payment, so nothing is added to
        // the context when the shares are refused.
        if (allocationError is not null)
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["ItemAllocations"] = [allocationError] });

        // Random.Next excludes its upper bound, so the suffix runs from 1000 to 9998; the
        // reference appears in the transfer instructions.
        var reference = $"VRY-{check.Number}-{Random.Shared.Next(1000, 9999)}";
        // Tendered equals the amount and change is zero because a transfer is paid exactly.
        var payment = new Payment
        {
            BusinessId = businessId,
            CheckId = checkId,
            CommandId = request.CommandId,
            Method = PaymentMethod.BankTransfer,
            Status = PaymentStatus.Pending,
            AmountKurus = request.AmountKurus,
            TenderedAmountKurus = request.AmountKurus,
            ChangeAmountKurus = 0,
            ExternalReference = reference,
            StartedAt = DateTimeOffset.UtcNow
        };
        db.Payments.Add(payment);
        // Second pass, now with the payment, which attaches the resolved allocations to payment.Id
        // before the save.
        await AddPendingAllocationsAsync(businessId, checkId, request.AmountKurus, request.ItemAllocations, payment, db, cancellationToken);
        // PaymentPending keeps further transfers off this check, through the status check above,
        // until confirm or cancel moves it on.
        check.Status = CheckStatus.PaymentPending;
        // Every state change bumps the version so stale clients receive the 409 above.
        check.Version++;
        AddAudit(db, businessId, request.CommandId, "payment.bank_transfer_started", payment.Id, approval,
            new { CheckId = checkId, AmountKurus = request.AmountKurus, ExternalReference = reference, Actor = request.ActorLabel.Trim() });
        await db.SaveChangesAsync(cancellationToken);
        // The 201 points at the payment resource; the body carries the new check version and the
        // payee details read from settings above.
        return Results.Created($"/api/v1/businesses/{businessId}/payments/{payment.Id}",
            BuildBankTransferResponse(payment, check.Version, settings.Iban, settings.AccountHolder, settings.BankName));
    }

    /// <summary>
    /// Checks the item shares of a pending transfer (payment null) or records them against it, with
    /// the same rules as a card or cash payment. Returns the refusal message, or null.
    /// </summary>
    private static async Task<string?> AddPendingAllocationsAsync(
        Guid businessId, Guid checkId, long amountKurus, IReadOnlyList<PaymentItemAllocationRequest>? requests,
        Payment? payment, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // ResolveAllocationsAsync validates the requested shares against the check and the amount;
        // the resolved allocations are kept only when a payment is given.
        var resolved = await PaymentEndpoints.ResolveAllocationsAsync(businessId, checkId, amountKurus, requests, db, cancellationToken);
        // Returns the error in both modes; without a payment, a successful check returns null and
        // leaves the context untouched.
        if (resolved.Error is not null || payment is null) return resolved.Error;
        foreach (var allocation in resolved.Allocations)
        {
            // Each resolved allocation is linked to the payment before it is added, so all of them
            // are saved together in the caller's save.
            allocation.PaymentId = payment.Id;
            db.PaymentItemAllocations.Add(allocation);
        }
        return null;
    }

    // Confirms that the transfer has arrived — a teller action (money actually landed
    // in the account); the guest doesn't press anything.
    private static async Task<IResult> ConfirmBankTransferAsync(
        Guid businessId, Guid paymentId, ConfirmBankTransferRequest request, HttpContext context,
        AlbetroDbContext db, ActionApprovalService approvalService, CancellationToken cancellationToken)
    {
        // Both missing fields are reported under the CommandId key.
        if (request.CommandId == Guid.Empty || string.IsNullOrWhiteSpace(request.ActorLabel))
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["CommandId"] = ["commandId ve işlemi yapan adı zorunludur."] });

        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        // The method filter makes the ids of card or cash payments look not found here.
        var payment = await db.Payments.SingleOrDefaultAsync(x => x.Id == paymentId && x.BusinessId == businessId && x.Method == PaymentMethod.BankTransfer, cancellationToken);
        if (payment is null) return Results.NotFound();
        // A repeated confirm returns the current result only if the audit log shows that this
        // command or the same acting user already confirmed it; a confirmation by anyone else
        // gives 409.
        if (payment.Status == PaymentStatus.Succeeded)
        {
            // The null-forgiving access relies on the approval having passed above.
            var actorUserId = approval.Actor!.UserId;
            var confirmedHere = await db.AuditEvents.AsNoTracking().AnyAsync(
                x => x.EntityId == payment.Id
                     && x.EventType == "payment.bank_transfer_confirmed"
                     && (x.CommandId == request.CommandId || x.ActorUserId == actorUserId),
                cancellationToken);
            return confirmedHere
                ? Results.Ok(await BuildPaymentResultAsync(payment, db, cancellationToken))
                : Results.Conflict(new { error = "Havale başka bir kasada onaylandı." });
        }
        // Cancelled, or any other status that is neither pending nor succeeded, cannot be
        // confirmed.
        if (payment.Status != PaymentStatus.Pending) return Results.Conflict(new { error = "Havale artık beklemede değil." });

        // SingleAsync throws if the payment's check does not exist.
        var check = await db.Checks.SingleAsync(x => x.Id == payment.CheckId, cancellationToken);
        // The pending payment is not part of this sum yet, so it is added to get the new paid
        // total.
        var succeeded = await SucceededTotalAsync(check.Id, db, cancellationToken);
        var newPaid = succeeded + payment.AmountKurus;
        // Example: with a total of 10000 and 4000 succeeded, a 6000 transfer gives a balance of 0
        // and closes the check; a 3000 transfer leaves 3000 and the check becomes PartiallyPaid.
        var balance = check.GrandTotalKurus - newPaid;
        var now = DateTimeOffset.UtcNow;

        payment.Status = PaymentStatus.Succeeded;
        payment.CompletedAt = now;
        // The check closes only when the balance reaches exactly zero; otherwise it stays partially paid.
        check.Status = balance == 0 ? CheckStatus.Closed : CheckStatus.PartiallyPaid;
        // ClosedAt is cleared whenever the check does not close.
        check.ClosedAt = balance == 0 ? now : null;
        check.Version++;
        // The closing receipt is queued only when the check actually closes, and it is saved in
        // the same save.
        if (check.Status == CheckStatus.Closed)
            await CheckClosingReceipt.QueueAsync(businessId, check, db, cancellationToken);
        AddAudit(db, businessId, request.CommandId, "payment.bank_transfer_confirmed", payment.Id, approval,
            new { CheckId = check.Id, AmountKurus = payment.AmountKurus, Actor = request.ActorLabel.Trim() });
        await db.SaveChangesAsync(cancellationToken);
        // Change is 0 for a transfer; the response carries the paid total and balance computed
        // before saving.
        return Results.Ok(new PaymentResultResponse(payment.Id, check.Id, check.Version, check.Status, payment.Method, payment.AmountKurus, payment.TenderedAmountKurus, 0, newPaid, balance, now));
    }

    // Cancels a pending transfer (guest changed their mind) so they can pay another way.
    private static async Task<IResult> CancelBankTransferAsync(
        Guid businessId, Guid paymentId, ConfirmBankTransferRequest request, HttpContext context,
        AlbetroDbContext db, ActionApprovalService approvalService, CancellationToken cancellationToken)
    {
        // Cancel reuses the confirm request shape, with the same validation and approval gate.
        if (request.CommandId == Guid.Empty || string.IsNullOrWhiteSpace(request.ActorLabel))
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["CommandId"] = ["commandId ve işlemi yapan adı zorunludur."] });

        var approval = await approvalService.AuthorizePaymentAsync(
            context, businessId, request.ApproverUserId, request.ApproverPin, db, cancellationToken);
        if (!approval.IsApproved) return ApprovalError(approval);

        var payment = await db.Payments.SingleOrDefaultAsync(x => x.Id == paymentId && x.BusinessId == businessId && x.Method == PaymentMethod.BankTransfer, cancellationToken);
        if (payment is null) return Results.NotFound();
        // A succeeded or already cancelled transfer cannot be cancelled.
        if (payment.Status != PaymentStatus.Pending) return Results.Conflict(new { error = "Yalnızca bekleyen havale iptal edilebilir." });

        var check = await db.Checks.SingleAsync(x => x.Id == payment.CheckId, cancellationToken);
        // The payment being cancelled was pending, so it was never part of this sum.
        var succeeded = await SucceededTotalAsync(check.Id, db, cancellationToken);
        payment.Status = PaymentStatus.Cancelled;
        payment.CompletedAt = DateTimeOffset.UtcNow;
        // The check returns to Open when nothing has been paid, otherwise to PartiallyPaid; either
        // way it can be paid by another method again.
        check.Status = succeeded == 0 ? CheckStatus.Open : CheckStatus.PartiallyPaid;
        check.Version++;
        AddAudit(db, businessId, request.CommandId, "payment.bank_transfer_cancelled", payment.Id, approval,
            new { CheckId = check.Id, AmountKurus = payment.AmountKurus, Actor = request.ActorLabel.Trim() });
        await db.SaveChangesAsync(cancellationToken);
        // No body is returned, so the new check version is not echoed.
        return Results.NoContent();
    }

    // Customer-facing payment display. Reading returns the last snapshot (or an
    // idle welcome state); writing requires an authenticated session.
    private static IResult GetDisplayState(Guid businessId, Services.CustomerDisplayStateStore store)
    {
        // When nothing is stored for the business, an idle welcome snapshot with an empty item
        // list and the current time is returned instead of 404.
        var state = store.Get(businessId);
        return state is null
            ? Results.Ok(new CustomerDisplayState(businessId, "Albetro", null, Array.Empty<CustomerDisplayItem>(), 0, "Idle", "Hoş geldiniz", null, null, null, null, DateTimeOffset.UtcNow))
            : Results.Ok(state);
    }

    private static async Task<IResult> UpdateDisplayStateAsync(
        Guid businessId, CustomerDisplayState state,
        HttpContext context, AlbetroDbContext db, SessionAuthService auth, Services.CustomerDisplayStateStore store, CancellationToken cancellationToken)
    {
        var principal = await auth.GetPrincipalAsync(context, businessId, db, cancellationToken);
        // 401 rather than 403, since only a session is required here, not a permission.
        if (principal is null)
            return Results.Unauthorized();
        // The route's businessId overwrites whatever the body carried, so the stored state is
        // always keyed to the business in the URL.
        store.Set(state with { BusinessId = businessId });
        return Results.NoContent();
    }

    // Product image for the customer display (JPEG when no content type is stored).
    private static async Task<IResult> GetDisplayProductImageAsync(
        Guid businessId, Guid productId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Only the two image columns are projected, so the rest of the product row is not loaded.
        var product = await db.Products.AsNoTracking()
            .Where(x => x.Id == productId && x.BusinessId == businessId)
            .Select(x => new { x.ImageBytes, x.ImageContentType })
            .SingleOrDefaultAsync(cancellationToken);
        // A missing product, null bytes or an empty array all give 404.
        if (product?.ImageBytes is not { Length: > 0 }) return Results.NotFound();
        return Results.File(product.ImageBytes, string.IsNullOrWhiteSpace(product.ImageContentType) ? "image/jpeg" : product.ImageContentType);
    }

    // ── Parse/format helpers ──

    private static BusinessSettingsResponse ToSettingsResponse(BusinessSettings? settings) => new(
        settings?.Iban,
        settings?.AccountHolder,
        settings?.BankName,
        settings?.CustomerDisplayEnabled ?? false,
        settings?.UiTheme ?? "Light",
        settings?.BekoX30Enabled ?? false,
        settings?.KitchenDisplayEnabled ?? true,
        settings?.WaiterDisplayEnabled ?? true,
        settings?.CashRegisterMode ?? CashRegisterMode.PerDevice,
        settings?.MaxDiscountPercent,
        settings?.InventoryEnabled ?? false,
        settings?.RecipeEnabled ?? false,
        settings?.FiscalPosEnabled ?? false,
        settings?.FiscalPosDeviceId,
        settings?.FiscalPosConnectionType ?? "Ethernet",
        settings?.FiscalPosHost,
        settings?.FiscalPosPort ?? 0,
        settings?.FiscalPosTerminalSerial,
        settings?.FiscalPosMerchantId,
        settings?.FiscalPosTerminalId,
        settings?.OrderAlertsEnabled ?? false,
        settings?.OrderDelayMinutes ?? KitchenEndpoints.DefaultOrderDelayMinutes,
        settings?.StockAlertsEnabled ?? false,
        settings?.AccommodationEnabled ?? false,
        settings?.ReceiptFooter,
        settings?.QuickNotes,
        settings?.BlindCashCount ?? false);

    /// <summary>
    /// A missing settings row maps to FiscalPosDeviceConfig.Empty. Otherwise null device id, host
    /// and serial become empty strings, while the merchant and terminal ids pass through as they
    /// are.
    /// </summary>
    private static Services.Fiscal.FiscalPosDeviceConfig ToFiscalConfig(BusinessSettings? settings) => settings is null
        ? Services.Fiscal.FiscalPosDeviceConfig.Empty
        : new Services.Fiscal.FiscalPosDeviceConfig(
            settings.FiscalPosEnabled,
            settings.FiscalPosDeviceId ?? string.Empty,
            string.Equals(settings.FiscalPosConnectionType, "Serial", StringComparison.OrdinalIgnoreCase)
                ? Services.Fiscal.FiscalPosConnectionType.Serial : Services.Fiscal.FiscalPosConnectionType.Ethernet,
            settings.FiscalPosHost ?? string.Empty,
            settings.FiscalPosPort,
            settings.FiscalPosTerminalSerial ?? string.Empty,
            settings.FiscalPosMerchantId,
            settings.FiscalPosTerminalId);

    /// <summary>
    /// Used on the replay path; both lookups use SingleAsync, so they expect the settings row and
    /// the check to exist.
    /// </summary>
    private static async Task<BankTransferResponse> BuildBankTransferResponseAsync(Payment payment, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var settings = await db.BusinessSettings.AsNoTracking().SingleAsync(x => x.BusinessId == payment.BusinessId, cancellationToken);
        // Only the version column is read.
        var checkVersion = await db.Checks.Where(x => x.Id == payment.CheckId).Select(x => x.Version).SingleAsync(cancellationToken);
        return BuildBankTransferResponse(payment, checkVersion, settings.Iban, settings.AccountHolder, settings.BankName);
    }

    private static BankTransferResponse BuildBankTransferResponse(Payment payment, int checkVersion, string? iban, string? accountHolder, string? bankName)
    {
        // Example: 12345 kuruş divided by 100m is 123.45, printed with two decimals; the lines are
        // separated by LF.
        var instructions = $"ALICI: {accountHolder}\nIBAN: {iban}\nTUTAR: {payment.AmountKurus / 100m:0.00} TRY\nREFERANS: {payment.ExternalReference}";
        return new BankTransferResponse(payment.Id, payment.CheckId, checkVersion, payment.Status.ToString(), payment.AmountKurus, iban, accountHolder, bankName, payment.ExternalReference, instructions);
    }

    /// <summary>
    /// Used for a repeated confirm; rebuilds the result from stored data rather than from the
    /// request.
    /// </summary>
    private static async Task<PaymentResultResponse> BuildPaymentResultAsync(Payment payment, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var check = await db.Checks.AsNoTracking().SingleAsync(x => x.Id == payment.CheckId, cancellationToken);
        var succeeded = await SucceededTotalAsync(check.Id, db, cancellationToken);
        // The balance is floored at 0 here, and the timestamp falls back to UpdatedAt when
        // CompletedAt is empty.
        return new PaymentResultResponse(payment.Id, check.Id, check.Version, check.Status, payment.Method, payment.AmountKurus, payment.TenderedAmountKurus, 0, succeeded, Math.Max(0, check.GrandTotalKurus - succeeded), payment.CompletedAt ?? payment.UpdatedAt);
    }

    /// <summary>
    /// Loads every payment of the check into memory and filters there.
    /// </summary>
    private static async Task<long> SucceededTotalAsync(Guid checkId, AlbetroDbContext db, CancellationToken cancellationToken)
    {
        // Sum of the check's succeeded payments, leaving out every payment that a
        // reversal record (status Reversed + ErrorCode "PAYMENT_REVERSAL") points at.
        var all = await db.Payments.AsNoTracking()
            .Where(x => x.CheckId == checkId).ToListAsync(cancellationToken);
        // Example: payment A succeeded for 5000, B succeeded for 3000, and a Reversed row with the
        // reversal error code points at A; the result is 3000.
        var reversedIds = all
            .Where(x => x.Status == PaymentStatus.Reversed
                        && x.ErrorCode == ReversalPairing.ReversalErrorCode
                        && x.ReversalOfPaymentId.HasValue)
            .Select(x => x.ReversalOfPaymentId!.Value).ToHashSet();
        return all
            .Where(x => x.Status == PaymentStatus.Succeeded)
            .Where(x => !reversedIds.Contains(x.Id))
            .Sum(x => x.AmountKurus);
    }

    /// <summary>
    /// Example: "  Ana Kasa  " with maxLength 3 gives "Ana"; a whitespace-only value gives null.
    /// </summary>
    private static string? Normalize(string? value, int maxLength) =>
        string.IsNullOrWhiteSpace(value)
            ? null
            : (value.Trim().Length > maxLength ? value.Trim()[..maxLength] : value.Trim());

    /// <summary>Normalizes a pasted quick-note list: one line at a time (CRLF/CR
    /// → LF), trimmed lines; empty lines dropped; case-insensitively duplicate-free
    /// (the first occurrence is kept).</summary>
    internal static List<string> NormalizeQuickNotes(string value) => value
        .Replace("\r\n", "\n").Replace('\r', '\n')
        .Split('\n')
        .Select(line => line.Trim())
        .Where(line => line.Length > 0)
        .DistinctBy(NameUniqueness.Key)
        .ToList();

    /// <summary>Normalizes a receipt footer: line endings folded to LF, each
    /// line trimmed, leading/trailing empty lines dropped; an all-blank
    /// footer is null (cleared). The ≤4 lines / ≤200 chars limits are
    /// enforced by the endpoint.</summary>
    internal static string? NormalizeReceiptFooter(string value)
    {
        // Line endings are folded before splitting, so a CRLF does not leave an empty segment
        // between two lines.
        var lines = value
            .Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.Trim())
            .ToList();
        while (lines.Count > 0 && lines[0].Length == 0) lines.RemoveAt(0);
        while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        // Example: "\r\n  Thanks \r\n\r\nBye\n\n" gives "Thanks\n\nBye"; interior blank lines are
        // kept.
        return lines.Count == 0 ? null : string.Join('\n', lines);
    }

    private static string? NormalizeIban(string? value)
    {
        // Null, empty or whitespace gives null, which the caller treats as no IBAN.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Spaces, dashes and any other non-alphanumeric characters are removed and letters are
        // upper-cased: "tr12 34-56" becomes "TR123456".
        return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// ISO 13616 mod-97 check: move the first four characters to the end, replace each letter with
    /// a number (A=10 up to Z=35), and the resulting number must leave remainder 1 when divided by
    /// 97.
    /// </summary>
    private static bool IsValidIban(string iban)
    {
        // The accepted length range is 15 to 34 characters.
        if (iban.Length is < 15 or > 34 || !iban.All(char.IsLetterOrDigit)) return false;
        var rearranged = iban[4..] + iban[..4];
        // Works one digit at a time so the number never has to fit in an int: each step keeps the
        // remainder below 97.
        var remainder = 0;
        foreach (var character in rearranged)
        {
            // Example: 'T' becomes "29" (84 − 65 + 10), which contributes two digits.
            var numeric = char.IsLetter(character) ? (character - 'A' + 10).ToString() : character.ToString();
            foreach (var digit in numeric)
                remainder = (remainder * 10 + digit - '0') % 97;
        }
        return remainder == 1;
    }

    /// <summary>
    /// Actor and Approver are dereferenced with the null-forgiving operator, so every caller
    /// invokes this only after approval.IsApproved has been checked; the entity type is always
    /// Payment.
    /// </summary>
    private static void AddAudit(AlbetroDbContext db, Guid businessId, Guid commandId, string eventType, Guid entityId, ApprovalOutcome approval, object data) =>
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = businessId,
            ActorUserId = approval.Actor!.UserId,
            ApproverUserId = approval.Approver!.Id,
            CommandId = commandId,
            EventType = eventType,
            EntityType = nameof(Payment),
            EntityId = entityId,
            DataJson = System.Text.Json.JsonSerializer.Serialize(data)
        });

    /// <summary>
    /// Falls back to 403 when the outcome carries no status.
    /// </summary>
    private static IResult ApprovalError(ApprovalOutcome approval) =>
        Results.Json(new { error = approval.ErrorMessage }, statusCode: approval.ErrorStatus ?? StatusCodes.Status403Forbidden);
}
