using System;
using System.Linq;
using System.Threading.Tasks;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Outcome and Refusal are separate: a row can be Chained while the refusal is still
/// PendingUnresolved because promotion did not finish.
/// </summary>
public sealed record AuditChainAtomicResult<T>(
    T Value,
    AuditChainWriteOutcome Outcome,
    AuditChainAppendRefusal Refusal,
    long Seq);

/// <summary>
/// One canonical audit-chain transaction for a domain mutation. The committed+pending anchor pair is
/// checked under the shared gate before the domain callback runs; the callback's work and the chained
/// audit row then commit in one SQLite transaction on the same connection. SQLite rollback is attempted
/// before anchor cleanup, never the reverse.
/// </summary>
public sealed class AuditChainAtomicWriter
{
    private readonly IAuditChainAnchorStore _anchors;

    public AuditChainAtomicWriter(IAuditChainAnchorStore anchors)
    {
        // Unlike the appender, a null store is rejected when the writer is built rather than when
        // it is first used.
        _anchors = anchors ?? throw new ArgumentNullException(nameof(anchors));
    }

    /// <param name="domainWork">Runs inside the transaction: MUST NOT commit, write files, or await.</param>
    public async Task<AuditChainAtomicResult<T?>> ExecuteAsync<T>(
        SQLiteConnection db,
        FiscalAuditLog audit,
        Func<SQLiteConnection, T?> domainWork)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(domainWork);
        if (db.IsInTransaction)
        {
            // The outer transaction would own the commit, so the domain work and the audit row
            // could not be committed or rolled back as one unit.
            throw new InvalidOperationException(
                "Atomic audit work cannot start inside a caller-owned SQLite transaction.");
        }

        await AuditChainAppender.GateAsync();
        try
        {
            // Checked again after the gate wait, because the caller may have opened a transaction
            // on this connection while this call was waiting.
            if (db.IsInTransaction)
            {
                throw new InvalidOperationException(
                    "A SQLite transaction appeared before the audit-chain transaction could start.");
            }

            AuditChainAnchor? guardedCommitted = null;
            AuditChainAppendRefusal guardRefusal;
            try
            {
                var state = db.Table<AuditChainStateRow>().FirstOrDefault();
                guardedCommitted = await _anchors.ReadCommittedAsync();
                var pending = await _anchors.ReadPendingAsync();
                var head = db.Query<HeadRow>(
                    "SELECT Seq, HashValue FROM FiscalAuditLogs\r\n" +
                    "                      WHERE Seq IS NOT NULL ORDER BY Seq DESC LIMIT 1").FirstOrDefault();
                string legacySeal = state?.LegacySeal ?? "";
                var (headSeq, headHash) = AuditChainHead.Resolve(
                    head?.Seq,
                    head?.HashValue,
                    guardedCommitted?.FloorSeq ?? 0,
                    guardedCommitted?.FloorHash,
                    legacySeal);
                guardRefusal = AuditChainAppendGuard.Check(
                    guardedCommitted,
                    pending,
                    state?.DatabaseInstanceId ?? "",
                    ParseState(state?.State),
                    legacySeal,
                    headSeq,
                    headHash);
            }
            catch
            {
                // An unreadable anchor or state is always refused.
                guardRefusal = AuditChainAppendRefusal.NotActive;
            }

            if (guardRefusal != AuditChainAppendRefusal.None)
            {
                throw new InvalidOperationException(
                    $"The canonical audit chain is not writable ({guardRefusal}).");
            }

            AuditChainAnchor? announced = null;
            bool rollbackConfirmed = false;
            db.BeginTransaction();
            try
            {
                // Domain work runs before the hash is computed, so the audit row may depend on its
                // result; if it throws, nothing has been announced and the pending anchor is
                // untouched.
                var result = domainWork(db);

                // Safe to dereference: the guard returns None only with a committed anchor
                // present, otherwise the throw above runs first.
                long seq = guardedCommitted!.Seq + 1;
                string contentHash = AuditLogStamp.ContentHash(audit);
                string rowHash = FiscalAuditLogHash.ComputeChained(
                    3, seq, contentHash, guardedCommitted.RowHash);
                audit.Seq = seq;
                audit.PrevHash = guardedCommitted.RowHash;
                audit.ChainVersion = 3;
                audit.HashVersion = 3;
                audit.HashValue = rowHash;
                announced = guardedCommitted with { Seq = seq, RowHash = rowHash };

                // The pending anchor is written before the INSERT, so an interrupted commit leaves
                // a recovery record behind.
                await _anchors.WritePendingAsync(announced);
                db.Insert(audit);
                db.Commit();
                // Once Commit succeeds, a promotion failure is reported instead of thrown, so the
                // catch below never rolls back a committed write.
                try
                {
                    if (!await _anchors.PromoteAsync(announced))
                    {
                        return new AuditChainAtomicResult<T?>(
                            result,
                            AuditChainWriteOutcome.Chained,
                            AuditChainAppendRefusal.PendingUnresolved,
                            announced.Seq);
                    }
                }
                catch
                {
                    return new AuditChainAtomicResult<T?>(
                        result,
                        AuditChainWriteOutcome.Chained,
                        AuditChainAppendRefusal.PendingUnresolved,
                        announced.Seq);
                }

                return new AuditChainAtomicResult<T?>(
                    result, AuditChainWriteOutcome.Chained, AuditChainAppendRefusal.None, announced.Seq);
            }
            catch
            {
                // Never clear the recovery record first. Rollback may still throw; only after the
                // connection proves the transaction ended may a verified absent announced row lose it.
                try
                {
                    db.Rollback();
                    rollbackConfirmed = true;
                }
                catch
                {
                    // No second Rollback: the transaction state is ambiguous, so the pending record stays.
                }

                // If announced is null the failure came before the pending write, so there is
                // nothing to clear.
                if (announced is not null && rollbackConfirmed && !RowExists(db, announced.Seq))
                {
                    try
                    {
                        await _anchors.ClearPendingAsync(announced);
                    }
                    catch
                    {
                        // Swallowing this secondary cleanup preserves the root domain fault.
                    }
                }

                throw;
            }
        }
        finally
        {
            AuditChainAppender.ReleaseGate();
        }
    }

    private sealed class HeadRow
    {
        public long Seq { set; get; }
        public string? HashValue { set; get; } = null;
    }

    private static AuditChainActivationState ParseState(string? stored) =>
        Enum.TryParse(stored, out AuditChainActivationState s)
            ? s
            : string.IsNullOrWhiteSpace(stored)
                ? AuditChainActivationState.Legacy
                : AuditChainActivationState.RecoveryRequired;

    private static bool RowExists(SQLiteConnection db, long seq)
    {
        try
        {
            return db.ExecuteScalar<int>("SELECT COUNT(1) FROM FiscalAuditLogs WHERE Seq = ?", seq) > 0;
        }
        catch
        {
            // Ambiguity closes to "row may exist": preserve the next safe recovery task.
            return true;
        }
    }
}
