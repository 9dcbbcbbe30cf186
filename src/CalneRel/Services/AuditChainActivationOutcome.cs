namespace CalneRel.Services;

/// <summary>Outcome of <see cref="AuditChainActivation.ActivateAsync"/>.</summary>
public enum AuditChainActivationOutcome
{
    Activated,
    AlreadyActive,
    RecoveryRequired
}
