/*
 * Carries the data for updating a business's settings: bank details, display and feature toggles,
 * cash register mode, fiscal POS terminal connection, alert options and receipt text.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Only the first four parameters are required. Plain bools default to a fixed value, but the
/// nullable ones such as OrderAlertsEnabled default to null, so an omitted value stays distinct
/// from false. FiscalPosPort defaults to 0.
/// </summary>
public sealed record UpdateBusinessSettingsRequest(string? Iban, string? AccountHolder, string? BankName, bool CustomerDisplayEnabled, string? UiTheme = "Light", bool BekoX30Enabled = false, bool KitchenDisplayEnabled = true, bool WaiterDisplayEnabled = true, CashRegisterMode CashRegisterMode = Albetro.LocalApi.Domain.CashRegisterMode.PerDevice, int? MaxDiscountPercent = null, bool InventoryEnabled = false, bool RecipeEnabled = false, bool FiscalPosEnabled = false, string? FiscalPosDeviceId = null, string? FiscalPosConnectionType = "Ethernet", string? FiscalPosHost = null, int FiscalPosPort = 0, string? FiscalPosTerminalSerial = null, string? FiscalPosMerchantId = null, string? FiscalPosTerminalId = null, bool? OrderAlertsEnabled = null, int? OrderDelayMinutes = null, bool? StockAlertsEnabled = null, bool? AccommodationEnabled = null, string? ReceiptFooter = null, string? QuickNotes = null, bool? BlindCashCount = null);
