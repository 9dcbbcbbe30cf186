namespace CalneRel.Core.Audit;

public sealed record AuditChainStartupDecision(
    AuditChainStartupAction Action,
    AuditChainRecoveryCause Cause,
    AuditChainAnchor? Head);

/// <summary>
/// Pure decision table for what Startup does about the audit chain.
/// </summary>
public static class AuditChainStartupPolicy
{
    /// <param name="state">Raw persisted state. Null or blank reads as
    ///     Legacy; any other value that is not one of the four known names
    ///     reads as an unrecognised state and recovers, never promotes to Active.</param>
    public static AuditChainStartupDecision Decide(
        string? state,
        AuditChainAnchor? committed,
        AuditChainAnchor? pending,
        string databaseInstanceId,
        string databaseLegacySeal,
        PendingRowObservation pendingRow,
        long dbHeadSeq,
        string dbHeadHash)
    {
        // Computed before the state checks because the Legacy branch needs it.
        var anyAnchorPresent = committed is not null || pending is not null;

        // Legacy — or a state column that's absent or empty for whatever
        // reason — is not Active. An unactivated database with chain-shaped
        // data in it needs a human, not a silent promotion.
        if (string.IsNullOrWhiteSpace(state) ||
            string.Equals(state, "Legacy", StringComparison.Ordinal))
        {
            return anyAnchorPresent
                ? Recovery(AuditChainRecoveryCause.AnchorOnUnactivatedDatabase)
                : new(AuditChainStartupAction.NotActivated, AuditChainRecoveryCause.None, null);
        }

        // Activation was started but not finished: resume it. No anchor is
        // needed on this branch at all.
        if (string.Equals(state, "ActivationPending", StringComparison.Ordinal))
            return new(AuditChainStartupAction.ResumeActivation, AuditChainRecoveryCause.None, null);

        // Was already in recovery: stop.
        if (string.Equals(state, "RecoveryRequired", StringComparison.Ordinal))
            return Recovery(AuditChainRecoveryCause.AlreadyInRecovery);

        // Only the exact, case-sensitive name "Active" reaches the anchor checks; anything else
        // recovers.
        if (!string.Equals(state, "Active", StringComparison.Ordinal))
            return Recovery(AuditChainRecoveryCause.UnrecognisedState);

        // Every anchor found must name this database.
        foreach (var anchor in new[] { committed, pending })
        {
            if (anchor is null) continue;
            if (string.IsNullOrWhiteSpace(anchor.DatabaseInstanceId) ||
                !string.Equals(anchor.DatabaseInstanceId, databaseInstanceId, StringComparison.Ordinal))
                return Recovery(AuditChainRecoveryCause.ForeignDatabase);

            // A correctly shaped anchor of the wrong kind is not usable.
            if (anchor.Kind != AuditChainKind.AuditLog)
                return Recovery(AuditChainRecoveryCause.WrongChainKind);

            // Only chain version 3 is accepted; any other value recovers.
            if (anchor.ChainVersion != 3)
                return Recovery(AuditChainRecoveryCause.UnsupportedChainVersion);

            // The anchor's legacy seal must match the database's.
            if (!string.Equals(anchor.LegacySeal, databaseLegacySeal, StringComparison.Ordinal))
                return Recovery(AuditChainRecoveryCause.LegacySealMismatch);
        }

        // Checked after the loop, so a bad pending anchor is reported before a missing committed
        // one.
        if (committed is null)
            return Recovery(AuditChainRecoveryCause.AnchorMissing);

        if (pending is not null)
        {
            // Pending must be exactly one past committed, e.g. committed Seq 41 needs pending Seq
            // 42.
            if (pending.Seq != committed.Seq + 1)
                return Recovery(AuditChainRecoveryCause.PendingNotContiguous);

            // Promotion requires the pending row to be present and to be the database head with
            // the same hash; any other observation recovers, with no fallback to the committed
            // anchor.
            var pendingRowDecision = pendingRow switch
            {
                PendingRowObservation.Present =>
                    dbHeadSeq == pending.Seq &&
                    string.Equals(dbHeadHash, pending.RowHash, StringComparison.Ordinal)
                        ? new AuditChainStartupDecision(
                            AuditChainStartupAction.PromotePending,
                            AuditChainRecoveryCause.None,
                            pending)
                        : Recovery(AuditChainRecoveryCause.HeadMismatch),

                PendingRowObservation.ConflictingHashAtSameSeq =>
                    Recovery(AuditChainRecoveryCause.ConflictingRowAtSeq),

                _ => Recovery(AuditChainRecoveryCause.IndeterminateAppend)
            };

            return pendingRowDecision;
        }

        // With no pending anchor the database head must match the committed anchor in both seq and
        // hash.
        if (dbHeadSeq != committed.Seq ||
            !string.Equals(dbHeadHash, committed.RowHash, StringComparison.Ordinal))
            return Recovery(AuditChainRecoveryCause.HeadMismatch);

        return new(AuditChainStartupAction.Healthy, AuditChainRecoveryCause.None, committed);
    }

    /// <summary>
    /// Every recovery decision carries no head anchor.
    /// </summary>
    private static AuditChainStartupDecision Recovery(AuditChainRecoveryCause cause) =>
        new(AuditChainStartupAction.RecoveryRequired, cause, null);
}
