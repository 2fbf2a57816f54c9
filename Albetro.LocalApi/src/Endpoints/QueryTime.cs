/*
 * Converts an optional timestamp to UTC and passes null through unchanged.
 */
using Albetro.LocalApi.Services;

namespace Albetro.LocalApi.Endpoints;

static class QueryTime
{
    internal static DateTimeOffset? Utc(DateTimeOffset? value)
    {
        return value?.ToUniversalTime();
    }
}
