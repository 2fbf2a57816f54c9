using System.Text.Json;

namespace Albetro.LocalApi.Contracts;

/// <summary>Ein lokal pending Katalog-Edit. Fields ist das JSONB (partial update). BaseVersion ist die hub_version,
/// auf der der Edit basiert (Hub-seitige Konflikt-Prüfung).</summary>
public sealed record CentralMenuChange(
    Guid Id,
    string Kind,
    Guid TargetId,
    int BaseVersion,
    JsonElement Fields,
    DateTimeOffset CreatedAt);

/// <summary>Hub-Antwort auf eine Edit-Sync: wie viele angewendet/abgewiesen + die neue Revision, auf die der Client
/// seinen Spiegel nach dem Sync rebasen soll (Voraussetzung für das Erhalten der unveröffentlichten Änderungen).</summary>
public sealed record MenuSyncResponse(int Applied, int Rejected, string Revision);

/// <summary>Hub → Terminal (Server-Cloud-Route): verfügbares Backup als Vorschau im Onboarding.
/// Nur TerminalCode + Größe + Zeitpunkt — keine Cloud-interne PG-ID, kein Backup-Object-Path.</summary>
public sealed record OnboardingCloudBackupItem(
    Guid BackupId,
    string TerminalCode,
    long SizeBytes,
    DateTimeOffset CapturedAt,
    DateTimeOffset? VerifiedAt);

/// <summary>Terminal → Hub: „dieses Cloud-Backup einspielen" (Onboarding).</summary>
public sealed record CloudRestoreRequest(Guid BackupId);

/// <summary>Terminal → Hub: lokal-Modus, validierte .vrybak aus einem lokal-nativen Ordner einspielen.</summary>
public sealed record LocalRestoreRequest(string FilePath);

/// <summary>
/// Install progress reported to the terminal during onboarding. Available with Reason says whether
/// a cloud install can run at all; Rows of Total gives progress, so Total may be zero before
/// counting starts. Required defaults to false when omitted.
/// </summary>
public sealed record OnboardingCloudInstallStatus(
    bool Available,
    string? Reason,
    string State,
    long Rows,
    long Total,
    string? Message,
    bool Required = false);

/// <summary>
/// Result for one pending menu change. Status and Message are both nullable, so a caller may send
/// either or neither.
/// </summary>
public sealed record CentralMenuChangeResultRequest(string? Status, string? Message);
