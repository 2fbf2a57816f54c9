/*
 * Immutable record for the license status the local API reports: plan, entitlement flags, terminal
 * counts, lifecycle timestamps, the last refresh outcome, remaining offline days and whether new
 * sales may start.
 */
using System;
using System.Collections.Generic;

namespace Albetro.LocalApi.Contracts;

/// <summary>
/// Record equality compares Entitlements with the dictionary object's own Equals, which is
/// reference equality for a standard Dictionary, so two responses with equal contents can compare
/// unequal.
/// </summary>
public sealed record LicenseStatusResponse(
    bool IsConfigured,
    string State,
    string? PlanCode,
    string? PlanName,
    IReadOnlyDictionary<string, bool> Entitlements,
    int? MaxTerminals,
    int? ActiveTerminalCount,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? RefreshAfter,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? GraceUntil,
    DateTimeOffset? LastVerifiedAt,
    DateTimeOffset? LastRefreshAttemptAt,
    string? LastRefreshError,
    int OfflineDaysRemaining,
    bool CanStartNewSales,
    string Message,
    DateTimeOffset TrustedUtc,
    bool ClockRollbackDetected);
