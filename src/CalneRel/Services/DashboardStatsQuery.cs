namespace CalneRel.Services;

/// <summary>
/// Builders for the dashboard's statistics queries. Each returns the SQL text and its
/// positional arguments; the submission-state literal is bound as a parameter, not
/// written into the SQL.
/// </summary>
public static class DashboardStatsQuery
{
    /// <summary>The submission state the reconciliation-pending queries count.</summary>
    public const string SentUnconfirmed = "SentUnconfirmed";

    /// <summary>
    /// <c>COUNT(*)</c> over unsynced sent-unconfirmed transactions in the date window.
    /// Positional binds in parameter order: state, startTicks, endTicks.
    /// </summary>
    public static (string Sql, object[] Args) ReconciliationPendingCount(long startTicks, long endTicks)
    {
        var sql =
            """
            SELECT COUNT(*) FROM "Transaction"
                   WHERE SubmissionState = ? AND IsSynced = 0
                     AND TransactionDate >= ? AND TransactionDate <= ?
            """;

        // The state is passed as the first bind to match the first ?, so the argument order must
        // follow the placeholders in the SQL.
        return (sql, [SentUnconfirmed, startTicks, endTicks]);
    }

    /// <summary>
    /// The pending transactions themselves, newest first, bounded by <paramref name="limit"/>
    /// (at least 1).
    /// </summary>
    public static (string Sql, object[] Args) ReconciliationPendingList(long startTicks, long endTicks, int limit)
    {
        var sql =
            """
            SELECT * FROM "Transaction"
                   WHERE SubmissionState = ? AND IsSynced = 0
                     AND TransactionDate >= ? AND TransactionDate <= ?
                   ORDER BY TransactionDate DESC
                   LIMIT ?
            """;

        // A limit of 0 or below is raised to 1, so LIMIT never returns no rows and a negative
        // value never means unlimited.
        return (sql, [SentUnconfirmed, startTicks, endTicks, Math.Max(1, limit)]);
    }

    /// <summary>
    /// The sync section's aggregate: <c>COUNT</c>, <c>MAX(SyncDate)</c>,
    /// <c>MAX(LastSyncAttempt)</c> in one statement, in that column order, over completed
    /// or fiscalized transactions in the date window.
    /// </summary>
    public static (string Sql, object[] Args) SyncStatsAggregate(long startTicks, long endTicks)
    {
        // The Status literals are fixed text inside the SQL, so this query binds only the two tick
        // bounds.
        var sql =
            """
            SELECT COUNT(*) AS Cnt, MAX(SyncDate) AS MaxSync, MAX(LastSyncAttempt) AS MaxAttempt
                   FROM "Transaction"
                   WHERE Status IN ('Completed','Fiscalized')
                     AND TransactionDate >= ? AND TransactionDate <= ?
            """;

        // Both bounds are inclusive, so a transaction stamped exactly at endTicks is counted.
        return (sql, [startTicks, endTicks]);
    }
}
