/*
 * Closes a RecoveryRequired audit chain by appending one CHAIN_RECOVERY row that records the gap
 * the startup policy still reports. Input checks run first, then all work runs under the appender
 * gate. The order is fixed: the new anchor is written to the store as pending, the row is inserted
 * in its own transaction, the anchor is promoted, and only then is the state set to Active.
 * Observe tells the policy whether the pending anchor's row exists with the same hash.
 */
namespace CalneRel.Services
{
    using CalneRel.Core.Audit;
    using CalneRel.Models.Database;
    using SQLite;

    /// <summary>
    /// MarkerSeq is 0 and Marker is null on every outcome reached before the marker row is
    /// inserted.
    /// </summary>
    public sealed record AuditChainClosureResult(AuditChainClosureOutcome Outcome,
        long MarkerSeq, AuditChainRecoveryMarker Marker);

    /// <summary>
    /// Owner-initiated closure of a later recovery condition. It closes exactly the
    /// observed hole: it neither marks a PendingCommit closed nor presents an
    /// existing recovery marker as optional or closed.
    /// </summary>
    public sealed class AuditChainRecoveryClosure
    {
        /// <summary>
        /// Read for the committed and pending anchors, then written twice: once as pending, then
        /// promoted.
        /// </summary>
        private readonly IAuditChainAnchorStore _anchors;
        public AuditChainRecoveryClosure(IAuditChainAnchorStore anchors) => _anchors = anchors;

        public async Task<AuditChainClosureResult> CloseAsync(SQLiteConnection db,
            string operatorId, string reason)
        {
            ArgumentNullException.ThrowIfNull(db);
            // Refused because the method later opens and commits its own transaction for the
            // marker insert.
            if (db.IsInTransaction)
                return new(AuditChainClosureOutcome.CallerTransactionNotSupported, 0, null);
            if (string.IsNullOrWhiteSpace(operatorId))
                return new(AuditChainClosureOutcome.OperatorRequired, 0, null);
            if (string.IsNullOrWhiteSpace(reason))
                return new(AuditChainClosureOutcome.ReasonRequired, 0, null);
            // Every return from here on runs the finally block, so the gate is always released.
            await AuditChainAppender.GateAsync();
            try
            {
                string instanceId = AuditChainSchema.EnsureDatabaseInstanceId(db);
                // First cannot come up empty, because EnsureDatabaseInstanceId inserts row 1 when
                // it is absent.
                var state = db.Table<AuditChainStateRow>().First();
                if (!string.Equals(state.State, "RecoveryRequired",
                    StringComparison.Ordinal))
                    return new(AuditChainClosureOutcome.NotInRecovery, 0, null);

                AuditChainAnchor? committed, pending;
                try
                {
                    committed = await _anchors.ReadCommittedAsync();
                    pending = await _anchors.ReadPendingAsync();
                }
                catch { return new(AuditChainClosureOutcome.StoreUnavailable, 0, null); }

                var head = db.Query<HeadRow>(@"SELECT Seq, HashValue FROM FiscalAuditLogs
                  WHERE Seq IS NOT NULL ORDER BY Seq DESC LIMIT 1").FirstOrDefault();
                string legacySeal = state.LegacySeal ?? "";
                var (tableHeadSeq, tableHeadHash) = AuditChainHead.Resolve(
                    head?.Seq, head?.HashValue,
                    committed?.FloorSeq ?? 0, committed?.FloorHash, legacySeal);
                // The recovery decision is recomputed from live data, so a condition that has
                // already cleared writes no marker.
                var decision = AuditChainStartupPolicy.Decide("Active", committed,
                    pending, instanceId, legacySeal,
                    Observe(db, pending), tableHeadSeq, tableHeadHash);
                if (decision.Action != AuditChainStartupAction.RecoveryRequired)
                    return new(AuditChainClosureOutcome.NothingToRecover, 0, null);

                // Example: committed Seq 10, pending Seq 12, table head 11 gives markerSeq 13 and
                // a missing range of 12..12, linked to the pending hash.
                long floor = committed?.Seq ?? 0;
                string floorHash = committed?.RowHash ?? "";
                // The marker takes the next sequence after every known row, so it closes
                // the interval from the table head through the row before itself.
                long markerSeq = Math.Max(Math.Max(floor, pending?.Seq ?? 0), tableHeadSeq) + 1;
                // Link the marker to the accepted row it witnesses, so a verifier can
                // anchor it rather than treating it as the repair of an absence.
                string link = pending is not null && pending.Seq >= floor && pending.Seq >= tableHeadSeq
                    ? pending.RowHash
                    : (floor >= tableHeadSeq && committed is not null ? committed.RowHash : tableHeadHash);
                var marker = new AuditChainRecoveryMarker
                {
                    Cause = decision.Cause, MissingFromSeq = tableHeadSeq + 1,
                    MissingToSeq = markerSeq - 1, LinkedToHash = link,
                    AnchorSeq = floor, AnchorHash = floorHash,
                    PendingSeq = pending?.Seq, PendingHash = pending?.RowHash,
                    TableHeadSeq = tableHeadSeq, TableHeadHash = tableHeadHash,
                    OperatorId = operatorId.Trim(),
                    Reason = reason.Trim(), RecordedAtUtc = DateTime.UtcNow,
                };
                var row = new FiscalAuditLog { LogType = "CHAIN_RECOVERY",
                    Timestamp = marker.RecordedAtUtc, Username = marker.OperatorId,
                    Details = marker.ToCanonicalText(), Seq = markerSeq, PrevHash = link,
                    ChainVersion = 3,
                    HashVersion = 3 };
                // The hash is computed last because ContentHash reads the finished row; changing
                // any field after this breaks the chain.
                row.HashValue = FiscalAuditLogHash.ComputeChained(3,
                    markerSeq, AuditLogStamp.ContentHash(row), link);
                var announced = new AuditChainAnchor {
                    DatabaseInstanceId = instanceId, Kind = AuditChainKind.AuditLog,
                    ChainVersion = 3, Seq = markerSeq,
                    RowHash = row.HashValue, LegacySeal = legacySeal,
                    FloorSeq = committed?.FloorSeq ?? 0,
                    FloorHash = committed?.FloorHash ?? "" };
                // The anchor is announced before the insert, so a row cannot be committed without
                // the store first knowing its hash.
                try { await _anchors.WritePendingAsync(announced); }
                catch { return new(AuditChainClosureOutcome.StoreUnavailable, 0, null); }
                db.BeginTransaction();
                // If the insert fails, the rollback runs and the exception propagates; the state
                // stays RecoveryRequired while the pending anchor remains written.
                try { db.Insert(row); db.Commit(); }
                catch
                {
                    try { db.Rollback(); } catch { }
                    throw;
                }
                try
                {
                    // Once the row is committed, a failed promotion still returns the sequence and
                    // marker, but the state is left as RecoveryRequired.
                    if (!await _anchors.PromoteAsync(announced))
                        return new(AuditChainClosureOutcome.StoreUnavailable, markerSeq, marker);
                }
                catch { return new(AuditChainClosureOutcome.StoreUnavailable, markerSeq, marker); }
                // State changes to Active only after both the row and the promoted anchor exist.
                db.Execute("UPDATE AuditChainState SET State = ? WHERE Id = 1",
                    "Active");
                return new(AuditChainClosureOutcome.Closed, markerSeq, marker);
            }
            finally { AuditChainAppender.ReleaseGate(); }
        }

        /// <summary>
        /// Returns Missing when there is no pending anchor or no row at its sequence, Present when
        /// the hashes match, and ConflictingHashAtSameSeq otherwise.
        /// </summary>
        private static PendingRowObservation Observe(SQLiteConnection db, AuditChainAnchor? pending)
        {
            if (pending is null) return PendingRowObservation.Missing;
            var row = db.Query<HeadRow>("SELECT Seq, HashValue FROM FiscalAuditLogs WHERE Seq = ? LIMIT 1",
                pending.Seq).FirstOrDefault();
            return row is null ? PendingRowObservation.Missing
                : string.Equals(row.HashValue, pending.RowHash, StringComparison.Ordinal)
                ? PendingRowObservation.Present : PendingRowObservation.ConflictingHashAtSameSeq;
        }

        /// <summary>
        /// Target type for the two raw queries that read only Seq and HashValue.
        /// </summary>
        private sealed class HeadRow
        {
            public long Seq { get; set; }
            public string HashValue { get; set; }
        }
    }
}
