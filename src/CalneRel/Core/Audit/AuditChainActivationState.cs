namespace CalneRel.Core.Audit;

/// <summary>
/// Activation state of the audit chain, stored by name in AuditChainState.State.
/// </summary>
public enum AuditChainActivationState
{
    NotActivated,
    Legacy,
    ActivationPending,
    Active,
    RecoveryRequired
}
