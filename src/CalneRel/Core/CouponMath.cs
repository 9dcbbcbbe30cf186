/*
 * Converts money to integer cents, picks tax-rate codes, and splits the gross amounts of sale and
 * return lines into per-line and per-code cents. Allocate either keeps each line's own net and tax
 * or spreads a sale coupon over positive lines. NegateAllocation, ReturnShare and
 * ScalePaidAllocation derive return figures from a paid sale allocation. These paths share
 * AllocateProportionally for largest-remainder splitting, VatCentsOfGross for the tax part, and
 * BuildAllocation for grouping lines by code.
 */
namespace CalneRel.Core;

/// <summary>Coupon and refund arithmetic.</summary>
public static class CouponMath
{
    /// <summary>
    /// Rounds to whole cents with midpoints away from zero: 12.345 becomes 1234.5 and then 1235,
    /// and -0.005 becomes -1.
    /// </summary>
    public static long ToCents(decimal amount)
    {
        return (long)decimal.Round(amount * 100m, MidpointRounding.AwayFromZero);
    }

    // /api/fiscal/sale carries COUPON in hundredths of a cent (cents * 100).
    public static long CentsToItemUnits(long cents)
    {
        // checked makes a product beyond the long range throw OverflowException instead of
        // wrapping; 1234 cents become 123400.
        return checked(cents * 100L);
    }

    /// <summary>
    /// An explicit A, C, D or E code is returned as given; otherwise a 0, 8 or 18 percent rate maps
    /// to C, D or E, and any other rate gives an empty string.
    /// </summary>
    public static string TaxCode(string? explicitCode, decimal taxRate)
    {
        if (!string.IsNullOrWhiteSpace(explicitCode))
        {
            var normalized = explicitCode.Trim().ToUpperInvariant();
            if (normalized is "A" or "C" or "D" or "E")
            {
                return normalized;
            }
        }

        // Normalise to a percentage first. Catalogs may carry a fractional
        // rate (0.18) rather than a percent (18).
        var percent = taxRate < 1m
            ? decimal.Round(taxRate * 100m, 2)
            : decimal.Round(taxRate, 2);

        // Rounding to two decimals lets 0.1800001 still match 18, while a rate of exactly 1 stays
        // 1 percent and gets the empty code.
        return percent switch
        {
            0m => "C",
            8m => "D",
            18m => "E",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Normalises a persisted line to its positive gross amount, then negates it for a return.
    /// </summary>
    public static (decimal UnitPriceGross, decimal LineTotalGross) LineGross(
        decimal unitPriceGross,
        decimal lineTotalGross,
        decimal netLinePlusTax,
        decimal quantity)
    {
        // The sign of netLinePlusTax decides the sign of both stored carriers: with net plus tax
        // of -10, a stored total of 10 and a unit of 5 over quantity 2 give (-5, -10).
        var sign = netLinePlusTax < 0m ? -1m : 1m;
        // A zero stored total falls back to net plus tax, and a zero unit price falls back to
        // total divided by quantity, or to the total itself when quantity is zero.
        var total = lineTotalGross != 0m ? sign * Math.Abs(lineTotalGross) : netLinePlusTax;
        var unit = unitPriceGross != 0m
            ? sign * Math.Abs(unitPriceGross)
            : quantity != 0m ? total / quantity : total;
        return (unit, total);
    }

    /// <summary>
    /// Any line with a stored gross or discount carrier or negative net plus tax, or a negative
    /// discount, makes the result per-line final: each line keeps its own rounded net and tax and
    /// discountAmount is not applied. Otherwise the coupon is spread over the lines' gross cents.
    /// </summary>
    public static CouponAllocation Allocate(IReadOnlyList<CouponTaxLine> lines, decimal discountAmount)
    {
        // A null list is treated as empty, which yields an allocation with no lines and no groups.
        lines ??= Array.Empty<CouponTaxLine>();
        var valued = lines.Any(l => l.LineTotalGross != 0m || l.DiscountGross != 0m)
                     || lines.Any(l => l.Net + l.Tax < 0m);
        var perLineFinal = valued || discountAmount < 0m;
        var allocated = new List<CouponAllocatedLine>(lines.Count);

        if (perLineFinal)
        {
            for (var index = 0; index < lines.Count; index++)
            {
                var net = ToCents(lines[index].Net);
                var tax = ToCents(lines[index].Tax);
                allocated.Add(new CouponAllocatedLine(index, lines[index].Code, net + tax, net, tax, lines[index].StableKey));
            }
        }
        else
        {
            var gross = lines.Select(l => ToCents(l.Net + l.Tax)).ToArray();
            if (gross.Any(v => v < 0))
            {
                throw new InvalidOperationException("A sale coupon cannot allocate a discount across negative item totals.");
            }
            var itemTotal = gross.Sum();
            // The discount is clamped to 0..item total, so a coupon larger than the sale brings
            // every line to zero rather than below it.
            var target = Math.Clamp(ToCents(discountAmount), 0L, itemTotal);
            // Example: gross 333, 333 and 334 cents with a 0.01 discount leave 999 to spread; the
            // floors are 332, 332 and 333 with remainders 667, 667 and 666, so the two leftover
            // cents go to the first two lines, giving 333 each.
            var finalGross = AllocateProportionally(gross, itemTotal - target, lines);

            for (var index = 0; index < lines.Count; index++)
            {
                // Tax is re-derived from the final gross by code, and net is gross minus tax, so
                // the two always add back to the line gross; an empty or unknown code throws here.
                var vat = VatCentsOfGross(finalGross[index], lines[index].Code);
                allocated.Add(new CouponAllocatedLine(index, lines[index].Code, finalGross[index], finalGross[index] - vat, vat, lines[index].StableKey));
            }
        }

        return BuildAllocation(perLineFinal, allocated);
    }

    public static CouponAllocation NegateAllocation(CouponAllocation source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Flips the sign of every cent amount, always marks the result per-line final, and
        // regroups the negated lines by code.
        return BuildAllocation(
            true,
            source.Lines.Select(l => new CouponAllocatedLine(l.SourceIndex, l.Code, -l.Gross, -l.TotalForTax, -l.TotalTax, l.StableKey)).ToList());
    }

    /// <summary>
    /// Refunds the share of a paid sale line for returnQuantity units after alreadyReturned, giving
    /// zero amounts when quantities are not positive or nothing is left to return.
    /// </summary>
    public static CouponAllocatedLine ReturnShare(
        CouponAllocatedLine paidSaleLine,
        decimal soldQuantity,
        decimal alreadyReturned,
        decimal returnQuantity)
    {
        if (paidSaleLine.Gross < 0)
        {
            throw new InvalidOperationException("A return share requires a positive sale allocation.");
        }
        if (soldQuantity <= 0m || returnQuantity <= 0m || alreadyReturned >= soldQuantity)
        {
            return new CouponAllocatedLine(paidSaleLine.SourceIndex, paidSaleLine.Code, 0L, 0L, 0L, paidSaleLine.StableKey);
        }
        var soldBefore = Math.Clamp(alreadyReturned, 0m, soldQuantity);
        // The return quantity is capped at what remains: sold 3, already returned 1 and asked 5
        // give an effective return of 2.
        var effectiveReturn = Math.Min(returnQuantity, soldQuantity - soldBefore);
        // Gross goes to FiscalMath in currency units (cents / 100) and is rounded back to cents;
        // tax is then taken from that gross by code.
        var gross = ToCents(FiscalMath.ProportionalRefundGross(
            paidSaleLine.Gross / 100m,
            soldQuantity,
            soldBefore,
            effectiveReturn));
        var vat = VatCentsOfGross(gross, paidSaleLine.Code);
        return new CouponAllocatedLine(paidSaleLine.SourceIndex, paidSaleLine.Code, gross, gross - vat, vat, paidSaleLine.StableKey);
    }

    /// <summary>
    /// Scales a paid allocation to a new gross total, using each line's paid gross as its weight so
    /// the shares keep their proportions.
    /// </summary>
    public static CouponAllocation ScalePaidAllocation(CouponAllocation paidSale, long targetGrossCents)
    {
        ArgumentNullException.ThrowIfNull(paidSale);
        if (paidSale.Lines.Any(l => l.Gross < 0))
        {
            throw new InvalidOperationException("A paid allocation cannot contain negative sale lines.");
        }
        // The target is clamped to 0..paidSale.Total; AllocateProportionally still throws if that
        // exceeds the sum of the line grosses.
        var target = Math.Clamp(targetGrossCents, 0L, paidSale.Total);
        // The templates carry only code and StableKey, and StableKey is the only part
        // AllocateProportionally reads, to break remainder ties.
        var templates = paidSale.Lines
            .Select(l => new CouponTaxLine(l.Code, 0m, 0m, 0m, 0m, l.StableKey))
            .ToList();
        var gross = AllocateProportionally(paidSale.Lines.Select(l => l.Gross).ToList(), target, templates);
        var lines = paidSale.Lines.Select((l, index) =>
        {
            var vat = VatCentsOfGross(gross[index], l.Code);
            return new CouponAllocatedLine(l.SourceIndex, l.Code, gross[index], gross[index] - vat, vat, l.StableKey);
        }).ToList();
        return BuildAllocation(true, lines);
    }

    private static CouponAllocation BuildAllocation(bool perLineFinal, List<CouponAllocatedLine> allocated)
    {
        // GroupBy keeps codes in the order of their first line, and each group sums net
        // (TotalForTax) and tax cents across its lines.
        var groups = allocated.GroupBy(l => l.Code).Select(g => new CouponTaxGroup
        {
            Code = g.Key,
            TotalForTax = g.Sum(l => l.TotalForTax),
            TotalTax = g.Sum(l => l.TotalTax),
        }).ToList();
        return new CouponAllocation { PerLineFinal = perLineFinal, Lines = allocated, TaxGroups = groups };
    }

    public static List<CouponTaxGroup> TaxGroups(IReadOnlyList<CouponTaxLine> lines, decimal discountAmount)
    {
        return Allocate(lines, discountAmount).TaxGroups;
    }

    /// <summary>
    /// Largest-remainder split: each share is floor(weight * target / totalWeight), and the cents
    /// lost to flooring go one each to the lines with the largest remainders.
    /// </summary>
    private static long[] AllocateProportionally(
        IReadOnlyList<long> weights,
        long target,
        IReadOnlyList<CouponTaxLine> lines)
    {
        var allocations = new long[weights.Count];
        var totalWeight = weights.Sum();
        // A zero target or zero total weight gives all-zero shares without reading lines.
        if (target <= 0L || totalWeight <= 0L)
        {
            return allocations;
        }
        if (target > totalWeight)
        {
            throw new InvalidOperationException("Allocated coupon total cannot exceed its item total.");
        }

        var remainders = new decimal[weights.Count];
        var assigned = 0L;
        for (var index = 0; index < weights.Count; index++)
        {
            // Multiplying in decimal keeps large weight * target products from overflowing long.
            var exact = (decimal)weights[index] * target;
            allocations[index] = (long)decimal.Floor(exact / totalWeight);
            remainders[index] = exact % totalWeight;
            assigned += allocations[index];
        }

        // remaining is always below the line count, because each floored share loses less than one
        // cent.
        var remaining = target - assigned;
        foreach (var index in Enumerable.Range(0, weights.Count)
                     .OrderByDescending(i => remainders[i])
                     .ThenBy(i => lines[i].StableKey == 0L ? long.MaxValue : lines[i].StableKey)
                     .ThenBy(i => i)
                     .Take((int)remaining))
        {
            allocations[index]++;
        }

        return allocations;
    }

    /// <summary>
    /// Tax component of a final integer gross, in integer cents.
    /// </summary>
    private static long VatCentsOfGross(long grossCents, string code)
    {
        // A and C carry no tax, D 8 percent and E 18 percent; any other code, including the empty
        // string from TaxCode, throws.
        var rate = code switch
        {
            "A" or "C" => 0m,
            "D" => 0.08m,
            "E" => 0.18m,
            _ => throw new InvalidOperationException($"Unsupported ATK tax-rate code '{code}'.")
        };
        return ToCents(FiscalMath.VatOfGross(grossCents / 100m, rate));
    }

    /// <summary>
    /// Reprint carriers: a zero amount is omitted, any other amount is kept as its absolute value.
    /// </summary>
    public static (decimal? UnitPriceGross, decimal? DiscountGross, decimal? LineTotalGross) ReprintCarriers(
        decimal unitPriceGross,
        decimal discountGross,
        decimal lineTotalGross)
    {
        // A negative stored amount is shown by its magnitude, so -4.50 becomes 4.50, while 0
        // becomes null.
        return (
            unitPriceGross == 0m ? null : Math.Abs(unitPriceGross),
            discountGross == 0m ? null : Math.Abs(discountGross),
            lineTotalGross == 0m ? null : Math.Abs(lineTotalGross)
        );
    }
}
