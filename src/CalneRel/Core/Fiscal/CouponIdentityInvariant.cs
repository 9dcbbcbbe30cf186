using System;
using System.Globalization;
using System.Linq;
using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// The coherence rule between a coupon's three identity surfaces: the printed
/// identifier, the composed <c>CouponId</c>, and the transmitted branch/POS ids.
/// </summary>
/// <remarks>
/// TELRADORIdentifier = [unit number, unpadded]*[pastil, unpadded]+[running number]
/// CouponId = [unit number][pastil padded to 3][running number padded to 9], one decimal number
///
/// The printed and composed forms are the same composition in two presentations,
/// and a disagreement between them is treated as corruption. The numeric
/// transmission fields carry the same fiscal identity. A coupon where any surface
/// is not exactly derivable from the others has no single coherent identity,
/// whatever its internal balance says.
/// </remarks>
public sealed record CouponIdentityFacts(
    string TelradorIdentifier,
    string CouponIdCanonical,
    string ProtoBranchId,
    string ProtoPosId,
    string BoundPosId,
    string ConfiguredNui);

public static class CouponIdentityInvariant
{
    /// <summary>Null when coherent; the customer-readable reason when not.</summary>
    public static string? Validate(CouponIdentityFacts facts)
    {
        // A null facts record is a caller error, not an incoherent coupon, so it throws instead of
        // returning a reason.
        if (facts is null) throw new ArgumentNullException(nameof(facts));

        // The printed identifier is checked first against the configured unit number, and its
        // parsed parts are the reference for every later comparison.
        var printed = TelradorIdentifierPolicy.Validate(facts.TelradorIdentifier, facts.ConfiguredNui);
        if (printed is not null) return printed.Reason;
        // The null-forgiving operator relies on Validate having just accepted this identifier.
        var p = TelradorIdentifierPolicy.Parse(facts.TelradorIdentifier)!;

        // Zero is rejected as well as text that does not parse, so an unset CouponId never reaches
        // the digit-group split.
        if (!CouponIdentityNumber.TryParse(facts.CouponIdCanonical, out var id) || id == 0)
            return "The CouponId ('" + Describe(facts.CouponIdCanonical) +
                   "') is not a canonical unsigned fiscal identity, so the unit and POS it encodes " +
                   "cannot be checked against the printed identifier.";

        // The digit groups are split from the right. For example, 1234567002000000045 gives
        // running 45, pastil 2 and unit 1234567.
        ulong running = id % 1_000_000_000UL;
        ulong rest = id / 1_000_000_000UL;
        ulong pastil = rest % 1_000UL;
        ulong unit = rest / 1_000UL;

        // A value below 10^12 leaves nothing above the pastil group, so a short number such as a
        // local row id ends up here.
        if (unit == 0)
            return "The CouponId ('" + CouponIdentityNumber.Canonical(id) + "') encodes no unit number, " +
                   "so it was not composed in ATK's [Numri i Njësisë][Pastil][running number] form. " +
                   "A local row id is not a fiscal identity.";
        // The unit must fit its seven-digit group; a larger value means the
        // lower groups overflowed into it.
        if (unit > CouponIdentityNumber.MaximumUnitNumber)
            return "The CouponId ('" + CouponIdentityNumber.Canonical(id) + "') encodes unit " +
                   "'" + unit + "', which is more than the " + CouponIdentityNumber.MaximumUnitNumber + " " +
                   "an ARBK unit number can be — the running number has overflowed its " +
                   CouponIdentityNumber.SequenceDigits + "-digit group.";
        // Numeric comparison lets a printed "7" match an encoded 7 without any padding.
        if (!SameNumber(p.UnitNumber, unit))
            return "The printed identifier says the coupon was issued by unit " +
                   "'" + p.UnitNumber + "', but the CouponId " +
                   "('" + CouponIdentityNumber.Canonical(id) + "') encodes unit '" + unit + "'. " +
                   "The printed number and the transmitted identity would name different coupons.";

        if (!SameNumber(p.Pastil, pastil))
            return "The printed identifier says the coupon was issued on POS " +
                   "'" + p.Pastil + "', but " +
                   "the CouponId ('" + CouponIdentityNumber.Canonical(id) + "') encodes POS '" + pastil + "'.";

        // The transmitted ids are compared with the unit and pastil decoded from the CouponId, not
        // with the printed parts. By this point all three already agree.
        if (!SameNumber(facts.ProtoBranchId, unit))
            return "The transmitted branch id ('" + Describe(facts.ProtoBranchId) + "') is not the unit " +
                   "'" + unit + "' the coupon's own identity is built from.";
        if (!SameNumber(facts.ProtoPosId, pastil))
            return "The transmitted POS id ('" + Describe(facts.ProtoPosId) + "') is not the POS " +
                   "'" + pastil + "' the coupon's own identity is built from.";

        // A blank bound POS skips this check, so only a device that has a certificate binding is
        // held to it.
        if (!string.IsNullOrWhiteSpace(facts.BoundPosId) && !SameNumber(facts.BoundPosId, pastil))
            return "This device's certificate is bound to POS '" + facts.BoundPosId!.Trim() + "', but the " +
                   "coupon is being issued as POS '" + pastil + "'.";

        if (running > CouponIdentityNumber.MaximumSequence)
            return "The coupon's running number ('" + running + "') does not fit ATK's " +
                   CouponIdentityNumber.SequenceDigits + "-digit group.";

        return null;
    }

    public static bool IsCoherent(CouponIdentityFacts facts) => Validate(facts) is null;

    /// <summary>
    /// Used only inside reason text, so a blank value reads as "(not set)" instead of empty quotes.
    /// </summary>
    private static string Describe(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "(not set)" : value.Trim();

    /// <summary>Numeric agreement between a user-entered string and an expected number.</summary>
    private static bool SameNumber(string? text, ulong expected)
    {
        // Null and surrounding spaces are tolerated. Leading zeros are accepted, so "007" equals
        // 7.
        var t = (text ?? "").Trim();
        // ulong.TryParse accepts more than plain digits, so the ASCII-digit test comes first and
        // non-numeric text never counts as a match.
        if (t.Length == 0 || !t.All(char.IsAsciiDigit)) return false;   // fail closed on non-numerics
        return ulong.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) && parsed == expected;
    }
}
