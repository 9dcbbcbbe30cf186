namespace CalneRel.Services.Connector;

/// <summary>
/// The page is treated as loaded, so this path can never yield Loading; the metrics read failing is
/// treated as the data read failing.
/// </summary>
public static class ConnectorOverviewStatus
{
    /// <summary>Overview status from the metrics and quarantine reads; the page counts as loaded.</summary>
    public static ConnectorTruthState Decide(bool metricsRead, ConnectorOverviewMetrics metrics, bool quarantineRead, BoundedCommandCount quarantine)
        => ConnectorTruth.Decide(true, metricsRead, metrics.HasProblems, quarantineRead, quarantine.Count);
}
