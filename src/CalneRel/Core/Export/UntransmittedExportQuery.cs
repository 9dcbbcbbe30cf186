/*
 * Builds parameterized SQLite-style queries over the Transaction table for one export bucket. Page
 * and Count share the same bucket filter and the same half-open date range in ticks, so a count
 * equals the total rows returned by paging through the same range. Only the three exportable
 * buckets are accepted; any other bucket throws ArgumentOutOfRangeException.
 */
namespace CalneRel.Core.Export;

public static class UntransmittedExportQuery
{
    const string Table = "Transaction";

    /// <summary>
    /// Keyset paging: rows come in ascending Id order, and passing the largest Id of the previous
    /// page as afterId returns the next page. The dates cover start inclusive to end exclusive, and
    /// the placeholders bind in the order of the args array.
    /// </summary>
    public static (string sql, object[] args) Page(UntransmittedBucket bucket, long startTicks, long endExclusiveTicks, int afterId, int limit) {
        var where = BucketWhere(bucket);
        var sql = $"SELECT * FROM \"{Table}\" WHERE {where} AND TransactionDate >= ? AND TransactionDate < ? AND Id > ? ORDER BY Id ASC LIMIT ?";
        return (sql, new object[] { startTicks, endExclusiveTicks, afterId, limit });
    }

    public static (string sql, object[] args) Count(UntransmittedBucket bucket, long startTicks, long endExclusiveTicks) {
        var where = BucketWhere(bucket);
        var sql = $"SELECT COUNT(*) FROM \"{Table}\" WHERE {where} AND TransactionDate >= ? AND TransactionDate < ?";
        return (sql, new object[] { startTicks, endExclusiveTicks });
    }

    /// <summary>
    /// Enum names and the issued statuses are written into the SQL text as literals. Only dates, Id
    /// and limit are bound as parameters.
    /// </summary>
    static string BucketWhere(UntransmittedBucket bucket) => bucket switch {
        UntransmittedBucket.NotTransmitted => $"SubmissionState = '{nameof(SubmissionState.NotSent)}' AND IsSynced = 0 AND Status IN ({IssuedStatusList()})",
        UntransmittedBucket.SentUnconfirmed => $"SubmissionState = '{nameof(SubmissionState.SentUnconfirmed)}' AND IsSynced = 0",
        UntransmittedBucket.Rejected => $"SubmissionState = '{nameof(SubmissionState.Rejected)}' AND IsSynced = 0",
        _ => throw new ArgumentOutOfRangeException(nameof(bucket), "Only NotTransmitted / SentUnconfirmed / Rejected are exportable buckets."),
    };

    static string IssuedStatusList()
        => string.Join(", ", UntransmittedExportClassifier.IssuedNotSentStatuses.Select(s => "'" + s + "'"));
}
