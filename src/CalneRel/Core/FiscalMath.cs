using System.Text;

namespace CalneRel.Core;

/// <summary>
/// Pure calculations for prices, taxes, coupon identities and refunds.
/// Rounding is midpoint away from zero.
/// </summary>
public static class FiscalMath
{
    /// <summary>Maximum length of the NUIKF QR field.</summary>
    public const int NuikfMaxLength = 16;

    /// <summary>Rounds to two decimals, midpoint away from zero.</summary>
    public static decimal RoundCents(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// From a gross price including tax derives the net price without tax:
    /// Gross / (1 + taxRate), rounded to 12 decimals. A non-positive price or rate
    /// only normalizes the price.
    /// </summary>
    public static decimal GrossToNetUnitPrice(decimal grossPrice, decimal taxRate)
    {
        if (grossPrice <= 0 || taxRate <= 0)
        {
            // A zero or negative rate has no tax to strip, so only the 4-decimal rounding is
            // applied.
            return NormalizeUnitPrice(grossPrice);
        }
        // Twelve decimals are kept so that multiplying back by (1 + rate) lands close to the
        // original gross.
        return Math.Round(grossPrice / (1.0m + taxRate), 12, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// From a net price without tax derives the gross price
    /// (net * (1 + taxRate)), rounded to 4 decimals.
    /// </summary>
    public static decimal NetToGrossUnitPrice(decimal netPrice, decimal taxRate) =>
        NormalizeUnitPrice(netPrice * (1.0m + taxRate));

    /// <summary>
    /// Display rounding for unit prices: 4 decimals, midpoint away from zero.
    /// </summary>
    public static decimal NormalizeUnitPrice(decimal value) =>
        Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// For a gross line amount and a tax rate, determines the net amount without tax
    /// (Gross = Net * (1 + taxRate)).
    /// </summary>
    public static decimal NetOfGross(decimal gross, decimal taxRate) =>
        taxRate == 0 ? gross : RoundCents(gross / (1m + taxRate));

    /// <summary>Tax amount of a gross line = Gross - Net.</summary>
    public static decimal VatOfGross(decimal gross, decimal taxRate) =>
        gross - NetOfGross(gross, taxRate);

    /// <summary>
    /// An integer in base 36 with uppercase letters.
    /// Negative/zero -> "0".
    /// </summary>
    public static string ToBase36(long value)
    {
        if (value <= 0)
        {
            return "0";
        }
        // The value is positive here, so the cast to ulong keeps it unchanged.
        return ToBase36Unsigned((ulong)value);
    }

    /// <summary>
    /// Number in base 36 for an unsigned value (up to uint64), digits 0-9 then A-Z.
    /// </summary>
    public static string ToBase36Unsigned(ulong value)
    {
        if (value == 0)
        {
            return "0";
        }
        var alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var sb = new StringBuilder();
        while (value > 0)
        {
            // Digits come out least significant first, so each one is inserted at the front.
            // Example: 71 gives "1" then "Z", read as "1Z".
            sb.Insert(0, alphabet[(int)(value % 36)]);
            value /= 36;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Global coupon ID in the ATK [unit][POS 3][number 9] format, composed from the
    /// business unit, the POS and the local number (kept to its last 9 digits).
    /// Throws when the parts do not fit the format or the result exceeds Int64.
    /// </summary>
    public static long BuildGlobalCouponId(long branchId, long posId, long localId)
    {
        if (localId < 0)
        {
            localId = 0;
        }

        var number = Fiscal.CouponIdentityNumber.Compose(
            (ulong)Math.Max(0, branchId), (ulong)Math.Max(0, posId), (ulong)(localId % 1000000000L));

        if (number is null
            || !Fiscal.CouponIdentityNumber.TryParse(number, out var u))
        {
            throw new OverflowException(
                $"A CouponId cannot be composed from unit '{branchId}' and POS '{posId}': they do " +
                "not fit ATK's [unit][POS 3][number 9] format.");
        }

        // The composed number can go up to the full uint64 range, so it is checked before the cast
        // to long.
        if (!Fiscal.CouponIdentityNumber.FitsInt64(u))
        {
            throw new OverflowException(
                $"The CouponId for unit '{branchId}' / POS '{posId}' is {number}, which exceeds " +
                "Int64. Use CouponIdentityNumber.Compose, which covers the full ATK uint64 domain.");
        }

        return (long)u;
    }

    /// <summary>
    /// Builds the NUIKF from the fiscalization number, business unit, timestamp and
    /// an integer seed written in base 36.
    /// </summary>
    public static string BuildNuikf(string fiscalizationNumber, string businessUnitCode, string timestamp, long idSeed)
    {
        return BuildNuikf(fiscalizationNumber, businessUnitCode, timestamp, ToBase36(idSeed));
    }

    /// <summary>Unsigned overload of the NUIKF identity.</summary>
    public static string BuildNuikfUnsigned(string fiscalizationNumber, string businessUnitCode, string timestamp, ulong idSeed)
    {
        return BuildNuikf(fiscalizationNumber, businessUnitCode, timestamp, ToBase36Unsigned(idSeed));
    }

    /// <summary>
    /// The identity part is kept whole at the end; the prefix (fiscalization number,
    /// business unit and timestamp) keeps only its last characters that still fit.
    /// </summary>
    private static string BuildNuikf(string fiscalizationNumber, string businessUnitCode, string timestamp, string idPart)
    {
        var id = NormalizeNuikfPart(idPart);
        // The identity is never truncated, because a cut identity could match another coupon's.
        if (id.Length > NuikfMaxLength)
        {
            throw new OverflowException(
                $"The coupon identity needs {id.Length} characters in base 36, which cannot " +
                $"occupy ATK's {NuikfMaxLength}-character NUIKF without being altered.");
        }

        // The three parts are joined before normalizing, so only letters and digits count toward
        // the 16 characters.
        var prefix = NormalizeNuikfPart(fiscalizationNumber + businessUnitCode + timestamp);
        var room = NuikfMaxLength - id.Length;
        if (prefix.Length > room)
        {
            // The identity stays whole and the prefix loses its leading characters. Example: a
            // 4-character identity leaves 12 characters, the last 12 of the prefix.
            prefix = prefix.Substring(prefix.Length - room);
        }
        return prefix + id;
    }

    /// <summary>
    /// Discount (proportional) ratio = coupon total / pre-discount total, at most 1.
    /// When there is no pre-discount total, the ratio is 1.
    /// </summary>
    public static decimal DiscountRatio(decimal preDiscountGross, decimal paidTotal)
    {
        if (preDiscountGross <= 0)
        {
            return 1m;
        }
        // The ratio is capped at 1, so a coupon paid above its pre-discount total never inflates a
        // refund. Example: 80 paid on 100 gives 0.8.
        return Math.Min(1m, paidTotal / preDiscountGross);
    }

    /// <summary>
    /// Amounts of a returned product line scaled by the coupon discount ratio:
    /// Round(unit net * quantity * ratio, 2) and Round(tax per unit * quantity * ratio, 2).
    /// </summary>
    /// <param name="unitNet">Net unit price of the product.</param>
    /// <param name="qty">Quantity being returned.</param>
    /// <param name="taxPerUnit">Tax per unit of the product.</param>
    /// <param name="ratio">Coupon discount ratio - <see cref="DiscountRatio"/>.</param>
    public static (decimal LineNet, decimal LineTax) ScaleReturnLine(decimal unitNet, decimal qty, decimal taxPerUnit, decimal ratio)
    {
        // Net and tax are rounded separately, so their sum can miss the target gross by a cent.
        var net = RoundCents(unitNet * qty * ratio);
        var tax = RoundCents(taxPerUnit * qty * ratio);
        return (net, tax);
    }

    /// <summary>
    /// Target gross amount of a return that is pro-rata with the coupon discount:
    /// selected pre-discount gross * ratio, rounded to cents.
    /// </summary>
    public static decimal TargetRefundGross(decimal selectedPreDiscountGross, decimal ratio) =>
        RoundCents(selectedPreDiscountGross * ratio);

    /// <summary>
    /// Difference between the target gross amount and the sum of the rounded lines.
    /// </summary>
    public static decimal RefundCentCorrection(decimal targetGross, decimal currentGross) =>
        targetGross - currentGross;

    /// <summary>
    /// The share of a PARTIAL refund:
    /// amount * (returned before + returned now) / quantity - amount * returned before / quantity,
    /// each rounded to cents.
    /// </summary>
    public static decimal ProportionalRefundGross(decimal lineTotalGross, decimal quantity, decimal alreadyReturned, decimal returnQty)
    {
        if (quantity <= 0)
        {
            // A zero or negative quantity gives no per-unit share, so the whole line amount is
            // refunded.
            return RoundCents(lineTotalGross);
        }

        // Each share is the rounded cumulative total minus the rounded earlier total, so
        // successive partial refunds add up to the rounded line total. Example: 10.00 over 3 units
        // returned one at a time gives 3.33, 3.34, 3.33.
        var cumulative = RoundCents(lineTotalGross / quantity * (alreadyReturned + returnQty));
        var previous = RoundCents(lineTotalGross / quantity * alreadyReturned);
        return cumulative - previous;
    }

    internal static string NormalizeNuikfPart(string s) =>
        new string((s ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
