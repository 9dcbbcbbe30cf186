namespace CalneRel.Services.Connector;

/// <summary>
/// Display-only aggregate of a <see cref="ConnectorHealthSummary"/>: what is still pending,
/// what needs the operator's attention, what is completed, and the total.
/// </summary>
public readonly record struct ConnectorOverviewMetrics(int Pending, int NeedsAttention, int Completed, int Total)
{
    /// <summary>
    /// Only the needs-attention group counts as a problem; pending items, even offline ones, do
    /// not.
    /// </summary>
    public bool HasProblems => NeedsAttention > 0;

    /// <summary>Pending = accepted + processing + offline; needs attention = rejected + failed + manual review.
    /// A missing summary yields all zeros.</summary>
    public static ConnectorOverviewMetrics From(ConnectorHealthSummary? s)
    {
        // Example: accepted 2, processing 1, offline 3, rejected 1, failed 0, manual review 2
        // gives pending 6 and needs attention 3. Total is copied, not summed, so it need not equal
        // the three groups.
        if (s == null) return new ConnectorOverviewMetrics(0, 0, 0, 0);
        return new ConnectorOverviewMetrics(
            s.Accepted + s.Processing + s.Offline,
            s.Rejected + s.Failed + s.ManualReview,
            s.Completed,
            s.Total);
    }
}
