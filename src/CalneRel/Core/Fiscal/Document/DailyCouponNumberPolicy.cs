using System.Globalization;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// Formatting policy for the consecutive DAILY coupon number ("Nr i kuponit ditor").
/// </summary>
public static class DailyCouponNumberPolicy
{
    /// <summary>
    /// Example: 7 prints as "0007" and 12345 prints as "12345"; padding never cuts a number short.
    /// </summary>
    public const int MinimumDigits = 4;

    /// <summary>
    /// "Nr i kuponit ditor" printed value: positive daily numbers are zero-padded to at least
    /// <see cref="MinimumDigits"/>; a zero/unknown number returns null.
    /// Numbers already longer than the minimum print in full.
    /// </summary>
    public static string? Format(int dailyCouponNumber) =>
        dailyCouponNumber > 0
            ? dailyCouponNumber.ToString(CultureInfo.InvariantCulture).PadLeft(MinimumDigits, '0')
            : null;
}
