using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Connector;

/// <summary>Loaded-state read model. <see cref="GroupsFailed"/> and
/// <see cref="QuarantineFailed"/> are independent truths: a quarantine-read
/// failure must never be rendered as an empty quarantine.</summary>
public readonly record struct ConnectorProblemsView(
    IReadOnlyList<ConnectorProblemItem> Groups,
    BoundedCommandCount Quarantine,
    bool GroupsFailed,
    bool QuarantineFailed,
    bool IsLoading = false)
{
    /// <summary>True when the quarantine was read successfully and holds
    /// at least one command.</summary>
    public bool HasQuarantine => !QuarantineFailed && Quarantine.Count > 0;

    /// <summary>
    /// Loading, groups failure and quarantine failure are passed as separate facts so the decision
    /// can tell an empty result from an unreadable one.
    /// </summary>
    public ConnectorTruthState State => ConnectorTruth.Decide(
        !IsLoading,
        !GroupsFailed,
        Groups.Count > 0,
        !QuarantineFailed,
        Quarantine.Count);

    public bool IsHealthy => State == ConnectorTruthState.Healthy;

    public bool ShowHealthy => State == ConnectorTruthState.Healthy;

    /// <summary>
    /// Groups failure takes precedence: the quarantine-unavailable message only shows when groups
    /// loaded but the quarantine read failed.
    /// </summary>
    public bool ShowLoadFailed =>
        State == ConnectorTruthState.Unavailable && GroupsFailed;

    public bool ShowQuarantineUnavailable =>
        State == ConnectorTruthState.Unavailable && !GroupsFailed && QuarantineFailed;

    /// <summary>
    /// A failed quarantine read shows a dash, never "0"; a capped count shows as e.g. "50+" when
    /// AtLeast is set.
    /// </summary>
    public string QuarantineText => QuarantineFailed
        ? "—"
        : Quarantine.AtLeast ? $"{Quarantine.Count}+" : Quarantine.Count.ToString();

    public static ConnectorProblemsView Loading() => new(
        Array.Empty<ConnectorProblemItem>(), new BoundedCommandCount(0, false),
        GroupsFailed: false, QuarantineFailed: false, IsLoading: true);

    /// <summary>
    /// Only groups are marked failed here; the quarantine flag stays false so the view reports a
    /// single load failure.
    /// </summary>
    public static ConnectorProblemsView Failed() => new(
        Array.Empty<ConnectorProblemItem>(), new BoundedCommandCount(0, false),
        GroupsFailed: true, QuarantineFailed: false);

    public static ConnectorProblemsView Loaded(
        IReadOnlyList<ConnectorProblemItem> groups,
        BoundedCommandCount quarantine,
        bool quarantineFailed) => new(groups, quarantine,
            GroupsFailed: false, QuarantineFailed: quarantineFailed);
}

/// <summary>Pure mapping from persisted aggregates to operator problem
/// buckets. No I/O, no statuses invented — every bucket is a real inbox
/// <c>state + last_error_code</c> pair, never a guess.</summary>
public static class ConnectorProblemsModel
{
    public static IReadOnlyList<ConnectorProblemItem> BuildGroups(IEnumerable<InboxStateAggregate> aggregates)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in aggregates)
        {
            var key = ProblemKey(row.State, row.LastErrorCode);
            if (key is null) continue;
            // Several aggregate rows can map to one key (e.g. two Rejected rows with blank codes
            // both become ATK_REJECTED), so counts are summed, e.g. 3 + 4 gives one bucket of 7.
            counts[key] = counts.TryGetValue(key, out var n) ? n + row.Count : row.Count;
        }

        var result = new List<ConnectorProblemItem>();
        foreach (var (key, count) in counts)
        {
            // Buckets whose summed count is zero or negative are dropped rather than shown as
            // empty.
            if (count <= 0) continue;
            var category = ConnectorProblemCatalog.Categorize(key);
            result.Add(new ConnectorProblemItem(
                category,
                StateForKey(key),
                count,
                ConnectorProblemCatalog.Guidance(key),
                AccentFor(category),
                category is ConnectorProblemCategory.Rejected
                         or ConnectorProblemCategory.Retryable
                         or ConnectorProblemCategory.ManualReview));
        }

        // Actionable (operator can resolve) buckets first, then by volume.
        return result.OrderByDescending(g => g.IsActionable).ThenByDescending(g => g.Count).ToList();
    }

    /// <summary>The quarantine bucket key for a row. Rejected and Failed rows
    /// that lack a reason code still merge under the canonical rejected /
    /// failed key instead of fragmenting into dozens of tiny buckets.</summary>
    public static string? ProblemKey(ConnectorHealthState state, string? lastErrorCode) => state switch
    {
        ConnectorHealthState.Rejected => string.IsNullOrWhiteSpace(lastErrorCode)
            ? "ATK_REJECTED" : lastErrorCode!,
        ConnectorHealthState.Failed => string.IsNullOrWhiteSpace(lastErrorCode)
            ? "CONNECTOR_PROCESSING_FAILED" : lastErrorCode!,
        ConnectorHealthState.ManualReview => "SENT_UNCONFIRMED",
        ConnectorHealthState.Offline => "NOT_SENT",
        _ => null,
    };

    /// <summary>
    /// Any key that is not one of the three canonical ones is treated as Failed, including real
    /// Rejected reason codes, since only the key survives grouping.
    /// </summary>
    private static ConnectorHealthState StateForKey(string key) => key switch
    {
        "SENT_UNCONFIRMED" => ConnectorHealthState.ManualReview,
        "NOT_SENT" => ConnectorHealthState.Offline,
        "ATK_REJECTED" => ConnectorHealthState.Rejected,
        _ => ConnectorHealthState.Failed,
    };

    private static string AccentFor(ConnectorProblemCategory c) => c switch
    {
        ConnectorProblemCategory.Rejected => "Error",
        ConnectorProblemCategory.Retryable => "Primary",
        ConnectorProblemCategory.ManualReview => "Secondary",
        ConnectorProblemCategory.Offline => "OnSurfaceVariant",
        _ => "OnSurfaceVariant",
    };
}
