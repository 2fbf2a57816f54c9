/*
 * Immutable records that carry a preparation group and its printer assignments out of the API,
 * plus the request that assigns a Windows printer to a group.
 */
using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record PreparationGroupResponse(
    Guid Id,
    string Name,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<PreparationGroupPrinterResponse> Printers);

/// <summary>
/// Each assignment sits beside its printer's driver, port and print agent details; the LastTest
/// fields are nullable and can be absent.
/// </summary>
public sealed record PreparationGroupPrinterResponse(
    Guid Id,
    Guid PrinterId,
    string WindowsPrinterName,
    string DriverName,
    string PortName,
    string PrintAgentId,
    string PrintAgentName,
    PrinterAssignmentStatus Status,
    string AssignedByLabel,
    Guid? LastTestPrintJobId,
    PrintJobStatus? LastTestPrintJobStatus,
    DateTimeOffset? LastTestedAt,
    string? LastTestErrorCode,
    bool IsActive);

/// <summary>
/// PrintAgentId is optional and defaults to null when omitted.
/// </summary>
public sealed record AssignPreparationGroupPrinterRequest(
    Guid CommandId,
    string WindowsPrinterName,
    string ActorLabel,
    string? PrintAgentId = null);
