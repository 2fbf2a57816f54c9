/*
 * Lets a terminal agent, identified by a GUID in a request header, pull print work and report how
 * it went. The claim call records the terminal's printers and marks this agent's expired
 * in-progress jobs as outcome unknown. It then claims the next job, renders its receipt payload to
 * ESC/POS bytes and returns them base64-encoded with the lease expiry. The complete call matches
 * the job to the agent's printer and its latest attempt, then records success or failure. Both
 * calls compare the terminal GUID in "D" format against the printer's PrintAgentId.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Contracts;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Printing;

namespace Albetro.LocalApi.Endpoints;

public static class TerminalPrintEndpoints
{
    public static IEndpointRouteBuilder MapTerminalPrintEndpoints(this IEndpointRouteBuilder routes)
    {
        // The guid route constraint means a malformed business id never reaches either handler.
        var group = routes.MapGroup("/api/v1/businesses/{businessId:guid}/terminal-print");
        group.MapPost("/claim", ClaimAsync);
        group.MapPost("/{printJobId:guid}/complete", CompleteAsync);
        return routes;
    }

    private static async Task<IResult> ClaimAsync(
        Guid businessId,
        TerminalPrintClaimRequest request,
        HttpContext context,
        AlbetroDbContext db,
        TerminalPrinterRegistry printerRegistry,
        EscPosReceiptRenderer renderer,
        CancellationToken cancellationToken)
    {
        // A missing or non-GUID header returns 401 before any registry report or database work.
        if (!TryGetTerminalId(context, out var terminalId))
        {
            return Results.Unauthorized();
        }

        // "D" gives the hyphenated 36-character form, so PrintAgentId must be stored in that same
        // format to match.
        var agentId = terminalId.ToString("D");
        printerRegistry.Report(businessId, agentId, request.TerminalName, request.Printers);
        var now = DateTimeOffset.UtcNow;
        // This bulk update runs in the database and bypasses the change tracker. It touches only
        // this agent's jobs in this business whose lease has already passed. Because their status
        // leaves Processing, a later sweep will not match them again.
        await db.PrintJobs
            .Where(job =>
                job.Status == PrintJobStatus.Processing &&
                job.LeaseUntil != null &&
                job.LeaseUntil < now &&
                db.Printers.Any(printer =>
                    printer.Id == job.PrinterId &&
                    printer.BusinessId == businessId &&
                    printer.PrintAgentId == agentId))
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(job => job.Status, PrintJobStatus.OutcomeUnknown)
                    .SetProperty(job => job.ErrorCode, "TERMINAL_AGENT_INTERRUPTED")
                    .SetProperty(job => job.LeaseUntil, (DateTimeOffset?)null),
                cancellationToken);

        // A null claim means nothing is waiting for this agent, so the response is 204 with no
        // body.
        var claim = await PrintJobClaimService.ClaimNextAsync(db, now, cancellationToken, agentId);
        if (claim is null)
        {
            return Results.NoContent();
        }

        // SingleAsync throws unless exactly one printer matches the claimed job, this business and
        // this agent.
        var printer = await db.Printers
            .AsNoTracking()
            .SingleAsync(
                item => item.Id == claim.Job.PrinterId &&
                        item.BusinessId == businessId &&
                        item.PrintAgentId == agentId,
                cancellationToken);

        try
        {
            // A null deserialization result becomes an exception, so it takes the same catch path
            // as a render failure.
            var payload = JsonSerializer.Deserialize<ReceiptPayload>(
                claim.Job.PayloadJson,
                ReceiptSerialization.Options) ?? throw new InvalidOperationException(
                    "Yazdırma şablonu çözümlenemedi.");
            var bytes = renderer.Render(payload);
            return Results.Ok(new TerminalPrintClaimResponse(
                claim.Job.Id,
                claim.Attempt.Id,
                printer.WindowsName,
                $"Albetro-{claim.Job.Type}-{claim.Job.Id:N}",
                Convert.ToBase64String(bytes),
                claim.Job.LeaseUntil!.Value));
        }
        catch (Exception exception)
        {
            // False is passed because the terminal never received any bytes. The error code is the
            // exception's type name, such as JsonException, and the handler answers 500 after
            // saving.
            PrintJobOutcomeService.ApplyFailure(
                claim.Job,
                claim.Attempt,
                false,
                exception.GetType().Name);
            await db.SaveChangesAsync(cancellationToken);
            return Results.Problem(
                statusCode: StatusCodes.Status500InternalServerError,
                title: "Terminal baskı içeriği hazırlanamadı.");
        }
    }

    private static async Task<IResult> CompleteAsync(
        Guid businessId,
        Guid printJobId,
        CompleteTerminalPrintRequest request,
        HttpContext context,
        AlbetroDbContext db,
        CancellationToken cancellationToken)
    {
        // An empty attempt id is rejected with the same 401 as a bad header.
        if (!TryGetTerminalId(context, out var terminalId) || request.AttemptId == Guid.Empty)
        {
            return Results.Unauthorized();
        }

        var agentId = terminalId.ToString("D");
        // Both a job from another business and a job on another agent's printer look the same
        // here: 404.
        var job = await db.PrintJobs.SingleOrDefaultAsync(
            item => item.Id == printJobId &&
                    item.BusinessId == businessId &&
                    db.Printers.Any(printer =>
                        printer.Id == item.PrinterId &&
                        printer.PrintAgentId == agentId),
            cancellationToken);
        if (job is null)
        {
            return Results.NotFound();
        }

        // Only the attempt whose number equals the job's AttemptCount is accepted. A stale attempt
        // id, or a job no longer Processing, for example after the lease sweep, gets 409.
        var attempt = await db.PrintAttempts.SingleOrDefaultAsync(
            item => item.Id == request.AttemptId &&
                    item.PrintJobId == job.Id &&
                    item.AttemptNumber == job.AttemptCount,
            cancellationToken);
        if (attempt is null || job.Status != PrintJobStatus.Processing)
        {
            return Results.Conflict(new ErrorResponse("Baskı teslimi artık geçerli değil."));
        }

        if (request.Success)
        {
            // Blank ids become null. The length check uses the trimmed value and returns before
            // any entity is changed.
            var windowsJobId = string.IsNullOrWhiteSpace(request.WindowsJobId)
                ? null
                : request.WindowsJobId.Trim();
            if (windowsJobId?.Length > 120)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["WindowsJobId"] = ["Windows iş kimliği en fazla 120 karakter olabilir."]
                });
            }

            // Success moves the job to Spooled and clears its error and lease, and the attempt
            // gets the same Windows id.
            job.Status = PrintJobStatus.Spooled;
            job.WindowsJobId = windowsJobId;
            job.ErrorCode = null;
            job.LeaseUntil = null;
            attempt.Outcome = PrintAttemptOutcome.Succeeded;
            attempt.WindowsJobId = windowsJobId;
            attempt.ErrorCode = null;
            attempt.FinishedAt = DateTimeOffset.UtcNow;
        }
        else
        {
            // When the terminal sends no error code, "TERMINAL_PRINT_FAILED" is used.
            PrintJobOutcomeService.ApplyFailure(
                job,
                attempt,
                request.MayHavePrinted,
                request.ErrorCode ?? "TERMINAL_PRINT_FAILED");
            // The final failure is recorded, with the printer's Windows name, only when
            // ApplyFailure has left the job Failed.
            if (job.Status == PrintJobStatus.Failed)
            {
                var printerName = await db.Printers
                    .Where(item => item.Id == job.PrinterId)
                    .Select(item => item.WindowsName)
                    .SingleAsync(cancellationToken);
                PrintJobOutcomeService.RecordFinalFailure(db, job, printerName);
            }
        }

        // One save writes the job, attempt and any final-failure record together.
        await db.SaveChangesAsync(cancellationToken);
        return Results.Ok(new PrintJobResponse(
            job.Id,
            job.Type,
            job.Status,
            job.AttemptCount,
            job.WindowsJobId,
            job.ErrorCode,
            job.CreatedAt,
            job.UpdatedAt));
    }

    private static bool TryGetTerminalId(HttpContext context, out Guid terminalId)
    {
        // Only the first value of a repeated header is parsed.
        var value = context.Request.Headers["X-Albetro-Terminal-Id"].FirstOrDefault();
        return Guid.TryParse(value, out terminalId);
    }
}
