namespace CalneRel.Core.Audit;

/// <summary>
/// Which hash chain an anchor belongs to. Anchors are stored with the member's name.
/// </summary>
public enum AuditChainKind
{
    AuditLog,
    TransmissionLedger
}
