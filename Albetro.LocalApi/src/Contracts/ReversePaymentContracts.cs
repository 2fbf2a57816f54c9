/*
 * Records for requesting a payment reversal and reporting its outcome, plus a record reporting a
 * completed payment's effect on its check.
 */
namespace Albetro.LocalApi.Contracts;

/// <summary>
/// When omitted, IncludeTip is false and ApproverUserId and ApproverPin are null.
/// </summary>
public sealed record ReversePaymentRequest(
    Guid CommandId,
    int ExpectedCheckVersion,
    string Reason,
    string ActorLabel,
    bool IncludeTip = false,
    Guid? ApproverUserId = null,
    string? ApproverPin = null);

public sealed record ReversePaymentResponse(
    Guid ReversalPaymentId,
    Guid OriginalPaymentId,
    Guid CheckId,
    int CheckVersion,
    Domain.CheckStatus CheckStatus,
    long ReversedAmountKurus,
    long PaidTotalKurus,
    long BalanceKurus,
    DateTimeOffset CompletedAt);

/// <summary>
/// Keeps the applied amount separate from the tendered amount and change, alongside the check's
/// paid total and balance.
/// </summary>
public sealed record PaymentResultResponse(
    Guid PaymentId,
    Guid CheckId,
    int CheckVersion,
    Domain.CheckStatus CheckStatus,
    Domain.PaymentMethod Method,
    long AppliedAmountKurus,
    long TenderedAmountKurus,
    long ChangeAmountKurus,
    long PaidTotalKurus,
    long BalanceKurus,
    DateTimeOffset CompletedAt);
