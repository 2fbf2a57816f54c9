using Microsoft.AspNetCore.Http;
using Albetro.LocalApi.Domain;

namespace Albetro.LocalApi.Endpoints;

internal static class NameUniqueness
{
    /// <summary>
    /// Collision form for names: trimmed and case-blind, with the Turkish dotted and dotless
    /// capital I folded to their Turkish lower-case letters before invariant lower-casing.
    /// </summary>
    internal static string Key(string value)
    {
        // Folding before ToLowerInvariant matters: invariant lowering maps 'I' to 'i' and 'İ' to
        // "i̇", so "IŞIK" and "ışık" would otherwise differ.
        return value.Trim().Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();
    }

    /// <summary>
    /// The 409 answer when a name already belongs to another record: an active holder names the clash,
    /// an archived one says reactivate it instead of letting the client stare at a bare 409.
    /// </summary>
    internal static IResult? Taken(string noun, IReadOnlyCollection<bool> holdersActive)
    {
        // Null means no holder, so the caller may proceed; any active holder takes precedence over
        // archived ones.
        return holdersActive.Count == 0
            ? null
            : Results.Conflict(new
            {
                Message = holdersActive.Contains(true)
                    ? $"Bu adla bir {noun} zaten var."
                    : $"Bu adı pasif bir {noun} kullanıyor; onu etkinleştirin.",
            });
    }

}
