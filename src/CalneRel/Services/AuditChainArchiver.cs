using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// On any refusal, FromSeq, ToSeq and Count are zero and ArchiveRef is null.
/// </summary>
public sealed record AuditArchiveResult(
    AuditArchiveOutcome Outcome,
    long FromSeq,
    long ToSeq,
    int Count,
    string? ArchiveRef);

/// <summary>The retention executor for the audit chain. Under the shared gate it reads the committed and
/// pending anchors, runs the append guard against the on-disk head, loads a bounded batch of rows past the
/// committed floor, refuses rows whose stored hash no longer matches their content, writes the selected
/// prefix to the archive sink, THEN advances the committed floor, THEN deletes the archived rows.</summary>
public sealed class AuditChainArchiver
{
    private readonly IAuditChainAnchorStore _anchors;
    private readonly IAuditArchiveSink _sink;
    private readonly int _maxRowsPerRun;

    public AuditChainArchiver(IAuditChainAnchorStore anchors, IAuditArchiveSink sink, int maxRowsPerRun = 500)
    {
        _anchors = anchors;
        _sink = sink;
        // Zero or a negative value falls back to 500, so every run loads a bounded batch.
        _maxRowsPerRun = maxRowsPerRun > 0 ? maxRowsPerRun : 500;
    }

    public async Task<AuditArchiveResult> RunAsync(SQLiteConnection db, DateTime cutoffUtc)
    {
        ArgumentNullException.ThrowIfNull(db);
        if (db.IsInTransaction)
        {
            return Refused(AuditArchiveOutcome.CallerTransactionNotSupported);
        }

        await AuditChainAppender.GateAsync();
        try
        {
            // State is read under the gate ON this connection, so a concurrent writer cannot move it
            // between the check and the archival.
            var state = db.Table<AuditChainStateRow>().FirstOrDefault();
            // Exact, case-sensitive match: only the literal "Active" allows archiving.
            if (!string.Equals(state?.State, "Active", StringComparison.Ordinal))
            {
                return Refused(AuditArchiveOutcome.NotActive);
            }

            AuditChainAnchor? committed;
            try
            {
                committed = await _anchors.ReadCommittedAsync();
            }
            catch
            {
                return Refused(AuditArchiveOutcome.StoreUnavailable);
            }

            if (committed is null)
            {
                return Refused(AuditArchiveOutcome.NotActive);
            }

            AuditChainAnchor? pending;
            try
            {
                pending = await _anchors.ReadPendingAsync();
            }
            catch
            {
                return Refused(AuditArchiveOutcome.StoreUnavailable);
            }

            long committedFloor = committed.FloorSeq;
            // With no floor yet, the chain starts at the legacy seal.
            string floorHashForResolve = committedFloor == 0 ? state.LegacySeal ?? "" : committed.FloorHash;
            var headRow = db.Query<HeadRow>(
                "SELECT Seq, HashValue FROM FiscalAuditLogs\r\n" +
                      "                      WHERE Seq IS NOT NULL ORDER BY Seq DESC LIMIT 1").FirstOrDefault();
            var (chainHeadSeq, chainHeadHash) = AuditChainHead.Resolve(
                headRow?.Seq, headRow?.HashValue, committed.FloorSeq, committed.FloorHash, state.LegacySeal ?? "");
            var guard = AuditChainAppendGuard.Check(
                committed, pending, state.DatabaseInstanceId ?? "", AuditChainActivationState.Active,
                state.LegacySeal ?? "", chainHeadSeq, chainHeadHash);
            if (guard != AuditChainAppendRefusal.None)
            {
                return Refused(AuditArchiveOutcome.ChainNotSound);
            }

            // Finish a DELETE that an earlier run left undone after its floor was already set.
            if (committedFloor > 0)
            {
                // Rows at or below the floor are already covered by the archive the floor anchors,
                // so this only deletes rows a crash left behind; with floor 0 it never runs.
                db.Execute("DELETE FROM FiscalAuditLogs WHERE Seq IS NOT NULL AND Seq <= ?", committedFloor);
            }

            // Bounded candidate load: the floor advances at most _maxRowsPerRun rows per run.
            var ordered = db.Query<FiscalAuditLog>(
                "SELECT * FROM FiscalAuditLogs WHERE Seq > ? ORDER BY Seq LIMIT ?",
                committedFloor,
                _maxRowsPerRun);
            var candidates = ordered
                .Select(r => new AuditArchiveCandidate(
                    r.Seq!.Value,
                    r.Timestamp,
                    r.HashValue ?? "",
                    r.PrevHash ?? "",
                    string.Equals(r.HashValue, AuditLogStamp.Expected(r), StringComparison.Ordinal)))
                .ToList();
            if (candidates.Any(c => !c.FingerprintIntact))
            {
                return Refused(AuditArchiveOutcome.ChainNotSound);
            }

            // Picks the leading run of candidates starting at committedFloor + 1 that links from
            // the floor hash and falls before the cutoff; a gap or a row that is too new ends it.
            var plan = AuditChainArchivePolicy.SelectPrefix(
                candidates, committedFloor + 1, floorHashForResolve, cutoffUtc);
            if (plan.Count == 0)
            {
                return Refused(AuditArchiveOutcome.NothingToArchive);
            }

            var block = new AuditArchiveBlock(
                plan.FromSeq,
                plan.ToSeq,
                plan.FirstPrevHash,
                plan.LastRowHash,
                ordered
                    .Take(plan.Count)
                    .Select(r => JsonSerializer.Serialize(r))
                    .ToList());
            AuditArchiveReceipt receipt;
            try
            {
                receipt = await _sink.WriteAsync(block, state.DatabaseInstanceId ?? "", committed.ManifestHash);
            }
            catch
            {
                // Any sink failure lands here and no anchor moves.
                return Refused(AuditArchiveOutcome.SinkFailed);
            }

            // THEN the committed floor - if it does not move, the sink file stays unanchored;
            // THEN the physical DELETE.
            bool fenced;
            try
            {
                // The floor is set against the committed anchor read earlier and returns false if
                // it can't; only a confirmed move permits the DELETE below.
                fenced = await _anchors.SetFloorAsync(
                    committed,
                    plan.ToSeq,
                    plan.LastRowHash,
                    receipt.Descriptor.Hash());
            }
            catch
            {
                fenced = false;
            }

            if (!fenced)
            {
                return Refused(AuditArchiveOutcome.StoreUnavailable);
            }

            // If this DELETE fails after the floor has moved, the next run's floor DELETE removes
            // the leftover rows.
            db.Execute("DELETE FROM FiscalAuditLogs WHERE Seq IS NOT NULL AND Seq <= ?", plan.ToSeq);
            return new AuditArchiveResult(
                AuditArchiveOutcome.Archived, plan.FromSeq, plan.ToSeq, plan.Count, receipt.Reference);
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

    private static AuditArchiveResult Refused(AuditArchiveOutcome outcome) =>
        new(outcome, 0, 0, 0, null);
}
