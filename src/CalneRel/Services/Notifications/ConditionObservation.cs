namespace CalneRel.Services.Notifications;

/// <summary>
/// One reading of an open condition: how many items are affected now, and since when the state
/// holds (null when the reporter does not know; the center then keeps the stored time or uses now).
/// </summary>
public readonly record struct ConditionObservation(int Count, DateTime? FirstObservedUtc = null)
{
    /// <summary>
    /// A present condition counts at least one item; a first-seen time later than now is read as now.
    /// </summary>
    public bool TryNormalize(DateTime nowUtc, out ConditionObservation normalized, out string? error)
    {
        if (Count < 1)
        {
            normalized = default;
            error = "A condition observation needs a count of at least 1.";
            return false;
        }

        normalized = new ConditionObservation(Count, FirstObservedUtc > nowUtc ? nowUtc : FirstObservedUtc);
        error = null;
        return true;
    }
}
