namespace CalneRel.Core.Audit;

/// <summary>
/// Why the chain needs recovery; None when it does not. Written by name into recovery markers.
/// </summary>
public enum AuditChainRecoveryCause
{
    None,
    AlreadyInRecovery,
    AnchorMissing,
    AnchorOnUnactivatedDatabase,
    AnchorRaceLost,
    ConflictingRowAtSeq,
    ForeignDatabase,
    HeadMismatch,
    IndeterminateAppend,
    LegacySealMismatch,
    PendingNotContiguous,
    UnrecognisedState,
    UnsupportedChainVersion,
    WrongChainKind
}
