namespace CalneRel.Core.Audit;

/// <summary>A durable chain-anchor value.  All public members are immutable:
/// callers receive a complete value rather than a half-written row.</summary>
public sealed record AuditChainAnchor
{
    /// <summary>Logical database instance id.  An anchor whose id differs
    /// belongs to another database and MUST be refused.</summary>
    public string DatabaseInstanceId { get; init; } = "";

    public AuditChainKind Kind { get; init; }
    public int ChainVersion { get; init; }

    /// <summary>Head row identity and hash of the committed (accepted) chain.</summary>
    public long Seq { get; init; }
    public string RowHash { get; init; } = "";

    /// <summary>Seal ratified at activation — must equal the database LegacySeal,
    /// which is the invariant that blocks a re-seal.</summary>
    public string LegacySeal { get; init; } = "";

    /// <summary>Legacy prefix retirement pointer.</summary>
    public long FloorSeq { get; init; }
    public string FloorHash { get; init; } = "";

    public string ManifestHash { get; init; } = "";
}

/// <summary>Outcome of recovering the durable chain-anchor transaction.</summary>
public sealed record AuditChainRecoveryDecision(
    AuditChainRecoveryAction Action,
    AuditChainRecoveryCause Cause,
    AuditChainAnchor? Head);

/// <summary>Pure reconciliation of a committed / pending anchor pair against the
/// observed pending row.  No IO: the caller observes the one pending row and
/// passes the result in.  A foreign instance is refused before the pending row
/// is considered.</summary>
public static class AuditChainRecovery
{
    /// <summary>
    /// Unlike the append guard, this does not check kind, version or seal; only the instance id is
    /// checked before the pending row is used.
    /// </summary>
    public static AuditChainRecoveryDecision Decide(
        AuditChainAnchor? committed,
        AuditChainAnchor? pending,
        string databaseInstanceId,
        PendingRowObservation pendingRow)
    {
        // 0. No anchor at all: the chain was never activated.
        if (committed is null && pending is null)
            return new(AuditChainRecoveryAction.NotActivated, AuditChainRecoveryCause.None, null);

        // 1. Foreign-instance refusal wins before observing the pending row.
        foreach (var anchor in new[] { committed, pending })
        {
            // A committed or pending anchor may be missing here, but not both, since step 0 has
            // already returned for that case.
            if (anchor is null) continue;
            // Either anchor with a blank or different instance id makes the result
            // RecoveryRequired, even when the other anchor matches.
            if (string.IsNullOrWhiteSpace(anchor.DatabaseInstanceId)
                || !string.Equals(anchor.DatabaseInstanceId, databaseInstanceId, StringComparison.Ordinal))
                return new(AuditChainRecoveryAction.RecoveryRequired, AuditChainRecoveryCause.ForeignDatabase, null);
        }

        // 2. No pending candidate: use the committed anchor.
        if (pending is null)
            return new(AuditChainRecoveryAction.UseCommitted, AuditChainRecoveryCause.None, committed);

        // 3. Use the observed row to decide whether the candidate committed.
        return pendingRow switch
        {
            PendingRowObservation.Present => new(
                AuditChainRecoveryAction.PromotePending,
                AuditChainRecoveryCause.None,
                pending),
            PendingRowObservation.ConflictingHashAtSameSeq => new(
                AuditChainRecoveryAction.RecoveryRequired,
                AuditChainRecoveryCause.ConflictingRowAtSeq,
                null),
            _ => new(
                AuditChainRecoveryAction.RecoveryRequired,
                AuditChainRecoveryCause.IndeterminateAppend,
                null),
        };
    }

    /// <summary>
    /// The pure activation transition: given the activation state and the seal
    /// stored in the anchor beside the recomputed one, decide whether a crashed
    /// first-activation may COMPLETE its promotion.
    ///
    /// Deterministic and database-free — the caller loads the anchor and
    /// recomputes the seal, then asks this what to do.
    /// </summary>
    public static AuditChainActivationDecision DecideActivation(
        AuditChainActivationState state, string sealInAnchor, string sealRecomputed)
    {
        // Only ActivationPending can lead to completion, and only when the two seals are equal and
        // non-empty. Two empty seals go to RecoveryRequired, not CompleteActivation.
        return state switch
        {
            // Genuinely legacy: no anchor to complete.
            AuditChainActivationState.Legacy => AuditChainActivationDecision.StayLegacy,

            // Already enforced — nothing to resume.
            AuditChainActivationState.Active => AuditChainActivationDecision.AlreadyActive,

            // Crashed first-activation: complete it ONLY if the anchor's seal is
            // present and equals the recomputed seal.
            AuditChainActivationState.ActivationPending
                => !string.IsNullOrEmpty(sealInAnchor)
                   && string.Equals(sealInAnchor, sealRecomputed, StringComparison.Ordinal)
                    ? AuditChainActivationDecision.CompleteActivation
                    : AuditChainActivationDecision.RecoveryRequired,

            // An unknown state is never resumed.
            _ => AuditChainActivationDecision.RecoveryRequired,
        };
    }
}
