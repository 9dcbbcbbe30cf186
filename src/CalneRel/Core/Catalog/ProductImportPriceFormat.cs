using System.Globalization;

namespace CalneRel.Core.Catalog;

/// <summary>
/// Deterministic text formatting of price values for the import preview —
/// invariant culture throughout. Net keeps every significant decimal; gross
/// and raw file prices round to 4dp.
/// </summary>
public static class ProductImportPriceFormat
{
    /// <summary>
    /// Stored net-price text, invariant culture — a whole value renders bare
    /// ("1200", not "1200.00") and a fractional value keeps every significant
    /// decimal up to 12 places ("0.345", never "0.35").
    /// </summary>
    public static string Net(decimal net) =>
        net.ToString("0.############", CultureInfo.InvariantCulture);

    /// <summary>Gross display text, rounded to 4dp, invariant culture.</summary>
    public static string Gross(decimal gross) =>
        gross.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The raw per-file price (no VAT math), rounded to 4dp, invariant culture —
    /// display-only.
    /// </summary>
    public static string FileDisplay(decimal filePrice) =>
        filePrice.ToString("0.####", CultureInfo.InvariantCulture);
}
