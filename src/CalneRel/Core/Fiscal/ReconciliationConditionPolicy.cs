namespace CalneRel.Core.Fiscal;

/// <summary>
/// What the reconciliation sale-blocker should do with the app-wide
/// <c>operational-condition:*:reconciliation-pending</c> condition.
///
/// Pending counts are per Business but the condition is not — without this cut the view for one
/// business would drive the store-wide flag from its own filtered list.
/// </summary>
public static class ReconciliationConditionPolicy
{
    /// <param name="unfilteredPendingTotal">Every pending coupon regardless of business. Negative when unavailable.</param>
    /// <param name="isFilteredView">True when a business filter is active.</param>
    public static ReconciliationConditionAction Decide(int unfilteredPendingTotal, bool isFilteredView)
    {
        // The global count is not meaningful when it was filtered by business: a filter of zero on a
        // store with other pending receipts must not clear the whole-store blocker, and a filter
        // showing nothing does not mean the store has nothing.
        if (isFilteredView) return ReconciliationConditionAction.Leave;

        // Provider unavailable. Leave whatever is recorded rather than clear it and re-open it next launch.
        if (unfilteredPendingTotal < 0) return ReconciliationConditionAction.Leave;

        // A count of exactly zero is the only value that closes the blocker. Any positive count
        // opens it.
        return unfilteredPendingTotal == 0 ? ReconciliationConditionAction.Close : ReconciliationConditionAction.Open;
    }
}
