using SQLite;
using CalneRel.Models.Database;

namespace CalneRel.Services.Archival;

/// <summary>Cascade purge of a sealed year from the live DB (coherence core).</summary>
public static class FiscalYearPurge
{
    /// <summary>
    /// Deletes report-relevant rows for [startTicks, endExclusiveTicks).
    /// Preserves FiscalTransmissionLog, reconcile archives/lines, sequence allocations.
    /// </summary>
    public static int Run(SQLiteConnection conn,
        long startTicks, long endExclusiveTicks,
        int archiveId, long purgedUtcTicks, string purgedState)
    {
        // Range is half-open: a row at exactly endExclusiveTicks belongs to the next period.
        var p = new object[] { startTicks, endExclusiveTicks };

        // The append-only triggers refuse every delete of these rows. This purge runs inside its
        // caller's transaction: it drops them for its own two deletes and puts the same triggers
        // back (their stored SQL) before anything else runs, so no other delete ever passes.
        string[] appendOnly = ["TR_TransactionItems_NoPhysicalDelete", "TR_Transaction_NoPhysicalDelete"];
        var triggers = appendOnly.Select(name => conn.ExecuteScalar<string>(
            "SELECT sql FROM sqlite_master WHERE type = 'trigger' AND name = ?", name)).ToList();
        foreach (var name in appendOnly)
            conn.Execute("DROP TRIGGER " + name);

        // Items go first, while their parent Transaction rows still exist to be selected by date.
        // Deleting Transaction first would leave the items unreachable.
        conn.Execute("DELETE FROM TransactionItems WHERE TransactionId IN\r\n                      (SELECT Id FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ?)", p);

        var deleted = conn.Execute(
            "DELETE FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ?", p);

        foreach (var sql in triggers)
            conn.Execute(sql);

        conn.Execute(
            "DELETE FROM TransactionAuditTrail WHERE TransactionDateTime >= ? AND TransactionDateTime < ?", p);

        // Audit rows are removed only when the schema check allows it; otherwise they stay live.
        if (AuditChainSchema.MayPurgeAuditRows(conn))
        {
            conn.Execute(
                "DELETE FROM FiscalAuditLogs WHERE Timestamp >= ? AND Timestamp < ?", p);
        }

        conn.Execute(
            "DELETE FROM SystemAccessLogs WHERE LoginTime >= ? AND LoginTime < ?", p);

        conn.Execute(
            "DELETE FROM SystemErrorLogs WHERE Timestamp >= ? AND Timestamp < ?", p);

        conn.Execute(
            "UPDATE FiscalYearArchives SET State = ?, PurgedUtc = ? WHERE Id = ?",
            purgedState, purgedUtcTicks, archiveId);

        // Counts Transaction rows only; item and log deletions are not included.
        return deleted;
    }
}
