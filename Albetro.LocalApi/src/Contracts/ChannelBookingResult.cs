namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Result of taking in one channel booking, carrying the new reservation's id when one is made and
/// the issue's id when one is raised.
/// </summary>
public sealed record ChannelBookingResult(
    ChannelBookingOutcome Outcome,
    Guid? ReservationId,
    Guid? IssueId,
    string Message);

/// <summary>What taking in one channel booking did; its name is what central is told.</summary>
public enum ChannelBookingOutcome
{
    Created,
    Modified,
    Cancelled,
    AlreadyApplied,
    Issue
}
