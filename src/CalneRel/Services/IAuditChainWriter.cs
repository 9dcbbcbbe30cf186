/*
 * Appends fiscal audit logs to a chain, checks whether appending is possible, and runs domain work
 * on a SQLite connection together with an audit entry as one atomic result.
 */
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

public interface IAuditChainWriter
{
    Task<AuditChainWriteResult> TryAppendAsync(FiscalAuditLog log);
    Task<AuditChainAppendRefusal> CheckAppendableAsync();
    Task<AuditChainAtomicResult<T>> ExecuteAtomicAsync<T>(FiscalAuditLog audit, Func<SQLiteConnection, T> domainWork);
}
