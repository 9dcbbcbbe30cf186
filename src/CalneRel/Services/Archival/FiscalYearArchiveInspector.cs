using CalneRel.Core.Archival;
using SQLite;

namespace CalneRel.Services.Archival;

/// <summary>
/// Counts, in the live database, what an archive of one fiscal year would hold and what still
/// stands in its way, and turns those counts into the preflight input.
/// </summary>
public static class FiscalYearArchiveInspector
{
    public sealed class Counts
    {
        public long Transactions { get; init; }
        public long Items { get; init; }
        public long AuditLogs { get; init; }
        public long LedgerRows { get; init; }
        public long NotSent { get; init; }
        public long SentUnconfirmed { get; init; }
        public long PendingCorrections { get; init; }
        public long Rejected { get; init; }
        public bool AlreadyArchived { get; init; }
    }

    private const string InRange = "TransactionDate >= ? AND TransactionDate < ?";

    /// <summary>
    /// The year's rows are counted over the whole range, as the copy and the purge take them; the
    /// identity only decides whether this business and POS already sealed the year.
    /// </summary>
    public static Counts Gather(SQLiteConnection conn, long startTicks, long endTicks, long businessNui, long posId, int fiscalYear)
    {
        long Count(string sql, params object[] args) => conn.ExecuteScalar<long>(sql, args);
        long State(string state) => Count($"SELECT COUNT(*) FROM \"Transaction\" WHERE {InRange} AND SubmissionState = ?",
            startTicks, endTicks, state);

        return new Counts
        {
            Transactions = Count($"SELECT COUNT(*) FROM \"Transaction\" WHERE {InRange}", startTicks, endTicks),
            Items = Count($"SELECT COUNT(*) FROM TransactionItems WHERE TransactionId IN (SELECT Id FROM \"Transaction\" WHERE {InRange})",
                startTicks, endTicks),
            AuditLogs = Count("SELECT COUNT(*) FROM FiscalAuditLogs WHERE Timestamp >= ? AND Timestamp < ?", startTicks, endTicks),
            LedgerRows = Count("SELECT COUNT(*) FROM FiscalTransmissionLog WHERE TimestampUtc >= ? AND TimestampUtc < ?", startTicks, endTicks),
            NotSent = State("NotSent"),
            SentUnconfirmed = State("SentUnconfirmed"),
            Rejected = State("Rejected"),
            // A cancel or return whose effects on its parent are not applied yet is still open.
            PendingCorrections = Count($"SELECT COUNT(*) FROM \"Transaction\" WHERE {InRange} " +
                "AND COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL",
                startTicks, endTicks),
            AlreadyArchived = Count("SELECT COUNT(*) FROM FiscalYearArchives WHERE BusinessNui = ? AND PosId = ? AND FiscalYear = ?",
                businessNui, posId, fiscalYear) > 0,
        };
    }

    public static ArchivePreflightInput BuildInput(int fiscalYear, Counts counts, bool chainOk, bool hasPath, bool keyAvailable)
        => new()
        {
            TargetFiscalYear = fiscalYear,
            CandidateTransactions = counts.Transactions,
            CandidateItems = counts.Items,
            CandidateAuditLogs = counts.AuditLogs,
            CandidateLedgerRows = counts.LedgerRows,
            NotSentCount = counts.NotSent,
            SentUnconfirmedCount = counts.SentUnconfirmed,
            PendingCorrectionCount = counts.PendingCorrections,
            RejectedCount = counts.Rejected,
            LedgerChainVerified = chainOk,
            HasArchivePath = hasPath,
            HasArchiveKey = keyAvailable,
            ArchiveAlreadyExists = counts.AlreadyArchived,
        };
}
