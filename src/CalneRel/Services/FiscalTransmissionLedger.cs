/*
 * Keeps an append-only, hash-chained SQLite log of fiscal transmission attempts and outcomes, and
 * verifies, archives and exports it. Each record call goes through AppendAsync, which builds a
 * row, fills the attempt number, truncates the body, then hands the row and ComputeRowHash to the
 * anchor service on a separate anchored connection. VerifyChainCoreAsync walks the live rows in
 * Seq order from the anchor's archive floor, checking each PrevHash/RowHash link and that the last
 * Seq equals the anchored head. ArchiveOlderThanAsync writes an old Seq prefix to an AES-GCM
 * encrypted file, moves the anchor floor and then deletes that prefix. One static semaphore
 * serializes appends, verification and archiving.
 */
using System.Security.Cryptography;
using System.Text;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services
{
    public class FiscalTransmissionLedger : CalneRel.Services.Interfaces.IFiscalTransmissionLedger
    {
        private readonly CalneRel.Services.Interfaces.IDatabaseService _databaseService;
        /// <summary>
        /// Optional. Without a strict secret store, archiving returns null because no archive key
        /// can be obtained.
        /// </summary>
        private readonly ISecureKeyStore? _keyStore;
        /// <summary>
        /// Optional, but without it appends throw, verification reports broken and archiving and
        /// listing return nothing.
        /// </summary>
        private readonly TransmissionLedgerAnchorService? _anchor;
        /// <summary>
        /// Response bodies longer than this are cut to this many characters plus a marker before
        /// the row is stored.
        /// </summary>
        private const int MaxBodyChars = 16_384;
        private const string ArchiveKeyName = "telrador.ledger.archive_key.v1";
        /// <summary>
        /// These sizes also fix the archive file layout: nonce first, then tag, then ciphertext.
        /// </summary>
        private const int GcmNonceSize = 12, GcmTagSize = 16;
        /// <summary>
        /// Used when a caller passes a retention below one year.
        /// </summary>
        private const int DefaultRetentionYears = 6;
        private readonly CalneRel.Services.Notifications.INotificationCenter? _notifications;
        /// <summary>
        /// Static, so it is shared by every instance. SemaphoreSlim is not reentrant, so code that
        /// already holds it calls VerifyChainWithAlertAsync rather than VerifyChainAsync, which
        /// would wait forever.
        /// </summary>
        private static readonly SemaphoreSlim _chainLock = new(1, 1);

        public FiscalTransmissionLedger(
            CalneRel.Services.Interfaces.IDatabaseService databaseService,
            ISecureKeyStore? keyStore = null,
            CalneRel.Services.Notifications.INotificationCenter? notifications = null,
            TransmissionLedgerAnchorService? anchor = null)
        {
            _databaseService = databaseService;
            _keyStore = keyStore;
            _notifications = notifications;
            _anchor = anchor;
        }

        /// <summary>
        /// Takes the chain lock so a verification never sees a half-finished append or archive.
        /// </summary>
        public async System.Threading.Tasks.Task<(bool Intact, long BrokenAtSeq, int RowsChecked)> VerifyChainAsync()
        {
            await _chainLock.WaitAsync();
            try { return await VerifyChainWithAlertAsync(); }
            finally { _chainLock.Release(); }
        }

        /// <summary>
        /// The caller must already hold the chain lock. An intact result closes the
        /// LedgerChainBroken condition and a broken one opens or updates it with an observation
        /// count of 1. A failing notification hook never changes the returned result.
        /// </summary>
        private async System.Threading.Tasks.Task<(bool Intact, long BrokenAtSeq, int RowsChecked)> VerifyChainWithAlertAsync()
        {
            var result = await VerifyChainCoreAsync();
            if (_notifications is not null)
            {
                try
                {
                    if (result.Intact)
                    {
                        await _notifications.CloseConditionAsync(
                            CalneRel.Services.Notifications.NotificationType.LedgerChainBroken, "");
                    }
                    else
                    {
                        await _notifications.OpenOrUpdateConditionAsync(
                            CalneRel.Services.Notifications.NotificationType.LedgerChainBroken, "",
                            new CalneRel.Services.Notifications.ConditionObservation(1));
                    }
                }
                catch (System.Exception) { /* hook is best-effort; verification result stands */ }
            }
            return result;
        }

        /// <summary>
        /// Casts to the concrete DatabaseService, so any other IDatabaseService implementation
        /// throws InvalidCastException here.
        /// </summary>
        private SQLite.SQLiteAsyncConnection Db
        {
            get
            {
                return ((DatabaseService)_databaseService).GetDatabaseConnection();
            }
        }

        /// <summary>
        /// Each call opens a new synchronous connection, and every caller disposes it with using.
        /// </summary>
        private SQLite.SQLiteConnection OpenAnchoredConnection()
            => ((DatabaseService)_databaseService).OpenAuditChainConnection();

        public async System.Threading.Tasks.Task<TransmissionLedgerAnchorResult> StartAsync()
        {
            // Without an anchor service, this reports StoreUnavailable with zero and an empty
            // string instead of throwing.
            if (_anchor is null)
                return new TransmissionLedgerAnchorResult(TransmissionLedgerAnchorOutcome.StoreUnavailable, 0, "");
            using SQLite.SQLiteConnection db = OpenAnchoredConnection();
            return await _anchor.StartAsync(db);
        }

        /// <summary>Base64 SHA-256 of a UTF-8 string — the stored request fingerprint.</summary>
        public static string Sha256Base64(string utf8)
        {
            using var sha = SHA256.Create();
            // Null input is hashed as the empty string.
            return System.Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(utf8 ?? string.Empty)));
        }

        private static string ConnectivityNow()
        {
            // Any failure reading network state is recorded as "Unknown" rather than failing the
            // append.
            try { return Microsoft.Maui.Networking.Connectivity.NetworkAccess.ToString(); }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// The context's AttemptNumber is used as given. If it is zero or below, AppendAsync
        /// derives it.
        /// </summary>
        public async System.Threading.Tasks.Task<FiscalTransmissionLog> RecordSentAsync(CalneRel.Services.Interfaces.FiscalTransmissionContext ctx)
            => await AppendAsync(ctx, CalneRel.Services.FiscalTransmissionLedger.Phase.Sent, null, string.Empty, string.Empty, string.Empty, string.Empty, "Transmission attempt started (bytes about to leave device).");

        public async System.Threading.Tasks.Task<FiscalTransmissionLog> RecordOutcomeAsync(CalneRel.Services.Interfaces.FiscalTransmissionContext ctx, string phase, int? httpStatus, string responseBody, string? atkTransactionId, string exceptionType, string exceptionMessage, string verdict)
            => await AppendAsync(ctx, phase, httpStatus, responseBody, atkTransactionId, exceptionType, exceptionMessage, verdict);

        /// <summary>
        /// Records the context's Nuikf as the AtkTransactionId, with no HTTP status, body or
        /// exception.
        /// </summary>
        public async System.Threading.Tasks.Task<FiscalTransmissionLog> RecordManualEventAsync(CalneRel.Services.Interfaces.FiscalTransmissionContext ctx, string phase, string verdict)
            => await AppendAsync(ctx, phase, null, string.Empty, ctx?.Nuikf ?? string.Empty, string.Empty, string.Empty, verdict);

        private async System.Threading.Tasks.Task<FiscalTransmissionLog> AppendAsync(
            CalneRel.Services.Interfaces.FiscalTransmissionContext ctx, string phase, int? httpStatus,
            string responseBody, string? atkTransactionId, string exceptionType, string exceptionMessage, string verdict)
        {
            // Held from building the row to the anchored insert, so no two appends compute attempt
            // numbers or chain links at the same time.
            await _chainLock.WaitAsync();
            try
            {
                var db = Db;
                // Every nullable string is stored as empty, so reads and hashes never meet null
                // text fields.
                var row = new FiscalTransmissionLog
                {
                    TimestampUtc = System.DateTime.UtcNow,
                    Phase = phase ?? "",
                    Trigger = ctx.Trigger ?? "",
                    TransactionNumber = ctx.TransactionNumber ?? "",
                    Nuikf = ctx.Nuikf ?? "",
                    AtkTransactionId = atkTransactionId ?? "",
                    AttemptNumber = ctx.AttemptNumber,
                    PayloadSha256 = ctx.PayloadSha256 ?? "",
                    RequestUrl = ctx.RequestUrl ?? "",
                    Environment = ctx.Environment ?? "",
                    ConnectivityState = ConnectivityNow(),
                    OperatorId = ctx.OperatorId ?? "",
                    HttpStatus = httpStatus,
                    ResponseBody = responseBody ?? "",
                    ExceptionType = exceptionType ?? "",
                    ExceptionMessage = exceptionMessage ?? "",
                    Verdict = verdict ?? "",
                };

                // Counts the live Sent rows for this transaction number. A new Sent row gets
                // count+1 and any other phase gets at least 1. Example: two earlier Sent rows give
                // a new Sent row 3 and an outcome row 2. Rows already archived and pruned are not
                // counted.
                if (row.AttemptNumber <= 0)
                {
                    int prior = await db.Table<FiscalTransmissionLog>()
                        .Where(r => r.TransactionNumber == ctx.TransactionNumber && r.Phase == CalneRel.Services.FiscalTransmissionLedger.Phase.Sent)
                        .CountAsync();
                    row.AttemptNumber = phase == CalneRel.Services.FiscalTransmissionLedger.Phase.Sent ? prior + 1 : System.Math.Max(prior, 1);
                }
                // Example: a 20,000-character body keeps its first 16,384 characters plus
                // "…[truncated 3616 chars]". This happens before the row goes to the anchor with
                // ComputeRowHash.
                if (row.ResponseBody.Length > MaxBodyChars)
                    row.ResponseBody = row.ResponseBody[..MaxBodyChars] + $"…[truncated {row.ResponseBody.Length - MaxBodyChars} chars]";

                // This throws inside the try, so the finally block still releases the chain lock.
                if (_anchor is null)
                    throw new System.InvalidOperationException("Transmission-ledger anchor is not configured.");
                using SQLite.SQLiteConnection write = OpenAnchoredConnection();
                await _anchor.AppendAsync(write, row, ComputeRowHash);
                return row;
            }
            catch (System.Exception) { throw; }
            finally { _chainLock.Release(); }
        }

        private static string ComputeRowHash(FiscalTransmissionLog r)
            => FiscalTransmissionLedgerHash.Compute(r);

        /// <summary>
        /// Reads use the shared async connection and do not take the chain lock.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FiscalTransmissionLog>> GetForTransactionAsync(string transactionNumber)
            => await Db.Table<FiscalTransmissionLog>()
                .Where(r => r.TransactionNumber == transactionNumber)
                .OrderBy(r => r.Seq)
                .ToListAsync();

        /// <summary>
        /// A max of zero or below falls back to 500 rows, newest Seq first.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FiscalTransmissionLog>> GetRecentAsync(int max = 500)
            => await Db.Table<FiscalTransmissionLog>()
                .OrderByDescending(r => r.Seq)
                .Take(max <= 0 ? 500 : max)
                .ToListAsync();

        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FiscalTransmissionLog>> GetForNuikfAsync(string nuikf)
        {
            // A blank or whitespace Nuikf returns an empty list without querying.
            return string.IsNullOrWhiteSpace(nuikf)
                ? new System.Collections.Generic.List<FiscalTransmissionLog>()
                : await Db.Table<FiscalTransmissionLog>()
                    .Where(r => r.Nuikf == nuikf)
                    .OrderByDescending(r => r.Seq)
                    .ToListAsync();
        }

        private async System.Threading.Tasks.Task<(bool Intact, long BrokenAtSeq, int RowsChecked)> VerifyChainCoreAsync()
        {
            // With no anchor service, the chain is reported broken at Seq 0 with no rows checked.
            if (_anchor is null)
                return (false, 0, 0);
            TransmissionLedgerAnchorVerification externalAnchor;
            using (SQLite.SQLiteConnection anchorDb = OpenAnchoredConnection())
                externalAnchor = await _anchor.VerifyAsync(anchorDb);

            // The floor is the last Seq already archived. Its archive record supplies the hash the
            // first live row must link to.
            long floorSeq = externalAnchor.Anchor?.FloorSeq ?? 0;
            FiscalLedgerArchive? floor = floorSeq > 0
                ? await Db.Table<FiscalLedgerArchive>().FirstOrDefaultAsync(a => a.ToSeq == floorSeq)
                : null;
            // RowsChecked is archived rows plus every live row, counted before the walk, so each
            // return reports the same total. Example: archives of 400 and 600 rows with 250 live
            // rows give 1250.
            int archivedRows = (await Db.Table<FiscalLedgerArchive>()
                .Where(a => a.ToSeq <= floorSeq)
                .ToListAsync()).Sum(a => a.RecordCount);
            int rowsCheckedBefore = archivedRows + await Db.Table<FiscalTransmissionLog>().CountAsync();
            // An unsound external anchor is reported as broken at the head Seq the anchor service
            // observed.
            if (!externalAnchor.Sound)
                return (false, externalAnchor.ObservedHeadSeq, rowsCheckedBefore);

            // With a floor whose ToSeq is 1000, the first live row must have Seq 1001 and PrevHash
            // equal to the floor's LastRowHash. Without a floor, the first row's PrevHash must be
            // empty.
            string prevHash = floor?.LastRowHash ?? string.Empty;
            long expectedSeq = floor is null ? 1 : floor.ToSeq + 1;
            bool mustStartAtFloor = true;
            long lastSeq = long.MinValue;
            while (true)
            {
                // Pages of 1000 rows keyed on Seq greater than the last seen Seq keep memory
                // bounded. Starting from long.MinValue makes the first page begin at the lowest
                // Seq.
                var page = await Db.Table<FiscalTransmissionLog>()
                    .Where(r => r.Seq > lastSeq)
                    .OrderBy(r => r.Seq).Take(1000).ToListAsync();
                if (page.Count == 0) break;
                foreach (var r in page)
                {
                    // Each failing check returns the Seq of the offending row.
                    if (r.PrevHash != prevHash) return (false, r.Seq, rowsCheckedBefore);
                    if (ComputeRowHash(r) != r.RowHash) return (false, r.Seq, rowsCheckedBefore);
                    // The expected-Seq check applies only to the first row after an archive floor.
                    // Later rows are tied together by their hash links alone.
                    if (mustStartAtFloor && floor is not null && r.Seq != expectedSeq) return (false, r.Seq, rowsCheckedBefore);
                    prevHash = r.RowHash; mustStartAtFloor = false; lastSeq = r.Seq;
                }
                // A page shorter than 1000 means no rows remain.
                if (page.Count < 1000) break;
            }
            // Head is the last walked Seq, else the floor's ToSeq when no live rows remain, else
            // 0. It must equal the anchored Seq, so rows missing from the tail are reported as a
            // break at the head.
            long head = lastSeq != long.MinValue ? lastSeq : floor?.ToSeq ?? 0;
            if (externalAnchor.Anchor is null || externalAnchor.Anchor.Seq != head)
                return (false, head, rowsCheckedBefore);
            return (true, 0, rowsCheckedBefore);
        }

        // Archives ONLY rows timestamped before the retention cutoff
        // into a self-describing, encrypted file under <DataDirectory>/archives/
        // fiscal-ledger/, verifies file SHA-256, moves the external chain floor,
        // then prunes only the archived prefix.
        public async System.Threading.Tasks.Task<FiscalLedgerArchive?> ArchiveOlderThanAsync(
            int retentionYears = DefaultRetentionYears)
        {
            if (retentionYears < 1) retentionYears = DefaultRetentionYears; // guard: never "archive the last N days"
            // Example: with six years of retention, rows stamped earlier than now minus six years
            // qualify.
            var cutoffUtc = System.DateTime.UtcNow.AddYears(-retentionYears);

            // The lock is held for the whole run, so the chain cannot grow or shift while its
            // prefix is archived and pruned.
            await _chainLock.WaitAsync();
            try
            {
                var db = Db;

                if (_anchor is null)
                    return null;
                string firstPrevHash;
                string firstChainHash;
                using SQLite.SQLiteConnection anchorDb = OpenAnchoredConnection();
                var anchorVerification = await _anchor.VerifyAsync(anchorDb);
                // Archiving proceeds only from a sound anchor. Otherwise it returns null before
                // touching anything.
                var anchoredBeforeArchive = anchorVerification.Sound ? anchorVerification.Anchor : null;
                if (anchoredBeforeArchive is null) return null;
                // These two deletes finish earlier runs that stopped partway. They remove live
                // rows already covered by the anchored floor, and archive records inserted above
                // the floor whose floor move never happened.
                if (anchoredBeforeArchive.FloorSeq > 0)
                    await db.ExecuteAsync(
                        "DELETE FROM FiscalTransmissionLog WHERE Seq <= ?",
                        anchoredBeforeArchive.FloorSeq);
                await db.ExecuteAsync(
                    "DELETE FROM FiscalLedgerArchives WHERE ToSeq > ?",
                    anchoredBeforeArchive.FloorSeq);
                // The whole chain must verify before anything is archived.
                if (!(await VerifyChainWithAlertAsync()).Intact) return null;

                long cutoffTicks = cutoffUtc.Ticks;
                // The archive is a Seq prefix ending at the highest Seq stamped before the cutoff.
                // The query compares the column against cutoffUtc.Ticks.
                long toSeq = await db.ExecuteScalarAsync<long>(
                    "SELECT COALESCE(MAX(Seq), 0) FROM FiscalTransmissionLog WHERE TimestampUtc < ?",
                    cutoffTicks);
                // Zero means no row is old enough, so nothing is archived.
                if (toSeq <= 0) return null;

                var prefix = await db.Table<FiscalTransmissionLog>()
                    .Where(r => r.Seq <= toSeq)
                    .OrderBy(r => r.Seq).ToListAsync();
                if (prefix.Count == 0) return null;
                long fromSeq = prefix[0].Seq;
                // firstPrevHash links the prefix to what came before, and firstChainHash is the
                // last archived row's hash, which becomes the new floor hash.
                firstPrevHash = prefix[0].PrevHash;
                firstChainHash = prefix[^1].RowHash;
                // Marks both bounds as UTC whatever Kind the values were read back with.
                var fromTs = System.DateTime.SpecifyKind(prefix[0].TimestampUtc, System.DateTimeKind.Utc);
                var toTs = System.DateTime.SpecifyKind(prefix[^1].TimestampUtc, System.DateTimeKind.Utc);

                // The plaintext is self-describing: range, counts, boundary hashes and every
                // archived record, written as indented JSON.
                var json = System.Text.Json.JsonSerializer.Serialize(new
                {
                    ArchivedUtc = System.DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    RetentionYears = retentionYears,
                    CutoffUtc = cutoffUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    FromSeq = fromSeq, ToSeq = toSeq,
                    RecordCount = prefix.Count,
                    FirstPrevHash = firstPrevHash,
                    LastRowHash = firstChainHash,
                    Records = prefix
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                var plaintext = System.Text.Encoding.UTF8.GetBytes(json);

                var key = await GetOrCreateArchiveKeyAsync();
                // Without a usable key, nothing is written and nothing is pruned.
                if (key is null) return null;
                byte[] fileBytes = EncryptArchiveBytes(plaintext, key);
                // This hashes the encrypted file bytes, not the JSON.
                string fileSha = Sha256Base64Bytes(fileBytes);

                string dir = System.IO.Path.Combine(ProfilePaths.DataDirectory, "archives", "fiscal-ledger");
                System.IO.Directory.CreateDirectory(dir);
                // Example: Seq 1 to 2500 gives fiscal-ledger_000000000001-000000002500_ followed
                // by the UTC time as yyyyMMddHHmmss and .json.enc. The zero padding makes names
                // sort by Seq.
                string name = $"fiscal-ledger_{fromSeq:D12}-{toSeq:D12}_{System.DateTime.UtcNow:yyyyMMddHHmmss}.json.enc";
                string path = System.IO.Path.Combine(dir, name);
                await System.IO.File.WriteAllBytesAsync(path, fileBytes);

                // The file is read back and rehashed. On a mismatch it is deleted and the run
                // stops before any database change.
                var writtenSha = await System.IO.File.ReadAllBytesAsync(path);
                if (Sha256Base64Bytes(writtenSha) != fileSha) { try { System.IO.File.Delete(path); } catch { } return null; }

                var archive = new FiscalLedgerArchive
                {
                    ArchiveName = name, FromSeq = fromSeq, ToSeq = toSeq,
                    FromTimestampUtc = fromTs, ToTimestampUtc = toTs,
                    RecordCount = prefix.Count, FirstPrevHash = firstPrevHash, LastRowHash = firstChainHash,
                    FilePath = path, FileSize = fileBytes.Length, FileSha256 = fileSha,
                    IsEncrypted = true, ChainVerifiedAtArchive = true, CreatedUtc = System.DateTime.UtcNow
                };
                // The anchor floor must sit directly before the prefix and carry its PrevHash.
                // Example: a floor at 1000 requires fromSeq 1001 and a matching FloorHash.
                var postArchiveAnchor = await _anchor.VerifyAsync(anchorDb);
                var expectedAnchor = postArchiveAnchor.Sound ? postArchiveAnchor.Anchor : null;
                if (expectedAnchor is null
                    || expectedAnchor.FloorSeq != fromSeq - 1
                    || !string.Equals(expectedAnchor.FloorHash, firstPrevHash, System.StringComparison.Ordinal))
                    return null;
                var allArchives = await db.Table<FiscalLedgerArchive>()
                    .OrderBy(a => a.FromSeq).ToListAsync();
                // The seal covers all existing archive records plus the new one, ordered by
                // FromSeq, and is handed to the anchor together with the new floor.
                string manifestSeal = TransmissionLedgerAnchorService.ArchiveSetSeal(allArchives.Append(archive));
                // The record is inserted before the floor moves. If the move is refused, the
                // record and the file are removed and live rows stay untouched.
                await db.InsertAsync(archive);
                bool anchored = await _anchor.MoveFloorAsync(
                    anchorDb, expectedAnchor, toSeq, firstChainHash, manifestSeal);
                if (!anchored)
                {
                    await db.DeleteAsync(archive);
                    try { System.IO.File.Delete(path); } catch { }
                    return null;
                }
                // Live rows are pruned only after the anchor accepts the new floor.
                await db.ExecuteAsync("DELETE FROM FiscalTransmissionLog WHERE Seq <= ?", toSeq);
                return archive;
            }
            catch (System.Exception)
            {
                // Any exception yields null and the finally block still releases the lock. Archive
                // records left above the anchored floor are removed at the start of the next run.
                return null;
            }
            finally { _chainLock.Release(); }
        }

        /// <summary>
        /// Lists only archives at or below a soundly verified floor. Otherwise it returns an empty
        /// list.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<FiscalLedgerArchive>> GetArchivesAsync()
        {
            if (_anchor is null) return [];
            using SQLite.SQLiteConnection anchorDb = OpenAnchoredConnection();
            var verification = await _anchor.VerifyAsync(anchorDb);
            if (!verification.Sound || verification.Anchor is null) return [];
            long floor = verification.Anchor.FloorSeq;
            return await Db.Table<FiscalLedgerArchive>()
                .Where(a => a.ToSeq <= floor)
                .OrderBy(a => a.FromSeq).ToListAsync();
        }

        private static string Sha256Base64Bytes(byte[] bytes)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return System.Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// A key is used only from an IStrictSecretStore. An unreadable stored entry returns null
        /// instead of generating a replacement. A new 32-byte key is returned only after reading it
        /// back confirms the store kept exactly that value.
        /// </summary>
        private async System.Threading.Tasks.Task<byte[]?> GetOrCreateArchiveKeyAsync()
        {
            var store = _keyStore;
            if (store is not IStrictSecretStore strict) return null;
            try
            {
                var existing = await strict.ReadAsync(ArchiveKeyName);
                if (existing.Outcome == SecureReadOutcome.Unreadable) return null;
                if (existing.Outcome == SecureReadOutcome.Found && !string.IsNullOrEmpty(existing.Value))
                    return System.Convert.FromBase64String(existing.Value);
                byte[] newKey = new byte[32];
                System.Security.Cryptography.RandomNumberGenerator.Fill(newKey);
                string encoded = System.Convert.ToBase64String(newKey);
                await strict.WriteAsync(ArchiveKeyName, encoded);
                var confirmed = await strict.ReadAsync(ArchiveKeyName);
                return confirmed.Outcome == SecureReadOutcome.Found &&
                    string.Equals(confirmed.Value, encoded, System.StringComparison.Ordinal)
                    ? newKey : null;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Each call draws a fresh random nonce. Example: 1000 plaintext bytes give a 1028-byte
        /// file holding a 12-byte nonce, a 16-byte tag and 1000 ciphertext bytes.
        /// </summary>
        private static byte[] EncryptArchiveBytes(byte[] plaintext, byte[] key)
        {
            byte[] nonce = new byte[GcmNonceSize];
            System.Security.Cryptography.RandomNumberGenerator.Fill(nonce);
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[GcmTagSize];
            using var aes = new System.Security.Cryptography.AesGcm(key, GcmTagSize);
            aes.Encrypt(nonce, plaintext, ciphertext, tag);
            var packed = new byte[GcmNonceSize + GcmTagSize + ciphertext.Length];
            System.Buffer.BlockCopy(nonce, 0, packed, 0, GcmNonceSize);
            System.Buffer.BlockCopy(tag, 0, packed, GcmNonceSize, GcmTagSize);
            System.Buffer.BlockCopy(ciphertext, 0, packed, GcmNonceSize + GcmTagSize, ciphertext.Length);
            return packed;
        }

        /// <summary>
        /// Selects rows whose timestamps fall within both bounds inclusive, while chain
        /// verification covers the whole ledger, not just the range. A BrokenAtSeq of zero is
        /// written as null.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> ExportJsonAsync(System.DateTime fromUtc, System.DateTime toUtc)
        {
            var db = Db;
            var rows = await db.Table<FiscalTransmissionLog>()
                .Where(r => r.TimestampUtc >= fromUtc && r.TimestampUtc <= toUtc)
                .OrderBy(r => r.Seq)
                .ToListAsync();
            var (intact, brokenAt, rowsChecked) = await VerifyChainAsync();
            var export = new
            {
                GeneratedUtc = System.DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                RangeFromUtc = fromUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                RangeToUtc = toUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                ChainIntact = intact,
                BrokenAtSeq = intact ? null : (brokenAt > 0 ? brokenAt : (long?)null),
                ChainBreakReason = intact ? null : (brokenAt > 0 ? "row-or-sequence-mismatch" : "external-head-or-archive-boundary-mismatch"),
                RowsChecked = rowsChecked,
                RowsInRange = rows.Count,
                Rows = rows
            };
            var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            // Serializes through a uniquely named temp file that is deleted in the finally block,
            // even when serialization fails.
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "telrador-ledger-json-" + System.Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                    await System.Text.Json.JsonSerializer.SerializeAsync(stream, export, options);
                return await System.IO.File.ReadAllBytesAsync(temp);
            }
            finally { try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { } }
        }

        /// <summary>
        /// Writes a UTF-8 CSV without a byte order mark, using the same inclusive timestamp range
        /// as the JSON export.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> ExportCsvAsync(System.DateTime fromUtc, System.DateTime toUtc)
        {
            var db = Db;
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "telrador-ledger-csv-" + System.Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                await using (var w = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                {
                    LedgerCsvExportWriter.WriteHeader(w);
                    // Page by Seq within the range — the same range semantics as
                    // JSON/PDF, but RAM holds one page, not the whole history.
                    // [usability-D]
                    long lastSeq = long.MinValue;
                    while (true)
                    {
                        var page = await db.Table<FiscalTransmissionLog>()
                            .Where(r => r.TimestampUtc >= fromUtc && r.TimestampUtc <= toUtc && r.Seq > lastSeq)
                            .OrderBy(r => r.Seq).Take(1000).ToListAsync();
                        if (page.Count == 0) break;
                        foreach (var r in page) LedgerCsvExportWriter.WriteRow(w, r);
                        // The next page starts after the last Seq written, so no row is repeated
                        // or skipped across pages.
                        lastSeq = page[^1].Seq;
                        if (page.Count < 1000) break;
                    }
                    await w.FlushAsync();
                }
                return await System.IO.File.ReadAllBytesAsync(temp);
            }
            finally { try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { } }
        }

        public async System.Threading.Tasks.Task<byte[]> ExportPdfAsync(System.DateTime fromUtc, System.DateTime toUtc)
        {
            // Chain status + range count are captured up front so the header is
            // a pure page (shared with the test): paged rows, bounded RAM.
            // [usability-D][performance-C]
            var chain = await VerifyChainAsync();
            // This count is taken separately from the paged rows and feeds the header's in-range
            // total.
            int rowsInRange = await Db.Table<FiscalTransmissionLog>()
                .Where(r => r.TimestampUtc >= fromUtc && r.TimestampUtc <= toUtc).CountAsync();
            var generatedAt = System.DateTime.UtcNow;

            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "telrador-ledger-pdf-" + System.Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // The line sequence is consumed while rendering, so database pages are read only
                // as the renderer pulls lines into the temp file.
                await using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                    await PdfReportRenderer.RenderAsync("ATK Fiscal Transmission Ledger", BuildLedgerPdfLinesAsync(
                        fromUtc, toUtc, chain, rowsInRange, generatedAt), stream);
                return await System.IO.File.ReadAllBytesAsync(temp);
            }
            finally { try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { } }
        }

        /// <summary>
        /// Yields the header lines first, then row lines one Seq page at a time. A break Seq is
        /// passed to the header only when the chain is broken and the Seq is positive.
        /// </summary>
        private async System.Collections.Generic.IAsyncEnumerable<string> BuildLedgerPdfLinesAsync(
            System.DateTime fromUtc, System.DateTime toUtc,
            (bool Intact, long BrokenAtSeq, int RowsChecked) chain, int rowsInRange,
            System.DateTime generatedAtUtc)
        {
            foreach (string line in LedgerPdfLayout.Header(
                fromUtc, toUtc, chain.Intact,
                (!chain.Intact && chain.BrokenAtSeq > 0) ? chain.BrokenAtSeq : null,
                chain.RowsChecked, rowsInRange, generatedAtUtc))
                yield return line;

            // Stream rows one Seq-page at a time (bounded RAM/time); rows are
            // immutable once written, so paging by Seq is a consistent snapshot.
            long lastSeq = long.MinValue;
            while (true)
            {
                var page = await Db.Table<FiscalTransmissionLog>()
                    .Where(r => r.TimestampUtc >= fromUtc && r.TimestampUtc <= toUtc && r.Seq > lastSeq)
                    .OrderBy(r => r.Seq).Take(1000).ToListAsync();
                if (page.Count == 0) break;
                foreach (string line in LedgerPdfLayout.FormatRows(page)) yield return line;
                lastSeq = page[^1].Seq;
                if (page.Count < 1000) break;
            }
        }

        /// <summary>
        /// Phase values stored on each row. Only Sent is counted when AppendAsync derives attempt
        /// numbers.
        /// </summary>
        public static class Phase
        {
            public const string Sent = "SENT";
            public const string Confirmed = "CONFIRMED";
            public const string Rejected = "REJECTED";
            public const string Unconfirmed = "UNCONFIRMED";
            public const string NotSent = "NOT_SENT";
            public const string ReconciledConfirmed = "RECONCILED_CONFIRMED";
            public const string ReconciledAbsent = "RECONCILED_ABSENT";
        }
    }
}
