namespace Albetro.LocalApi.Contracts;

/// <summary>Result of a completed onboarding restore.</summary>
/// <param name="RestoredBackupName">Name of the backup that was restored.</param>
/// <param name="SafetyBackupName">Safety backup created before restore.</param>
/// <param name="RestoredAt">When the restore completed.</param>
/// <param name="Message">Operator-facing restore result.</param>
public sealed record OnboardingRestoreResult(
    string RestoredBackupName,
    string SafetyBackupName,
    DateTimeOffset RestoredAt,
    string Message);
