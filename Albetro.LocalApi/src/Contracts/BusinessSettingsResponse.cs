/*
 * Carries a business's settings as a positional record with init-only properties: bank details,
 * feature switches, fiscal POS connection fields, alert options and receipt text.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Only the first four values are required; every later parameter has a default, so passing just
/// those four gives, for example, UiTheme "Light", CashRegisterMode PerDevice and OrderDelayMinutes
/// 15.
/// </summary>
public sealed record BusinessSettingsResponse(
    string? Iban,
    string? AccountHolder,
    string? BankName,
    bool CustomerDisplayEnabled,
    string UiTheme = "Light",
    bool BekoX30Enabled = false,
    bool KitchenDisplayEnabled = true,
    bool WaiterDisplayEnabled = true,
    CashRegisterMode CashRegisterMode = CashRegisterMode.PerDevice,
    int? MaxDiscountPercent = null,
    bool InventoryEnabled = false,
    bool RecipeEnabled = false,
    bool FiscalPosEnabled = false,
    string? FiscalPosDeviceId = null,
    string FiscalPosConnectionType = "Ethernet",
    string? FiscalPosHost = null,
    int FiscalPosPort = 0,
    string? FiscalPosTerminalSerial = null,
    string? FiscalPosMerchantId = null,
    string? FiscalPosTerminalId = null,
    bool OrderAlertsEnabled = false,
    int OrderDelayMinutes = 15,
    bool StockAlertsEnabled = false,
    bool AccommodationEnabled = false,
    string? ReceiptFooter = null,
    string? QuickNotes = null,
    bool BlindCashCount = false);
