namespace Albetro.LocalApi.Services.Gmp3.Models;

/// <summary>
/// The fields of one GMP-3 sale request, as <see cref="Gmp3Messages.BuildPaymentRequest"/> writes
/// them. The amount is whole kuruş; currency 949 is the Turkish lira.
/// </summary>
public sealed record Gmp3PaymentRequest
{
    public required int SequenceNo { get; init; }
    public required DateTimeOffset LocalTime { get; init; }
    public string? MerchantId { get; init; }
    public string? TerminalId { get; init; }
    public byte TxnType { get; init; } = Gmp3PaymentRequest.SaleTransaction;
    public byte Installment { get; init; }
    public int CurrencyCode { get; init; } = 949;
    public byte DecimalPlaces { get; init; } = 2;
    public required long AmountKurus { get; init; }

    /// <summary>Transaction type of a plain card sale.</summary>
    public const byte SaleTransaction = 0x01;
}
