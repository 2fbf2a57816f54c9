/*
 * Holds one payment method's deposit totals: amounts received and refunded, in kuruş.
 */
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Contracts;

public sealed record DepositMethodReportResponse(
    PaymentMethod Method,
    long ReceivedKurus,
    long RefundedKurus);
