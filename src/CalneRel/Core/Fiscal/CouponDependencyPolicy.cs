namespace CalneRel.Core.Fiscal;

/// <summary>Whether a queued coupon may be transmitted, given the state of the coupon it depends on.</summary>
public sealed record CouponDependencyVerdict(
    bool MayTransmit,

    /// <summary>Stable identifier; null exactly when MayTransmit is true.</summary>
    string Code = null,

    /// <summary>
    /// What the operator is shown and what lands in the audit trail. Names the one thing that would
    /// unblock it, because "blocked" with no way forward is indistinguishable from TELRADOR being down.
    /// </summary>
    string Detail = null)
{
    public static CouponDependencyVerdict Hold(string code, string detail) => new(false, code, detail);

    public static readonly CouponDependencyVerdict Ready = new(true, null, null);
}

/// <summary>
/// The decision, as a pure function of the parent's persisted state, so it is testable without a
/// database or a device.
/// </summary>
public static class CouponDependencyPolicy
{
    /// <summary>
    /// Decides whether the coupon queued behind <paramref name="parentSubmissionState"/> may go out.
    /// </summary>
    /// <param name="parentExists">
    /// False when the parent invoice row is not there at all. When the parent IS there with no
    /// recorded state (a legacy row pre-dating submission_state), the coupon may go out.
    /// </param>
    public static CouponDependencyVerdict Evaluate(string parentSubmissionState, bool parentExists = true)
    {
        // A missing state on an existing row is accepted, for legacy rows. This is the opposite of
        // CorrectionOwnershipPolicy, which refuses a null state.
        if (parentExists && parentSubmissionState is null)
        {
            return CouponDependencyVerdict.Ready;
        }

        // This is checked after the null-state case, so a missing parent is refused whatever state
        // was passed in.
        if (!parentExists)
        {
            // Reachable through a legacy row whose parent was deleted. Refusing is right; saying why
            // matters because "the original invoice" would be a lie here.
            return CouponDependencyVerdict.Hold(
                "CORRECTION_PARENT_MISSING",
                "The sale this correction refers to is no longer in the local database, so the " +
                "correction cannot be scheduled behind it. It needs a person.");
        }

        // Everything else is: the state value names where the sale stands, and the correction may go
        // out only once that is a confirmed coupon. Anything else holds it — including a state this
        // build does not recognise, which must fail closed rather than send a correction against an
        // original that might not exist.
        var verdict = parentSubmissionState switch
        {
            "Confirmed" => CouponDependencyVerdict.Ready,

            "NotSent" => CouponDependencyVerdict.Hold(
                "CORRECTION_PARENT_PENDING",
                "The original sale has not reached ATK yet. The correction stays queued behind it — " +
                "ATK identifies a correction by the original's CouponId, so the sale must be registered first."),

            "SentUnconfirmed" => CouponDependencyVerdict.Hold(
                "CORRECTION_PARENT_NEEDS_RECONCILIATION",
                "The original sale was transmitted but ATK never confirmed it. Until a person " +
                "establishes whether ATK holds it, its correction cannot be sent — it would reference " +
                "a coupon that may not exist."),

            "Rejected" => CouponDependencyVerdict.Hold(
                "CORRECTION_PARENT_REJECTED",
                "ATK refused the original sale, so this correction can never be transmitted: there is " +
                "no registered coupon for it to correct."),

            _ => CouponDependencyVerdict.Hold(
                "CORRECTION_PARENT_PENDING",
                "The original sale is '" + (parentSubmissionState ?? "(unknown)") +
                "', which is not a state a correction can be transmitted behind.")
        };

        return verdict;
    }

    /// <summary>
    /// Whether a hold names a condition that can change while nobody operates the till.
    /// </summary>
    /// <remarks>
    /// SentUnconfirmed and Rejected are answers, not conditions: no amount of waiting moves them, and
    /// counting them as "check again" would invite the operator to wait on a correction that can only
    /// move after a person reconciles the original.
    /// </remarks>
    public static bool IsTransient(string code) =>
        code is null or "CORRECTION_PARENT_PENDING";
}
