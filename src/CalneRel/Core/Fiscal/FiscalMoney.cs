namespace CalneRel.Core.Fiscal;

/// <summary>
/// The scale a monetary value has been rounded to before it was printed, signed or stored as the
/// coupon's fiscal identity.
///
/// Amounts are handled in <b>cents</b> and quantities at four decimals, so two values that agree
/// at that scale are the same coupon to ATK.
/// </summary>
/// <remarks>
/// <para>
/// Rounding uses <see cref="MidpointRounding.AwayFromZero"/> rather than banker's rounding, so
/// 0.125 advances to 0.13.
/// </para>
/// <para>
/// <b>Sub-cent unit prices remain legal</b> and are not rounded here.
/// </para>
/// </remarks>
public static class FiscalMoney
{
    /// <summary>Rounds an amount to the cent, the scale it is signed, sent and printed at.</summary>
    public static decimal Cents(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Rounds a quantity to four decimals.
    /// </summary>
    public static decimal Units(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>True when two cent amounts are the same coupon to ATK.</summary>
    public static bool SameCents(decimal a, decimal b) => Cents(a) == Cents(b);

    /// <summary>True when two quantities are the same coupon to ATK.</summary>
    public static bool SameUnits(decimal a, decimal b) => Units(a) == Units(b);

    /// <summary>
    /// Whether a value survives a <c>double</c> round-trip unchanged, as it does when persisted in
    /// a <c>double</c> column.
    /// </summary>
    public static bool SurvivesStorageRoundTrip(decimal value)
    {
        // The decimal-to-double cast does not overflow; the cast back throws when the double lies
        // outside decimal's range.
        try
        {
            // Explicit conversions, decimal → double → decimal.
            return (decimal)(double)value == value;
        }
        catch (OverflowException)
        {
            // An amount too large for double is not representable in storage at all.
            return false;
        }
    }

    /// <summary>
    /// The nearest value this build can actually keep.
    ///
    /// Returns <paramref name="value"/> unchanged when it already survives the round trip, and
    /// otherwise the value rounded to the most decimals (12 down to 0) at which it does survive.
    /// When no rounding survives, the value is returned unchanged.
    /// </summary>
    public static decimal StorageStable(decimal value)
    {
        // A value that already survives is returned with its scale untouched, trailing zeros
        // included.
        if (SurvivesStorageRoundTrip(value))
        {
            return value;
        }

        // Searched by predicate rather than by a fixed mapping formula, so the result is a value
        // already proved to survive the round trip.

        for (var digits = 12; digits >= 0; digits--)
        {
            // Rounding goes from 12 decimals down, so the result is the finest one that survives;
            // 0 digits is the last attempt before giving up.
            var candidate = Math.Round(value, digits, MidpointRounding.AwayFromZero);
            if (SurvivesStorageRoundTrip(candidate))
            {
                return candidate;
            }
        }

        // Reached only when no rounding survives; the caller gets the original value and no
        // signal.
        return value;
    }

    /// <summary>
    /// The tax/total pair, rounded to the cent, and the taxable amount as their difference.
    /// </summary>
    public static (decimal Total, decimal Tax, decimal Taxable) CanonicalHeader(decimal total, decimal tax)
    {
        // Both parts are rounded before they are subtracted, so total = tax + taxable holds
        // exactly; 10.005 and 1.666 give 10.01, 1.67 and 8.34.
        var roundedTotal = Cents(total);
        var roundedTax = Cents(tax);
        return (roundedTotal, roundedTax, roundedTotal - roundedTax);
    }
}
