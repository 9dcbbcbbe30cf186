namespace CalneRel.Core.Fiscal;

/// <summary>
/// The fiscal event a coupon registration reports.
///
/// Cancel and Return both carry a reference, because ATK identifies the corrected coupon by
/// ReferenceNo alone — Type says what to do with the referenced coupon, but it does not name it.
/// A coupon transmitted without a known original therefore cannot be a correction at all.
/// </summary>
public enum FiscalCouponKind
{
    /// <summary>
    /// New members need arms in ToAtkTypeValue, ToToken and TryParse, or those throw or refuse the
    /// value.
    /// </summary>
    Sale,
    Cancel,
    Return,
}

public static class FiscalCouponKinds
{
    /// <summary>
    /// The wire tokens persisted in <c>Transactions.FiscalCouponType</c>.
    /// Stored as text (not the enum's integer) so the database stays readable and unambiguous.
    /// </summary>
    public const string SaleToken = "SALE";
    /// <summary>
    /// Tokens are matched exactly: "sale" or " SALE" does not parse and counts as an unstamped
    /// type.
    /// </summary>
    public const string CancelToken = "CANCEL";
    public const string ReturnToken = "RETURN";

    /// <summary>
    /// ReferenceNo value for a coupon that corrects nothing.
    ///
    /// Not null and not empty: the reference number is mandatory for Cancel and Return and is
    /// set to 0 for a Sale.
    ///
    /// A SALE legitimately carries this literal. A CANCEL or RETURN does NOT — for those it is a
    /// defect, because it means the original's CouponId was lost.
    /// </summary>
    public const string NoReference = "0";

    /// <summary>
    /// ATK's own numeric code for the event.
    /// </summary>
    public static int ToAtkTypeValue(FiscalCouponKind kind) => kind switch
    {
        FiscalCouponKind.Sale => 1,
        FiscalCouponKind.Cancel => 2,
        FiscalCouponKind.Return => 3,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "There is no ATK coupon type for this value; it must never be transmitted."),
    };

    /// <summary>
    /// Used to turn a resolved kind back into the stored form before validation, so its output must
    /// match TryParse exactly.
    /// </summary>
    public static string ToToken(FiscalCouponKind kind) => kind switch
    {
        FiscalCouponKind.Sale => SaleToken,
        FiscalCouponKind.Cancel => CancelToken,
        FiscalCouponKind.Return => ReturnToken,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown fiscal coupon kind."),
    };

    /// <summary>
    /// Parses a persisted token. Returns false for <c>null</c>/unrecognised values rather than
    /// defaulting — the caller decides what an absent or corrupt type means.
    /// </summary>
    public static bool TryParse(string? token, out FiscalCouponKind kind)
    {
        // A C# switch on strings compares ordinally and case-sensitively, and a null token falls
        // through to default.
        switch (token)
        {
            case SaleToken: kind = FiscalCouponKind.Sale; return true;
            case CancelToken: kind = FiscalCouponKind.Cancel; return true;
            case ReturnToken: kind = FiscalCouponKind.Return; return true;
            // The out value is Sale even on failure; callers must check the return value, never
            // kind alone.
            default: kind = FiscalCouponKind.Sale; return false;
        }
    }

    /// <summary>True when the coupon corrects an earlier one and therefore MUST name it.</summary>
    public static bool IsCorrection(FiscalCouponKind kind) => kind != FiscalCouponKind.Sale;

    /// <summary>
    /// Kept apart from IsCorrection so the reference rule reads on its own; today the two give the
    /// same answer.
    /// </summary>
    public static bool RequiresReference(FiscalCouponKind kind) => IsCorrection(kind);

    /// <summary>
    /// Validates the frozen (Type, ReferenceNo) pair as it must be transmitted, failing closed.
    ///
    /// SALE carries the <see cref="NoReference"/> sentinel or nothing: a reference on a Sale
    /// is not a fact to transmit, it is the trace of a correction whose Type was lost. CANCEL and
    /// RETURN carry the original's CouponId, so a correction with no reference is a correction
    /// that cannot be located, and a reference that is not a canonical unsigned decimal is
    /// one ATK files under nothing.
    /// </summary>
    /// <returns>A human reason, or <c>null</c> when the pair is transmittable.</returns>
    public static string? ValidateFrozenIdentity(string? typeToken, string? referenceCouponId)
    {
        // An unknown or missing token is refused here, unlike Resolve, which maps an unstamped row
        // to Sale before calling.
        if (!TryParse(typeToken, out var kind))
        {
            return "The coupon's frozen fiscal type ('" + (typeToken ?? "<null>")
                + "') is not one of " + SaleToken + "/" + CancelToken + "/" + ReturnToken
                + ". It must never be inferred from the " + "business status, the notes or the sign of the total.";
        }

        var reference = referenceCouponId ?? "";

        if (!RequiresReference(kind))
        {
            // Both "" and "0" are accepted for a Sale; any other text, even a valid CouponId, is
            // refused.
            if (reference.Length != 0 && reference != NoReference)
            {
                return "A " + SaleToken + " coupon carries a reference to '" + reference
                    + "'. A sale corrects " + "nothing; a reference here means the coupon's type was lost.";
            }

            return null;
        }

        // "0" is caught before the canonical check, because a Sale's sentinel on a correction
        // means the original was lost.
        if (reference.Length == 0 || reference == NoReference)
        {
            return "A " + ToToken(kind) + " coupon has no frozen original CouponId. ATK identifies the "
                + "corrected coupon by ReferenceNo alone, so it cannot be transmitted without one.";
        }

        if (!CouponIdentityNumber.IsCanonical(reference))
        {
            return "A " + ToToken(kind) + " coupon references '" + reference
                + "', which is not a canonical " + "unsigned CouponId. The ERP document number, the messageId, the NUIKF "
                + "and the local transaction number are not fiscal identities and are never a ReferenceNo.";
        }

        return null;
    }

    /// <summary>
    /// The ReferenceNo wire value for a kind/reference pair.
    ///
    /// NEVER returns null or empty: a Sale, an unknown token, or a correction with a blank
    /// reference falls back to the zero sentinel. A correction's non-blank reference is passed
    /// through as given; it is checked by <see cref="ValidateFrozenIdentity"/> beforehand.
    /// </summary>
    /// <param name="typeToken">The wire <c>Type</c> token the coupon was transmitted under.</param>
    /// <param name="referenceCouponId">The frozen canonical reference, or empty.</param>
    public static string WireReference(string? typeToken, string? referenceCouponId)
    {
        // Unknown token → SALE → no reference. A correction whose reference is lost degrades to
        // the zero sentinel ATK rejects, rather than to a plausible-but-wrong value.
        if (!TryParse(typeToken, out var kind) || !RequiresReference(kind))
        {
            return NoReference;
        }

        // Null and empty fall through to the sentinel; whitespace is passed through as given, so
        // validation must run first.
        if (!string.IsNullOrEmpty(referenceCouponId))
        {
            return referenceCouponId;
        }

        return NoReference;
    }
}
