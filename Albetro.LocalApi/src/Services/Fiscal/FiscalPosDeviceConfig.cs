namespace Albetro.LocalApi.Services.Fiscal;

/// <summary>
/// Resolved, immutable integration settings handed to an <see cref="IFiscalPosService"/>
/// per call. Snapshot rather than live-tracked so a settings save during a transaction
/// in flight can't tear the request halfway through. The <see cref="DeviceId"/> is the
/// <see cref="FiscalPosCatalogEntry.Id"/> of the chosen model.
/// </summary>
public sealed record FiscalPosDeviceConfig(
	bool Enabled,
	string DeviceId,
	FiscalPosConnectionType ConnectionType,
	string Host,
	int Port,
	string TerminalSerial,
	string? MerchantId,
	string? TerminalId)
{
	/// <summary>Disabled / not-configured snapshot. Always cheap to evaluate.</summary>
	public static FiscalPosDeviceConfig Empty { get; } = new(
		Enabled: false,
		DeviceId: string.Empty,
		ConnectionType: FiscalPosConnectionType.Ethernet,
		Host: string.Empty,
		Port: 0,
		TerminalSerial: string.Empty,
		MerchantId: null,
		TerminalId: null);
}
