using System.Collections.Concurrent;
using Albetro.LocalApi.Contracts;

namespace Albetro.LocalApi.Services;

/// <summary>
/// The last basket each business sent to its customer-facing display. Kept in memory only: the
/// display runs on the server PC and shows the idle screen again after a restart.
/// </summary>
public sealed class CustomerDisplayStateStore
{
    private readonly ConcurrentDictionary<Guid, CustomerDisplayState> _states = new();

    /// <summary>Null until the business has sent a state.</summary>
    public CustomerDisplayState? Get(Guid businessId) => _states.GetValueOrDefault(businessId);

    /// <summary>The newest state replaces the previous one of its business.</summary>
    public void Set(CustomerDisplayState state) => _states[state.BusinessId] = state;
}
