namespace CalneRel.Core;

/// <summary>
/// Result of allocating a coupon's amounts to its lines and tax rates.
/// </summary>
public sealed class CouponAllocation
{
    /// <summary>Allocated lines.</summary>
    public System.Collections.Generic.List<CouponAllocatedLine> Lines { get; init; } = new();

    /// <summary>Tax slices per rate code.</summary>
    public System.Collections.Generic.List<CouponTaxGroup> TaxGroups { get; init; } = new();

    /// <summary>Whether the allocation was made per line.</summary>
    public bool PerLineFinal { get; init; }

    /// <summary>
    /// Totals are recomputed from Lines on every read, and an empty list gives 0.
    /// </summary>
    public long Total => Lines.Sum(l => l.Gross);
    public long TotalForTax => Lines.Sum(l => l.TotalForTax);
    public long TotalTax => Lines.Sum(l => l.TotalTax);
}
