using System.Globalization;
using System.Linq;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// The fiscal coupon number ATK prints: the unit number, the POS number (pastil) and the running sequence.
///
/// A coupon number that does not fit this form has to be rejected rather than reshaped.
///
/// <para>All methods are pure, so the layout and exactly where the number is read from stay reviewable here.</para>
/// </summary>
public static class AtkCouponNumberPolicy
{
    /// <summary>Digits in the POS number group.</summary>
    public const int PastilDigits = 3;

    /// <summary>Digits in the running sequence group.</summary>
    public const int SequenceDigits = 9;

    /// <summary>The largest running sequence that fits the sequence group.</summary>
    public const long MaximumSequence = 999999999L;

    /// <summary>
    /// Builds the coupon number from the unit number, the pastil and the zero-padded sequence taken from
    /// the TELRADOR identifier and the allocated coupon number. <c>null</c> when no complete identifier can be
    /// read or the coupon number is not a usable running number, which is the same condition the printing
    /// guard refuses on.
    /// </summary>
    public static string? Compose(string? telradorIdentifier, string? couponNumber)
    {
        // An identifier that cannot be parsed yields null. This matches the first check in
        // Validate, so Compose returning null and Validate returning a problem always go together.
        var identifier = TelradorIdentifierPolicy.Parse(telradorIdentifier);
        if (identifier is null) return null;

        long sequence;
        // Any coupon number outside the rules of TryParseSequence makes the whole number
        // unavailable, rather than being clamped or truncated.
        if (!TryParseSequence(couponNumber, out sequence)) return null;

        // For example, unit "AB12", pastil "7" and coupon "42" give "AB12" + "007" + "000000042".
        return identifier.UnitNumber
            + Pastil(identifier.Pastil)
            + sequence.ToString("D" + SequenceDigits, CultureInfo.InvariantCulture);
    }

    // A numeric pastil of at most three digits is zero-padded to three; anything longer than three
    // digits or not numeric is left alone so it is visible rather than silently rewritten.
    private static string Pastil(string pastil)
    {
        var value = pastil.Trim();
        // A pastil such as "1234" or "P7" is returned as it stands, so the composed number shows
        // it unchanged instead of cutting it to three characters.
        if (value.Length > PastilDigits || !value.All(char.IsAsciiDigit)) return value;
        return value.PadLeft(PastilDigits, '0');
    }

    // A coupon number is digits only and at most the largest whole number the group can hold. Leading
    // zeros are never meaningful, so they are stripped rather than rejected; any non-digit fails here,
    // which keeps it out of a printed sequence.
    private static bool TryParseSequence(string? couponNumber, out long sequence)
    {
        sequence = 0;
        var value = (couponNumber ?? "").Trim();
        if (value.Length == 0 || !value.All(char.IsAsciiDigit)) return false;

        // Stripping the zeros first means "0000000000042" is accepted as 42, even though it is
        // longer than nine characters.
        var trimmed = value.TrimStart('0');
        // An all-zero input such as "000" would leave an empty string, so it is kept as sequence
        // 0.
        if (trimmed.Length == 0) trimmed = "0";
        // With at most nine digits the value always fits in a long. The MaximumSequence comparison
        // after the parse is a second bound on the same limit.
        if (trimmed.Length > SequenceDigits) return false;
        if (!long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out sequence)) return false;
        return sequence <= MaximumSequence;
    }

    /// <summary>
    /// Names, in an operator-facing sentence, why the coupon number cannot be written in ATK's form, or
    /// <c>null</c> when it can. Shared with the printing guard so refusing a receipt and the number it
    /// would have needed never disagree.
    /// </summary>
    public static SnapshotProblem? Validate(string? telradorIdentifier, string? couponNumber, string field)
    {
        // The identifier is checked first, so when both inputs are bad only the identifier problem
        // is reported.
        if (TelradorIdentifierPolicy.Parse(telradorIdentifier) is null)
            return new(field,
                "The coupon number cannot be written in ATK's form because the TELRADOR identifier ('" + (telradorIdentifier ?? "").Trim()
                + "') is not in its [Numri i Njësisë]-[NUJ]-[Pastil] form, so the unit number and the POS cannot be read from it.");

        if (!TryParseSequence(couponNumber, out _))
            return new(field,
                $"The coupon's running number ('{(couponNumber ?? "").Trim()}') is not a whole number " +
                $"of at most {SequenceDigits} digits, so it cannot occupy ATK's fixed {SequenceDigits}-digit group without being altered.");

        return null;
    }
}
