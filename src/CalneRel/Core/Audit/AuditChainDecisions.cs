namespace CalneRel.Core.Audit;

/// <summary>What was found at the pending anchor's seq.</summary>
public enum PendingRowObservation
{
    Missing,
    Present,
    ConflictingHashAtSameSeq
}

/// <summary>The action chosen by <see cref="AuditChainStartupPolicy"/>.</summary>
public enum AuditChainStartupAction
{
    NotActivated,
    ResumeActivation,
    PromotePending,
    Healthy,
    RecoveryRequired
}

/// <summary>The action chosen by <see cref="AuditChainRecovery.Decide"/>.</summary>
public enum AuditChainRecoveryAction
{
    NotActivated,
    UseCommitted,
    PromotePending,
    RecoveryRequired
}

/// <summary>The decision of <see cref="AuditChainRecovery.DecideActivation"/>.</summary>
public enum AuditChainActivationDecision
{
    StayLegacy,
    Resume,
    CompleteActivation,
    AlreadyActive,
    RecoveryRequired
}
