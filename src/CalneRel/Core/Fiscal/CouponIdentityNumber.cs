using System;
using System.Globalization;
using System.Linq;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// The one canonical spelling of the fiscal `CouponId` number.
///
/// It is *one number in one domain*: `[unit][pastil3][running9]` is a single
/// unsigned decimal whose digit groups define its value. A composition that
/// only zero-pads a fragment and concatenates is sign- and magnitude-blind:
/// `0001` and `1` name *different* strings while sharing a prefix, and a local
/// row id carries no unit at all.
///
/// A value is valid only when it is a *canonical* unsigned decimal that fits
/// in 64 bits — no sign, no separators, no leading zero.
///
/// Lives in Core (pure, no MAUI/SQLite reference) so it is test-seamed with
/// plain `dotnet test`.
/// </summary>
public static class CouponIdentityNumber
{
    /// <summary>Pastil is right-aligned to this width in the composed identity.</summary>
    public const int PastilDigits = 3;

    /// <summary>Running number is right-aligned to this width in the composed identity.</summary>
    public const int SequenceDigits = 9;

    /// <summary>Largest unit number that fits its seven-digit group.</summary>
    public const ulong MaximumUnitNumber = 9_999_999UL;

    /// <summary>Largest pastil that fits its three-digit group.</summary>
    public const ulong MaximumPastil = 999UL;

    /// <summary>Largest running number that fits its nine-digit group.</summary>
    public const ulong MaximumSequence = 999_999_999UL;

    /// <summary>
    /// Upper bound of the composed fiscal identity: the largest unit, pastil and
    /// running number together, which still fits an unsigned 64-bit value.
    /// </summary>
    public const ulong MaximumCouponId = 9_999_999_999_999_999_999UL;

    /// <summary>
    /// Each scale is tied to its digit width. If a width constant changes and this literal does
    /// not, the scale becomes zero.
    /// </summary>
    private const ulong PastilScale = PastilDigits == 3 ? 1_000 : 0;          // guard
    private const ulong SequenceScale = SequenceDigits == 9 ? 1_000_000_000 : 0;

    /// <summary>
    /// Compose `unit * 10^(3+9) + pastil * 10^9 + sequence` — i.e. the
    /// digit groups. Returns null when any part is wider than its group, so an
    /// overflowing running number never spills into the next pastil.
    /// </summary>
    public static string? Compose(ulong unitNumber, ulong pastil, ulong sequence)
    {
        // Each part is bounded before composing, so no group can carry into the group above it.
        if (unitNumber > MaximumUnitNumber) return null;
        // A pastil above 999 would otherwise raise the unit group by one.
        if (pastil > MaximumPastil) return null;
        // A sequence of 1,000,000,000 would otherwise read back as the next pastil with running 0.
        if (sequence > MaximumSequence) return null;
        // pastil <= 999, sequence <= 999999999, but they must not be allowed to
        // overflow into the NEXT pastil — that would mint a second identity for
        // two different fiscal issues. Since pastil and sequence are both
        // bounded to their legacy widths above, pastil*1e9+sequence fits in u64.
        ulong composed = checked((unitNumber * PastilScale + pastil) * SequenceScale + sequence);
        // The result is always the canonical text, with no padding of the leading unit group.
        return Canonical(composed);
    }

    /// <summary>The single output form for a fiscal `CouponId` number — a canonical unsigned decimal, no sign, no leading zero (zero is "0").</summary>
    public static string Canonical(ulong value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="text"/> is the canonical form of some unsigned fiscal number — non-empty, all ASCII digits (no sign, no thousands separators), no leading zero (or exactly "0").</summary>
    public static bool IsCanonical(string? text) => TryParse(text, out var value) && string.Equals(
        text, Canonical(value), StringComparison.Ordinal);

    /// <summary>True when <paramref name="text"/> is all ASCII digits and fits an unsigned 64-bit number. Out of <paramref name="value"/> on success.</summary>
    public static bool TryParse(string? text, out ulong value)
    {
        // value is assigned on every path, so callers see 0 after any failure.
        value = 0;
        // Null and empty are rejected here rather than parsed to zero.
        if (string.IsNullOrEmpty(text)) return false;
        // ASCII digits only — the fiscal transmission is a string of unsigned digits,
        // never a decimal separator, sign byte, or a global-invariant double.
        if (!text.All(char.IsAsciiDigit)) return false;
        // NumberStyles.None still rejects an overflow past ulong.MaxValue, so a 21-digit string
        // fails here.
        return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Convert a fiscal number to the 64-bit wire value. Throws
    /// <see cref="OverflowException"/> when <paramref name="canonical"/> is null,
    /// empty, not all digits, or larger than <c>ulong.MaxValue</c>.
    /// </summary>
    public static ulong ToWire(string? canonical, string fieldName)
    {
        // Unlike IsCanonical, leading zeros pass here, so "0042" goes on the wire as 42.
        if (TryParse(canonical, out var unsigned)) return unsigned;
        throw new OverflowException(
            $"The fiscal identity for '{fieldName}' ('{canonical ?? "<null>"}') is not a whole " +
            "unsigned number within the ATK uint64 domain, so it cannot be transmitted.");
    }

    /// <summary>
    /// Convert a persisted `CouponId` (SQLite INTEGER → <see cref="long"/>)
    /// back to canonical text. Only positive values are fiscal identities; a
    /// zero or negative stored value is the "not yet issued" sentinel and
    /// yields null.
    /// </summary>
    public static string? FromStoredLong(long stored)
    {
        // Zero and negative values are both treated as "not yet issued", so no negative ever
        // reaches the unsigned cast.
        if (stored <= 0) return null;
        // The cast cannot change a positive long.
        return Canonical((ulong)stored);
    }

    /// <summary>True when <paramref name="value"/> can be stored in SQLite's signed 64-bit <c>CouponId</c> column without truncation. Composed fiscal identities above <c>long.MaxValue</c> must never be written to that column.</summary>
    public static bool FitsInt64(ulong value) => value <= (ulong)long.MaxValue;

    /// <summary>
    /// Convert a value to the signed storage type. Returns 0 ("not yet issued")
    /// for values above <c>long.MaxValue</c>, which SQLite cannot hold.
    /// </summary>
    public static long ToStoredLong(ulong value) => FitsInt64(value) ? (long)value : 0L;
}
