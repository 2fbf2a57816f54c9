using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Sends guest notices to a police accommodation reporting system (KBS) and tests a connection.
/// A transport may serve only some systems; <see cref="Supports"/> tells which.
/// </summary>
public interface IKbsTransport
{
    bool Supports(KbsSystem system);

    Task<KbsSendResult> TestAsync(KbsCredentials credentials, CancellationToken cancellationToken);

    Task<KbsSendResult> SendAsync(KbsCredentials credentials, KbsGuestNotice notice, CancellationToken cancellationToken);
}

/// <summary>Where the KBS password of a business is kept; it is never stored in the database.</summary>
public interface IKbsPasswordStore
{
    Task SaveAsync(Guid businessId, string password, CancellationToken cancellationToken);

    Task<string?> ReadAsync(Guid businessId, CancellationToken cancellationToken);
}

/// <summary>The facility's KBS login; the password comes from <see cref="IKbsPasswordStore"/>.</summary>
public sealed record KbsCredentials(KbsSystem System, string FacilityCode, string? UserName, string Password);

/// <summary>
/// The outcome of one call; Reference and RegisteredName come only with Sent, Message with the
/// other outcomes. Rejected is not retried. A passing fault the service reports (Retry) is treated
/// as the service being unavailable: the notice and the rest of the batch wait for the next pass.
/// </summary>
public sealed record KbsSendResult(KbsSendOutcome Outcome, string? Message, string? Reference, string? RegisteredName)
{
    public static KbsSendResult Sent(string? reference, string? registeredName) =>
        new(KbsSendOutcome.Sent, null, reference, registeredName);

    public static KbsSendResult Rejected(string message) => new(KbsSendOutcome.Rejected, message, null, null);

    public static KbsSendResult Retry(string message) => new(KbsSendOutcome.Unavailable, message, null, null);

    public static KbsSendResult Unavailable(string message) => new(KbsSendOutcome.Unavailable, message, null, null);
}

/// <summary>The key of a guest's record at the service and a fingerprint of the facts sent for it.</summary>
public sealed record KbsRecord(string Key, string Fingerprint);

/// <summary>
/// One notice to send: the guest as stored now, the room, when the guest entered and (for a
/// check-out or cancel) left, and the key of the open record for every kind but a check-in.
/// </summary>
public sealed record KbsGuestNotice(
    Guid NotificationId,
    KbsNotificationKind Kind,
    ReservationGuest Guest,
    string RoomNumber,
    DateTimeOffset EnteredAt,
    DateTimeOffset? ExitedAt,
    string? RecordKey);
