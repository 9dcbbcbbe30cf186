/*
 * Pins a hash per past day and compares it on each sweep. SweepOnceAsync walks back from yesterday
 * and chains a SHA-256 over each day's transactions in Id order. A day's first result is stored as
 * a setting, and any later difference is logged through the audit service. The sweep always
 * returns a result, and stamps the sweep time after the loop ends. StartBackgroundLoopAsync
 * repeats sweeps until its token is cancelled.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Detects changes to past sales: each day's transactions are hashed into a chain tip that is
/// pinned in settings on first sight and compared on every later sweep over the verify window.
/// </summary>
public class IntegrityService : IIntegrityService
{
    /// <summary>
    /// Full key is this prefix plus the day in yyyy-MM-dd form, giving one setting per day.
    /// </summary>
    private const string SettingDayTipPrefix = "integrity.day.";
    private const string SettingLastSweepUtc = "integrity.last_sweep_utc";
    /// <summary>
    /// Loop runs back = 1..30, so today is never hashed; its tip would otherwise be pinned while
    /// new sales still change it.
    /// </summary>
    private const int VerifyWindowDays = 30;

    private readonly IDatabaseService _db;
    private readonly IAuditService _audit;
    private readonly ITimeService _time;

    public string LastChainTipHex { get; private set; }
    public DateTime? LastSweepUtc { get; private set; }
    /// <summary>
    /// Starts true, so status reads healthy before the first sweep finishes.
    /// </summary>
    public bool LastSweepOk { get; private set; } = true;

    public IntegrityService(IDatabaseService db, IAuditService audit, ITimeService time)
    {
        _db = db;
        _audit = audit;
        _time = time;
    }

    public async Task<IntegrityCheckResult> SweepOnceAsync(CancellationToken ct = default)
    {
        var result = new IntegrityCheckResult();
        try
        {
            var conn = await GetConnectionAsync();
            // Per-day tips: a changed transaction inside the verify window moves only its
            // day's pinned tip and is reported as a mismatch. Detection only — pins are never
            // re-written forward.
            var today = _time.NowLocal.Date;
            for (var back = 1; back <= VerifyWindowDays; back++)
            {
                if (ct.IsCancellationRequested) break;
                var day = today.AddDays(-back);
                // Last tick of the day, so the inclusive range covers the whole day.
                var dayEnd = day.AddDays(1).AddTicks(-1);
                var txns = await conn.Table<Transaction>()
                    .Where(t => t.TransactionDate >= day && t.TransactionDate <= dayEnd)
                    .OrderBy(t => t.Id)
                    .ToListAsync();
                // Empty, unpinned days are skipped and never get a pin. A pinned day that now has
                // no rows still hashes and compares, so deleting all its transactions is reported.
                if (txns.Count == 0 && string.IsNullOrEmpty(
                        await _db.GetSettingAsync(SettingDayTipPrefix + day.ToString("yyyy-MM-dd")))) continue;

                using var sha = SHA256.Create();
                var tip = new byte[32];
                foreach (var t in txns)
                    tip = sha.ComputeHash(Concat(tip, TransactionDigest(t)));
                // Hex is uppercase, but the comparison below ignores case, so a pin stored in
                // lowercase still matches.
                var tipHex = Convert.ToHexString(tip);

                var settingKey = SettingDayTipPrefix + day.ToString("yyyy-MM-dd");
                var prior = await _db.GetSettingAsync(settingKey);
                if (string.IsNullOrEmpty(prior))
                    await _db.SetSettingAsync(settingKey, tipHex);
                else if (!string.Equals(prior, tipHex, StringComparison.OrdinalIgnoreCase))
                {
                    // Each tip is 64 hex characters, so the 16-character slices are in range. When
                    // several days differ, only the last one checked stays in MismatchDetail.
                    result.MismatchDetail = $"Day {day:yyyy-MM-dd} tip changed: expected {prior[..16]}…, got {tipHex[..16]}…";
                    await RaiseTamperAlarmAsync(day, prior, tipHex, txns.Count, 0);
                }
                // Counts transactions on pinned and newly pinned days alike.
                result.TransactionsHashed += txns.Count;
            }

            LastChainTipHex = null;
            LastSweepUtc = _time.NowUtc;
            await _db.SetSettingAsync(SettingLastSweepUtc, LastSweepUtc.Value.ToString("o"));
            // A cancelled sweep breaks early, but still stamps the time and reports Ok if the days
            // it covered matched.
            result.Ok = string.IsNullOrEmpty(result.MismatchDetail);
            LastSweepOk = result.Ok;
            return result;
        }
        catch (Exception ex) // sweep failure must never crash foreground UI
        {
            // Any failure, including a failed cast in GetConnectionAsync, lands here and marks the
            // sweep as failed.
            LastSweepOk = false;
            result.Ok = false;
            result.MismatchDetail = ex.Message;
            try
            {
                await _audit.LogErrorAsync("INTEGRITY_SWEEP_FAILED", ex.Message,
                    "IntegrityService.SweepOnceAsync", _time.NowLocal);
            }
            catch { /* already in a failure path */ }
            return result;
        }
    }

    private Task _loop;

    public Task StartBackgroundLoopAsync(TimeSpan interval, CancellationToken ct = default)
    {
        // Later calls return the running loop and ignore their own interval and token.
        if (_loop != null) return _loop;
        _loop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Sweeps before the first delay, so the first check runs immediately.
                try { await SweepOnceAsync(ct); } catch { }
                // Cancellation during the wait ends the loop cleanly instead of faulting the task.
                try { await Task.Delay(interval, ct); } catch (OperationCanceledException) { break; }
            }
        }, ct);
        return _loop;
    }

    private async Task RaiseTamperAlarmAsync(DateTime day, string expectedTip, string actualTip,
        int transactionsHashed, int auditLogsHashed)
    {
        var msg = $"Integrity mismatch on sealed day {day:yyyy-MM-dd}. " +
                  $"Expected tip {expectedTip} but observed {actualTip}. " +
                  $"Day contained {transactionsHashed} transactions. " +
                  "Fiscal audit-log integrity is verified separately by the externally anchored Audit Chain.";
        try
        {
            await _audit.LogErrorAsync("INTEGRITY_TAMPER_DETECTED", msg,
                $"IntegrityService.SweepOnceAsync;day={day:yyyy-MM-dd}", _time.NowLocal);
            await _audit.LogSystemModificationAsync("INTEGRITY_TAMPER_DETECTED", msg, "system", _time.NowLocal);
        }
        catch { /* alarm is best-effort; sweep already reported mismatch in its result object */ }
    }

    private static byte[] TransactionDigest(Transaction t)
    {
        // Invariant culture keeps decimal formatting fixed across locales, and "O" gives a
        // round-trip date. Any change in locale or format would alter every digest and flag every
        // pinned day.
        var s = $"{t.Id}|{t.TransactionNumber}|{t.TransactionDate:O}|{t.SubTotal.ToString(CultureInfo.InvariantCulture)}|" +
                $"{t.TaxAmount.ToString(CultureInfo.InvariantCulture)}|{t.TotalAmount.ToString(CultureInfo.InvariantCulture)}|" +
                $"{t.Status}|{t.FiscalNumber}|{t.IsVoided}|{t.IsOffline}|{t.IsTest}";
        return Encoding.UTF8.GetBytes(s);
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        Buffer.BlockCopy(a, 0, r, 0, a.Length);
        Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
        return r;
    }

    private async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        await _db.InitializeDatabaseAsync();
        // Needs the concrete DatabaseService. Any other IDatabaseService throws
        // InvalidCastException, which the sweep's catch turns into a failed result.
        return ((DatabaseService)_db).GetDatabaseConnection();
    }
}

public class IntegrityCheckResult
{
    public bool Ok { get; set; }
    public string ChainTipHex { get; set; }
    public int TransactionsHashed { get; set; }
    public int AuditLogsHashed { get; set; }
    public string MismatchDetail { get; set; }
}
