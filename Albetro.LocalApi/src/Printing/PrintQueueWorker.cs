using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

/// <summary>
/// Prints the queue of the server's own printers: claims the next due job, renders it to ESC/POS
/// and hands it to the spooler, then records the attempt. Jobs of terminal printers are left to
/// the terminals, which claim them through terminal-print/claim.
/// </summary>
public sealed class PrintQueueWorker(
    IServiceScopeFactory scopeFactory,
    IWindowsPrinterSpooler spooler,
    EscPosReceiptRenderer renderer,
    ILogger<PrintQueueWorker> logger) : BackgroundService
{
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ErrorDelay = TimeSpan.FromSeconds(5);
    private const int JobStatusReads = 4;
    private static readonly TimeSpan JobStatusPause = TimeSpan.FromMilliseconds(250);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            TimeSpan? delay;
            try
            {
                await using var scope = scopeFactory.CreateAsyncScope();
                var db = scope.ServiceProvider.GetRequiredService<AlbetroDbContext>();
                await ReleaseInterruptedJobsAsync(db, stoppingToken);
                // After a job the next one is tried at once; an empty queue waits a moment.
                delay = await ProcessNextAsync(db, stoppingToken) ? null : IdleDelay;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Yazdırma kuyruğu işlenemedi.");
                delay = ErrorDelay;
            }

            if (delay is { } wait)
            {
                try { await Task.Delay(wait, stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// A server job still Processing after its lease ran out was left by a stopped process, which
    /// may have handed it to the spooler already; like an interrupted terminal it is not retried.
    /// </summary>
    private static Task ReleaseInterruptedJobsAsync(AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        return db.PrintJobs
            .Where(job => job.Status == PrintJobStatus.Processing && job.LeaseUntil != null && job.LeaseUntil < now &&
                          db.Printers.Any(printer => printer.Id == job.PrinterId && printer.PrintAgentId == PrintAgentIds.Server))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(job => job.Status, PrintJobStatus.OutcomeUnknown)
                .SetProperty(job => job.ErrorCode, "SERVER_PRINT_INTERRUPTED")
                .SetProperty(job => job.LeaseUntil, (DateTimeOffset?)null), cancellationToken);
    }

    /// <summary>Returns false when no job was due.</summary>
    private async Task<bool> ProcessNextAsync(AlbetroDbContext db, CancellationToken cancellationToken)
    {
        var claim = await PrintJobClaimService.ClaimNextAsync(db, DateTimeOffset.UtcNow, cancellationToken);
        if (claim is null) return false;

        var (job, attempt) = claim;
        var printerName = await db.Printers
            .Where(printer => printer.Id == job.PrinterId)
            .Select(printer => printer.WindowsName)
            .SingleAsync(cancellationToken);

        if (await OrderTicketNotPrintedAsync(db, job, cancellationToken))
        {
            PrintJobOutcomeService.ApplyOrderTicketNotPrinted(job, attempt, DateTimeOffset.UtcNow);
        }
        else
        {
            var handedOver = false;
            try
            {
                var payload = JsonSerializer.Deserialize<ReceiptPayload>(job.PayloadJson, ReceiptSerialization.Options)
                    ?? throw new InvalidOperationException("Yazdırma şablonu çözümlenemedi.");
                var content = renderer.Render(payload);
                // A printer that is offline, out of paper or paused would only hold the job, so the
                // job waits here instead (PrintJobOutcomeService.PrinterWaitWindow).
                if (spooler.GetPrinterStatus(printerName) is { } printerStatus && PrinterStatusWatch.ErrorCodeFor(printerStatus) is { } unavailable)
                {
                    PrintJobOutcomeService.ApplyPrinterUnavailable(job, attempt, unavailable, DateTimeOffset.UtcNow);
                }
                else
                {
                    handedOver = true;
                    Spool(job, attempt, printerName, content);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Yazdırma işi {PrintJobId} {PrinterName} yazıcısına gönderilemedi.", job.Id, printerName);
                // Before the hand-over nothing can have printed; from then on the job may have, so
                // it must not be sent again.
                PrintJobOutcomeService.ApplyFailure(job, attempt, handedOver, exception.GetType().Name);
            }
        }

        PrintJobOutcomeService.RecordFinalFailure(db, job, printerName);
        PrintJobOutcomeService.RecordReprintSpooled(db, job, printerName);
        // The outcome is saved even when the host is stopping, since the job may already be on
        // paper.
        await db.SaveChangesAsync(CancellationToken.None);
        return true;
    }

    private void Spool(PrintJob job, PrintAttempt attempt, string printerName, byte[] content)
    {
        SpoolResult spooled;
        try
        {
            spooled = spooler.SendRaw(printerName, $"Albetro-{job.Type}-{job.Id:N}", content);
        }
        catch (PrinterSpoolException exception)
        {
            if (exception.MayHavePrinted)
                PrintJobOutcomeService.ApplyFailure(job, attempt, true, exception.ErrorCode ?? "PRINTER_WRITE_FAILED");
            else
                PrintJobOutcomeService.ApplyPrinterUnavailable(job, attempt, exception.ErrorCode ?? "PRINTER_SPOOL_FAILED", DateTimeOffset.UtcNow);
            return;
        }

        var windowsJobId = spooled.WindowsJobId.ToString(CultureInfo.InvariantCulture);
        job.WindowsJobId = windowsJobId;
        attempt.WindowsJobId = windowsJobId;

        // Being in the Windows queue is not being printed: a job that reports an error, or sits
        // unprinted behind a printer in error, can still come out once the printer is fixed, so
        // it is marked outcome-unknown rather than sent again.
        var failure = PrintJobWatch.FindFailure(
            () => spooler.GetJobStatus(printerName, spooled.WindowsJobId),
            JobStatusReads,
            () => Thread.Sleep(JobStatusPause));
        var errorCode = failure is { } jobStatus
            ? PrintJobWatch.ErrorCodeFor(jobStatus)
            : PrinterStatusWatch.StuckJobFailure(spooler.GetJobStatus(printerName, spooled.WindowsJobId), spooler.GetPrinterStatus(printerName));
        if (errorCode is not null)
        {
            PrintJobOutcomeService.ApplyFailure(job, attempt, true, errorCode);
            return;
        }

        job.Status = PrintJobStatus.Spooled;
        job.ErrorCode = null;
        job.LeaseUntil = null;
        attempt.Outcome = PrintAttemptOutcome.Succeeded;
        attempt.ErrorCode = null;
        attempt.FinishedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A cancellation or note update for an order whose kitchen ticket never reached this printer
    /// (every ticket failed or was cancelled) has nothing on paper to correct.
    /// </summary>
    private static async Task<bool> OrderTicketNotPrintedAsync(AlbetroDbContext db, PrintJob job, CancellationToken cancellationToken)
    {
        if (job.Type is not (PrintJobType.KitchenCancellation or PrintJobType.KitchenNoteUpdate) || job.SalesOrderId is not { } orderId)
            return false;

        var tickets = await db.PrintJobs.AsNoTracking()
            .Where(ticket => ticket.SalesOrderId == orderId && ticket.PrinterId == job.PrinterId && ticket.Type == PrintJobType.KitchenOrder)
            .Select(ticket => ticket.Status)
            .ToListAsync(cancellationToken);
        return tickets.Count > 0 && tickets.All(status => status is PrintJobStatus.Failed or PrintJobStatus.Cancelled);
    }
}
