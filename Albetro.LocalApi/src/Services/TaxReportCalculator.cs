/*
 * Turns checks and their payments, in kuruş, into a tax report. Each check's positive lines are
 * grouped by VAT and accommodation rate pair and scaled down to the check's grand total. Each
 * payment or refund is then spread over those groups in proportion, capped so a check never counts
 * beyond that total. The summed gross per rate pair is split into base, VAT and accommodation tax,
 * then totalled overall and per rate. Allocate is the shared splitter behind every proportional
 * step.
 */
namespace Albetro.LocalApi.Services;

public static class TaxReportCalculator
{
    public static TaxReportBreakdown Calculate(
        IReadOnlyList<TaxReportCheckInput> checks,
        IReadOnlyList<TaxReportPaymentInput> payments)
    {
        var grossByTaxKey = new Dictionary<TaxKey, long>();
        // Running net per check starts at zero, and ToDictionary throws if two checks share a
        // CheckId.
        var netPaidByCheck = checks.ToDictionary(x => x.CheckId, _ => 0L);
        var checkGrossByTaxKey = checks.ToDictionary(
            x => x.CheckId,
            BuildCheckGrossByTaxKey);

        foreach (var payment in payments)
        {
            if (payment.SignedAmountKurus == 0)
                continue;

            // Payments for unknown checks, or for checks with no taxable groups, add nothing to
            // the report.
            if (!checkGrossByTaxKey.TryGetValue(payment.CheckId, out var checkGross) || checkGross.Count == 0)
                continue;

            var checkTotal = checkGross.Values.Sum();
            // Refunds are spread like payments and then negated. Capping the check's running net
            // at its allocated total means overpayment is never reported as taxed revenue.
            var previousNet = netPaidByCheck[payment.CheckId];
            var currentNet = previousNet + payment.SignedAmountKurus;
            netPaidByCheck[payment.CheckId] = currentNet;
            // Example with checkTotal 100: net 80 plus a payment of 50 gives 130, so 100 minus 80
            // applies 20. A later refund of 50 takes net from 130 to 80, applying 80 minus 100,
            // which is -20.
            var appliedDelta = Math.Clamp(currentNet, -checkTotal, checkTotal)
                - Math.Clamp(previousNet, -checkTotal, checkTotal);
            var allocated = Allocate(Math.Abs(appliedDelta), checkGross.Select(x => (x.Key, x.Value)).ToArray());
            // The split uses the magnitude and the sign goes back on afterwards, so a refund is
            // split exactly like a payment of the same size.
            AddSignedGross(grossByTaxKey, allocated, Math.Sign(appliedDelta));
        }

        var taxTotals = new Dictionary<int, (long BaseKurus, long VatKurus)>();
        var accommodationTotals = new Dictionary<int, (long BaseKurus, long TaxKurus)>();
        long baseKurus = 0;
        long vatKurus = 0;
        long accommodationKurus = 0;
        long grossKurus = 0;

        foreach (var (key, value) in grossByTaxKey)
        {
            // A rate pair whose payments and refunds cancel out gets no row at all.
            if (value == 0)
                continue;

            // Splitting the magnitude and then reapplying the sign keeps refund rounding symmetric
            // with payment rounding.
            var sign = Math.Sign(value);
            var parts = SplitGross(
                Math.Abs(value),
                key.VatRateBasisPoints,
                key.AccommodationTaxRateBasisPoints);
            var signedBase = parts.BaseKurus * sign;
            var signedVat = parts.VatKurus * sign;
            var signedAccommodation = parts.AccommodationTaxKurus * sign;

            baseKurus += signedBase;
            vatKurus += signedVat;
            accommodationKurus += signedAccommodation;
            // This adds the signed gross, which equals base plus VAT plus accommodation because
            // the split always sums to its input.
            grossKurus += value;

            var row = taxTotals.GetValueOrDefault(key.VatRateBasisPoints);
            taxTotals[key.VatRateBasisPoints] = (row.BaseKurus + signedBase, row.VatKurus + signedVat);

            // The base also goes into the accommodation table, so one base amount can appear in
            // both tables.
            if (key.AccommodationTaxRateBasisPoints > 0)
            {
                var accommodationRow = accommodationTotals.GetValueOrDefault(key.AccommodationTaxRateBasisPoints);
                accommodationTotals[key.AccommodationTaxRateBasisPoints] = (
                    accommodationRow.BaseKurus + signedBase,
                    accommodationRow.TaxKurus + signedAccommodation);
            }
        }

        return new TaxReportBreakdown(
            baseKurus,
            vatKurus,
            accommodationKurus,
            grossKurus,
            taxTotals.OrderBy(x => x.Key)
                .Select(x => new TaxRateBreakdown(x.Key, x.Value.BaseKurus, x.Value.VatKurus))
                .ToArray(),
            accommodationTotals.OrderBy(x => x.Key)
                .Select(x => new TaxRateBreakdown(x.Key, x.Value.BaseKurus, x.Value.TaxKurus))
                .ToArray());
    }

    private static IReadOnlyDictionary<TaxKey, long> BuildCheckGrossByTaxKey(TaxReportCheckInput check)
    {
        var taxRows = check.Lines
            .Where(x => x.GrossKurus > 0)
            .GroupBy(x => new TaxKey(
                x.VatRateBasisPoints,
                x.AccommodationTaxRateBasisPoints))
            .ToDictionary(x => x.Key, x => x.Sum(line => line.GrossKurus));

        // An empty result makes the payment loop skip this check.
        if (taxRows.Count == 0 || check.GrandTotalKurus <= 0)
            return new Dictionary<TaxKey, long>();

        var taxableTotalKurus = taxRows.Values.Sum();
        // Example: lines of 120 and 80 at different rates with a grand total of 150 split 3:2 into
        // 90 and 60. If the grand total is larger than the lines, only the 200 of line gross is
        // allocated.
        var allocationTotal = Math.Min(check.GrandTotalKurus, taxableTotalKurus);
        return Allocate(allocationTotal, taxRows.Select(x => (x.Key, x.Value)).ToArray());
    }

    private static void AddSignedGross(
        IDictionary<TaxKey, long> target,
        IReadOnlyDictionary<TaxKey, long> source,
        int sign)
    {
        foreach (var (key, value) in source)
        {
            target.TryGetValue(key, out var current);
            target[key] = current + value * sign;
        }
    }

    private static TaxParts SplitGross(
        long grossKurus,
        int vatRateBasisPoints,
        int accommodationTaxRateBasisPoints)
    {
        // The weights are 10000 for the base and the rate in basis points for each tax. Example:
        // gross 1180 at 1800 VAT and 0 accommodation gives 1000 base and 180 VAT. The zero weight
        // is filtered out, so its default is 0.
        var parts = Allocate(
            grossKurus,
            new[]
            {
                ("base", 10000L),
                ("vat", (long)vatRateBasisPoints),
                ("accommodation", (long)accommodationTaxRateBasisPoints),
            });

        return new TaxParts(
            parts.GetValueOrDefault("base"),
            parts.GetValueOrDefault("vat"),
            parts.GetValueOrDefault("accommodation"));
    }

    private static IReadOnlyDictionary<TKey, long> Allocate<TKey>(
        long total,
        IReadOnlyList<(TKey Key, long Weight)> weightedKeys)
        where TKey : notnull
    {
        // Keys with zero or negative weight are left out of the result entirely.
        var keys = weightedKeys.Where(x => x.Weight > 0).ToArray();
        if (total <= 0 || keys.Length == 0)
            return keys.ToDictionary(x => x.Key, _ => 0L);

        var totalWeight = keys.Sum(x => x.Weight);
        var result = new Dictionary<TKey, long>();
        var fractional = new List<(TKey Key, decimal Fraction, int Index)>();
        long allocated = 0;

        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            // The product is computed in decimal rather than long, so the fractional remainder
            // stays exact.
            var raw = total * (decimal)key.Weight / totalWeight;
            var floor = (long)decimal.Floor(raw);
            result[key.Key] = floor;
            allocated += floor;
            fractional.Add((key.Key, raw - floor, i));
        }

        // Each fraction is below one, so the remainder is smaller than the key count. Example: 10
        // over three equal weights floors to 3, 3 and 3, and the remaining 1 goes to index 0 on
        // the tie.
        var remainder = total - allocated;
        foreach (var part in fractional
                     .OrderByDescending(x => x.Fraction)
                     .ThenBy(x => x.Index)
                     .Take((int)remainder))
        {
            result[part.Key]++;
        }

        return result;
    }

    /// <summary>
    /// The rate pair is compared by value, so lines with the same two rates merge into one
    /// dictionary entry.
    /// </summary>
    private readonly record struct TaxKey(
        int VatRateBasisPoints,
        int AccommodationTaxRateBasisPoints);

    private readonly record struct TaxParts(
        long BaseKurus,
        long VatKurus,
        long AccommodationTaxKurus);
}
