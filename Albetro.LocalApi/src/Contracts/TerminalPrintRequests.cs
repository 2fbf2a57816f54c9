/*
 * Records for terminal printing: a claim delivers the printer, document and base64 content with a
 * lease end, and completion reports one attempt's outcome.
 */
using System;

namespace Albetro.LocalApi.Contracts;

public sealed record TerminalPrintClaimResponse(
    Guid PrintJobId,
    Guid AttemptId,
    string WindowsPrinterName,
    string DocumentName,
    string ContentBase64,
    DateTimeOffset LeaseUntil);

public sealed record CompleteTerminalPrintRequest(
    Guid AttemptId,
    bool Success,
    bool MayHavePrinted = false,
    string? WindowsJobId = null,
    string? ErrorCode = null);
