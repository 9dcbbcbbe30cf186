/*
 * Outcome enums for audit chain startup, writing and closure. The startup and closure sets both
 * include StoreUnavailable and CallerTransactionNotSupported, while a write has only Chained.
 */
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

public enum AuditChainStartupOutcome
{
    NotActivated,
    ActivationPending,
    Healthy,
    PendingPromoted,
    RecoveryRequired,
    RecoveryClosed,
    StoreUnavailable,
    CallerTransactionNotSupported
}

public enum AuditChainWriteOutcome { Chained }
public enum AuditChainClosureOutcome
{
    Closed,
    NotInRecovery,
    NothingToRecover,
    OperatorRequired,
    ReasonRequired,
    StoreUnavailable,
    CallerTransactionNotSupported
}
