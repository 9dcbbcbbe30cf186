/*
 * Turns a gross unit price into a whole count of ten-thousandths and records how many decimals it
 * should print with. Capture rejects prices needing more than four decimals; otherwise it scales
 * and rounds. DisplayScaleOf derives the print scale from that integer's trailing zeros, and
 * CaptureAbsent reports a line with no price.
 */
using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

public static class UnitPriceCapture
{
    public const int MaxScale = 4;

    public const int MinScale = 2;

    private const int E4Factor = 10_000;

    public static UnitPriceCaptureResult Capture(decimal grossUnitPrice)
    {
        var sourceScale = ScaleOf(grossUnitPrice);
        // A scale above four fails only when digits past the fourth decimal are non-zero: 1.23450
        // passes because truncation leaves it equal, while 1.23451 fails.
        if (sourceScale > MaxScale && Math.Round(grossUnitPrice, MaxScale, MidpointRounding.ToZero) != grossUnitPrice)
        {
            return new UnitPriceCaptureResult(
                0L,
                0,
                $"Gross unit price {grossUnitPrice.ToString(CultureInfo.InvariantCulture)} has a scale of {sourceScale}; the fiscal maximum is {MaxScale} decimals.");
        }

        // With at most four real decimals the product is whole, so 1.2345 becomes 12345; ToInt64
        // throws beyond the long range.
        var e4 = decimal.ToInt64(Math.Round(grossUnitPrice * E4Factor, 0, MidpointRounding.AwayFromZero));
        return new UnitPriceCaptureResult(e4, DisplayScaleOf(e4), null);
    }

    public static int DisplayScaleOf(long e4)
    {
        // Trailing zeros decide the scale, never below two: 12345 gives 4, 12340 gives 3, and
        // 12300, 10000 and 0 give 2.
        var magnitude = Math.Abs(e4);
        if (magnitude % 10 != 0)
        {
            return 4;
        }

        return (magnitude / 10) % 10 != 0 ? 3 : 2;
    }

    public static UnitPriceCaptureResult CaptureAbsent() => new(
        0L,
        0,
        "This line carries no gross unit price, so its printed precision cannot be reproduced.");

    /// <summary>
    /// A decimal's scale sits in bits 16 to 23 of the fourth element returned by GetBits.
    /// </summary>
    private static int ScaleOf(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0xFF;
}
