namespace CalneRel.Services;

/// <summary>Outcome of one <see cref="AuditChainArchiver"/> run; only Archived moved rows.</summary>
public enum AuditArchiveOutcome
{
    Archived,
    NothingToArchive,
    NotActive,
    ChainNotSound,
    SinkFailed,
    StoreUnavailable,
    CallerTransactionNotSupported
}
