namespace Albetro.LocalApi.Services.Fiscal;

/// <summary>
/// The fiscal POS (yazarkasa POS) integration the payment, settings and support code talk to.
/// </summary>
public interface IFiscalPosService
{
    /// <summary>Replaces the device settings used by the next test or payment.</summary>
    void Configure(FiscalPosDeviceConfig config);

    FiscalPosStatus GetStatus();

    Task<FiscalPosStatus> TestConnectionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends a card sale of the given amount; throws <see cref="FiscalPosException"/> when the
    /// request could not be completed.
    /// </summary>
    Task<FiscalPosPaymentResult> SendPaymentAsync(long amountKurus, TimeSpan timeout, CancellationToken cancellationToken);
}
