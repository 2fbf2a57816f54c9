/*
 * Turns the result of a print attempt into new job and attempt state and, for selected final
 * states, queues audit events. Generic failures retry with exponential backoff until the fifth
 * attempt. A printer that cannot print keeps the job waiting for up to 15 minutes from its
 * creation, and an unprinted order ticket cancels the job. The methods only change the passed
 * entities or add to the context, and the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

public static class PrintJobOutcomeService
{
    public const string FailedEvent = "print_job.failed";
    public const string FailureDismissedEvent = "print_job.failure_dismissed";
    public const string ReprintSpooledEvent = "print_job.reprint_spooled";
    public static readonly TimeSpan PrinterWaitWindow = TimeSpan.FromMinutes(15);

    /// <summary>
    /// An unknown outcome parks the job as OutcomeUnknown with no retry. Otherwise the attempt is
    /// marked Failed, and the job either fails for good or waits for a retry. FinishedAt uses the
    /// current UTC clock, not a passed time.
    /// </summary>
    public static void ApplyFailure(PrintJob job, PrintAttempt attempt, bool outcomeUnknown, string errorCode)
    {
        job.ErrorCode = Truncate(errorCode);
        job.LeaseUntil = null;
        attempt.ErrorCode = job.ErrorCode;
        attempt.FinishedAt = DateTimeOffset.UtcNow;

        if (outcomeUnknown)
        {
            job.Status = PrintJobStatus.OutcomeUnknown;
            attempt.Outcome = PrintAttemptOutcome.OutcomeUnknown;
            return;
        }

        attempt.Outcome = PrintAttemptOutcome.Failed;
        // AttemptCount was already raised at claim time, so the fifth failed attempt ends the job.
        if (job.AttemptCount >= 5)
        {
            job.Status = PrintJobStatus.Failed;
            return;
        }

        job.Status = PrintJobStatus.RetryWait;
        // The backoff doubles with the attempt count: a count of 1 gives 2 s, 2 gives 4 s, and 4
        // gives 16 s.
        var delaySeconds = Math.Min(60, 1 << Math.Min(job.AttemptCount, 5));
        job.NextAttemptAt = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
    }

    public static void ApplyPrinterUnavailable(PrintJob job, PrintAttempt attempt, string errorCode, DateTimeOffset now)
    {
        job.ErrorCode = Truncate(errorCode);
        job.LeaseUntil = null;
        attempt.ErrorCode = job.ErrorCode;
        attempt.FinishedAt = now;
        attempt.Outcome = PrintAttemptOutcome.Failed;

        // The limit is measured from job creation, not by attempts, so any number of retries can
        // fit inside the 15-minute window.
        if (now - job.CreatedAt >= PrinterWaitWindow)
        {
            job.Status = PrintJobStatus.Failed;
            return;
        }

        job.Status = PrintJobStatus.RetryWait;
        // The delay is 2 to the power of the attempt count, capped at 15 s: a count of 3 waits 8
        // s, and a count of 4 or more waits 15 s.
        var delaySeconds = Math.Min(15, 1 << Math.Min(job.AttemptCount, 4));
        job.NextAttemptAt = now.AddSeconds(delaySeconds);
    }

    public static void ApplyOrderTicketNotPrinted(PrintJob job, PrintAttempt attempt, DateTimeOffset now)
    {
        job.Status = PrintJobStatus.Cancelled;
        job.ErrorCode = "ORDER_TICKET_NOT_PRINTED";
        job.LeaseUntil = null;
        attempt.ErrorCode = job.ErrorCode;
        attempt.FinishedAt = now;
        attempt.Outcome = PrintAttemptOutcome.Failed;
    }

    public static void RecordFinalFailure(AlbetroDbContext db, PrintJob job, string printerName)
    {
        // Only jobs that ended as Failed produce an audit event, and test pages never do; the
        // event is added to the context without saving.
        if (job.Status != PrintJobStatus.Failed || job.Type == PrintJobType.TestPage) return;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = job.BusinessId,
            CommandId = Guid.CreateVersion7(),
            EventType = FailedEvent,
            EntityType = "PrintJob",
            EntityId = job.Id,
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                dataSource = "Albetro",
                after = new
                {
                    type = job.Type.ToString(),
                    printerName,
                    errorCode = job.ErrorCode,
                    attempts = job.AttemptCount
                }
            })
        });
    }

    public static void RecordReprintSpooled(AlbetroDbContext db, PrintJob job, string printerName)
    {
        // Logs only reprints that reached Spooled, recognised by a parent job id; test pages are
        // skipped.
        if (job.Status != PrintJobStatus.Spooled || job.ParentPrintJobId is null || job.Type == PrintJobType.TestPage) return;
        db.AuditEvents.Add(new AuditEvent
        {
            BusinessId = job.BusinessId,
            CommandId = Guid.CreateVersion7(),
            EventType = ReprintSpooledEvent,
            EntityType = "PrintJob",
            EntityId = job.Id,
            DataJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                dataSource = "Albetro",
                after = new
                {
                    type = job.Type.ToString(),
                    printerName
                }
            })
        });
    }

    /// <summary>
    /// Blank codes become PRINT_FAILED and longer ones are cut to their first 80 characters, so the
    /// job and the attempt carry the same bounded value.
    /// </summary>
    private static string Truncate(string errorCode)
        => string.IsNullOrWhiteSpace(errorCode)
            ? "PRINT_FAILED"
            : errorCode.Length <= 80 ? errorCode : errorCode[..80];
}
