namespace Albetro.LocalApi.Services;

/// <summary>
/// Per-employee void/comp totals. Void/comp events carry a user id since
/// v0.4.34 and `action-audit` answers who made them all over the period;
/// this closes the scheme on the other half of the claim — "did this
/// person own this adjustment too". Computed AFTER the item-scope and
/// kind filters, same as the countsum/actionsum.
///
/// Comps are per item quantity (`restored` holds quantities by design —
/// it is what the FIFO lot restore runs on), so a comp is attributed by
/// FIFO location and remainder: a comparison is placed against the most
/// recent comps of the item that still have uncompensated quantity.
/// Walking with the SAME "most recent first" rule the balance query uses
/// means a comparison always offsets exactly one comp of the same item —
/// with no comps it is ignored (the server counts the balance like the
/// client), with two comps of a one-unit comparison it cancels the newer
/// comp and leaves the older comped. Attribution is exact for
/// single-unit comps; for multi-unit comps the value is an estimate,
/// last added first.
///
/// Item-bearing void lines are attributed by their base price. Entries
/// without an item or a positive quantity are skipped.
/// </summary>
internal static class StaffAdjustmentTotals
{
    internal sealed record ItemBasis(
        long UnitPriceKurus,
        bool CountsForComps);

    internal sealed record Totals(
        int VoidCount,
        long VoidedKurus,
        int CompCount,
        long CompedKurus);

    /// <summary>
    /// Returns one Totals per actor; entries with no actor are pooled under Guid.Empty. A user
    /// appears only if they have at least one void or at least one comp still open at the end.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, Totals> Compute(
        IEnumerable<CheckAdjustmentLog.Entry> entries,
        IReadOnlyDictionary<Guid, ItemBasis> items)
    {
        var voids = new Dictionary<Guid, (int Count, decimal Kurus)>();

        // Open comps per item, oldest first; a negative comparison pops the
        // newest ones still carrying uncompensated quantity.
        var compsByItem = new Dictionary<Guid, List<(Guid User, decimal Qty)>>();

        // Replay is in time order, so a withdrawal can only cancel comps recorded before it.
        foreach (var e in entries.OrderBy(x => x.At))
        {
            // Lines with no item, an item missing from the basis map, no quantity, or a quantity
            // of zero or less add nothing and cancel nothing.
            if (e.ItemId is not { } itemId
                || !items.TryGetValue(itemId, out var item)
                || e.Quantity is not { } qty
                || qty <= 0)
            {
                continue;
            }

            var user = e.ActorUserId ?? Guid.Empty;

            switch (e.Kind)
            {
                case "Void":
                    // The tuple starts at (0, 0) for a new user. Void value is price times
                    // quantity, e.g. 1500 kurus × 2 = 3000.
                    voids[user] = voids.GetValueOrDefault(user) with
                    {
                        Count = voids.GetValueOrDefault(user).Count + 1,
                        Kurus = voids.GetValueOrDefault(user).Kurus + item.UnitPriceKurus * qty,
                    };
                    break;

                // Comps of items not counted for comps fall through the switch and are ignored, as
                // are any other kinds.
                case "Comp" when item.CountsForComps:
                    if (!compsByItem.TryGetValue(itemId, out var comps))
                    {
                        comps = new List<(Guid, decimal)>();
                        compsByItem[itemId] = comps;
                    }

                    comps.Add((user, qty));
                    break;

                // A misplaced count taken back offsets the most recent comps
                // that still carry uncompensated quantity — a comparison left
                // over after every comp has been taken back offsets nothing.
                case "Uncomp" when item.CountsForComps
                                   && compsByItem.TryGetValue(itemId, out var open):
                    var remaining = qty;
                    // Walks from the newest comp back. Comps of 2 then 1, withdrawn by 2, leave
                    // the first comp at 1 and remove the newer one.
                    for (var i = open.Count - 1; i >= 0 && remaining > 0; i--)
                    {
                        var drop = Math.Min(remaining, open[i].Qty);
                        open[i] = open[i] with { Qty = open[i].Qty - drop };
                        remaining -= drop;
                    }

                    // Removing fully used entries keeps only comps with uncompensated quantity, so
                    // later withdrawals and the final count skip them.
                    open.RemoveAll(c => c.Qty <= 0);
                    break;
            }
        }

        // Each remaining comp counts once and is valued on its leftover quantity only.
        var comped = compsByItem
            .SelectMany(pair => pair.Value.Select(comp =>
                (comp.User, Kurus: items[pair.Key].UnitPriceKurus * comp.Qty)))
            .GroupBy(x => x.User)
            .ToDictionary(
                group => group.Key,
                group => (Count: group.Count(), Kurus: group.Sum(x => x.Kurus)));

        return voids.Keys
            .Union(comped.Keys)
            .ToDictionary(
                user => user,
                user =>
                {
                    var v = voids.GetValueOrDefault(user);
                    var c = comped.GetValueOrDefault(user);
                    // Totals are kept as decimals until here, so fractional quantities round once
                    // per user, with halves rounding away from zero.
                    return new Totals(v.Count, Round(v.Kurus), c.Count, Round(c.Kurus));
                });
    }

    private static long Round(decimal value) =>
        (long)decimal.Round(value, 0, MidpointRounding.AwayFromZero);
}
