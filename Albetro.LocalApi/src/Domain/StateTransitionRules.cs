/*
 * Keeps the allowed status changes for orders, checks, payments and print jobs as static lookup
 * tables. Each CanTransition overload reads the row for the current status and reports whether the
 * target appears in it. A status with an empty row is terminal, and a status that is not a key
 * makes the indexer throw KeyNotFoundException.
 */
namespace Albetro.LocalApi.Domain;

public static class StateTransitionRules
{
    /// <summary>
    /// Orders move forward one step at a time, and can be cancelled at any status up to Ready but
    /// not once Served.
    /// </summary>
    private static readonly IReadOnlyDictionary<OrderStatus, OrderStatus[]> OrderTransitions = new Dictionary<OrderStatus, OrderStatus[]>
    {
        [OrderStatus.Draft] = [OrderStatus.Submitted, OrderStatus.Cancelled],
        [OrderStatus.Submitted] = [OrderStatus.InPreparation, OrderStatus.Cancelled],
        [OrderStatus.InPreparation] = [OrderStatus.Ready, OrderStatus.Cancelled],
        [OrderStatus.Ready] = [OrderStatus.Served, OrderStatus.Cancelled],
        [OrderStatus.Served] = [OrderStatus.Completed],
        [OrderStatus.Completed] = [],
        [OrderStatus.Cancelled] = []
    };

    /// <summary>
    /// PaymentPending can fall back to Open, a PartiallyPaid check can still be cancelled, and Paid
    /// only leads to Closed.
    /// </summary>
    private static readonly IReadOnlyDictionary<CheckStatus, CheckStatus[]> CheckTransitions = new Dictionary<CheckStatus, CheckStatus[]>
    {
        [CheckStatus.Open] = [CheckStatus.PaymentPending, CheckStatus.PartiallyPaid, CheckStatus.Paid, CheckStatus.Cancelled],
        [CheckStatus.PaymentPending] = [CheckStatus.Open, CheckStatus.PartiallyPaid, CheckStatus.Paid],
        [CheckStatus.PartiallyPaid] = [CheckStatus.PaymentPending, CheckStatus.Paid, CheckStatus.Cancelled],
        [CheckStatus.Paid] = [CheckStatus.Closed],
        [CheckStatus.Closed] = [],
        [CheckStatus.Cancelled] = []
    };

    /// <summary>
    /// OutcomeUnknown can still settle as Succeeded, Failed or Cancelled, and ReversalPending can
    /// end as Reversed, return to Succeeded or become OutcomeUnknown.
    /// </summary>
    private static readonly IReadOnlyDictionary<PaymentStatus, PaymentStatus[]> PaymentTransitions = new Dictionary<PaymentStatus, PaymentStatus[]>
    {
        [PaymentStatus.Created] = [PaymentStatus.Pending, PaymentStatus.Succeeded, PaymentStatus.Cancelled],
        [PaymentStatus.Pending] = [PaymentStatus.Succeeded, PaymentStatus.Failed, PaymentStatus.Cancelled, PaymentStatus.OutcomeUnknown],
        [PaymentStatus.Succeeded] = [PaymentStatus.ReversalPending],
        [PaymentStatus.Failed] = [],
        [PaymentStatus.Cancelled] = [],
        [PaymentStatus.OutcomeUnknown] = [PaymentStatus.Succeeded, PaymentStatus.Failed, PaymentStatus.Cancelled],
        [PaymentStatus.ReversalPending] = [PaymentStatus.Reversed, PaymentStatus.Succeeded, PaymentStatus.OutcomeUnknown],
        [PaymentStatus.Reversed] = []
    };

    /// <summary>
    /// Failed and RetryWait jobs can be requeued, which loops back through Processing, and
    /// Processing cannot be cancelled directly.
    /// </summary>
    private static readonly IReadOnlyDictionary<PrintJobStatus, PrintJobStatus[]> PrintJobTransitions = new Dictionary<PrintJobStatus, PrintJobStatus[]>
    {
        [PrintJobStatus.Queued] = [PrintJobStatus.Processing, PrintJobStatus.Cancelled],
        [PrintJobStatus.Processing] = [PrintJobStatus.Spooled, PrintJobStatus.RetryWait, PrintJobStatus.Failed, PrintJobStatus.OutcomeUnknown],
        [PrintJobStatus.Spooled] = [],
        [PrintJobStatus.RetryWait] = [PrintJobStatus.Queued, PrintJobStatus.Cancelled],
        [PrintJobStatus.Failed] = [PrintJobStatus.Queued, PrintJobStatus.Cancelled],
        [PrintJobStatus.OutcomeUnknown] = [PrintJobStatus.Spooled, PrintJobStatus.RetryWait, PrintJobStatus.Failed],
        [PrintJobStatus.Cancelled] = []
    };

    /// <summary>
    /// For example, Served to Cancelled finds only Completed in its row and returns false; no row
    /// lists its own key, so a same-status call is also false.
    /// </summary>
    public static bool CanTransition(OrderStatus from, OrderStatus to) => OrderTransitions[from].Contains(to);
    public static bool CanTransition(CheckStatus from, CheckStatus to) => CheckTransitions[from].Contains(to);
    public static bool CanTransition(PaymentStatus from, PaymentStatus to) => PaymentTransitions[from].Contains(to);
    public static bool CanTransition(PrintJobStatus from, PrintJobStatus to) => PrintJobTransitions[from].Contains(to);
}
