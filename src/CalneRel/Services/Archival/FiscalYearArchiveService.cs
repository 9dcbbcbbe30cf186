/*
 * Seals one fiscal year of the live database into a separate SQLite file and records it in a
 * registry table, then re-checks, exports and purges archives from that registry. Creation runs a
 * preflight, copies the year into a temp file and reads it back to build and verify a manifest. It
 * then hashes the file, renames it into place, writes a JSON manifest beside it and only then
 * inserts the FiscalYearArchive row. Verify and the exports resolve the stored path through
 * LocateArchiveFile and open the file read-only. Purge requires a fresh verification and a purge
 * decision before deleting live rows in one transaction.
 */
using CalneRel.Core;
using CalneRel.Core.Archival;
using CalneRel.Core.Export;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using SQLite;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalneRel.Services.Archival;

/// <summary>
/// Creates, verifies, lists, and exports sealed per-fiscal-year archives.
/// The archive file holds the year slice in the same
/// storage-integrity posture as the live DB and carries its own transmission
/// ledger checkpoint, so chain, backup and restore cover it
/// intact. Sealing is irreversible and only ever adds to the manifest.
/// </summary>
public class FiscalYearArchiveService : IFiscalYearArchiveService
{
    /// <summary>
    /// Key-store entry that holds the shared archive key; every archive created on this
    /// installation uses that one key, so renaming the entry makes GetOrCreateArchiveKeyAsync miss
    /// the stored key and generate a fresh one instead.
    /// </summary>
    private const string ArchiveKeyName = "telrador.fiscalyear.archive_key.v1";

    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferences;
    private readonly IFiscalTransmissionLedger _ledger;
    /// <summary>
    /// Key store and notification center are optional; without a key store archives are written
    /// unencrypted, and without a notification center sealing raises no notice.
    /// </summary>
    private readonly ISecureKeyStore? _keyStore;
    private readonly Notifications.INotificationCenter? _notifications;

    public FiscalYearArchiveService(IDatabaseService databaseService, IPreferencesService preferences,
        IFiscalTransmissionLedger ledger, ISecureKeyStore? keyStore = null,
        Notifications.INotificationCenter? notifications = null)
    {
        _databaseService = databaseService;
        _preferences = preferences;
        _ledger = ledger;
        _keyStore = keyStore;
        _notifications = notifications;
    }

    /// <summary>
    /// Casts to the concrete DatabaseService to reach the live connection, so this only works when
    /// the injected IDatabaseService is that class; otherwise the cast throws InvalidCastException.
    /// </summary>
    private SQLite.SQLiteAsyncConnection Db => ((DatabaseService)_databaseService).GetDatabaseConnection();

    /// <summary>
    /// Archives, their manifests and the temp files all live in archives/fiscal-year under the
    /// profile data directory.
    /// </summary>
    private string ArchiveDir => Path.Combine(ProfilePaths.DataDirectory, "archives", "fiscal-year");

    /// <summary>Resolves a stored archive/manifest path ONCE, at the service
    /// layer, through <see cref="ArchiveFileLocator"/> against the current
    /// archive directory. Consumers (Verify, Export CSV, Export manifest,
    /// Purge, PDF readers) all route through here instead of inspecting
    /// File.Exists locally, so a moved data root surfaces as "not found"
    /// everywhere rather than only in some paths.</summary>
    private string LocateArchiveFile(string? storedPath) =>
        ArchiveFileLocator.Resolve(
            storedPath,
            ArchiveDir,
            null);

    /// <summary>
    /// Reads the fiscal identity from preferences, falling back to business id "0" and POS and
    /// branch "1" when unset; the identity names the archive file and filters the per-year counts.
    /// </summary>
    private async Task<FiscalConfigIdentity> ReadIdentityAsync()
    {
        var nui = await _preferences.GetAsync("fiscal_business_id", "0");
        var pos = await _preferences.GetAsync("fiscal_pos_id", "1");
        var branch = await _preferences.GetAsync("fiscal_branch_id", "1");
        return FiscalConfigIdentity.FromRaw(nui, pos, branch);
    }

    /// <summary>Installation-level archive key (SQLCipher), independent of
    /// profile DataProtection rotation. Created on demand from the
    /// existing secure store; null when unavailable (archives stay plain).</summary>
    private async Task<string?> GetOrCreateArchiveKeyAsync()
    {
        // With no key store there is no encryption; the null key flows through preflight
        // (keyAvailable false), the copier and OpenArchiveReadOnly.
        if (_keyStore is null) return null;
        try
        {
            var existing = await _keyStore.GetAsync(ArchiveKeyName);
            // An existing key is reused so every archive sealed on this installation opens with
            // the same value.
            if (!string.IsNullOrEmpty(existing)) return existing;
            // A new key is 32 random bytes from the cryptographic generator, stored and returned
            // as a 44-character Base64 string, which is the text later given to
            // SQLiteConnectionString as the key.
            var raw = new byte[32];
            RandomNumberGenerator.Fill(raw);
            var b64 = Convert.ToBase64String(raw);
            await _keyStore.SetAsync(ArchiveKeyName, b64);
            return b64;
        }
        catch (Exception)
        {
            return null;            // never break a flow on key-store trouble
        }
    }

    /// <summary>
    /// Fiscal years follow the calendar-year policy; its FiscalYearRange gives the start and end
    /// recorded as RangeStartInclusive and RangeEndExclusive, whose ticks bound every count, copy
    /// and purge below.
    /// </summary>
    private static readonly FiscalYearArchivePolicy Policy = FiscalYearArchivePolicy.CalendarYear;

    /// <summary>
    /// Single-year preflight shared by PreflightAsync and CreateArchiveAsync; it also returns the
    /// identity and key so creation uses exactly the values the preflight judged.
    /// </summary>
    private async Task<(ArchivePreflightResult result, FiscalConfigIdentity id, bool keyAvailable, string? key)> EvaluateAsync(int fiscalYear)
    {
        var id = await ReadIdentityAsync();
        var (start, end) = Policy.FiscalYearRange(fiscalYear);

        // The whole transmission ledger chain is verified once; only its pass/fail flag feeds the
        // preflight input.
        var (chainOk, lastSeq, _) = await _ledger.VerifyChainAsync();
        // The key is fetched, and created if absent, during preflight so the key-available flag
        // reflects the store's real state.
        var key = await GetOrCreateArchiveKeyAsync();
        // The archive folder is created up front so later file writes do not fail on a missing
        // directory.
        Directory.CreateDirectory(ArchiveDir);

        // Counts come from a separate archive-source connection, disposed when the method returns
        // by the using declaration.
        using var src = await ((DatabaseService)_databaseService).OpenArchiveSourceConnectionAsync();
        var counts = FiscalYearArchiveInspector.Gather(src, start.Ticks, end.Ticks,
            id.BusinessNui, id.PosId, fiscalYear);
        var input = FiscalYearArchiveInspector.BuildInput(fiscalYear, counts, chainOk,
            Directory.Exists(ArchiveDir), keyAvailable: key is not null);
        // Evaluate gets the local clock time so the policy can judge the year against now; the key
        // is returned both as a flag and as the value itself.
        return (ArchivePreflight.Evaluate(input, DateTime.Now, Policy), id, key is not null, key);
    }

    /// <summary>
    /// Returns only the verdict, but the call can still create the archive key and the archive
    /// folder as side effects.
    /// </summary>
    public async Task<ArchivePreflightResult> PreflightAsync(int fiscalYear)
        => (await EvaluateAsync(fiscalYear)).result;

    /// <summary>
    /// Same checks as EvaluateAsync, made once and reused for every candidate year over a single
    /// source connection.
    /// </summary>
    public async Task<List<ArchivePreflightResult>> PreflightEligibleYearsAsync()
    {
        var results = new List<ArchivePreflightResult>();
        var id = await ReadIdentityAsync();
        var (chainOk, lastSeq, _) = await _ledger.VerifyChainAsync();
        var key = await GetOrCreateArchiveKeyAsync();
        Directory.CreateDirectory(ArchiveDir);

        using var src = await ((DatabaseService)_databaseService).OpenArchiveSourceConnectionAsync();
        // Earliest transaction date in ticks; COALESCE yields 0 on an empty table, so the early
        // return gives an empty list.
        var minDate = src.ExecuteScalar<long>("SELECT COALESCE(MIN(TransactionDate), 0) FROM \"Transaction\"");
        if (minDate <= 0) return results;   // no transactions at all
        var now = DateTime.Now;
        // new DateTime(minDate) rebuilds the date from its tick count; the policy maps it to a
        // fiscal year and ArchiveEligibleYears then yields the candidate years from there as of
        // now.
        var earliestDataYear = Policy.FiscalYearOf(new DateTime(minDate));
        foreach (var fy in Policy.ArchiveEligibleYears(earliestDataYear, now))
        {
            var (start, end) = Policy.FiscalYearRange(fy);
            var counts = FiscalYearArchiveInspector.Gather(src, start.Ticks, end.Ticks,
                id.BusinessNui, id.PosId, fy);
            // The folder-exists flag is passed as true directly, since the folder was created
            // above.
            var input = FiscalYearArchiveInspector.BuildInput(fy, counts, chainOk,
                true, keyAvailable: key is not null);
            results.Add(ArchivePreflight.Evaluate(input, now, Policy));
        }
        return results;
    }

    /// <summary>
    /// Any failure comes back as a result with Created false and an Error message; a preflight
    /// refusal comes back with Created false and no Error, so callers read Preflight for the
    /// reasons.
    /// </summary>
    public async Task<FiscalYearArchiveResult> CreateArchiveAsync(int fiscalYear, string? createdBy = null)
    {
        var (preflight, id, encrypted, key) = await EvaluateAsync(fiscalYear);
        if (!preflight.Allowed)
            return new FiscalYearArchiveResult { Created = false, Preflight = preflight };

        var (start, end) = Policy.FiscalYearRange(fiscalYear);
        // One file per identity and year: business 810, POS 2 and fiscal year 2024 give
        // archive_810_2_2024.db.
        var finalPath = Path.Combine(ArchiveDir, $"archive_{id.BusinessNui}_{id.PosId}_{fiscalYear}.db");
        // An existing file stops a second seal of the same year instead of overwriting it, so
        // sealing only ever adds.
        if (File.Exists(finalPath))
            return new FiscalYearArchiveResult
            {
                Created = false,
                Preflight = preflight,
                Error = $"Archive file already exists: {finalPath}",
            };

        // Work happens in a sibling temp file named with .tmp- and a 32-hex-digit GUID, so a
        // failed copy or verify never leaves a partial file under the final name.
        var tempPath = finalPath + ".tmp-" + Guid.NewGuid().ToString("N");
        // Records whether the rename happened; the catch block removes the final file and manifest
        // only when it did.
        var promoted = false;
        try
        {
            // 1) export the year into the archive file (atomic internally).
            FiscalYearArchiveCopier.CopyCounts counts;
            // The source connection is closed before the temp file is reopened for readback.
            using (var src = await ((DatabaseService)_databaseService).OpenArchiveSourceConnectionAsync())
                counts = FiscalYearArchiveCopier.CopyYear(src, tempPath, key, start.Ticks, end.Ticks);

            // 2) readback verify + seal the temp file, then promote it.
            ArchiveManifest manifest;
            // Readback uses a fresh read-only connection with the same key, so the manifest
            // describes what is actually on disk.
            using (var arch = OpenArchiveReadOnly(tempPath, key))
            {
                // The ledger checkpoint is read from the FiscalTransmissionLog rows copied into
                // the archive, not from the live ledger.
                var (fromSeq, toSeq, prevHash, lastHash) = ReadLedgerCheckpoint(arch);
                manifest = new ArchiveManifest
                {
                    BusinessNui = id.BusinessNui,
                    PosId = id.PosId,
                    BranchId = id.BranchId,
                    FiscalYear = fiscalYear,
                    AppVersion = AppVersion(),
                    CreatedAtUtc = DateTime.UtcNow,
                    TransactionCount = counts.Transactions,
                    TransactionItemCount = counts.Items,
                    FiscalAuditLogCount = counts.AuditLogs,
                    TransactionAuditTrailCount = counts.AuditTrail,
                    SystemAccessLogCount = counts.AccessLogs,
                    SystemErrorLogCount = counts.ErrorLogs,
                    LedgerRowCount = counts.LedgerRows,
                    RangeStartInclusive = start,
                    RangeEndExclusive = end,
                    AuditBlockHash = FiscalYearArchiveVerifier.ComputeAuditBlockHash(arch),
                    LedgerFromSeq = fromSeq,
                    LedgerToSeq = toSeq,
                    LedgerFirstPrevHash = prevHash,
                    LedgerLastRowHash = lastHash,
                    IsEncrypted = key is not null,
                    ChainVerifiedAtArchive = true,
                };
                // Checks the archive against a manifest built from the copier counts and values
                // read back from the same file; a mismatch means the copy and the readback
                // disagree.
                var verify = FiscalYearArchiveVerifier.Verify(arch, manifest);
                if (!verify.Ok)
                {
                    // On a failed readback only the temp file exists, so deleting it is enough and
                    // nothing has been registered.
                    TryDelete(tempPath);
                    return new FiscalYearArchiveResult
                    {
                        Created = false,
                        Preflight = preflight,
                        Error = "Archive readback verification failed: "
                                + string.Join("; ", verify.Mismatches),
                    };
                }
            }

            // Hash and size are taken after the readback connection is closed and before the
            // rename, so they describe exactly the bytes moved into place.
            var fileSha = FiscalYearArchiveVerifier.Sha256File(tempPath);
            var fileSize = new FileInfo(tempPath).Length;
            // Promote
            File.Move(tempPath, finalPath);
            // From here a failure must also remove the final file and the manifest.
            promoted = true;

            // File hash and size are added only now, so the manifest written to disk carries them
            // while the one used for the readback verify did not.
            manifest = WithFile(manifest, fileSha, fileSize);
            // The manifest sits beside the archive as the file name plus .manifest.json; the catch
            // block rebuilds this same path to remove it.
            var manifestPath = finalPath + ".manifest.json";
            await File.WriteAllTextAsync(manifestPath,
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

            // The registry row mirrors the manifest plus the paths, file hash, schema version 1,
            // state "Sealed" and the caller-supplied creator; PurgeArchiveAsync later requires
            // State to equal "Sealed" exactly.
            var row = new FiscalYearArchive
            {
                BusinessNui = id.BusinessNui,
                PosId = id.PosId,
                BranchId = id.BranchId,
                FiscalYear = fiscalYear,
                SchemaVersion = 1,
                AppVersion = AppVersion(),
                RangeStartInclusive = start,
                RangeEndExclusive = end,
                TransactionCount = counts.Transactions,
                TransactionItemCount = counts.Items,
                FiscalAuditLogCount = counts.AuditLogs,
                TransactionAuditTrailCount = counts.AuditTrail,
                SystemAccessLogCount = counts.AccessLogs,
                SystemErrorLogCount = counts.ErrorLogs,
                LedgerRowCount = counts.LedgerRows,
                FilePath = finalPath,
                ManifestPath = manifestPath,
                FileSha256 = fileSha,
                FileSize = fileSize,
                IsEncrypted = key is not null,
                AuditBlockHash = manifest.AuditBlockHash,
                LedgerFromSeq = manifest.LedgerFromSeq,
                LedgerToSeq = manifest.LedgerToSeq,
                LedgerFirstPrevHash = manifest.LedgerFirstPrevHash,
                LedgerLastRowHash = manifest.LedgerLastRowHash,
                ChainVerifiedAtArchive = true,
                State = "Sealed",
                SealedUtc = DateTime.UtcNow,
                CreatedBy = createdBy,
            };
            // The registry row is inserted only after the file and manifest are in place. If this
            // insert throws, the catch removes the promoted file and manifest, so no file stays
            // on disk without a row.
            await Db.InsertAsync(row);
            // The notice is raised only after the row exists, and its own failure is swallowed so
            // a sealed archive is never reported as failed.
            if (_notifications is not null)
            {
                try { await _notifications.RaiseAsync(Services.Notifications.NotificationType.FiscalYearSealed,
                    Services.Notifications.CouponNotificationKeys.YearSealed(fiscalYear),
                    new { Year = fiscalYear }); }
                catch (Exception) { /* notification failure must not fail a sealed archive */ }
            }
            return new FiscalYearArchiveResult { Created = true, Preflight = preflight, Archive = row };
        }
        catch (Exception ex)
        {
            // Covers failures anywhere in the copy, verify, move, manifest write and insert steps.
            // The temp file is removed if it is still there, as are a promoted file and its
            // manifest, and the message is returned rather than thrown.
            TryDelete(tempPath);
            // Before the rename nothing from this call exists under the final name, so only a
            // promoted file and its manifest need removing.
            if (promoted)
            {
                TryDelete(finalPath + ".manifest.json");
                TryDelete(finalPath);
            }
            return new FiscalYearArchiveResult { Created = false, Preflight = preflight, Error = ex.Message };
        }
    }

    /// <summary>
    /// Returns every registry row whatever its State, newest fiscal year first, with no identity
    /// filter.
    /// </summary>
    public Task<List<FiscalYearArchive>> ListArchivesAsync()
        => Db.Table<FiscalYearArchive>().OrderByDescending(a => a.FiscalYear).ToListAsync();

    public async Task<FiscalYearArchiveVerifier.VerifyResult> VerifyArchiveAsync(int archiveId)
    {
        // An unknown id is reported as a failed verification rather than thrown, unlike the export
        // and purge methods.
        var row = await Db.Table<FiscalYearArchive>().Where(a => a.Id == archiveId).FirstOrDefaultAsync();
        if (row is null)
            return new FiscalYearArchiveVerifier.VerifyResult { Ok = false, Mismatches = new[] { "Archive not found." } };
        var archiveFile = LocateArchiveFile(row.FilePath);
        if (!File.Exists(archiveFile))
            return new FiscalYearArchiveVerifier.VerifyResult { Ok = false, Mismatches = new[] { "Archive file missing: " + row.FilePath } };

        var mismatches = new List<string>();
        // Compares the whole-file SHA-256 with the hash recorded at seal time; a change is
        // recorded but the structural checks still run, so all differences are reported together.
        if (FiscalYearArchiveVerifier.Sha256File(archiveFile) != row.FileSha256)
            mismatches.Add("File SHA-256 changed since seal (file tampered or corrupted).");

        var key = await GetOrCreateArchiveKeyAsync();
        // The key is passed only when the row marks the archive as encrypted; plain archives open
        // with no key.
        using var arch = OpenArchiveReadOnly(archiveFile, row.IsEncrypted ? key : null);
        // The manifest is rebuilt from the registry row, not read from the JSON file, so the row
        // is what the file is checked against.
        var manifest = ManifestFromRow(row);
        var v = FiscalYearArchiveVerifier.Verify(arch, manifest);
        mismatches.AddRange(v.Mismatches);
        // Ok only when neither the hash check nor the structural verify added a mismatch.
        return new FiscalYearArchiveVerifier.VerifyResult { Ok = mismatches.Count == 0, Mismatches = mismatches };
    }

    /// <summary>Writes the archived transactions as CSV to durable storage
    /// and returns the saved location.</summary>
    public async Task<string> ExportArchiveCsvAsync(int archiveId)
    {
        var row = await Db.Table<FiscalYearArchive>().Where(a => a.Id == archiveId).FirstOrDefaultAsync()
                  ?? throw new InvalidOperationException("Archive not found.");
        var archiveFile = LocateArchiveFile(row.FilePath);
        if (!File.Exists(archiveFile))
            throw new FileNotFoundException("Archive file missing.", row.FilePath);
        // The key is looked up only for encrypted archives.
        var key = row.IsEncrypted ? await GetOrCreateArchiveKeyAsync() : null;
        var b = new StringBuilder();
        // The header fixes six columns; each row below appends the same six fields in this order.
        b.AppendLine("TransactionNumber,TransactionDate,TotalAmount,SubmissionState,Status,ReferenceNo");
        using (var arch = OpenArchiveReadOnly(archiveFile, key))
        {
            // Rows come from the archive's own Transaction table in Id order, not from the live
            // database, so the export does not depend on live rows in the year's range.
            foreach (var t in arch.Query<Transaction>("SELECT * FROM \"Transaction\" ORDER BY Id"))
            {
                // TotalAmount is appended with the invariant number format, so the decimal
                // separator is always a dot and never adds an extra comma to the row.
                b.Append(Csv(t.TransactionNumber)).Append(',').Append(t.TransactionDate.ToString("yyyy-MM-dd HH:mm:ss"))
                    .Append(',').Append(Convert.ToString(t.TotalAmount, CultureInfo.InvariantCulture)).Append(',').Append(Csv(t.SubmissionState))
                    .Append(',').Append(Csv(t.Status)).Append(',').Append(Csv(t.ReferenceNo)).Append('\n');
            }
        }
        // Encoding.UTF8.GetBytes writes no byte-order mark; the file name carries the fiscal year.
        var saved = await ExportShareService.SaveAsync(Encoding.UTF8.GetBytes(b.ToString()),
            $"arkiva-fiskale-{row.FiscalYear}.csv",
            ExportCategory.Archives, $"Arkiva {row.FiscalYear}");
        // A failed durable save becomes an exception, using the saver's error text when it has
        // one.
        if (!saved.Saved) throw new InvalidOperationException(saved.Error ?? "Durable save failed.");
        return saved.Location;
    }

    public async Task<string> ExportManifestAsync(int archiveId)
    {
        var row = await Db.Table<FiscalYearArchive>().Where(a => a.Id == archiveId).FirstOrDefaultAsync()
                  ?? throw new InvalidOperationException("Archive not found.");
        var path = LocateArchiveFile(row.ManifestPath);
        // An empty stored manifest path and a missing file both give FileNotFoundException;
        // otherwise the manifest bytes are exported unchanged.
        if (string.IsNullOrEmpty(row.ManifestPath) || !File.Exists(path))
            throw new FileNotFoundException("Manifest file missing.", row.ManifestPath);
        var saved = await ExportShareService.SaveAsync(await File.ReadAllBytesAsync(path),
            $"arkiva-fiskale-{row.FiscalYear}.manifest.json",
            ExportCategory.Archives, $"Manifest {row.FiscalYear}");
        if (!saved.Saved) throw new InvalidOperationException(saved.Error ?? "Durable save failed.");
        return saved.Location;
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, double quote or newline, doubling inner
    /// quotes: Box "A", 2 becomes "Box ""A"", 2", and null becomes an empty field.
    /// </summary>
    private static string Csv(string? s)
    {
        s ??= "";
        return s.Contains(',') || s.Contains('"') || s.Contains('\n')
            ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

    /// <summary>Sealed-archive certificate as PDF (11.6): one key-list page
    /// over <see cref="ArchiveCertificateLayout"/>; the archive file's
    /// readback verification is re-run right now so the verify line is live,
    /// and the settlement counts come straight from the archive file.</summary>
    public async Task<string> ExportArchiveCertificatePdfAsync(int archiveId)
    {
        // Throws when the row or the file is missing, before any verification or PDF work.
        var row = await Db.Table<FiscalYearArchive>().Where(a => a.Id == archiveId).FirstOrDefaultAsync()
                  ?? throw new InvalidOperationException("Archive not found.");
        var archiveFile = LocateArchiveFile(row.FilePath);
        if (!File.Exists(archiveFile))
            throw new FileNotFoundException("Archive file missing.", row.FilePath);
        // The full verification runs again, reloading the row; its result and mismatch list go
        // onto the certificate, stamped with the time taken right after it.
        var verify = await VerifyArchiveAsync(archiveId);
        var verifiedAtUtc = DateTime.UtcNow;
        // Settlement counts are read from the archive file, while the other counts on the
        // certificate come from the registry row.
        var (confirmed, rejected, notSent, sentUnconfirmed) = await ReadSettlementCountsAsync(row);
        var data = new ArchiveCertificateData
        {
            FiscalYear = row.FiscalYear,
            BusinessNui = row.BusinessNui,
            PosId = row.PosId,
            BranchId = row.BranchId,
            State = Resources.Strings.AppResources.ArchiveStateSealed,
            SealedUtc = DateTime.SpecifyKind(row.SealedUtc, DateTimeKind.Utc),
            AppVersion = row.AppVersion,
            FileName = Path.GetFileName(row.FilePath),
            FileSize = row.FileSize,
            IsEncrypted = row.IsEncrypted,
            FileSha256 = row.FileSha256,
            AuditBlockHash = row.AuditBlockHash,
            ManifestName = string.IsNullOrEmpty(row.ManifestPath) ? "" : Path.GetFileName(row.ManifestPath),
            TransactionCount = row.TransactionCount,
            TransactionItemCount = row.TransactionItemCount,
            FiscalAuditLogCount = row.FiscalAuditLogCount,
            TransactionAuditTrailCount = row.TransactionAuditTrailCount,
            SystemAccessLogCount = row.SystemAccessLogCount,
            SystemErrorLogCount = row.SystemErrorLogCount,
            LedgerRowCount = row.LedgerRowCount,
            ConfirmedCount = confirmed,
            RejectedCount = rejected,
            NotSentCount = notSent,
            SentUnconfirmedCount = sentUnconfirmed,
            VerifyOk = verify.Ok,
            VerifyMismatches = verify.Mismatches,
            VerifiedAtUtc = verifiedAtUtc,
        };
        // The localized title serves both as the PDF heading and as the label passed to the
        // durable save.
        var title = Resources.Strings.AppResources.ArchiveCertTitle;
        var pdf = PdfReportRenderer.Render(title,
            ArchiveCertificateLayout.BuildLines(data, Resources.Strings.AppResources.Get));
        var saved = await ExportShareService.SaveAsync(pdf,
            $"arkiva-fiskale-{row.FiscalYear}-certifikate.pdf",
            ExportCategory.Archives, title);
        if (!saved.Saved) throw new InvalidOperationException(saved.Error ?? "Durable save failed.");
        return saved.Location;
    }

    /// <summary>Counts archived transactions by submission state, read from
    /// the archive file itself.</summary>
    private async Task<(long confirmed, long rejected, long notSent, long sentUnconfirmed)> ReadSettlementCountsAsync(
        FiscalYearArchive row)
    {
        // The key is looked up only for encrypted archives, and the path goes through the same
        // locator as every other reader.
        var key = row.IsEncrypted ? await GetOrCreateArchiveKeyAsync() : null;
        using var arch = OpenArchiveReadOnly(LocateArchiveFile(row.FilePath), key);
        // Counts rows with one exact SubmissionState value; states other than the four below fall
        // into no bucket, so the four totals can sum to less than TransactionCount.
        long Count(string state) => arch.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM \"Transaction\" WHERE SubmissionState = ?", state);
        return (Count("Confirmed"), Count("Rejected"), Count("NotSent"), Count("SentUnconfirmed"));
    }

    public async Task<FiscalYearPurgeResult> PurgeArchiveAsync(int archiveId, string? purgedBy = null)
    {
        // Throws for an unknown id instead of returning a result.
        var row = await Db.Table<FiscalYearArchive>().Where(a => a.Id == archiveId).FirstOrDefaultAsync()
                  ?? throw new InvalidOperationException("Archive not found.");

        // A fresh archive verification and a full ledger chain check are both made before the live
        // counts are gathered.
        var verify = await VerifyArchiveAsync(archiveId);
        var (chainOk, _, _) = await _ledger.VerifyChainAsync();

        FiscalYearArchiveInspector.Counts counts;
        // The range is recomputed from the row's fiscal year under the current policy, and the
        // counts describe live data still inside that range.
        var (start, end) = Policy.FiscalYearRange(row.FiscalYear);
        var asOf = DateTime.Now;
        using (var src = await ((DatabaseService)_databaseService).OpenArchiveSourceConnectionAsync())
            counts = FiscalYearArchiveInspector.Gather(src, start.Ticks, end.Ticks, row.BusinessNui, row.PosId, row.FiscalYear);

        // The decision input combines the row state, the verify result, year eligibility as of
        // now, the live counts of unsent, unconfirmed and pending-correction items, and the chain
        // check.
        var input = new ArchivePurgeInput
        {
            IsSealed = row.State == "Sealed",
            VerifyOk = verify.Ok,
            YearEligible = Policy.IsArchiveEligible(row.FiscalYear, asOf),
            NotSentCount = counts.NotSent,
            SentUnconfirmedCount = counts.SentUnconfirmed,
            PendingCorrectionCount = counts.PendingCorrections,
            LedgerChainVerified = chainOk,
        };
        var decision = ArchivePurgeDecision.Evaluate(input);
        // A refusal returns the decision, the verify result and the unchanged row so the caller
        // can show why.
        if (!decision.Allowed)
            return new FiscalYearPurgeResult { Purged = false, Decision = decision, Verify = verify, Archive = row };

        // Plain local copies are made before the lambda, so the delegate run on the transaction
        // connection captures only these values.
        var startTicks = start.Ticks;
        var endTicks = end.Ticks;
        var purgedUtcTicks = DateTime.UtcNow.Ticks;
        var archiveIdForMark = archiveId;
        int deleted = 0;
        // Whatever FiscalYearPurge.Run writes on this connection commits as one transaction or is
        // rolled back if it throws.
        await Db.RunInTransactionAsync(conn =>
        {
            deleted = FiscalYearPurge.Run(conn, startTicks, endTicks, archiveIdForMark, purgedUtcTicks, "Purged");
        });

        // The row is reloaded after the transaction so the result reflects whatever Run changed in
        // it; it is null if the row no longer exists.
        var fresh = await Db.Table<FiscalYearArchive>().Where(a => a.Id == archiveId).FirstOrDefaultAsync();
        return new FiscalYearPurgeResult
        {
            Purged = true,
            Decision = decision,
            Verify = verify,
            Archive = fresh,
            TransactionsDeleted = deleted,
        };
    }

    /// <summary>
    /// Opens an archive read-only, reading DateTime values as ticks, with the key applied only when
    /// one is given.
    /// </summary>
    private static SQLiteConnection OpenArchiveReadOnly(string path, string? key)
    {
        return new SQLiteConnection(new SQLiteConnectionString(path,
            SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex,
            storeDateTimeAsTicks: true,
            key: key));
    }

    /// <summary>
    /// Returns the lowest and highest Seq of the copied ledger rows, the PrevHash of the lowest and
    /// the RowHash of the highest: rows 41 to 57 give (41, 57, PrevHash of 41, RowHash of 57).
    /// </summary>
    private static (long fromSeq, long toSeq, string prevHash, string lastHash) ReadLedgerCheckpoint(SQLiteConnection arch)
    {
        var n = arch.ExecuteScalar<long>("SELECT COUNT(*) FROM FiscalTransmissionLog");
        // An archive with no ledger rows gives the empty checkpoint (0, 0, "", "") without running
        // MIN or MAX.
        if (n <= 0) return (0, 0, "", "");
        var from = arch.ExecuteScalar<long>("SELECT MIN(Seq) FROM FiscalTransmissionLog");
        var to = arch.ExecuteScalar<long>("SELECT MAX(Seq) FROM FiscalTransmissionLog");
        // COALESCE and the ?? fallback both turn a missing hash into an empty string.
        var prev = arch.ExecuteScalar<string?>("SELECT COALESCE(PrevHash,'') FROM FiscalTransmissionLog WHERE Seq = ?", from) ?? "";
        var last = arch.ExecuteScalar<string?>("SELECT COALESCE(RowHash,'') FROM FiscalTransmissionLog WHERE Seq = ?", to) ?? "";
        return (from, to, prev, last);
    }

    /// <summary>
    /// Rebuilds the sealed manifest from registry columns for re-verification; CreatedAtUtc is not
    /// carried over.
    /// </summary>
    private static ArchiveManifest ManifestFromRow(FiscalYearArchive r) => new()
    {
        BusinessNui = r.BusinessNui,
        PosId = r.PosId,
        BranchId = r.BranchId,
        FiscalYear = r.FiscalYear,
        SchemaVersion = r.SchemaVersion,
        AppVersion = r.AppVersion,
        TransactionCount = r.TransactionCount,
        TransactionItemCount = r.TransactionItemCount,
        FiscalAuditLogCount = r.FiscalAuditLogCount,
        TransactionAuditTrailCount = r.TransactionAuditTrailCount,
        SystemAccessLogCount = r.SystemAccessLogCount,
        SystemErrorLogCount = r.SystemErrorLogCount,
        LedgerRowCount = r.LedgerRowCount,
        RangeStartInclusive = r.RangeStartInclusive,
        RangeEndExclusive = r.RangeEndExclusive,
        FileSha256 = r.FileSha256,
        FileSize = r.FileSize,
        IsEncrypted = r.IsEncrypted,
        AuditBlockHash = r.AuditBlockHash,
        LedgerFromSeq = r.LedgerFromSeq,
        LedgerToSeq = r.LedgerToSeq,
        LedgerFirstPrevHash = r.LedgerFirstPrevHash,
        LedgerLastRowHash = r.LedgerLastRowHash,
        ChainVerifiedAtArchive = r.ChainVerifiedAtArchive,
    };

    /// <summary>
    /// Copies every manifest field and sets the file hash and size; a property added to
    /// ArchiveManifest must be added here too, or it drops out of the written manifest.
    /// </summary>
    private static ArchiveManifest WithFile(ArchiveManifest m, string fileSha, long fileSize) => new()
    {
        BusinessNui = m.BusinessNui,
        PosId = m.PosId,
        BranchId = m.BranchId,
        FiscalYear = m.FiscalYear,
        SchemaVersion = m.SchemaVersion,
        AppVersion = m.AppVersion,
        CreatedAtUtc = m.CreatedAtUtc,
        TransactionCount = m.TransactionCount,
        TransactionItemCount = m.TransactionItemCount,
        FiscalAuditLogCount = m.FiscalAuditLogCount,
        TransactionAuditTrailCount = m.TransactionAuditTrailCount,
        SystemAccessLogCount = m.SystemAccessLogCount,
        SystemErrorLogCount = m.SystemErrorLogCount,
        LedgerRowCount = m.LedgerRowCount,
        RangeStartInclusive = m.RangeStartInclusive,
        RangeEndExclusive = m.RangeEndExclusive,
        AuditBlockHash = m.AuditBlockHash,
        LedgerFromSeq = m.LedgerFromSeq,
        LedgerToSeq = m.LedgerToSeq,
        LedgerFirstPrevHash = m.LedgerFirstPrevHash,
        LedgerLastRowHash = m.LedgerLastRowHash,
        ChainVerifiedAtArchive = m.ChainVerifiedAtArchive,
        FileSha256 = fileSha,
        FileSize = fileSize,
        IsEncrypted = m.IsEncrypted,
    };

    /// <summary>
    /// Version text for the manifest and the row; any failure reading it gives an empty string.
    /// </summary>
    private static string AppVersion()
    {
        try { return AppInfo.Current.VersionString ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Deletes the file if present and ignores every error, so cleanup in failure paths never
    /// replaces the error message being returned.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best-effort temp cleanup */ }
    }
}
