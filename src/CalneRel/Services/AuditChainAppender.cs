using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Appends one FiscalAuditLog row to the canonical hash chain. A pending anchor is written before the
/// INSERT and promoted after the commit. A failed INSERT is rolled back, the pending anchor is cleared
/// only when the row is verifiably absent, and the failure is rethrown. A failed promotion returns
/// PendingUnresolved. Seq/PrevHash/ChainVersion/HashVersion/HashValue are set directly on the entity.
/// </summary>
public sealed class AuditChainAppender
{
    // One in-process gate serialising BOTH the read-decide-anchor and the INSERT: two concurrent
    // operations MUST NOT read the same (Seq,RowHash) head - that would fork the chain. The other
    // chain writers share it via the internal accessors below.
    internal static Task GateAsync() => Gate.WaitAsync();
    internal static void ReleaseGate() => Gate.Release();

    /// <summary>
    /// Projection for the head query: only Seq and HashValue are read back, with HashValue left
    /// null when the column is null.
    /// </summary>
    private sealed class HeadRow
    {
        public long Seq { set; get; }
        public string? HashValue { set; get; } = null;
    }

    /// <summary>
    /// A single permit makes this a mutex across every instance in the process; it does not
    /// serialise separate processes opening the same database.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly IAuditChainAnchorStore _anchors;

    public AuditChainAppender(IAuditChainAnchorStore anchors)
    {
        _anchors = anchors;
    }

    /// <summary>
    /// Returns a refusal value rather than throwing for guard and caller-transaction cases, but a
    /// failed INSERT or commit is rethrown after cleanup.
    /// </summary>
    public async Task<AuditChainAppendResult> AppendAsync(SQLiteConnection db, FiscalAuditLog log)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(log);
        if (db.IsInTransaction)
        {
            return new(AuditChainAppendRefusal.CallerTransactionNotSupported, 0, "");
        }

        // Released in the finally below on every path, including the refusal returns and the
        // rethrow.
        await Gate.WaitAsync();
        try
        {
            var (refusal, committed) = await ReadAndCheckAsync(db);
            if (refusal != AuditChainAppendRefusal.None)
            {
                return new(refusal, 0, "");
            }

            // The next seq comes from the committed anchor, not from the table head; the guard has
            // already checked that the two agree.
            long seq = committed.Seq + 1;
            string contentHash = AuditLogStamp.ContentHash(log);
            // Chain version 3: each row hash binds its seq, its content hash and the previous row
            // hash, so changing any earlier row breaks every later link.
            string rowHash = FiscalAuditLogHash.ComputeChained(
                3, seq, contentHash, committed.RowHash);
            log.Seq = seq;
            log.PrevHash = committed.RowHash;
            log.ChainVersion = 3;
            log.HashVersion = 3;
            log.HashValue = rowHash;
            // Only Seq and RowHash change; the floor and manifest fields of the committed anchor
            // carry over into the pending anchor unchanged.
            var announced = committed with { Seq = seq, RowHash = rowHash };

            // A caller transaction must not be joined: re-check before the pending anchor write, and
            // again after it, clearing the pending anchor if a transaction appeared in between.
            if (db.IsInTransaction)
            {
                return new(AuditChainAppendRefusal.CallerTransactionNotSupported, 0, "");
            }

            await _anchors.WritePendingAsync(announced);
            if (db.IsInTransaction)
            {
                await _anchors.ClearPendingAsync(announced);
                return new(AuditChainAppendRefusal.CallerTransactionNotSupported, 0, "");
            }

            bool rollbackConfirmed = false;
            db.BeginTransaction();
            try
            {
                db.Insert(log);
                db.Commit();
            }
            catch
            {
                // Rollback may itself throw; only a confirmed rollback allows clearing the pending anchor.
                try
                {
                    db.Rollback();
                    rollbackConfirmed = true;
                }
                catch
                {
                }

                // If the rollback could not be confirmed, or the row is present or its presence
                // can't be checked, the pending anchor stays as a recovery record.
                if (rollbackConfirmed && !RowExists(db, seq))
                {
                    // The pending points at a seq that (verified) never landed.
                    await _anchors.ClearPendingAsync(announced);
                }

                throw;
            }

            // By this point the row is committed, so a promotion failure cannot undo it; the seq
            // and hash are still returned so the caller knows what landed.
            try
            {
                if (!await _anchors.PromoteAsync(announced))
                {
                    return new(AuditChainAppendRefusal.PendingUnresolved, seq, rowHash);
                }
            }
            catch
            {
                return new(AuditChainAppendRefusal.PendingUnresolved, seq, rowHash);
            }

            return new(AuditChainAppendRefusal.None, seq, rowHash);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Runs the append guard against the current chain head under the gate, without appending.</summary>
    public async Task<AuditChainAppendRefusal> CheckAsync(SQLiteConnection db)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (db.IsInTransaction)
        {
            return AuditChainAppendRefusal.CallerTransactionNotSupported;
        }

        await Gate.WaitAsync();
        try
        {
            // Runs the same read and guard as an append, so a None here describes the head as it
            // was while the gate was held, not at any later call.
            return (await ReadAndCheckAsync(db)).refusal;
        }
        finally
        {
            Gate.Release();
        }
    }

    // State is read alongside the anchors ON the same connection, under the same gate as the append,
    // so the guard never checks against a stale snapshot.
    private async Task<(AuditChainAppendRefusal refusal, AuditChainAnchor? committed)> ReadAndCheckAsync(SQLiteConnection db)
    {
        var stateRow = db.Table<AuditChainStateRow>().FirstOrDefault();
        // A state that parses maps directly; null or whitespace means Legacy; any other
        // unrecognised text means RecoveryRequired, so a corrupt value is never taken as Active.
        var state = ParseState(stateRow?.State);
        string instanceId = stateRow?.DatabaseInstanceId ?? "";
        var committed = await _anchors.ReadCommittedAsync();
        var pending = await _anchors.ReadPendingAsync();
        var head = db.Query<HeadRow>(
            "SELECT Seq, HashValue FROM FiscalAuditLogs\r\n" +
            "              WHERE Seq IS NOT NULL ORDER BY Seq DESC LIMIT 1").FirstOrDefault();
        string legacySeal = stateRow?.LegacySeal ?? "";
        var (headSeq, headHash) = AuditChainHead.Resolve(
            head?.Seq,
            head?.HashValue,
            committed?.FloorSeq ?? 0,
            committed?.FloorHash,
            legacySeal);
        var guard = AuditChainAppendGuard.Check(
            committed,
            pending,
            instanceId,
            state,
            legacySeal,
            headSeq,
            headHash);
        return (guard, committed);
    }

    private static AuditChainActivationState ParseState(string? stored) =>
        Enum.TryParse(stored, out AuditChainActivationState s)
            ? s
            : string.IsNullOrWhiteSpace(stored)
                ? AuditChainActivationState.Legacy
                : AuditChainActivationState.RecoveryRequired;

    /// <summary>A failed COUNT is treated as EXISTS: this predicate gates pending-anchor cleanup, and an
    /// ambiguous re-check must fail CLOSED (keep the recovery record) rather than delete it on a false
    /// negative.</summary>
    private static bool RowExists(SQLiteConnection db, long seq)
    {
        try
        {
            return db.ExecuteScalar<int>("SELECT COUNT(1) FROM FiscalAuditLogs WHERE Seq = ?", seq) > 0;
        }
        catch
        {
            return true;
        }
    }
}
