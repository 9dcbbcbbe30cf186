using System.Security.Cryptography;
using System.Text;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// SEFSAFE011 fiscal transmission-ledger custody. The SQLite rows keep the
/// SEFSAFE004 per-row chain and the SEFSAFE010 per-file archived floor, while
/// this adapter supplies one supervisor-grade committed/pending owner over the
/// whole table.
/// </summary>
public sealed class TransmissionLedgerAnchorService
{
    public const int CurrentVersion = 1;

    /// <summary>Every ledger operation in the process serializes through this
    /// gate.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    // Length-framed seal input (same constructive-ambiguity rule as the other
    // chains): a change to any governed field mismatches the stored seal.
    private static void AppendFramed(string value, ref StringBuilder sb)
    {
        value ??= "";
        // The length prefix keeps field boundaries unambiguous: "ab" then "c" frames as "2:ab1:c",
        // while "a" then "bc" frames as "1:a2:bc".
        sb.Append(value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(value);
    }

    private readonly IAuditChainAnchorStore _anchors;

    public TransmissionLedgerAnchorService(IAuditChainAnchorStore anchors)
    {
        _anchors = anchors ?? throw new ArgumentNullException(nameof(anchors));
    }

    /// <summary>Startup initialization: activation, resumed activation,
    /// promotion of an announced row and full verification; routine appends
    /// never re-scan unarchived history.</summary>
    public async Task<TransmissionLedgerAnchorResult> StartAsync(SQLiteConnection db)
    {
        ArgumentNullException.ThrowIfNull(db);
        await Gate.WaitAsync();
        try
        {
            EnsureSchema(db);
            var instance = AuditChainSchema.EnsureDatabaseInstanceId(db);
            var state = db.Table<TransmissionLedgerChainStateRow>().First();
            AuditChainAnchor? committed;
            AuditChainAnchor? pending;
            try
            {
                committed = await _anchors.ReadCommittedAsync();
                pending = await _anchors.ReadPendingAsync();
            }
            catch
            {
                return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.StoreUnavailable, 0, "");
            }

            if (state.State == "Legacy")
            {
                return await ActivateAsync(db, state, instance, committed, pending);
            }
            if (state.State == "ActivationPending")
            {
                return await ResumeActivationAsync(db, state, instance, committed, pending);
            }
            if (state.State != "Active")
            {
                return Recovery(db);
            }
            // The committed anchor must belong to this database instance and carry the seal
            // recorded at activation; an anchor restored from another database or activation fails
            // here.
            if (!ValidIdentity(committed, instance) || committed!.LegacySeal != state.BaselineSeal)
            {
                return Recovery(db);
            }
            if (pending is not null)
            {
                // Promotion completion is retryable and must bind the exact
                // announced row plus an unchanged archived floor.
                if (!ValidIdentity(pending, instance) || pending.Seq != committed!.Seq + 1
                    || pending.LegacySeal != committed.LegacySeal
                    || pending.FloorSeq != committed.FloorSeq || pending.FloorHash != committed.FloorHash
                    || !RowMatches(db, pending))
                {
                    return Recovery(db);
                }
                try
                {
                    // Promotion is confirmed by reading back the committed anchor, so a store that
                    // reports success without persisting the row is not trusted.
                    if (!await _anchors.PromoteAsync(pending) || await _anchors.ReadCommittedAsync() != pending)
                    {
                        return Recovery(db);
                    }
                    committed = pending;
                }
                catch
                {
                    // A store failure during promotion leaves the state Active and the pending
                    // anchor in place, so a later start can retry instead of entering recovery.
                    return new TransmissionLedgerAnchorResult(
                        TransmissionLedgerAnchorOutcome.StoreUnavailable, committed!.Seq, committed.RowHash);
                }
            }
            // Full walk from the archived floor to the committed head; this is the only place
            // routine operation re-scans unarchived rows.
            if (!VerifyTable(db, committed!, out var datSeq, out var datHash))
            {
                return Recovery(db);
            }
            return new TransmissionLedgerAnchorResult(
                pending is null ? TransmissionLedgerAnchorOutcome.Healthy : TransmissionLedgerAnchorOutcome.PendingPromoted,
                datSeq, datHash);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Constant-time append: exact floor-manifest preflight,
    /// committed Seq+1 numbering and V2 row hash, announced before the insert,
    /// promoted after. No scan of the unarchived DAT tail; startup recovery
    /// covers the post-insert pre-promote gap, and any mismatch throws.</summary>
    public async Task<FiscalTransmissionLog> AppendAsync(
        SQLiteConnection db, FiscalTransmissionLog row, Func<FiscalTransmissionLog, string> computeHash)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(computeHash);
        await Gate.WaitAsync();
        try
        {
            EnsureSchema(db);
            var instance = AuditChainSchema.EnsureDatabaseInstanceId(db);
            var state = db.Table<TransmissionLedgerChainStateRow>().First();
            AuditChainAnchor? committed;
            AuditChainAnchor? pending;
            try
            {
                committed = await _anchors.ReadCommittedAsync();
                pending = await _anchors.ReadPendingAsync();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Transmission-ledger anchor is unreadable.", ex);
            }
            // Eager promote when the database already holds the announced row
            // (promotion failed after the prior insert or floor move).
            if (pending is not null && committed is not null
                && ValidIdentity(committed, instance) && ValidIdentity(pending, instance)
                && pending.Seq == committed.Seq + 1 && pending.LegacySeal == committed.LegacySeal
                && pending.FloorSeq == committed.FloorSeq && pending.FloorHash == committed.FloorHash
                && RowMatches(db, pending))
            {
                try
                {
                    if (await _anchors.PromoteAsync(pending) && await _anchors.ReadCommittedAsync() == pending)
                    {
                        committed = pending;
                        pending = null;
                    }
                }
                catch
                {
                    // Startup recovery retries promotion of the announced row.
                }
            }
            // Any unpromoted announcement blocks appends, so at most one row is ever in the
            // insert-to-promote gap.
            if (state.State != "Active" || pending is not null || !ValidIdentity(committed, instance)
                || committed!.LegacySeal != state.BaselineSeal
                || !FastAppendPreflight(db, committed))
            {
                throw new InvalidOperationException("Transmission ledger is not in an appendable anchored state.");
            }
            // Numbering comes from the committed anchor, not from the table; the preflight has
            // already shown the table head equals that anchor. Example: committed Seq 41 gives the
            // new row Seq 42 with PrevHash set to row 41's hash.
            row.Seq = committed.Seq + 1;
            row.PrevHash = committed.RowHash;
            row.HashVersion = FiscalTransmissionLedgerHash.CurrentVersion;
            // HashVersion must be set before computeHash runs, because the hash dispatches on it
            // and the V2 encoding includes the version marker.
            row.RowHash = computeHash(row);
            // The announced anchor copies the committed floor, manifest and seal and changes only
            // Seq and RowHash, which is what the promotion checks in StartAsync and AppendAsync
            // require of a pending anchor.
            var announced = committed with { Seq = row.Seq, RowHash = row.RowHash };
            // Announce before inserting: if the process dies after the insert, the pending anchor
            // lets startup promote the durable row instead of treating it as an unanchored extra
            // head.
            await _anchors.WritePendingAsync(announced);
            var inserted = false;
            try
            {
                db.Insert(row);
                inserted = true;
            }
            catch
            {
                // The insert may have committed before the exception surfaced; the announcement is
                // withdrawn only when no row with the announced Seq and hash exists, otherwise it
                // is left for promotion.
                if (!RowMatches(db, announced))
                {
                    try
                    {
                        await _anchors.ClearPendingAsync(announced);
                    }
                    catch
                    {
                        // A left-over unmatched announcement sends startup into recovery.
                    }
                }
                // Rethrows after any cleanup, so the caller sees the original insert failure even
                // when the announcement stays pending.
                throw;
            }
            if (inserted)
            {
                try
                {
                    await _anchors.PromoteAsync(announced);
                }
                catch
                {
                    // The inserted row is durable; startup recovery promotes it.
                }
            }
            return row;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Explicit verification: the archive files, the archived floor
    /// manifest and the full row walk from the floor to the committed head.</summary>
    public async Task<TransmissionLedgerAnchorVerification> VerifyAsync(SQLiteConnection db)
    {
        await Gate.WaitAsync();
        try
        {
            EnsureSchema(db);
            var instance = AuditChainSchema.EnsureDatabaseInstanceId(db);
            var state = db.Table<TransmissionLedgerChainStateRow>().First();
            if (state.State != "Active")
            {
                return new TransmissionLedgerAnchorVerification(false, null, 0, "");
            }
            AuditChainAnchor? committed;
            AuditChainAnchor? pending;
            try
            {
                committed = await _anchors.ReadCommittedAsync();
                pending = await _anchors.ReadPendingAsync();
            }
            catch
            {
                return new TransmissionLedgerAnchorVerification(false, null, 0, "");
            }
            if (pending is not null || !ValidIdentity(committed, instance) || committed!.LegacySeal != state.BaselineSeal)
            {
                return new TransmissionLedgerAnchorVerification(false, committed, 0, "");
            }
            var ok = VerifyTable(db, committed, out var datSeq, out var datHash);
            return new TransmissionLedgerAnchorVerification(ok, committed, datSeq, datHash);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Archived-floor move, bound to the caller's anchor, which must
    /// still describe the current table.</summary>
    public async Task<bool> MoveFloorAsync(
        SQLiteConnection db, AuditChainAnchor expected, long floorSeq, string floorHash, string manifestHash)
    {
        await Gate.WaitAsync();
        try
        {
            EnsureSchema(db);
            var state = db.Table<TransmissionLedgerChainStateRow>().First();
            var instance = AuditChainSchema.EnsureDatabaseInstanceId(db);
            // The exact-binding preflight must prove the anchor describes the
            // current table: a mutated row the old manifest already covers
            // would otherwise pass the floor CAS and persist a replaced
            // genesis over the mutation.
            if (state.State != "Active" || !ValidIdentity(expected, instance)
                || !VerifyTable(db, expected, out _, out _)
                || floorSeq <= expected.FloorSeq || floorSeq > expected.Seq)
            {
                return false;
            }
            try
            {
                // SetFloorAsync receives the expected anchor, so the store can reject the move if
                // the committed anchor changed since the caller read it.
                return await _anchors.SetFloorAsync(expected, floorSeq, floorHash ?? "", manifestHash ?? "");
            }
            catch
            {
                return false;
            }
        }
        finally
        {
            Gate.Release();
        }
    }

    private async Task<TransmissionLedgerAnchorResult> ActivateAsync(
        SQLiteConnection db, TransmissionLedgerChainStateRow state, string instance,
        AuditChainAnchor? committed, AuditChainAnchor? pending)
    {
        // A Legacy table with an existing anchor means the store and database disagree about
        // history; activation never overwrites an anchor.
        if (committed is not null || pending is not null)
        {
            return Recovery(db);
        }
        if (!TryDescribeCurrent(db, out var candidate, instance))
        {
            return Recovery(db);
        }
        // The baseline seal is persisted with ActivationPending before any anchor is written, so a
        // crash at any later point resumes through ResumeActivationAsync against this exact seal.
        state.State = "ActivationPending";
        state.BaselineSeal = candidate.LegacySeal;
        db.Update(state);
        try
        {
            await _anchors.WritePendingAsync(candidate);
            if (!await _anchors.PromoteAsync(candidate) || await _anchors.ReadCommittedAsync() != candidate)
            {
                return Recovery(db);
            }
        }
        catch
        {
            return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.StoreUnavailable, 0, "");
        }
        MarkActive(db);
        return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.Activated, candidate.Seq, candidate.RowHash);
    }

    private async Task<TransmissionLedgerAnchorResult> ResumeActivationAsync(
        SQLiteConnection db, TransmissionLedgerChainStateRow state, string instance,
        AuditChainAnchor? committed, AuditChainAnchor? pending)
    {
        if (!TryDescribeCurrent(db, out var current, instance) || current.LegacySeal != state.BaselineSeal)
        {
            return Recovery(db);
        }
        // After a crash the candidate may be still pending or already promoted; either must equal
        // a fresh description of the table, record by record.
        var candidate = pending ?? committed;
        // Record inequality compares every anchor field, so any change to rows, floor or manifest
        // since the interrupted activation lands in recovery.
        if (candidate != current)
        {
            return Recovery(db);
        }
        try
        {
            if (pending is not null && (!await _anchors.PromoteAsync(pending) || await _anchors.ReadCommittedAsync() != pending))
            {
                return Recovery(db);
            }
        }
        catch
        {
            return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.StoreUnavailable, 0, "");
        }
        MarkActive(db);
        return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.Activated, candidate!.Seq, candidate.RowHash);
    }

    /// <summary>Describe, but do not trust, the current pre-activation table
    /// as the legacy baseline. Walks from the archived floor when archives
    /// exist (the last archived row hash as the predecessor), else genesis.</summary>
    private static bool TryDescribeCurrent(SQLiteConnection db, out AuditChainAnchor candidate, string instance)
    {
        // The manifest row with the highest ToSeq fixes the floor; with no archives the walk
        // starts at Seq 0 with an empty predecessor hash.
        var manifest = db.Table<FiscalLedgerArchive>().OrderByDescending(a => a.ToSeq).FirstOrDefault();
        // One file-bytes read per archive for the sanity guard; the same list
        // feeds the baseline manifest seal.
        var archives = db.Table<FiscalLedgerArchive>().OrderBy(a => a.FromSeq).ToList();
        if (!ArchiveFilesSound(archives))
        {
            candidate = new AuditChainAnchor();
            return false;
        }
        var floorSeq = manifest?.ToSeq ?? 0;
        var floorHash = manifest?.LastRowHash ?? "";
        if (!VerifyRows(db, floorSeq, floorHash, null, out var headSeq, out var headHash))
        {
            candidate = new AuditChainAnchor();
            return false;
        }
        var seal = BaselineSeal(db, floorSeq, floorHash, headSeq, headHash);
        candidate = new AuditChainAnchor
        {
            DatabaseInstanceId = instance,
            Kind = AuditChainKind.TransmissionLedger,
            ChainVersion = CurrentVersion,
            Seq = headSeq,
            RowHash = headHash,
            LegacySeal = seal,
            FloorSeq = floorSeq,
            FloorHash = floorHash,
            ManifestHash = ArchiveSetSeal(archives.Where(a => a.ToSeq <= floorSeq)),
        };
        return true;
    }

    private static bool VerifyTable(SQLiteConnection db, AuditChainAnchor anchor, out long headSeq, out string headHash)
    {
        // A floor above the head cannot describe a valid table.
        if (anchor.FloorSeq > anchor.Seq)
        {
            headSeq = 0;
            headHash = "";
            return false;
        }
        var archives = db.Table<FiscalLedgerArchive>().Where(a => a.ToSeq <= anchor.FloorSeq)
            .OrderBy(a => a.FromSeq).ToList();
        var manifestHash = ArchiveSetSeal(archives);
        // The archived rows below the floor are not walked; they are covered by file hashes, the
        // manifest seal and the last archive ending exactly at the floor with the floor hash.
        if (!ArchiveFilesSound(archives) || manifestHash != anchor.ManifestHash
            || (anchor.FloorSeq > 0
                && (archives.Count == 0 || archives[^1].ToSeq != anchor.FloorSeq
                    || archives[^1].LastRowHash != anchor.FloorHash)))
        {
            headSeq = 0;
            headHash = "";
            return false;
        }
        // Passing the anchor's head as the expected end makes extra rows past the head fail the
        // walk, not just a short table.
        return VerifyRows(db, anchor.FloorSeq, anchor.FloorHash, anchor.RowHash, out headSeq, out headHash)
            && headSeq == anchor.Seq && headHash == anchor.RowHash;
    }

    /// <summary>O(1) head binding for per-append preflight: the table's highest
    /// row (or genesis floor when empty) must equal the committed anchor.</summary>
    private static bool HeadMatches(SQLiteConnection db, AuditChainAnchor anchor)
    {
        // The single head row must recompute too: promotion trusts it to
        // match the table and re-verify's unarchived suffix walk is skipped
        // (that is the whole append cost).
        var head = db.Table<FiscalTransmissionLog>().OrderByDescending(r => r.Seq).FirstOrDefault();
        // Only the top row is recomputed, keeping the per-append cost constant while still
        // catching an edit to the row the next PrevHash will link to.
        if (head is not null && FiscalTransmissionLedgerHash.Compute(head) != head.RowHash)
        {
            return false;
        }
        // With no rows above the floor, the head is the floor itself: an empty table after
        // archiving everything matches an anchor whose Seq equals FloorSeq.
        var headSeq = head?.Seq ?? anchor.FloorSeq;
        var headHash = head?.RowHash ?? anchor.FloorHash ?? "";
        return headSeq == anchor.Seq && headHash == anchor.RowHash;
    }

    private static bool FastAppendPreflight(SQLiteConnection db, AuditChainAnchor anchor)
    {
        if (!HeadMatches(db, anchor))
        {
            return false;
        }
        var archives = db.Table<FiscalLedgerArchive>().Where(a => a.ToSeq <= anchor.FloorSeq)
            .OrderBy(a => a.FromSeq).ToList();
        if (ArchiveSetSeal(archives) != anchor.ManifestHash)
        {
            return false;
        }
        return anchor.FloorSeq == 0
            || (archives.Count > 0 && archives[^1].ToSeq == anchor.FloorSeq
                && archives[^1].LastRowHash == anchor.FloorHash);
    }

    /// <summary>Walks rows after floorSeq: consecutive Seq, PrevHash links and
    /// per-row hash (V2 v1-fallback for legacy rows); with an expected head it
    /// must terminate exactly there. Returns the destination head.</summary>
    private static bool VerifyRows(
        SQLiteConnection db, long floorSeq, string floorHash, string? expectedHead,
        out long headSeq, out string headHash)
    {
        var expectedPrev = floorHash ?? "";
        var expectedSeq = floorSeq + 1;
        // Rows at or below the floor are skipped, so archived rows may be deleted from the table
        // without breaking the walk.
        foreach (var row in db.Query<FiscalTransmissionLog>("SELECT * FROM FiscalTransmissionLog WHERE Seq > ? ORDER BY Seq", floorSeq))
        {
            // Each row must carry the next Seq, link to the previous hash, and recompute to its
            // stored hash; gaps, reordering and edits all stop the walk.
            if (row.Seq != expectedSeq
                || !string.Equals(row.PrevHash, expectedPrev, StringComparison.Ordinal)
                || !string.Equals(FiscalTransmissionLedgerHash.Compute(row), row.RowHash, StringComparison.Ordinal))
            {
                // On failure the outputs name the first bad row, not a valid head.
                headSeq = row.Seq;
                headHash = row.RowHash ?? "";
                return false;
            }
            expectedPrev = row.RowHash ?? "";
            expectedSeq++;
        }
        // With no rows after the floor this returns the floor Seq and hash unchanged.
        headSeq = expectedSeq - 1;
        headHash = expectedPrev;
        return expectedHead is null || string.Equals(expectedHead, headHash, StringComparison.Ordinal);
    }

    private static bool ValidIdentity(AuditChainAnchor? anchor, string instance)
        => anchor is not null
           && anchor.Kind == AuditChainKind.TransmissionLedger
           && anchor.ChainVersion == CurrentVersion
           && !string.IsNullOrWhiteSpace(anchor.DatabaseInstanceId)
           && string.Equals(anchor.DatabaseInstanceId, instance, StringComparison.Ordinal);

    private static bool RowMatches(SQLiteConnection db, AuditChainAnchor anchor)
    {
        var row = db.Table<FiscalTransmissionLog>().FirstOrDefault(r => r.Seq == anchor.Seq);
        return row is not null && string.Equals(row.RowHash, anchor.RowHash, StringComparison.Ordinal);
    }

    /// <summary>One governed table-state summary covering the archived floor
    /// (seq + hash + manifest) and the exact DAT head; any nested change
    /// re-mismatches. Manifest-rooted, not Seq-0.</summary>
    private static string BaselineSeal(
        SQLiteConnection db, long floorSeq, string floorHash, long headSeq, string headHash)
    {
        var archives = db.Table<FiscalLedgerArchive>().OrderBy(a => a.FromSeq).ToList();
        var sb = new StringBuilder();
        AppendFramed(floorSeq.ToString(System.Globalization.CultureInfo.InvariantCulture), ref sb);
        AppendFramed(floorHash, ref sb);
        AppendFramed(headSeq.ToString(System.Globalization.CultureInfo.InvariantCulture), ref sb);
        AppendFramed(headHash, ref sb);
        AppendFramed(archives.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), ref sb);
        foreach (var a in archives)
        {
            AppendFramed(CheckpointHash(a), ref sb);
        }
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>One exact checkpoint descriptor digest, shared by the
    /// whole-ledger seal and the bounded per-DAT manifest. Binds every field
    /// of the checkpoint row so no checkpoint content can change without the
    /// seal (and so the anchored manifest hash) changing.
    /// FirstPrevHash included: it is the predecessor the next suffix walk
    /// starts from, so tampering it would mask a wrap break at that file's
    /// start.</summary>
    public static string CheckpointHash(FiscalLedgerArchive checkpoint)
    {
        var fields = new[]
        {
            checkpoint.ArchiveName ?? "",
            checkpoint.FromSeq.ToString(System.Globalization.CultureInfo.InvariantCulture),
            checkpoint.ToSeq.ToString(System.Globalization.CultureInfo.InvariantCulture),
            checkpoint.RecordCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            checkpoint.FirstPrevHash ?? "",
            checkpoint.LastRowHash ?? "",
            checkpoint.FileSha256 ?? "",
            checkpoint.FileSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
            checkpoint.IsEncrypted ? "1" : "0",
        };
        var sb = new StringBuilder();
        foreach (var field in fields)
        {
            sb.Append(field.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(':').Append(field);
        }
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>Order-independent hash over the archive-manifest rows covering
    /// (ToSeq &lt;= floor); empty when there are none. Public so callers
    /// address the transmission ledger's floor only through the service's
    /// canonical definition.</summary>
    public static string ArchiveSetSeal(IEnumerable<FiscalLedgerArchive> checkpoints)
    {
        // Sorting by FromSeq makes the seal independent of the order the caller enumerates
        // archives.
        var list = (checkpoints ?? Enumerable.Empty<FiscalLedgerArchive>()).OrderBy(a => a.FromSeq).ToList();
        var sb = new StringBuilder();
        sb.Append(list.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        foreach (var a in list)
        {
            var frame = CheckpointHash(a);
            sb.Append(frame.Length.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(frame);
        }
        // No covered archives yields an empty seal, not a hash of "0|", so an anchor with no floor
        // stores an empty ManifestHash.
        return list.Count == 0
            ? ""
            : Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    /// <summary>Per-file read guards: every covered archive must be present
    /// with exactly its recorded hash (a restored/dropped/tampered/unreadable
    /// file fails closed).</summary>
    private static bool ArchiveFilesSound(IEnumerable<FiscalLedgerArchive> checkpoints)
    {
        foreach (var checkpoint in checkpoints)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(checkpoint.FilePath) || !File.Exists(checkpoint.FilePath))
                {
                    return false;
                }
                // The whole file is read and hashed on every check, so the cost grows with total
                // archive size.
                var bytes = File.ReadAllBytes(checkpoint.FilePath);
                if (Convert.ToBase64String(SHA256.HashData(bytes)) != checkpoint.FileSha256)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        return true;
    }

    private static void EnsureSchema(SQLiteConnection db)
    {
        db.CreateTable<TransmissionLedgerChainStateRow>();
        // INSERT OR IGNORE creates the single state row as Legacy only on first run and never
        // resets an existing state.
        db.Execute("INSERT OR IGNORE INTO TransmissionLedgerChainState (Id, State, BaselineSeal) VALUES (1, ?, '')", "Legacy");
        // The unique Seq index makes a second row with the same Seq fail the insert, which
        // AppendAsync relies on to keep one row per sequence number.
        db.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_FiscalTransmissionLog_Seq ON FiscalTransmissionLog(Seq)");
    }

    private static void MarkActive(SQLiteConnection db)
        => db.Execute(
            "UPDATE TransmissionLedgerChainState SET State = ?, ActivatedAtUtcTicks = ? WHERE Id = 1",
            "Active", DateTime.UtcNow.Ticks);

    private static TransmissionLedgerAnchorResult Recovery(SQLiteConnection db)
    {
        // Recovery is sticky: StartAsync only reaches Active again through the Legacy or
        // ActivationPending paths, which this state never matches.
        db.Execute("UPDATE TransmissionLedgerChainState SET State = ? WHERE Id = 1", "RecoveryRequired");
        return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.RecoveryRequired, 0, "");
    }
}

/// <summary>
/// Transmission-ledger hashing with a versioned canonical encoding. V2 is
/// length-framed so no field value can forge delimiters; V1 rows (and rows
/// with no recorded version) still recompute and re-verify and are never
/// rehashed in place.
/// </summary>
public static class FiscalTransmissionLedgerHash
{
    public const int CurrentVersion = 2;

    public static string Compute(FiscalTransmissionLog r)
        => r.HashVersion switch
        {
            null or 1 => ComputeV1(r),
            2 => ComputeV2(r),
            _ => "",
        };

    // The original SEFSAFE004 canonical string, byte-for-byte, for rows
    // persisted with HashVersion = 1 or without a version.
    private static string ComputeV1(FiscalTransmissionLog r)
    {
        // The stored timestamp's Kind is forced to UTC so the round-trip string carries the same
        // suffix however the value was loaded.
        var ts = DateTime.SpecifyKind(r.TimestampUtc, DateTimeKind.Utc);
        var sb = new System.Text.StringBuilder();
        sb.Append(r.Seq).Append('\u001F')
            .Append(ts.ToString("O", System.Globalization.CultureInfo.InvariantCulture)).Append('\u001F')
            .Append(r.Phase).Append('\u001F')
            .Append(r.Trigger).Append('\u001F')
            .Append(r.TransactionNumber).Append('\u001F')
            .Append(r.Nuikf).Append('\u001F')
            .Append(r.AtkTransactionId).Append('\u001F')
            .Append(r.AttemptNumber).Append('\u001F')
            .Append(r.PayloadSha256).Append('\u001F')
            .Append(r.RequestUrl).Append('\u001F')
            .Append(r.Environment).Append('\u001F')
            .Append(r.ConnectivityState).Append('\u001F')
            .Append(r.OperatorId).Append('\u001F')
            .Append(r.HttpStatus is null
                ? null
                : r.HttpStatus.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('\u001F')
            .Append(r.ResponseBody).Append('\u001F')
            .Append(r.ExceptionType).Append('\u001F')
            .Append(r.ExceptionMessage).Append('\u001F')
            .Append(r.Verdict).Append('\u001F')
            .Append(r.PrevHash);
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string ComputeV2(FiscalTransmissionLog r)
    {
        var ts = DateTime.SpecifyKind(r.TimestampUtc, DateTimeKind.Utc);
        var fields = new[]
        {
            "2",
            r.Seq.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ts.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            r.Phase ?? "",
            r.Trigger ?? "",
            r.TransactionNumber ?? "",
            r.Nuikf ?? "",
            r.AtkTransactionId ?? "",
            r.AttemptNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            r.PayloadSha256 ?? "",
            r.RequestUrl ?? "",
            r.Environment ?? "",
            r.ConnectivityState ?? "",
            r.OperatorId ?? "",
            r.HttpStatus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            r.ResponseBody ?? "",
            r.ExceptionType ?? "",
            r.ExceptionMessage ?? "",
            r.Verdict ?? "",
            r.PrevHash ?? "",
        };
        var sb = new System.Text.StringBuilder();
        foreach (var field in fields)
        {
            sb.Append(field.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(':').Append(field);
        }
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
    }
}
