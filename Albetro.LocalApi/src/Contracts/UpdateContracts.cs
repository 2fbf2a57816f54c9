/*
 * Update-preference records; the change record carries each new value beside its previous one.
 */
namespace Albetro.LocalApi.Contracts;

public sealed record UpdatePreferencesRequest(bool AutomaticChecksEnabled, string Channel);

public sealed record TerminalUpdatePreferencesChangedRequest(
    bool AutomaticChecksEnabled,
    string Channel,
    bool PreviousAutomaticChecksEnabled,
    string PreviousChannel);
