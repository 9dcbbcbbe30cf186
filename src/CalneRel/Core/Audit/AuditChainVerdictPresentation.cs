namespace CalneRel.Core.Audit;

/// <summary>
/// Pure mapping from the readiness state + structural verdict to the
/// operator-facing verdict. Kept free of any UI or persistence dependency
/// so every verdict case is directly unit-testable.
/// </summary>
public static class AuditChainVerdictPresentation
{
    /// <param name="state">Reconciled readiness state.</param>
    /// <param name="outcome">Shared structural verdict; only used when
    /// the state is Active.</param>
    public static AuditChainVerdictCase Describe(
        bool activated, AuditChainActivationState state, AuditIntegrityOutcome outcome)
    {
        // Genuinely-unactivated only — RecoveryRequired
        // must never be relabelled NotActivated.
        if ((!activated && state != AuditChainActivationState.RecoveryRequired) || state == AuditChainActivationState.Legacy) return AuditChainVerdictCase.NotActivated;

        // RecoveryRequired short-circuits before the outcome is looked at,
        // so suspect data can never render as reassuring.
        if (state == AuditChainActivationState.RecoveryRequired) return AuditChainVerdictCase.InRecovery;

        // During ActivationPending the outcome must never display Verified.
        if (state == AuditChainActivationState.ActivationPending) return AuditChainVerdictCase.NotChecked;

        // Only Active reaches here; any outcome not listed, including NotChecked, shows NotChecked
        // rather than a pass.
        return outcome switch
        {
            AuditIntegrityOutcome.Verified => AuditChainVerdictCase.Verified,
            AuditIntegrityOutcome.VerifiedWithIncident => AuditChainVerdictCase.Incident,
            AuditIntegrityOutcome.Failed => AuditChainVerdictCase.Broken,
            _ => AuditChainVerdictCase.NotChecked
        };
    }

    /// <summary>True only for the case the UI must render as "Integrity verified".</summary>
    public static bool IsReassuring(AuditChainVerdictCase verdict) =>
        verdict == AuditChainVerdictCase.Verified;
}
