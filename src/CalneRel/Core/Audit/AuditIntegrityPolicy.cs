namespace CalneRel.Core.Audit;

/// <summary>
/// Pure policy that decides whether a re-walked audit log still links
/// up the way it was first verified — a head that moved, a replaced
/// row, a renumbered prefix.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately free of EF, <c>DbContext</c>, and the UI: the caller
/// supplies the rows already ordered by <c>Id</c> as
/// (id, stored hash, expected hash) triples and gets a verdict back.
/// The caller owns the re-walk itself (including re-running
/// <see cref="FiscalAuditLogHash.Compute" /> against each row's
/// persisted event fields) so this stays unit-testable without a
/// database and so the chain position counter is "the Nth row
/// walked", not whatever <c>Id</c> a human-typed filter skipped.
/// </para>
/// </remarks>
public static class AuditIntegrityPolicy
{
    /// <summary>
    /// Compares every row's stored hash with its expected hash in the
    /// order given. A missing <c>StoredHash</c> is a strict mismatch
    /// (the "no hash is never verified" rule).
    /// </summary>
    /// <returns>
    /// A broken verdict carrying the first mismatched row's position and
    /// Id, or an intact verdict with the number of rows walked.
    /// </returns>
    public static AuditIntegrityVerdict Check(IEnumerable<(int Id, string? StoredHash, string ExpectedHash)> rows)
    {
        // Null input yields NotChecked, not Intact, so an absent row set never reads as a verified
        // one.
        if (rows is null)
        {
            return AuditIntegrityVerdict.NotChecked();
        }

        // The index is the count of rows walked, so a mismatch is reported 1-based; an empty
        // sequence returns Intact(0).
        var index = 0;
        foreach (var (id, storedHash, expectedHash) in rows)
        {
            index++;
            // Ordinal comparison means a null stored hash never equals a non-null expected hash,
            // so a row without a hash always fails.
            if (!string.Equals(storedHash, expectedHash, StringComparison.Ordinal))
            {
                return AuditIntegrityVerdict.Broken(index, id);
            }
        }

        return AuditIntegrityVerdict.Intact(index);
    }

    /// <summary>
    /// Walks the persisted chain in chain order. The expected previous
    /// hash comes from the stored row, not the event fields, which lets
    /// the verdict distinguish changed event data from row deletion,
    /// replay, duplication, or tampering. Only a plain gap whose successor
    /// opens a fingerprinted recovery Incident — a row carrying
    /// recovered-gap markers and a linkage hash recomputed by
    /// <see cref="FiscalAuditLogHash.ComputeChained"/> at insert — is
    /// interpreted as a missing range; it moves the chain onto that
    /// recovery row and still requires the configured external head to
    /// match the final row's chain hash.
    /// </summary>
    public static AuditIntegrityVerdict CheckChain(
        IEnumerable<AuditChainRow>? rows,
        long expectedFirstSeq,
        string? startPrevHash,
        string? expectedHead)
    {
        if (rows is null)
        {
            return AuditIntegrityVerdict.NotChecked();
        }

        // Without an external head the end of the chain cannot be anchored, so nothing is walked
        // and no partial verdict is given.
        if (expectedHead is null)
        {
            return AuditIntegrityVerdict.MissingAnchor();
        }

        var index = 0;
        var expectedSeq = expectedFirstSeq;
        // A null start hash counts as empty, the same way ComputeChained frames a missing previous
        // hash.
        var previousHash = startPrevHash ?? string.Empty;
        int? firstRecoveryId = null;
        foreach (var row in rows)
        {
            index++;
            if (row.Recovery is { } recovery)
            {
                // A recovery row must open exactly where the walk expected the next row and sit
                // right after its declared range. Example: expected 5, missing 5..7, so the row's
                // Seq must be 8.
                if (recovery.MissingFromSeq != expectedSeq
                    || row.Seq != recovery.MissingToSeq + 1)
                {
                    return AuditIntegrityVerdict.SequenceGap(index, row.Id);
                }

                // The recovery row is checked against the hash it declares, not the running
                // previous hash, because the rows that would have carried that hash are gone.
                if (!string.Equals(row.PrevHash, recovery.LinkedToHash, StringComparison.Ordinal))
                {
                    return AuditIntegrityVerdict.Broken(index, row.Id);
                }

                if (!Fingerprinted(row))
                {
                    return AuditIntegrityVerdict.Broken(index, row.Id);
                }

                // Only the first recovery row's Id is reported; later ones still advance the
                // chain.
                firstRecoveryId ??= row.Id;
                previousHash = row.StoredHash;
                expectedSeq = row.Seq + 1;
                continue;
            }

            // Linkage is tested before sequence, so a replaced predecessor shows as Broken rather
            // than as a gap.
            if (!string.Equals(row.PrevHash, previousHash, StringComparison.Ordinal))
            {
                return AuditIntegrityVerdict.Broken(index, row.Id);
            }

            if (row.Seq != expectedSeq)
            {
                return AuditIntegrityVerdict.SequenceGap(index, row.Id);
            }

            if (!Fingerprinted(row))
            {
                return AuditIntegrityVerdict.Broken(index, row.Id);
            }

            previousHash = row.StoredHash;
            expectedSeq++;
        }

        // Removing trailing rows leaves every remaining link valid; only this head comparison
        // catches it. With no rows, the start hash itself must equal the head.
        if (!string.Equals(previousHash, expectedHead, StringComparison.Ordinal))
        {
            return AuditIntegrityVerdict.HeadMismatch(index);
        }

        return firstRecoveryId is not null
            ? AuditIntegrityVerdict.IntactWithIncident(index, firstRecoveryId.Value)
            : AuditIntegrityVerdict.Intact(index);
    }

    /// Whether the persisted hash is exactly
    /// <see cref="FiscalAuditLogHash.ComputeChained(int, long, string, string)"/>
    /// of the row's stored linkage fields.
    private static bool Fingerprinted(AuditChainRow row)
    {
        // This recomputes from the stored linkage fields alone, so editing any of them, or the
        // stored hash, fails the exact match below.
        var expected = FiscalAuditLogHash.ComputeChained(
            row.ChainVersion,
            row.Seq,
            row.ContentHash,
            row.PrevHash);
        return string.Equals(row.StoredHash, expected, StringComparison.Ordinal);
    }
}
