namespace CalneRel.Core.Audit;

public enum AuditIntegrityOutcome
{
    NotChecked,
    Verified,
    VerifiedWithIncident,
    Failed
}

/// <summary>
/// None comes first: it is the default that verdicts without a reason keep.
/// </summary>
public enum AuditIntegrityReason
{
    None,
    BrokenRow,
    SequenceGap,
    HeadMismatch,
    SealMismatch,
    MissingAnchor,
    RecoveryIncident
}

/// <summary>The operator-facing verdict from <see cref="AuditChainVerdictPresentation"/>.</summary>
public enum AuditChainVerdictCase
{
    NotActivated,
    NotChecked,
    Verified,
    Incident,
    Broken,
    InRecovery
}
