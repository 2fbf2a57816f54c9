/*
 * Result of a restore: which backup was restored, the safety backup's name, and when.
 */
using Albetro.LocalApi.Domain;
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Contracts;

public sealed record RestoreBackupResponse(string RestoredBackupName, string SafetyBackupName, DateTimeOffset RestoredAt);
