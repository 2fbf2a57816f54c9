/*
 * Records describing installed printers and the requests to assign a printer role, confirm a test,
 * and print a sample receipt.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record InstalledPrinterResponse(
    string Name,
    string DriverName,
    string PortName,
    uint WindowsStatus,
    bool IsOffline,
    string? PrintAgentId,
    string? PrintAgentName,
    string DeviceMode);

/// <summary>
/// PrintAgentId is optional and defaults to null when the caller omits it.
/// </summary>
public sealed record AssignPrinterRoleRequest(
    Guid CommandId,
    PrinterRole Role,
    string WindowsPrinterName,
    string ActorLabel,
    string? PrintAgentId = null);

public sealed record ConfirmPrinterTestRequest(
    Guid CommandId,
    bool Success,
    string ActorLabel);

public sealed record PrintSampleReceiptRequest(
    Guid CommandId,
    string? Footer = null);
