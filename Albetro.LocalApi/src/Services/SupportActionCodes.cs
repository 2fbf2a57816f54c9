namespace Albetro.LocalApi.Services;

/// <summary>The whitelisted repair actions an Albetro Asistan proposal may name.</summary>
internal static class SupportActionCodes
{
    public const string PrintTest = "PrintTest";
    public const string RetryFailedPrintJob = "RetryFailedPrintJob";
    public const string RefreshHealth = "RefreshHealth";
    public const string OpenCustomerDisplay = "OpenCustomerDisplay";
    public const string CloseCustomerDisplay = "CloseCustomerDisplay";
    public const string TriggerCloudBackup = "TriggerCloudBackup";
    public const string AssignReceiptPrinter = "AssignReceiptPrinter";
    public const string AssignKitchenPrinter = "AssignKitchenPrinter";
    public const string EnableModule = "EnableModule";
    public const string DisableModule = "DisableModule";
    public const string RunCloudSync = "RunCloudSync";
    public const string SetTheme = "SetTheme";
    public const string ReconnectPrinter = "ReconnectPrinter";
    public const string SetFiscalPosDevice = "SetFiscalPosDevice";
}
