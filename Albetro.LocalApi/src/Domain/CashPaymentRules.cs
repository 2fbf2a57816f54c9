/*
 * Decides whether cash can settle a bill's unpaid balance and returns a CashPaymentDecision
 * instead of throwing. It writes no state, so the caller must record any payment.
 */
namespace Albetro.LocalApi.Domain;

public sealed record CashPaymentDecision(
    bool Accepted,
    long OutstandingAmountKurus,
    long AppliedAmountKurus,
    long ChangeAmountKurus,
    string? Error);

/// <summary>
/// Bir adisyonun nakit ödemeyle kapatılabilirliğini ölçer ve eksik tahsilatı reddeder:
/// bildirilen nakit, adisyonun ödenmemiş bakiyesiyle sınanır.
/// </summary>
public static class CashPaymentRules
{
    public static CashPaymentDecision EvaluateAndClose(
        long grandTotalKurus,
        long succeededPaymentTotalKurus,
        bool hasUnresolvedPayment,
        long tenderedAmountKurus)
    {
        if (grandTotalKurus <= 0)
        {
            return Rejected("Tutarı olmayan adisyon nakit ödemeyle kapatılamaz.");
        }
        if (succeededPaymentTotalKurus < 0 || succeededPaymentTotalKurus > grandTotalKurus)
        {
            return Rejected("Adisyon ödeme bakiyesi tutarsızdır.");
        }
        if (hasUnresolvedPayment)
        {
            return Rejected("Bekleyen veya sonucu belirsiz ödeme varken adisyon kapatılamaz.");
        }

        var outstanding = grandTotalKurus - succeededPaymentTotalKurus;
        // Because of the earlier bounds check, outstanding can only be zero here, which happens
        // when earlier payments already cover the whole total.
        if (outstanding <= 0)
        {
            return Rejected("Adisyonun ödenecek bakiyesi kalmamıştır.");
        }
        if (tenderedAmountKurus < outstanding)
        {
            // Unlike the rejections above, this one still reports the outstanding amount, so the
            // caller can show how much cash is needed.
            return new CashPaymentDecision(false, outstanding, 0, 0, "Alınan nakit kalan adisyon tutarından az olamaz.");
        }

        // Example: total 10000, already paid 4000 and tendered 10000 give outstanding 6000,
        // applied 6000 and change 4000.
        return new CashPaymentDecision(true, outstanding, outstanding, tenderedAmountKurus - outstanding, null);
    }

    private static CashPaymentDecision Rejected(string error) => new(false, 0, 0, 0, error);
}
