using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Printing;

/// <summary>
/// Effective status for UI/JSON — treats queued/printing failures as RetryWait.
/// </summary>
internal static class TestPrintStatus
{
    public static PrintJobStatus? Of(PrintJob? job)
    {
        // A null job fails the pattern, so it falls through and yields null; only ErrorCode
        // presence matters, not its value.
        if (job is { Status: PrintJobStatus.Queued or PrintJobStatus.Processing, ErrorCode: not null })
        {
            return PrintJobStatus.RetryWait;
        }

        return job?.Status;
    }
}
