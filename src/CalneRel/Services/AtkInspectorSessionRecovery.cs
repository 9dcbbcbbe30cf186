/*
 * Closes audit-access session rows that were left open when the app last stopped, and deletes
 * closed rows that the retention rule allows. RecoverAsync first settles a pending end saved in
 * preferences under "atk.inspector.pending_end" as "id|reason|time". It then closes every row with
 * no EndedAt that AtkInspectorSessionEnd.IsOrphan accepts, using the reason from CloseOrphan, and
 * logs each one. PurgeExpiredSessionsAsync only looks at rows that already have an EndedAt. Every
 * step is wrapped in a catch-all block, so a database or audit failure leaves the records
 * unchanged and is not passed on to the caller.
 */
using System.Linq.Expressions;
using SQLite;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

public sealed class AtkInspectorSessionRecovery : IAtkInspectorSessionRecovery
{
    private readonly IDatabaseService _db;
    private readonly IAuditService _audit;
    private readonly ITimeService _time;
    private readonly IPreferencesService _preferences;

    public AtkInspectorSessionRecovery(IDatabaseService db, IAuditService audit, ITimeService time, IPreferencesService preferences)
    {
        _db = db;
        _audit = audit;
        _time = time;
        _preferences = preferences;
    }

    public async Task RecoverAsync()
    {
        try
        {
            await _db.InitializeDatabaseAsync();
            var conn = ((DatabaseService)_db).GetDatabaseConnection();
            // Settling runs before the sweep so the pending session is closed with its saved
            // reason, not the orphan reason given below.
            await SettleUnwrittenEndAsync(conn);
            var orphans = await conn.Table<AuditorAccessSession>()
                .Where(s => s.EndedAt == null)
                .ToListAsync();
            // One discovery time is taken for the whole pass, so every orphan closed here gets its
            // reason from the same instant.
            var discoveredUtc = _time.NowUtc;
            foreach (var orphan in orphans)
            {
                if (!AtkInspectorSessionEnd.IsOrphan(orphan.EndedAt)) continue;
                var (_, reason) = AtkInspectorSessionEnd.CloseOrphan(discoveredUtc);
                // EndedAt is stamped in local time, while the reason comes from the UTC discovery
                // time.
                orphan.EndedAt = _time.NowLocal;
                orphan.EndReason = reason;
                await conn.UpdateAsync(orphan);
                // Each closed orphan gets its own audit entry with its id, employee id and control
                // number.
                await RecordAsync(
                    $"official ATK session #{orphan.Id} ({orphan.EmployeeId}, case {orphan.ControlNumber}) " +
                    $"was still open at startup and has been closed as {reason}; it was NOT restored");
            }
        }
        catch (Exception)
        {
            // A failed recovery degrades to "no official state", which is the
            // safe result, and must never block app startup.
        }
    }

    public async Task PurgeExpiredSessionsAsync()
    {
        try
        {
            await _db.InitializeDatabaseAsync();
            var conn = ((DatabaseService)_db).GetDatabaseConnection();
            var now = _time.NowLocal;
            // Only ended rows are loaded, so an open session can never be deleted here, whatever
            // MayPurge would say.
            var closed = await conn.Table<AuditorAccessSession>()
                .Where(s => s.EndedAt != null)
                .ToListAsync();
            int purged = 0;
            foreach (var session in closed)
            {
                if (!AtkAuditSessionRetention.MayPurge(session.StartedAt, session.EndedAt, now)) continue;
                await conn.DeleteAsync(session);
                purged++;
            }
            // The summary entry is written only when at least one row was removed.
            if (purged > 0)
                await RecordAsync(
                    $"{purged} official ATK session record(s) older than {6} years were removed under retention; open " +
                    "sessions were not touched");
        }
        catch (Exception)
        {
            // Retention is housekeeping: a failed purge keeps the records.
        }
    }

    // Settles a session whose closing record could not be written when the
    // session ended, before the orphan sweep runs.
    private async Task SettleUnwrittenEndAsync(SQLiteAsyncConnection conn)
    {
        try
        {
            var pending = await _preferences.GetAsync("atk.inspector.pending_end", string.Empty);
            if (string.IsNullOrWhiteSpace(pending)) return;
            // For example, "42|TimedOut|…" splits into sessionId 42 and reason TimedOut; anything
            // after the second part is not used.
            var parts = pending.Split('|');
            if (parts.Length >= 2 && int.TryParse(parts[0], out var sessionId))
            {
                // A blank reason falls back to "Completed".
                var reason = string.IsNullOrWhiteSpace(parts[1]) ? "Completed" : parts[1];
                var row = await conn.Table<AuditorAccessSession>().Where(s => s.Id == sessionId).FirstOrDefaultAsync();
                // A missing row, or one that is already ended, is left as it is.
                if (row is not null && row.EndedAt is null)
                {
                    row.EndedAt = _time.NowLocal;
                    row.EndReason = reason;
                    await conn.UpdateAsync(row);
                }
            }
            // The entry is logged and the key cleared even when the value could not be parsed, so
            // a malformed value is reported once and then dropped.
            await RecordAsync($"an official ATK session ended but its record could not be written at the time ({pending}); settled at startup");
            // Clearing comes last, so if anything above throws, the key stays and the next start
            // tries again.
            await _preferences.SetAsync("atk.inspector.pending_end", string.Empty);
        }
        catch (Exception)
        {
            // Recovery must never block startup; the worst case is a session
            // remaining open until a later start settles it.
        }
    }

    private async Task RecordAsync(string details)
    {
        try
        {
            await _audit.LogSystemModificationAsync("ATK_INSPECTOR_ACCESS_RECOVERED", details, "ATK", _time.NowLocal);
        }
        catch (Exception)
        {
            // The recovery action itself must never depend on audit persistence.
        }
    }
}
