using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Composition shell owning the canonical fiscal audit chain's database
/// identity: serialises access to one connection and hands the atomic work
/// to <see cref="AuditChainAppender"/>. Success means the audit row has
/// committed — the chain service never writes the row itself.
/// </summary>
public sealed class AuditChainService : IAuditChainWriter
{
    /// <summary>
    /// Static, so every instance shares one gate: all service instances serialise on it, whichever
    /// connection factory they were built with.
    /// </summary>
    private static readonly SemaphoreSlim ConnectionGate = new(1, 1);

    private readonly Func<SQLiteConnection> _connection;
    private readonly bool _ownsConnection;
    private readonly IAuditChainAnchorStore _anchors;
    private readonly IAuditArchiveVerifier? _archiveVerifier;

    public AuditChainService(
        Func<SQLiteAsyncConnection> connection,
        IAuditChainAnchorStore anchors,
        IAuditArchiveVerifier? archiveVerifier = null)
    {
        // Borrowed connection: the async wrapper's underlying connection is reused and never
        // closed or disposed here.
        _connection = () => connection().GetConnection();
        _ownsConnection = false;
        _anchors = anchors;
        _archiveVerifier = archiveVerifier;
    }

    /// <summary>
    /// Self-owning-connection factory. The service opens
    /// the connection, closes it in a finally, and handles the close
    /// command's own exception; the factory must return a fresh connection
    /// per run (pure, non-null).
    /// </summary>
    public AuditChainService(
        Func<SQLiteConnection> connection,
        IAuditChainAnchorStore anchors,
        IAuditArchiveVerifier? archiveVerifier = null)
    {
        // Only the self-owning factory is null-checked; the borrowed-connection constructor wraps
        // its delegate without a check.
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _ownsConnection = true;
        _anchors = anchors;
        _archiveVerifier = archiveVerifier;
    }

    /// <summary>Boot recovery (Core AuditChainStartupPolicy), run once at
    /// app start: settle an interrupted pending activation, refuse tampered
    /// state, surface the activation proposal. Never writes an audit row.</summary>
    public Task<AuditChainStartResult> StartAsync() => OnConnectionAsync(async db =>
    {
        // Fail-closed guard (review G2): normally created once at activation
        // inside the atomic proposal write. Re-created here as an idempotent
        // no-op so a chain built by a flow that never reaches activation still
        // has the structural canonical-insert gate — a canonical row without a
        // chain hash is unwritable, including at the recovery trace below.
        AuditChainSchema.CreateSequenceIndex(db);
        AuditChainSchema.CreateCanonicalInsertGuard(db);
        // Runs after the guard is created, so the probe sees the table the guard now protects; any
        // Seq-less row means no recovery trace could be written anyway.
        if (db.ExecuteScalar<int>("SELECT COUNT(1) FROM FiscalAuditLogs WHERE Seq IS NULL") > 0)
        {
            // Review S2: a Seq-less row is orphaned pre-activation test
            // residue, ill-formed live evidence, or a Ledger→canonical
            // integration defect — indistinguishable here — and the structural
            // guard above refuses any write including the recovery trace.
            // Fail closed before any reaching activation state can be ratified
            // by proposing one: latch RecoveryRequired without forcing a
            // provenance migration; chain insertion and guard creation stay
            // refused until an explicit recovery/migration.
            AuditChainSchema.EnsureDatabaseInstanceId(db);
            // Assumes the singleton state row has Id 1; if EnsureDatabaseInstanceId has not
            // created it, this update touches nothing.
            db.Execute("UPDATE AuditChainState SET State = ? WHERE Id = 1",
                AuditChainActivationState.RecoveryRequired.ToString());
            return new AuditChainStartResult(AuditChainStartupOutcome.RecoveryRequired,
                AuditChainActivationOutcome.RecoveryRequired);
        }
        // Recovery takes its own appender gate inside the connection gate, so the two are always
        // acquired in that order.
        var recovery = await new AuditChainStartupRecovery(_anchors).RunAsync(db);
        AuditChainActivationOutcome? activation = null;
        // Activation is proposed after a clean, promoted, unactivated or interrupted boot; every
        // refusing outcome returns with a null activation.
        if (recovery.Outcome is AuditChainStartupOutcome.PendingPromoted
            or AuditChainStartupOutcome.Healthy
            or AuditChainStartupOutcome.NotActivated
            or AuditChainStartupOutcome.ActivationPending)
        {
            var proposal = await new AuditChainActivation(_anchors).ActivateAsync(db);
            activation = proposal.Outcome;
        }
        return new AuditChainStartResult(recovery.Outcome, activation);
    });

    /// <summary>Verify the canonical chain for reads — never throws for
    /// tampered / incomplete / missing committed evidence (fiscal
    /// consequences stay with the caller). States: Activated+Clean |
    /// Activated+Tampered | RecoveryRequired | Uninitialized.</summary>
    public Task<AuditChainVerification> VerifyAsync() => OnConnectionAsync(async db =>
    {
        var state = db.Table<AuditChainStateRow>().FirstOrDefault();
        // An unknown non-empty state string is treated as RecoveryRequired rather than
        // NotActivated, so a garbled value never reads as a fresh chain.
        var chainState = Enum.TryParse(state?.State, out AuditChainActivationState parsed)
            ? parsed
            : string.IsNullOrWhiteSpace(state?.State)
                ? AuditChainActivationState.NotActivated
                : AuditChainActivationState.RecoveryRequired;
        if (chainState == AuditChainActivationState.NotActivated)
        {
            // Honest state (review G5): never report a situation as a
            // verified integrity fact when nothing has been checked — a
            // missing/unreadable seal holder reduces to an unverified,
            // non-verified state, not a claimed tamper verdict.
            return new AuditChainVerification(false, AuditIntegrityVerdict.NotChecked(), chainState);
        }
        // Reached only when the state is not NotActivated; with no state row the parse above
        // yields NotActivated, so this guards an unexpected combination.
        if (state == null)
        {
            // Activated without its committed state is itself unsound.
            return new AuditChainVerification(true, AuditIntegrityVerdict.NotChecked(),
                AuditChainActivationState.RecoveryRequired);
        }
        AuditChainAnchor? committed;
        try
        {
            committed = await _anchors.ReadCommittedAsync();
        }
        catch
        {
            // Unreadable seal holder is unverified, not verified-tampered.
            return new AuditChainVerification(true, AuditIntegrityVerdict.NotChecked(), chainState);
        }
        // Sealed archived history extends first-row trust — only through
        // proof over facts read from the committed holder, never the
        // mutable state row (review G5). POLICY: first-row trust =
        // committed floor record (no archive) > durable archived head >
        // upgrade seal (kept for databases upgraded from an earlier
        // build). An archive extension is verified USABLE: a sealed
        // continuity proof against the committed floor join material, or
        // everything below it read AND re-verified off the immutable
        // archive (review G13) — otherwise Core keeps the first retained
        // row unproven and reports tamper honestly.
        var baseFloorSeq = committed?.FloorSeq ?? 0L;
        // Example: committed FloorSeq 120 uses its FloorHash as the seal and rows from Seq 121 are
        // checked; FloorSeq 0 falls back to the legacy seal, or an empty string.
        var baseFloorHash = baseFloorSeq != 0
            ? committed!.FloorHash
            : (committed?.LegacySeal ?? "");
        // Only a committed anchor carrying a manifest hash, with a verifier configured, is
        // checked; without a verifier the manifest is not checked.
        if (!string.IsNullOrEmpty(committed?.ManifestHash) && _archiveVerifier != null
            && !_archiveVerifier.VerifyManifest(state.DatabaseInstanceId ?? "",
                committed.ManifestHash, committed.FloorSeq, committed.FloorHash, committed.LegacySeal))
        {
            // A count of 0 marks the failed manifest, not any Seq-less rows.
            return new AuditChainVerification(true, AuditIntegrityVerdict.BrokenSeal(0), chainState);
        }
        var seal = baseFloorHash;
        // Seq-less canonical-eligible rows never chain (review S2): always
        // surfaced as Broken.
        var seqLessEligible = db.ExecuteScalar<int>(
            "SELECT COUNT(1) FROM FiscalAuditLogs WHERE Seq IS NULL");
        if (seqLessEligible > 0)
        {
            // Unlike the other verdicts, this one overrides the reported state to RecoveryRequired
            // whatever the stored state says.
            return new AuditChainVerification(true, AuditIntegrityVerdict.BrokenSeal(seqLessEligible),
                AuditChainActivationState.RecoveryRequired);
        }
        // The retained chain past the floor.
        var rows = db.Query<FiscalAuditLog>("SELECT * FROM FiscalAuditLogs WHERE Seq > ? ORDER BY Seq", baseFloorSeq)
            .Select(r => new AuditChainRow(
                r.Id,
                r.Seq!.Value,
                r.PrevHash ?? "",
                r.HashValue ?? "",
                AuditLogStamp.ContentHash(r))
            {
                ChainVersion = r.ChainVersion ?? 3,
                Recovery = AuditChainRecoveryMarker.TryParse(r.LogType, r.Details)
            });
        // The expected first Seq is floor + 1, so a gap directly above the floor is a chain break.
        var verdict = AuditIntegrityPolicy.CheckChain(rows, baseFloorSeq + 1, seal, committed?.RowHash);
        return new AuditChainVerification(true, verdict, chainState);
    });

    /// <summary>Settle a retained-recovery chain into Active: human intent +
    /// required trace in one atomic transaction, committed proof first.</summary>
    public Task<AuditChainClosureResult> CloseRecoveryAsync(string operatorId, string reason)
        => OnConnectionAsync(db => new AuditChainRecoveryClosure(_anchors).CloseAsync(db, operatorId, reason));

    /// <summary>Two-phase sealed archive below a byte-exact evidence cutoff
    /// (Core AuditChainArchival). A committed proof is rewritten by
    /// runs with a later cutoff — only the recorded continuity material
    /// must stay identical.</summary>
    public Task<AuditArchiveResult> ArchiveAsync(
        IAuditArchiveSink sink, DateTime cutoffUtc, int maxRowsPerRun = 500)
        => OnConnectionAsync(db =>
            new AuditChainArchiver(_anchors, sink, maxRowsPerRun).RunAsync(db, cutoffUtc));

    /// <summary>
    /// Returns only Chained; any refusal or failure surfaces as an exception rather than a
    /// non-Chained result.
    /// </summary>
    public Task<AuditChainWriteResult> TryAppendAsync(FiscalAuditLog log)
    {
        ArgumentNullException.ThrowIfNull(log);
        return OnConnectionAsync(async db =>
        {
            // Mutating boundaries carry their required history inside the
            // domain transaction via ExecuteAtomicAsync and the required
            // AuditChainWrite.AppendRequiredAsync grammar.
            try
            {
                var result = await new AuditChainAppender(_anchors).AppendAsync(db, log);
                // A non-positive Seq means the appender refused; turning it into an exception
                // keeps callers from treating it as written.
                if (result.Seq <= 0)
                    throw new InvalidOperationException($"Canonical audit-chain append refused: {result.Refusal}.");
                return new AuditChainWriteResult(AuditChainWriteOutcome.Chained, result.Refusal, result.Seq);
            }
            catch
            {
                throw;
            }
        });
    }

    public Task<AuditChainAppendRefusal> CheckAppendableAsync() => OnConnectionAsync(db =>
        new AuditChainAppender(_anchors).CheckAsync(db));

    public Task<AuditChainAtomicResult<T>> ExecuteAtomicAsync<T>(
        FiscalAuditLog audit, Func<SQLiteConnection, T> domainWork)
    {
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(domainWork);
        return OnConnectionAsync(db => new AuditChainAtomicWriter(_anchors).ExecuteAsync(db, audit, domainWork));
    }

    private async Task<T> OnConnectionAsync<T>(Func<SQLiteConnection, Task<T>> work)
    {
        await ConnectionGate.WaitAsync();
        SQLiteConnection connection;
        try
        {
            // Created inside the gate so an owned connection is never shared by two concurrent
            // runs.
            connection = _connection();
            try
            {
                // Synchronous SQLite — never block the dispatcher.
                return await Task.Run(() => work(connection));
            }
            finally
            {
                if (_ownsConnection)
                {
                    // A failing Close is swallowed so Dispose and the gate release still run.
                    try { connection.Close(); } catch { }
                    connection.Dispose();
                }
            }
        }
        finally
        {
            // Released in the outer finally so a throwing factory cannot leave the gate held.
            ConnectionGate.Release();
        }
    }
}

public sealed record AuditChainStartupResult(
    AuditChainStartupOutcome Outcome,
    AuditChainRecoveryCause Cause,
    long HeadSeq);
