namespace CalneRel.Core.Fiscal;

/// <summary>
/// Decides when a coupon's fiscal content becomes immutable.
///
/// Pure and dependency-free so the rule that guards identity, text and totals can be
/// unit-tested in isolation and enforced in one place instead of re-derived from raw fields at
/// every write.
/// </summary>
public static class FiscalFreezePolicy
{
    /// <summary>
    /// Statuses under which a coupon is still being composed: it has been neither issued nor
    /// closed, so its fiscal identity and text are not yet fixed.
    ///
    /// Unrecognised statuses are treated as post-issue. Failing closed is the safe direction: the
    /// cost is a coupon the operator cannot edit after an unknown state, never a coupon edited after
    /// it consumed an identity.
    /// </summary>
    public static bool IsPreIssueStatus(string? status)
    {
        // Whitespace-only and null statuses count as empty, so a fresh row with no status is still
        // editable.
        var normalized = (status ?? string.Empty).Trim();
        return normalized.Length == 0
            || normalized.Equals("Draft", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Pending", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the coupon's fiscal content is frozen and must not be edited.
    ///
    /// Evaluated from the data already persisted rather than a second flag. Any one condition
    /// suffices:
    ///
    /// - a frozen timestamp was recorded;
    /// - the fiscal number was assigned;
    /// - the transmission state has moved past untouched;
    /// - the status left the pre-issue zone.
    /// </summary>
    public static bool IsFrozen(
        DateTime? fiscalFrozenUtc,
        string? status,
        string? submissionState,
        string? fiscalNumber)
    {
        // The checks run from the strongest evidence to the weakest; any hit freezes the coupon,
        // so their order only saves work.
        if (fiscalFrozenUtc.HasValue)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(fiscalNumber))
        {
            return true;
        }

        var state = (submissionState ?? string.Empty).Trim();
        // A blank submission state is read as untouched, the same as "NotSent"; any other value,
        // even one never seen before, freezes.
        if (state.Length > 0 && !state.Equals("NotSent", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This is reached only when no issuance trace exists, so the status alone decides.
        return !IsPreIssueStatus(status);
    }
}
