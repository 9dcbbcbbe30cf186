namespace CalneRel.Core;

/// <summary>Net/tax/total for one tax rate.</summary>
public readonly record struct CouponTaxLine(
    string Code,
    decimal Net,
    decimal Tax,
    decimal LineTotalGross,
    decimal DiscountGross = 0m,
    long StableKey = 0);

/// <summary>Per-line source allocation and the resulting tax slice.</summary>
public readonly record struct CouponAllocatedLine(
    int SourceIndex,
    string Code,
    long Gross,
    long TotalForTax,
    long TotalTax,
    long StableKey = 0);

/// <summary>Aggregate tax slice by tax rate.</summary>
public sealed class CouponTaxGroup
{
    /// <summary>
    /// These are totals for one rate code and carry the same whole-number units as
    /// CouponAllocatedLine.
    /// </summary>
    public string Code { get; set; } = "";
    public long TotalForTax { get; set; }
    public long TotalTax { get; set; }
}
