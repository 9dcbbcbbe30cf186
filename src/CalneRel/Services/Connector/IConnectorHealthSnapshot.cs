/*
 * Enums for connector health: an overall truth state that includes Loading, a per-item health
 * state, and problem categories. The last two both end with Unknown.
 */
namespace CalneRel.Services.Connector;

public enum ConnectorTruthState
{
    Loading,
    Healthy,
    HasProblems,
    Unavailable
}

public enum ConnectorHealthState
{
    Accepted,
    Processing,
    Completed,
    Offline,
    ManualReview,
    Rejected,
    Failed,
    Conflict,
    Unknown
}

public enum ConnectorProblemCategory
{
    Rejected,
    Retryable,
    ManualReview,
    Offline,
    Malformed,
    Conflict,
    Unknown
}
