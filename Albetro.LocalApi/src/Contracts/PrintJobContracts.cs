/*
 * Immutable records carry printer-assignment and print-job data out, and reprint requests in, with
 * values typed by domain enums.
 */
using System.ComponentModel.DataAnnotations;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// The four last-test values are nullable, so a response can be built for an assignment with no
/// test-print data.
/// </summary>
public sealed record PrinterAssignmentResponse(
    Guid Id,
    PrinterRole Role,
    PrinterAssignmentStatus Status,
    Guid PrinterId,
    string WindowsPrinterName,
    string DriverName,
    string PortName,
    string PrintAgentId,
    string PrintAgentName,
    string AssignedByLabel,
    Guid? LastTestPrintJobId,
    PrintJobStatus? LastTestPrintJobStatus,
    DateTimeOffset? LastTestedAt,
    string? LastTestErrorCode);

/// <summary>
/// WindowsJobId and ErrorCode are nullable.
/// </summary>
public sealed record PrintJobResponse(
    Guid Id,
    PrintJobType Type,
    PrintJobStatus Status,
    int AttemptCount,
    string? WindowsJobId,
    string? ErrorCode,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// CommandId is a Guid; Reason and ActorLabel are plain strings.
/// </summary>
public sealed record ReprintRequest(
    Guid CommandId,
    string Reason,
    string ActorLabel);
