using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Boot-time Anchored Startup Recovery (Core <see cref="AuditChainStartupPolicy"/>):
/// run once at app start under the audit-chain gate. Pending wins;
/// pending promotes to committed ONLY inside its own pre-commit callback;
/// partial local states are settled only when Policy proves the candidate is
/// the sole crash residue; tampered/incomplete states block and are never
/// resealed. No domain writes.
/// </summary>
public sealed class AuditChainStartupRecovery
{
    private readonly IAuditChainAnchorStore _anchors;
    public AuditChainStartupRecovery(IAuditChainAnchorStore anchors) => _anchors = anchors;

    public async Task<AuditChainStartupResult> RunAsync(SQLiteConnection db)
    {
        ArgumentNullException.ThrowIfNull(db);
        // Checked before taking the gate, so a misuse returns without waiting or locking.
        if (db.IsInTransaction)
            // Misuse (review G25): recovery must own its transaction scope
            // and would otherwise commit the domain caller's transaction.
            return new AuditChainStartupResult(AuditChainStartupOutcome.CallerTransactionNotSupported,
                AuditChainRecoveryCause.None, 0);
        await AuditChainAppender.GateAsync();
        try
        {
            var instanceId = AuditChainSchema.EnsureDatabaseInstanceId(db);
            var state = db.Table<AuditChainStateRow>().First();
            AuditChainAnchor? committed;
            AuditChainAnchor? pending;
            try
            {
                committed = await _anchors.ReadCommittedAsync();
                pending = await _anchors.ReadPendingAsync();
            }
            catch
            {
                // Unreadable / corrupt anchor must not read as "no anchor".
                return new AuditChainStartupResult(AuditChainStartupOutcome.StoreUnavailable,
                    AuditChainRecoveryCause.None, 0);
            }
            // Highest sequenced row, or null on an empty chain; Resolve then falls back to the
            // committed floor or the seal.
            var head = db.Query<HeadRow>("SELECT Seq, HashValue FROM FiscalAuditLogs\r\n                  WHERE Seq IS NOT NULL ORDER BY Seq DESC LIMIT 1").FirstOrDefault();
            var seal = state.LegacySeal ?? "";
            var (headSeq, headHash) = AuditChainHead.Resolve(
                head?.Seq, head?.HashValue,
                committed?.FloorSeq ?? 0, committed?.FloorHash, seal);
            // Interrupted recovery closure: a normal
            // write boundary fails closed with RecoveryRequired while
            // retained recovery exists. Once an explicit operator closure
            // transaction committed, the exact retained head/hash and
            // durable trace identify the terminal state; finish it instead
            // of restarting the blocker forever.
            if (string.Equals(state.State, "RecoveryRequired", StringComparison.Ordinal)
                && await TryFinishInterruptedClosureAsync(db, committed, pending, instanceId, head) is { } finished)
            {
                return finished;
            }
            var decision = AuditChainStartupPolicy.Decide(
                state.State, committed, pending, instanceId, seal,
                Observe(db, pending), headSeq, headHash);
            switch (decision.Action)
            {
                case AuditChainStartupAction.NotActivated:
                    // Nothing proven / nothing committed — nothing to do here.
                    return new AuditChainStartupResult(AuditChainStartupOutcome.NotActivated,
                        AuditChainRecoveryCause.None, 0);
                case AuditChainStartupAction.ResumeActivation:
                    return new AuditChainStartupResult(AuditChainStartupOutcome.ActivationPending,
                        AuditChainRecoveryCause.None, 0);
                case AuditChainStartupAction.Healthy:
                    return new AuditChainStartupResult(AuditChainStartupOutcome.Healthy,
                        AuditChainRecoveryCause.None, decision.Head.Seq);
                case AuditChainStartupAction.PromotePending:
                    return await FinishAsync(db, decision.Head);
                default:
                    return Refuse(db, decision.Cause);
            }
        }
        finally
        {
            AuditChainAppender.ReleaseGate();
        }
    }

    /// <summary>See interrupted-recovery-closure check above. The pending
    /// candidate (if any) must prove this database's live identity, still
    /// be settleable, and name exactly the committed (or absent) head and
    /// one valid chained retained recovery row — through the closure's
    /// global hash chain. Returns null when this is not a finished closure.</summary>
    private async Task<AuditChainStartupResult?> TryFinishInterruptedClosureAsync(
        SQLiteConnection db, AuditChainAnchor? committed, AuditChainAnchor? pending,
        string instanceId, HeadRow? head)
    {
        // Pending wins over committed: an interrupted closure may have written its proposal
        // without promoting it.
        var candidate = pending ?? committed;
        if (candidate == null
            || string.IsNullOrWhiteSpace(candidate.DatabaseInstanceId)
            || !string.Equals(candidate.DatabaseInstanceId, instanceId, StringComparison.Ordinal)
            // Only a settleable candidate can have been the interrupted
            // recovery-closure work — a resumable pending proof means a
            // normal boot is still mid-flight.
            || candidate.Kind != AuditChainKind.AuditLog
            || candidate.ChainVersion != 3)
            return null;
        // The candidate must be exactly the current head; any row appended after it rules out a
        // finished closure.
        if (head == null || head.Seq != candidate.Seq)
            return null;
        var row = db.Query<FiscalAuditLog>(
            "SELECT * FROM FiscalAuditLogs WHERE Seq = ? LIMIT 1", candidate.Seq).FirstOrDefault();
        if (row?.Seq == null || !string.Equals(row.HashValue, candidate.RowHash, StringComparison.Ordinal))
            return null;
        // The head must be a recovery marker row, otherwise it is ordinary evidence, not a closure
        // trace.
        if (AuditChainRecoveryMarker.TryParse(row.LogType, row.Details) == null)
            return null;
        // The stored head row must re-derive its own stored hash (global
        // hash-trio gate) — the same verified closure that settled it.
        var expected = FiscalAuditLogHash.ComputeChained(
            row.ChainVersion ?? 3, row.Seq.Value,
            AuditLogStamp.ContentHash(row), row.PrevHash ?? "");
        if (!string.Equals(row.HashValue, expected, StringComparison.Ordinal))
            return null;
        if (pending != null)
        {
            try
            {
                // Promotion must succeed and then read back equal, so a concurrent writer's anchor
                // cannot be taken as ours.
                if (!await _anchors.PromoteAsync(pending))
                    return null;
                if (await _anchors.ReadCommittedAsync() != pending)
                    return null;
            }
            catch
            {
                return new AuditChainStartupResult(AuditChainStartupOutcome.StoreUnavailable,
                    AuditChainRecoveryCause.None, 0);
            }
        }
        // Written only after the anchor is committed; a crash before this line repeats the check
        // on the next boot.
        db.Execute("UPDATE AuditChainState SET State = ? WHERE Id = 1",
            AuditChainActivationState.Active.ToString());
        return new AuditChainStartupResult(AuditChainStartupOutcome.RecoveryClosed,
            AuditChainRecoveryCause.None, candidate.Seq);
    }

    private async Task<AuditChainStartupResult> FinishAsync(SQLiteConnection db, AuditChainAnchor pending)
    {
        try
        {
            // Promote only through THIS anchor (pre-commit callback write),
            // checking the returned value, then re-verify.
            if (!await _anchors.PromoteAsync(pending))
                return Refuse(db, AuditChainRecoveryCause.AnchorRaceLost);
            if (await _anchors.ReadCommittedAsync() != pending)
                return Refuse(db, AuditChainRecoveryCause.AnchorRaceLost);
        }
        catch
        {
            return new AuditChainStartupResult(AuditChainStartupOutcome.StoreUnavailable,
                AuditChainRecoveryCause.None, 0);
        }
        return new AuditChainStartupResult(AuditChainStartupOutcome.PendingPromoted,
            AuditChainRecoveryCause.None, pending.Seq);
    }

    /// <summary>
    /// Latches RecoveryRequired in the state row; the head is reported as 0 because nothing is
    /// trusted.
    /// </summary>
    private static AuditChainStartupResult Refuse(SQLiteConnection db, AuditChainRecoveryCause cause)
    {
        db.Execute("UPDATE AuditChainState SET State = ? WHERE Id = 1",
            AuditChainActivationState.RecoveryRequired.ToString());
        return new AuditChainStartupResult(AuditChainStartupOutcome.RecoveryRequired, cause, 0);
    }

    private static PendingRowObservation Observe(SQLiteConnection db, AuditChainAnchor? pending)
    {
        if (pending == null)
            return PendingRowObservation.Missing;
        // Compare the head hash CONTENT (bit-exact against the
        // pending principal), not whether any canonical audit row exists —
        // an unrelated row must not cause a real candidate to be discarded,
        // and a prior failed activation's row must not masquerade as this
        // candidate's. Identity (instance) was proven inside Policy;
        // provenance History/Activation is enforced by the atomic activator.
        var row = db.Query<HeadRow>(
            "SELECT Seq, HashValue FROM FiscalAuditLogs WHERE Seq = ? LIMIT 1", pending.Seq).FirstOrDefault();
        if (row == null)
            return PendingRowObservation.Missing;
        // Any content mismatch at the candidate seq, including a
        // caller-supplied non-canonical case variant of the head (audit
        // hardening G17): byte-exact only, never case-insensitive.
        if (!string.Equals(row.HashValue, pending.RowHash, StringComparison.Ordinal))
            return PendingRowObservation.ConflictingHashAtSameSeq;
        return PendingRowObservation.Present;
    }

    private sealed class HeadRow
    {
        public long Seq { get; set; }
        public string? HashValue { get; set; }
    }
}
