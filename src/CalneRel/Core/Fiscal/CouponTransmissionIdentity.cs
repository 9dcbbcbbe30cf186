namespace CalneRel.Core.Fiscal;

/// <summary>
/// The fiscal identity a coupon is reported under, independent of any particular wire encoding.
///
/// An ATK registration names a coupon with two coordinates: its <c>CouponId</c> and the
/// <c>ReferenceNo</c> of the coupon it corrects. <c>Type</c> is neither — it is what was
/// *transmitted*, not which coupon. The three are not interchangeable:
///
/// - A coupon's <c>CouponId</c> is the value issued for it, and only that value is correct.
///   Substituting the ERP document number produces coupons ATK does not hold.
/// - A correction's <c>ReferenceNo</c> is the CouponId of the coupon it corrects — not the
///   original coupon's ERP number, not the messageId of the Splitting request that referenced
///   it, not the NUIKF segment, not the local transaction number. ATK locates the corrected
///   coupon by this value alone.
/// - <c>Type</c> is the fiscal effect of the registration and is fixed by the businessman's
///   decision at the till. It must never be derived from the ERP status, the notes text, the
///   coupon lines, or the sign of the amount.
///
/// <see cref="CouponTransmissionIdentityResolver"/> is the single place that resolves these from
/// frozen, business-transaction-lineage fields. The wire layer consumes the result; it chooses
/// nothing.
/// </summary>
public sealed record CouponTransmissionIdentity(
    FiscalCouponKind Kind,
    string CouponId,
    string ReferenceCouponId)
{
    /// <summary>
    /// Throws for a kind outside the three enum members instead of sending a made-up number.
    /// </summary>
    public int AtkTypeValue => FiscalCouponKinds.ToAtkTypeValue(Kind);

    /// <summary>
    /// Cancel and Return both count as corrections; only Sale is not.
    /// </summary>
    public bool IsCorrection => FiscalCouponKinds.IsCorrection(Kind);
}

/// <summary>
/// Resolves the fiscal identity of a coupon that has been issued, from frozen business-transaction
/// state alone.
///
/// Every input that can change after the businessman pressed Finish is deliberately absent from
/// this resolver: the coupon's current ERP <c>status</c>, its lines, its total, its bill numbers,
/// and the store's mutable config. The function is deterministic in frozen fields.
/// </summary>
public static class CouponTransmissionIdentityResolver
{
    /// <param name="frozenTypeToken">
    /// The coupon's frozen fiscal type — <c>Transaction.FiscalCouponType</c> — which the businessman's
    /// Sale / Cancel / Return decision was stamped into. This is the ONLY input that selects
    /// SALE / CANCEL / RETURN; it is never the ERP <c>status</c>, the notes text, the sign of the
    /// totals, or the presence of returned lines. A coupon issued before the column was
    /// stamped carries NULL here and takes the fallback below.
    /// </param>
    /// <param name="frozenReferenceCouponId">
    /// The frozen canonical unsigned decimal CouponId of the coupon this correction corrects —
    /// <c>Transaction.FiscalReferenceCouponId</c>. Empty for a Sale.
    /// </param>
    /// <param name="frozenCouponIdText">
    /// The coupon's frozen forensic identity — <c>fiscal_coupon_id</c>, stamped at assignment.
    /// </param>
    /// <param name="legacyCouponId">The pre-existing <c>Transaction.CouponId</c> column.</param>
    /// <param name="businessLineageReferenceNo">
    /// The ERP reference string (<c>Transaction.ReferenceNo</c>). It takes part in only ONE
    /// decision: whether a missing type stamp must fail closed instead of defaulting to SALE. A reference
    /// at all means this row is a correction whose type was never stamped, and a SALE
    /// improvisation would register the opposite of the businessman's decision. No reference
    /// means the row is a plain sale; there is nothing to defend.
    ///
    /// It is never read for identity itself.
    /// </param>
    /// <returns>The identity to transmit under, or <c>null</c> together with the reason it cannot
    /// be determined. A null identity is a hard stop: transmitting a coupon under a guessed
    /// identity writes the wrong business fact into Ministry records.</returns>
    public static (CouponTransmissionIdentity? Identity, string? Reason) Resolve(
        string? frozenTypeToken,
        string? frozenReferenceCouponId,
        string? frozenCouponIdText,
        long legacyCouponId,
        string? businessLineageReferenceNo)
    {
        // The frozen text wins over the legacy long: a row whose text is not canonical must still
        // be transmittable under its numeric identity instead of being reported as having no
        // identity at all.
        string? couponId = CouponIdentityNumber.IsCanonical(frozenCouponIdText)
            ? frozenCouponIdText
            : CouponIdentityNumber.FromStoredLong(legacyCouponId);

        // A canonical id never reads "0"; the check catches the legacy column's unassigned
        // default, which would otherwise be sent as a real CouponId.
        if (couponId is null || couponId == "0")
        {
            return (null, "This coupon has no assigned CouponId, so it has no fiscal identity to transmit under.");
        }

        // A row may lack its type stamp while its business lineage still names an original
        // (ReferenceNo). Correcting an original makes a SALE registration impossible by
        // definition, so that combination is a stop, not a default.
        bool priorCorrection = !string.IsNullOrWhiteSpace(businessLineageReferenceNo);

        // The businessman's own Sale/Cancel/Return decision. There is NO read of the ERP status
        // here, the notes text, the sign of the totals, or the returned-line count. A coupon
        // without a stamp is a sale unless it names an original.
        if (!FiscalCouponKinds.TryParse(frozenTypeToken, out var kind))
        {
            // Checked only after the stamp fails to parse; a stamped type is never overridden by
            // the presence of an ERP reference.
            if (priorCorrection)
            {
                return (null,
                    "This correction was issued before its fiscal type was recorded on the coupon, so " +
                    "whether it is a cancellation or a return cannot be proven. It must be resolved by " +
                    "a person — transmitting it as a sale, or guessing the type, would register the " +
                    "wrong correction at ATK.");
            }

            // The parse failure leaves kind as Sale already; the assignment restates it so the
            // fallback does not depend on TryParse's out value.
            kind = FiscalCouponKind.Sale;
        }

        // The frozen pair is validated before anything is built from it: a wrong fiscal event
        // must not be registered, ever.
        string? reference = FiscalCouponKinds.IsCorrection(kind)
            ? frozenReferenceCouponId ?? ""
            : FiscalCouponKinds.NoReference;

        // The kind is turned back into its token so that a stamped kind and the fallback Sale go
        // through the same check as any stored pair.
        var violation = FiscalCouponKinds.ValidateFrozenIdentity(
            FiscalCouponKinds.ToToken(kind), reference);

        if (violation is not null)
        {
            return (null, violation);
        }

        // The wire reference is taken from the validated pair, so a Sale sends "0" and a
        // correction sends its canonical original, never null or empty.
        return (new CouponTransmissionIdentity(
            Kind: kind,
            CouponId: couponId,
            ReferenceCouponId: FiscalCouponKinds.WireReference(
                FiscalCouponKinds.ToToken(kind), reference)), null);
    }
}
