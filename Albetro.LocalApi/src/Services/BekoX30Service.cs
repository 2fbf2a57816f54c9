namespace Albetro.LocalApi.Services;

/// <summary>
/// The Beko X30 TR card/fiscal terminal as the payment endpoints use it: device status, a USB
/// reconnect, and a basket sent for the customer to pay on the device.
/// </summary>
public interface IBekoX30Service
{
    BekoX30Status GetStatus();

    Task ReconnectAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends a basket built by <see cref="BekoX30BasketBuilder"/> and waits up to the timeout for
    /// the device's sale result; throws <see cref="BekoX30Exception"/> when it cannot.
    /// </summary>
    Task<BekoX30SaleResult> SendBasketAsync(string basketId, string basketJson, TimeSpan timeout, CancellationToken cancellationToken);
}
