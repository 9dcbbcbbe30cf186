namespace CalneRel.Services.Connector;

/// <summary>
/// Pure, read-only derivation of a receipt's state from its durable state columns.
///
/// Every terminal label is only reached through <c>ProcessingState == "Completed"</c>. An unknown
/// processing state maps to <see cref="ConnectorHealthState.Unknown"/>.
/// </summary>
public static class ConnectorHealth
{
    /// <summary>The user-facing state for one row's two durable state columns plus its error code.</summary>
    public static ConnectorHealthState State(string processingState, string? submissionState, string? lastErrorCode) => processingState switch
    {
        "Received" => ConnectorHealthState.Accepted,
        "Claimed" => ConnectorHealthState.Processing,
        "Failed" => string.Equals(lastErrorCode, "ATK_REJECTED", StringComparison.OrdinalIgnoreCase)
            ? ConnectorHealthState.Failed
            : ConnectorHealthState.Unknown,
        "Completed" => submissionState switch
        {
            "Confirmed" => ConnectorHealthState.Completed,
            "SentUnconfirmed" => ConnectorHealthState.ManualReview,
            "NotSent" => ConnectorHealthState.Offline,
            "Rejected" => ConnectorHealthState.Rejected,
            // No joined sale: its fiscal year was purged, which needs no NotSent/SentUnconfirmed left.
            null => ConnectorHealthState.Completed,
            _ => ConnectorHealthState.Unknown
        },
        _ => ConnectorHealthState.Unknown
    };

    /// <summary>True only for a <c>Failed</c> row whose error code marks it as safe to requeue.</summary>
    public static bool CanSafeRetry(string processingState, string? lastErrorCode)
        => processingState == "Failed"
           && string.Equals(lastErrorCode, "CONNECTOR_PROCESSING_FAILED", StringComparison.OrdinalIgnoreCase);

    /// <summary>Collapses grouped counts into the display contract.</summary>
    public static ConnectorHealthSummary Summarize(IEnumerable<InboxStateAggregate> aggregates)
    {
        var summary = new ConnectorHealthSummary();
        foreach (var row in aggregates)
        {
            // Total includes rows whose state is Unknown, which have no bucket of their own. So
            // Total can exceed the sum of the seven counters.
            summary.Total += row.Count;
            // Unknown matches no case and adds only to Total.
            switch (row.State)
            {
                case ConnectorHealthState.Accepted: summary.Accepted += row.Count; break;
                case ConnectorHealthState.Processing: summary.Processing += row.Count; break;
                case ConnectorHealthState.Completed: summary.Completed += row.Count; break;
                case ConnectorHealthState.Offline: summary.Offline += row.Count; break;
                case ConnectorHealthState.ManualReview: summary.ManualReview += row.Count; break;
                case ConnectorHealthState.Rejected: summary.Rejected += row.Count; break;
                case ConnectorHealthState.Failed: summary.Failed += row.Count; break;
            }
        }
        return summary;
    }
}

/// <summary>Grouped counts of the local connector lifecycle.</summary>
public sealed class ConnectorHealthSummary
{
    public int Accepted { get; set; }
    public int Processing { get; set; }
    public int Completed { get; set; }
    public int Offline { get; set; }
    public int ManualReview { get; set; }
    public int Rejected { get; set; }
    public int Failed { get; set; }
    public int Total { get; set; }
}

/// <summary>A receipt row flattened to the stable fields the health panel renders.
/// <see cref="State"/>, <see cref="CanSafeRetry"/> and <see cref="SourceRef"/> are derived straight
/// from the row via <see cref="ConnectorHealth"/>.</summary>
public sealed class InboxHealthRow
{
    public int Id { get; set; }
    /// <summary>
    /// New rows default to SALE until Operation is set.
    /// </summary>
    public string Operation { get; set; } = "SALE";
    public string SourceSystem { get; set; } = "";
    public string SourceInstanceId { get; set; } = "";
    public string SourceDocumentId { get; set; } = "";
    public string MessageId { get; set; } = "";
    public DateTime ReceivedAtUtc { get; set; }
    public string ProcessingState { get; set; } = "";
    public string? SubmissionState { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? LastErrorCode { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? TransactionNumber { get; set; }

    /// <summary>The derived user-facing state, re-evaluated on every read.</summary>
    public ConnectorHealthState State => ConnectorHealth.State(ProcessingState, SubmissionState, LastErrorCode);

    /// <summary>
    /// Retry is allowed only for CONNECTOR_PROCESSING_FAILED. State maps that same Failed row to
    /// Unknown, not Failed, because only ATK_REJECTED maps to Failed.
    /// </summary>
    public bool CanSafeRetry => ConnectorHealth.CanSafeRetry(ProcessingState, LastErrorCode);

    /// <summary>
    /// Empty source parts still keep their separators. For example, all three empty gives "//".
    /// </summary>
    public string SourceRef => $"{SourceSystem}/{SourceInstanceId}/{SourceDocumentId}";

    /// <summary>
    /// Whitespace-only values do not count as an error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(LastErrorMessage) || !string.IsNullOrWhiteSpace(LastErrorCode);

    public bool HasTransaction => !string.IsNullOrWhiteSpace(TransactionNumber);

    /// <summary>
    /// The message wins whenever it is non-null, even if it is empty or whitespace while a code
    /// exists. So ErrorText can be blank while HasError is true.
    /// </summary>
    public string ErrorText => LastErrorMessage ?? LastErrorCode ?? "";
}

/// <summary>One grouped <c>(ProcessingState, SubmissionState, LastErrorCode)</c> count from the local
/// inbox. Exposes the same derived <see cref="State"/> the expanded rows use.</summary>
public sealed class InboxStateAggregate
{
    public string ProcessingState { get; set; } = "";
    public string? SubmissionState { get; set; }
    public string? LastErrorCode { get; set; }
    public int Count { get; set; }

    /// <summary>
    /// This uses the same derivation as InboxHealthRow.State, so grouped counts and expanded rows
    /// classify identically.
    /// </summary>
    public ConnectorHealthState State => ConnectorHealth.State(ProcessingState, SubmissionState, LastErrorCode);
}
