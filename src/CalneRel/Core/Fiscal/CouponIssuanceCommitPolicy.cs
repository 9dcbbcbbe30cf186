using System;

namespace CalneRel.Core.Fiscal;

/// <summary>
/// Whether a stored row is a coupon that legal issuance actually completed.
///
/// A correction's effects are not written by the fiscal insert that precedes
/// them: the coupon and its payments are written first, then the returned sale
/// quantity (and, for a cancel, restoring the original right to return). An
/// interruption in that window leaves a durable row that looks like a
/// correction, against quantities that were never returned.
///
/// Such a row must never be transmitted as a real correction. Every surface
/// that counts issued corrections goes through this one predicate, in both of
/// its spellings (see <see cref="ExcludeUncommittedCorrectionsSql"/>).
/// </summary>
public static class CouponIssuanceCommitPolicy
{
    /// <summary>
    /// The single SQL spelling of "exclude corrections whose effects were never
    /// committed".
    ///
    /// Column references are un-qualified, so every caller scopes the query to
    /// one table that exposes <c>FiscalCouponTypeAtIssue</c> and
    /// <c>CorrectionEffectsAppliedUtc</c>.
    /// </summary>
    public const string ExcludeUncommittedCorrectionsSql =
        "NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL)";

    /// <summary>
    /// Null when usable; the customer-readable refusal otherwise.
    /// </summary>
    public static string? Validate(string? frozenCouponTypeToken, DateTime? effectsAppliedUtc)
    {
        // A token that does not parse is not treated as a correction, so it is never refused by
        // this check.
        if (!FiscalCouponKinds.TryParse(frozenCouponTypeToken, out var kind)) return null;
        // Sales never get this gate, because only corrections write their effects after the coupon
        // row.
        if (!FiscalCouponKinds.IsCorrection(kind)) return null;
        // Any timestamp counts as committed; only its presence matters.
        if (effectsAppliedUtc.HasValue) return null;

        // The token is rebuilt from the parsed kind, so the message shows the canonical spelling
        // whatever casing was stored.
        return "This " + FiscalCouponKinds.ToToken(kind) + " coupon has no durable record that its issuance " +
               "completed — the quantities it returns and the status it puts the original into were never " +
               "committed. It is an incomplete local record left by an interrupted issuance, not an issued " +
               "coupon, and it must not be transmitted or printed. Transmitting it would register a correction at " +
               "ATK whose effects never happened locally, leaving the same units returnable again.";
    }

    /// <summary>Convenience for callers that only need the boolean.</summary>
    public static bool IsCommitted(string? frozenCouponTypeToken, DateTime? effectsAppliedUtc) =>
        Validate(frozenCouponTypeToken, effectsAppliedUtc) is null;
}
