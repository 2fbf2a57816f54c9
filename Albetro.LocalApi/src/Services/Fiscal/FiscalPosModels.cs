namespace Albetro.LocalApi.Services.Fiscal;

/// <summary>
/// Snapshot of the integration's live state, surfaced to the POS so the cashier sees
/// a red/amber/green indicator before taking card-payment responsibility. Computed
/// fresh on every status call; never persisted.
/// </summary>
public sealed record FiscalPosStatus(
	bool Enabled,
	string? DeviceId,
	string? DeviceLabel,
	FiscalPosConnectionType ConnectionType,
	string? Endpoint,
	bool DeviceReachable,
	bool SecureChannelOpen,
	string? LastError,
	DateTimeOffset UpdatedAt)
{
	/// <summary>True when a card payment can be requested right now.</summary>
	public bool IsReady => Enabled && DeviceReachable && SecureChannelOpen;

	/// <summary>
	/// Factory for the not-configured state. IsReady is false here because Enabled, DeviceReachable
	/// and SecureChannelOpen are all false. ConnectionType is Ethernet only because the enum needs
	/// some value; it describes no device. UpdatedAt takes the local time at the moment of each
	/// call.
	/// </summary>
	public static FiscalPosStatus Disabled() => new(
		Enabled: false,
		DeviceId: null,
		DeviceLabel: null,
		ConnectionType: FiscalPosConnectionType.Ethernet,
		Endpoint: null,
		DeviceReachable: false,
		SecureChannelOpen: false,
		LastError: null,
		UpdatedAt: DateTimeOffset.Now);
}

/// <summary>
/// Outcome of a card charge / refund as the device reports it.
/// <para>
/// Read <see cref="OutcomeUnknown"/> before treating a non-approved result as safe:
/// a response code outside the known-success list may still mean the card IS charged.
/// </para>
/// </summary>
public sealed record FiscalPosPaymentResult(
	bool Approved,
	string? ResponseCode,
	string? Message,
	string? AuthCode,
	string? Stan,
	string? BatchNo,
	string? MaskedPan,
	long AmountKurus)
{
	/// <summary>
	/// True when the device answered but its response code was NOT on the vendor's
	/// known-success list — i.e. we cannot claim the charge did NOT happen. Never
	/// silently treat this as a clean decline/cancel.
	/// </summary>
	public bool OutcomeUnknown { get; init; }
}

/// <summary>Request-side failure surfaced by the fiscal service. Distinct from a declined transaction.</summary>
public sealed class FiscalPosException : Exception
{
	/// <summary>
	/// Default false suits failures raised before contacting the device, such as a missing config.
	/// </summary>
	public FiscalPosException(string message, bool outcomeUnknown = false)
		: base(message)
	{
		// The caller decides this flag. Leaving the default false tells handlers the device never
		// got the request, so only pass true once anything may have been sent.
		OutcomeUnknown = outcomeUnknown;
	}

	/// <summary>
	/// True for "the request MAY already be with the device" class failures where the
	/// device may still have completed the charge after we stopped waiting for a
	/// response. Failures before anything was sent to the device leave this false.
	/// </summary>
	public bool OutcomeUnknown { get; }
}
