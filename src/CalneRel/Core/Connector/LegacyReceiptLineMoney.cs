namespace CalneRel.Core.Connector;

/// <summary>
/// Totals for a legacy receipt line, settled from its gross amounts.
/// </summary>
public readonly record struct LegacyReceiptLineMoney(
    decimal GrossUnit,
    decimal GrossLine,
    decimal NetUnit,
    decimal NetLine,
    decimal Tax,
    decimal TaxRateFraction,
    string TaxCode);

/// <summary>Pure money math for sale and return command lines.</summary>
public static class LegacyReceiptLineMath
{
    /// <summary>
    /// Gross-first legacy line settlement. With VAT-inclusive gross, NetLine is always
    /// gross minus the VAT computed from it.
    ///
    /// Legacy tax codes: A,C=0%, D=8%, E=18%.
    /// </summary>
    public static LegacyReceiptLineMoney FromGross(
        decimal grossUnit,
        decimal grossLine,
        string taxCode)
    {
        // Null is treated as an empty code, which falls to the default arm and throws, so a
        // missing code never settles at a zero rate.
        string normalizedTaxCode = (taxCode ?? "").Trim().ToUpperInvariant();
        decimal taxRateFraction = normalizedTaxCode switch
        {
            "A" or "C" => 0m,
            "D" => 0.08m,
            "E" => 0.18m,
            _ => throw new ArgumentOutOfRangeException(
                nameof(taxCode),
                taxCode,
                "Legacy receipt tax code must be A, C, D, or E.")
        };
        // Only the line gross is rounded to cents; the tax is derived from that rounded figure so
        // that net plus tax always equals the stored line gross.
        decimal lineGross = FiscalMath.RoundCents(grossLine);
        decimal tax = FiscalMath.VatOfGross(lineGross, taxRateFraction);
        // Net is taken as the remainder rather than computed separately, so any rounding lands in
        // net and never in the tax.
        decimal net = lineGross - tax;
        return new LegacyReceiptLineMoney(
            grossUnit, lineGross,
            FiscalMath.GrossToNetUnitPrice(grossUnit, taxRateFraction),
            net, tax, taxRateFraction, normalizedTaxCode);
    }
}
