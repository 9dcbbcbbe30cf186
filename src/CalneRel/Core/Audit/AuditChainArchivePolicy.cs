namespace CalneRel.Core.Audit;

/// <summary>One audit row offered to the archive prefix selection.</summary>
public sealed record AuditArchiveCandidate(
    long Seq,
    DateTime TimestampUtc,
    string RowHash,
    string PrevHash,
    bool FingerprintIntact = true);

/// <summary>The prefix eligible for export-before-prune.</summary>
public sealed record AuditArchivePlan(
    long FromSeq, long ToSeq, int Count, string LastRowHash, string FirstPrevHash)
{
    /// <summary>
    /// Count 0 marks the empty plan; seq 0 and the empty hashes carry no meaning of their own.
    /// </summary>
    public static AuditArchivePlan Nothing => new(0, 0, 0, "", "");
}

/// <summary>
/// Pure select-a-prefix rule.
///
/// Rows must continue from the expected first seq, each PrevHash must equal
/// the previous row hash (the floor hash for the first row), the row's
/// fingerprint must be intact, and its timestamp must be older than the
/// requested cutoff.  The first failure ends the prefix.
/// </summary>
public static class AuditChainArchivePolicy
{
    /// <summary>
    /// Rows are expected in ascending Seq order; the walk stops at the first row out of order and
    /// never skips ahead to find a later run.
    /// </summary>
    public static AuditArchivePlan SelectPrefix(
        IEnumerable<AuditArchiveCandidate> rows,
        long expectedFirstSeq,
        string floorHash,
        DateTime cutoffUtc)
    {
        if (rows is null) return AuditArchivePlan.Nothing;

        long expectedSeq = expectedFirstSeq;
        // A null floor hash is treated as empty, so the first row must then have an empty
        // PrevHash.
        string expectedPrevHash = floorHash ?? "";

        int count = 0;
        string lastRowHash = "";
        foreach (var row in rows)
        {
            if (row.Seq != expectedSeq) break;
            if (!string.Equals(row.PrevHash, expectedPrevHash, StringComparison.Ordinal)) break;
            if (!row.FingerprintIntact) break;
            // The cutoff is exclusive: a row stamped exactly at the cutoff ends the prefix.
            if (row.TimestampUtc >= cutoffUtc) break;

            count++;
            lastRowHash = row.RowHash;
            expectedPrevHash = row.RowHash;
            expectedSeq++;
        }

        // FromSeq always echoes expectedFirstSeq. For example, first seq 5 with 3 accepted rows
        // gives 5..7, Count 3, and LastRowHash taken from row 7.
        return count == 0
            ? AuditArchivePlan.Nothing
            : new AuditArchivePlan(
                expectedFirstSeq, expectedFirstSeq + count - 1, count, lastRowHash, floorHash ?? "");
    }
}
