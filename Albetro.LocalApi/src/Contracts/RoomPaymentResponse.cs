/*
 * Payment reply giving the payment and check ids, the check status, and paid and balance amounts
 * in kurus.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record RoomPaymentResponse(
    Guid PaymentId,
    Guid CheckId,
    string CheckStatus,
    long PaidKurus,
    long BalanceKurus);
