namespace CalneRel.Core.Audit;

/// <summary>
/// Why <see cref="AuditChainAppendGuard"/> refuses an append; None allows it.
/// </summary>
public enum AuditChainAppendRefusal
{
    None,
    NotActive,
    ForeignDatabase,
    WrongChainKind,
    UnsupportedChainVersion,
    NoCommittedAnchor,
    LegacySealMismatch,
    PendingNotContiguous,
    PendingSealMismatch,
    PendingUnresolved,
    HeadMismatch,
    CallerTransactionNotSupported
}
