/*
 * Claims the oldest due print job for one print agent and records a new attempt for it, all inside
 * a single database transaction. A raw PostgreSQL UPDATE picks the job and marks it, so concurrent
 * claimers never take the same row. Entity Framework then reloads the job and inserts the attempt
 * in that same transaction. Callers get the job together with its attempt, or null when nothing is
 * due, and later settle the attempt through the outcome service.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore;
using Albetro.LocalApi.Data;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

public sealed record ClaimedPrintJob(PrintJob Job, PrintAttempt Attempt);

public static class PrintJobClaimService
{
    public static async Task<ClaimedPrintJob?> ClaimNextAsync(AlbetroDbContext db, DateTimeOffset now, CancellationToken cancellationToken, string printAgentId = PrintAgentIds.Server)
    {
        // The whole claim runs through the execution strategy, so a transient failure replays the
        // delegate from the start, including a fresh transaction.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            // Clearing tracked entities first stops a replayed run from carrying over a job or
            // attempt left from a failed earlier run.
            db.ChangeTracker.Clear();
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            var connection = db.Database.GetDbConnection();
            await using var command = connection.CreateCommand();
            // Binding the command to EF's transaction makes the UPDATE, the reload and the attempt
            // insert commit or roll back together.
            command.Transaction = transaction.GetDbTransaction();
            // SKIP LOCKED lets parallel claimers pass over a row that another transaction holds
            // instead of waiting for it. A RetryWait job counts only once its NextAttemptAt has
            // passed. The chosen row becomes Processing, with a 30-second lease and AttemptCount
            // raised by one.
            command.CommandText = """
                WITH next_job AS (
                    SELECT job."Id"
                    FROM albetro.print_jobs AS job
                    INNER JOIN albetro.printers AS printer
                        ON printer."Id" = job."PrinterId"
                    WHERE printer."PrintAgentId" = @print_agent_id
                      AND (
                            job."Status" = 'Queued'
                       OR (
                            job."Status" = 'RetryWait'
                            AND job."NextAttemptAt" IS NOT NULL
                            AND job."NextAttemptAt" <= @now
                       )
                      )
                    ORDER BY job."CreatedAt"
                    LIMIT 1
                    FOR UPDATE SKIP LOCKED
                )
                UPDATE albetro.print_jobs AS job
                SET "Status" = 'Processing',
                    "AttemptCount" = job."AttemptCount" + 1,
                    "LeaseUntil" = @lease_until,
                    "NextAttemptAt" = NULL,
                    "UpdatedAt" = @now
                FROM next_job
                WHERE job."Id" = next_job."Id"
                RETURNING job."Id";
                """;

            var agentParam = command.CreateParameter();
            agentParam.ParameterName = "print_agent_id";
            agentParam.DbType = DbType.String;
            agentParam.Value = PrintAgentIds.Normalize(printAgentId);
            command.Parameters.Add(agentParam);

            var nowParam = command.CreateParameter();
            nowParam.ParameterName = "now";
            nowParam.DbType = DbType.DateTimeOffset;
            nowParam.Value = now;
            command.Parameters.Add(nowParam);

            var leaseParam = command.CreateParameter();
            leaseParam.ParameterName = "lease_until";
            leaseParam.DbType = DbType.DateTimeOffset;
            leaseParam.Value = now.AddSeconds(30);
            command.Parameters.Add(leaseParam);

            var value = await command.ExecuteScalarAsync(cancellationToken);
            // When no job is due there is no row, so the scalar is not a Guid; the empty
            // transaction is committed and null is returned.
            if (value is not Guid jobId)
            {
                await transaction.CommitAsync(cancellationToken);
                return null;
            }

            // The reload sees the updated row, so AttemptCount already includes this claim: a job
            // claimed with count 2 is read back as 3, and the attempt gets number 3.
            var job = await db.PrintJobs.SingleAsync(x => x.Id == jobId, cancellationToken);
            // The attempt starts as OutcomeUnknown and stays that way until an outcome is applied
            // to it.
            var attempt = new PrintAttempt
            {
                PrintJobId = job.Id,
                AttemptNumber = job.AttemptCount,
                StartedAt = now,
                Outcome = PrintAttemptOutcome.OutcomeUnknown
            };
            db.PrintAttempts.Add(attempt);
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return new ClaimedPrintJob(job, attempt);
        });
    }
}
