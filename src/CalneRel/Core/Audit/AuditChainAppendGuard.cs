namespace CalneRel.Core.Audit;

/// <summary>
/// Hard refusal gate.  Decides, BEFORE any edge or audit hash is built,
/// whether an append is allowed.  Fail-closed and deterministic — no IO, no
/// database, fully unit-testable.
///
/// The mandatory refusal rules live here:
///   * any state other than <see cref="AuditChainActivationState.Active"/> ⇒ <see cref="AuditChainAppendRefusal.NotActive"/>
///   * anchor instance != database instance ⇒ <see cref="AuditChainAppendRefusal.ForeignDatabase"/>
///   * committed seal != database LegacySeal ⇒ <see cref="AuditChainAppendRefusal.LegacySealMismatch"/>
///   * any pending anchor ⇒ <see cref="AuditChainAppendRefusal.PendingUnresolved"/> (or a more specific pending refusal)
///
/// And the head-continuity rule:
///   * pending empty and (DB head seq,hash) != committed anchor's ⇒ <see cref="AuditChainAppendRefusal.HeadMismatch"/>
/// </summary>
public static class AuditChainAppendGuard
{
    /// <param name="committed">The committed (accepted) anchor, or null when none exists yet.</param>
    /// <param name="pending">The pending (not yet committed) anchor, or null when none is pending.</param>
    /// <param name="databaseInstanceId">This database file's own instance id.</param>
    /// <param name="state">The resolved activation state of the running app.</param>
    /// <param name="databaseLegacySeal">The seal recomputed from THIS database.</param>
    /// <param name="dbHeadSeq">Head seq of the chain the database actually holds.</param>
    /// <param name="dbHeadHash">Head row hash the database actually holds.</param>
    public static AuditChainAppendRefusal Check(
        AuditChainAnchor? committed,
        AuditChainAnchor? pending,
        string databaseInstanceId,
        AuditChainActivationState state,
        string databaseLegacySeal,
        long dbHeadSeq,
        string dbHeadHash)
    {
        // (1) only an active chain may be appended to.
        if (state != AuditChainActivationState.Active)
            return AuditChainAppendRefusal.NotActive;

        // (2) instance/kind/version guard on every anchor this code sees.
        foreach (var anchor in new[] { committed, pending })
        {
            // A null committed anchor is let through here so the more specific NoCommittedAnchor
            // refusal below can report it; a null pending anchor is the normal case.
            if (anchor is null) continue;
            // A blank id is refused even when the database id is also blank, so two empty ids
            // never count as a match.
            if (string.IsNullOrWhiteSpace(anchor.DatabaseInstanceId)
                || !string.Equals(anchor.DatabaseInstanceId, databaseInstanceId, StringComparison.Ordinal))
                return AuditChainAppendRefusal.ForeignDatabase;
            // Kind and version are checked on the pending anchor too, so a pending anchor from
            // another chain kind or version refuses the append before any pending-specific rule
            // runs.
            if (anchor.Kind != AuditChainKind.AuditLog)
                return AuditChainAppendRefusal.WrongChainKind;
            // Only chain version 3 is accepted; any other value, including the default 0 of an
            // unset anchor, is refused.
            if (anchor.ChainVersion != 3)
                return AuditChainAppendRefusal.UnsupportedChainVersion;
        }

        // Checked after the loop so a foreign or mis-kinded pending anchor is reported ahead of a
        // missing committed one.
        if (committed is null)
            return AuditChainAppendRefusal.NoCommittedAnchor;

        // (3) the failure for which this entire mechanism exists.
        if (!string.Equals(committed.LegacySeal, databaseLegacySeal, StringComparison.Ordinal))
            return AuditChainAppendRefusal.LegacySealMismatch;

        // A pending anchor always produces a refusal; the two checks inside only choose a more
        // specific reason. For example, committed Seq 10 with pending Seq 12 gives
        // PendingNotContiguous, and pending Seq 11 gives PendingUnresolved.
        if (pending is not null)
        {
            // A crashed insert may leave at most ONE candidate: contiguous and
            // with the very seal this database already holds.
            if (pending.Seq != committed.Seq + 1)
                return AuditChainAppendRefusal.PendingNotContiguous;
            // Pending and committed seals must match, so a pending anchor can never carry a
            // re-seal into the chain.
            if (!string.Equals(pending.LegacySeal, committed.LegacySeal, StringComparison.Ordinal))
                return AuditChainAppendRefusal.PendingSealMismatch;

            // The row is/was the pending edge — minting another would ratify
            // a second candidate.  Recovery reconciles a pending that
            // DID commit; this gate simply refuses to append over one.
            return AuditChainAppendRefusal.PendingUnresolved;
        }

        // (4) head continuity between the on-disk chain and the committed anchor.
        if (dbHeadSeq != committed.Seq
            || !string.Equals(dbHeadHash, committed.RowHash, StringComparison.Ordinal))
            return AuditChainAppendRefusal.HeadMismatch;

        // Reached only with an active state, a matching own-instance committed anchor, an equal
        // seal, no pending anchor and a database head equal to the committed head.
        return AuditChainAppendRefusal.None;
    }
}
