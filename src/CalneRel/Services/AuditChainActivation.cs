/*
 * Moves the audit chain into the Active state by publishing a genesis anchor, while holding
 * AuditChainAppender's gate so that appends cannot run at the same time. ActivateAsync reads the
 * single state row (Id 1), sends it to recovery if FiscalAuditLogs already has rows while the
 * state is not Active, and otherwise lets AuditChainRecovery.DecideActivation pick the branch.
 * FinishAsync writes the anchor as pending, promotes it and reads back the committed copy, and
 * only then marks the row Active. Any mismatch or exception goes through Refuse, which sets
 * RecoveryRequired.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CalneRel.Core.Audit;

using SQLite;

using CalneRel.Models.Database;

namespace CalneRel.Services;

public sealed record AuditChainActivationResult(
    AuditChainActivationOutcome Outcome,
    string LegacySeal);

public sealed class AuditChainActivation
{
    private readonly IAuditChainAnchorStore _anchors;

    public AuditChainActivation(IAuditChainAnchorStore anchors) => _anchors = anchors;

    public async Task<AuditChainActivationResult> ActivateAsync(SQLiteConnection db)
    {
        ArgumentNullException.ThrowIfNull(db);
        // The gate is taken before the try, so the finally block releases it on every return,
        // refusals included.
        await AuditChainAppender.GateAsync();
        try
        {
        var instanceId = AuditChainSchema.EnsureDatabaseInstanceId(db);
        var row = db.Table<AuditChainStateRow>().First();
        // A State string that does not parse is treated as RecoveryRequired.
        var declared = Enum.TryParse(row.State, out AuditChainActivationState parsed)
            ? parsed
            : AuditChainActivationState.RecoveryRequired;
        // Audit rows that already exist under a state other than Active block a fresh start,
        // because the chain cannot be laid over them.
        if (declared != AuditChainActivationState.Active &&
            db.ExecuteScalar<int>("SELECT COUNT(1) FROM FiscalAuditLogs") > 0)
        {
            MarkRecovery(db);
            return new AuditChainActivationResult(AuditChainActivationOutcome.RecoveryRequired, row.LegacySeal);
        }
        // The seal depends only on a fixed domain string and the instance id, so repeated calls on
        // the same database produce the same seal and therefore an identical anchor.
        var seal = ComputeGenesis(instanceId);

        switch (AuditChainRecovery.DecideActivation(declared, row.LegacySeal, seal))
        {
            case AuditChainActivationDecision.AlreadyActive:
                return new AuditChainActivationResult(AuditChainActivationOutcome.AlreadyActive, row.LegacySeal);
            case AuditChainActivationDecision.RecoveryRequired:
                MarkRecovery(db);
                return new AuditChainActivationResult(AuditChainActivationOutcome.RecoveryRequired, row.LegacySeal);
            case AuditChainActivationDecision.Resume:
                // Resume reuses the stored LegacySeal rather than the value just computed.
                return await FinishAsync(db, instanceId, row.LegacySeal, 0);
            default:
                // The row records ActivationPending and the seal before the anchor store is
                // touched, so an interrupted attempt leaves that state behind.
                db.Execute(
                    "UPDATE AuditChainState SET State = ?, LegacySeal = ?, LastLegacyId = ? WHERE Id = 1",
                    "ActivationPending",
                    seal,
                    0);
                return await FinishAsync(db, instanceId, seal, 0);
        }
        }
        finally
        {
            AuditChainAppender.ReleaseGate();
        }
    }

    private async Task<AuditChainActivationResult> FinishAsync(
        SQLiteConnection db,
        string instanceId,
        string seal,
        int lastLegacyId)
    {
        // The genesis anchor sits at Seq 0, and both RowHash and LegacySeal are the seal. The
        // record equality checks below compare these values.
        var anchor = new AuditChainAnchor
        {
            DatabaseInstanceId = instanceId,
            Kind               = AuditChainKind.AuditLog,
            ChainVersion       = 3,
            Seq                = 0,
            RowHash            = seal,
            LegacySeal         = seal,
        };

        // Activation publishes one anchor paired with the activation state.
        // Rows that already carry a Seq must be reconciled by recovery first.
        if (db.ExecuteScalar<int>("SELECT COUNT(1) FROM FiscalAuditLogs WHERE Seq IS NOT NULL") > 0)
            return Refuse(db, seal);

        try
        {
            var existingCommitted = await _anchors.ReadCommittedAsync();
            var existingPending = await _anchors.ReadPendingAsync();
            // Records compare by value, so a committed or pending anchor with any differing field
            // refuses activation. An identical one lets the write be repeated.
            if (
                // A crash before the local commit may retry, but only
                // with the identical anchor.
                (existingCommitted != null && existingCommitted != anchor) ||
                (existingPending != null && existingPending != anchor))
                return Refuse(db, seal);

            await _anchors.WritePendingAsync(anchor);
            if (!await _anchors.PromoteAsync(anchor))
                return Refuse(db, seal);

            // Reading the committed anchor again confirms that promotion stored exactly this
            // anchor before the local state changes.
            if (await _anchors.ReadCommittedAsync() != anchor)
                return Refuse(db, seal);
        }
        catch
        {
            return Refuse(db, seal);
        }

        // The activation time comes from DateTime.UtcNow directly, as ticks.
        db.Execute(
            @"UPDATE AuditChainState SET State = ?, LegacySeal = ?, LastLegacyId = ?, ActivatedAtUtcTicks = ?
              WHERE Id = 1",
            "Active",
            seal,
            lastLegacyId,
            DateTime.UtcNow.Ticks);
        return new AuditChainActivationResult(AuditChainActivationOutcome.Activated, seal);
    }

    private static AuditChainActivationResult Refuse(SQLiteConnection db, string seal)
    {
        MarkRecovery(db);
        return new AuditChainActivationResult(AuditChainActivationOutcome.RecoveryRequired, seal);
    }

    private static void MarkRecovery(SQLiteConnection db) =>
        db.Execute("UPDATE AuditChainState SET State = ? WHERE Id = 1", "RecoveryRequired");

    /// <summary>
    /// The {3} in the domain string matches the ChainVersion set on the anchor.
    /// </summary>
    private static string ComputeGenesis(string instanceId)
    {
        var domain = $"MIMENIA|AUDIT-CHAIN|{3}|{instanceId}";
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(domain)));
    }
}

public sealed record AuditChainAppendResult(
    AuditChainAppendRefusal Refusal,
    long Seq,
    string RowHash);
