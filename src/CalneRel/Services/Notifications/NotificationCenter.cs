/*
 * Stores and reads app notifications in SQLite: one-off event rows keyed by an occurrence key,
 * condition rows that stay open per type and subject until closed, and per-user read receipts for
 * events. Methods that read and then modify rows (raising events, opening, updating or closing
 * conditions, and pruning) hold the static gate one at a time, while the list, lookup and
 * read-receipt methods query without it. Every public method catches all exceptions, so failures
 * and cancellation end quietly with an empty result, null or no change. Writes that run to
 * completion raise Changed.
 */
using System.Text.Json;

namespace CalneRel.Services.Notifications;

/// <summary>
/// SQLite-backed <see cref="INotificationCenter"/>. One shared
/// <see cref="SemaphoreSlim"/> serializes every read-modify-write; a constraint
/// violation on insert is treated as an already-recorded row.
/// </summary>
public class NotificationCenter : INotificationCenter
{
    /// <summary>
    /// Static, so every instance in the process shares this one-slot gate; a second writer waits
    /// until the first releases it.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// The factory is called at the start of each operation rather than holding a connection in a
    /// field.
    /// </summary>
    private readonly Func<SQLite.SQLiteAsyncConnection> _connection;
    /// <summary>
    /// Every stored timestamp comes from this clock, including the prune cutoff.
    /// </summary>
    private readonly Func<DateTime> _nowUtc;

    public event EventHandler? Changed;

    // Raised from any thread by design — the inbox refreshes via its own
    // main-thread guard. A faulting handler must not propagate: these calls sit
    // in the UX path.
    private void RaiseChanged()
    {
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception) { }
    }

    public NotificationCenter(
        Func<SQLite.SQLiteAsyncConnection> connection,
        Func<DateTime> nowUtc)
    {
        _connection = connection;
        _nowUtc = nowUtc;
    }

    /// <summary>
    /// A blank or whitespace key returns before anything is built or written.
    /// </summary>
    public async Task RaiseAsync(
        NotificationType type,
        string occurrenceKey,
        object? args = null,
        string? targetKey = null,
        CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(occurrenceKey)) return;
            // If this throws for a type that is not an event, the outer catch ends the call with
            // nothing written.
            NotificationCatalog.RequireKind(type, NotificationKind.Event);

            // The row is built and args are serialized before the gate is taken, so the lock
            // covers only the insert.
            var row = new CalneRel.Models.Database.AppNotification
            {
                Type = type.ToString(),
                Kind = "Event",
                CreatedUtc = _nowUtc(),
                OccurrenceKey = occurrenceKey.Trim(),
                SubjectKey = "", // event rows carry no dedup subject
                ArgsJson = args is null ? "" : JsonSerializer.Serialize(args),
                ArgsVersion = 1,
                TargetKey = targetKey,
            };

            // Cancellation here throws before the gate is held, so the finally never releases a
            // slot it did not take.
            await Gate.WaitAsync(ct);
            try
            {
                await _connection().InsertAsync(row);
            }
            catch (SQLite.SQLiteException ex) when (ex.Result == SQLite.SQLite3.Result.Constraint)
            {
                // Duplicate occurrence: already recorded, nothing to do.
            }
            finally
            {
                Gate.Release();
            }

            // Reached after a duplicate insert as well as a new one, so listeners refresh in both
            // cases.
            RaiseChanged();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// An observation that fails to normalize returns without touching the database. Otherwise the
    /// open row for this type and subject is updated, or a new episode row is inserted.
    /// </summary>
    public async Task OpenOrUpdateConditionAsync(
        NotificationType type,
        string subjectKey,
        ConditionObservation observation,
        CancellationToken ct = default)
    {
        try
        {
            NotificationCatalog.RequireKind(type, NotificationKind.Condition);
            var now = _nowUtc();
            if (!observation.TryNormalize(now, out var obs, out _))
                return;

            // A null subject becomes "", so it matches rows stored with an empty subject.
            var key = subjectKey ?? "";
            var typeName = type.ToString();
            var opened = false;

            await Gate.WaitAsync(ct);
            try
            {
                var conn = _connection();
                var open = await FindOpenAsync(conn, typeName, key);
                if (open is null)
                {
                    var fresh = new CalneRel.Models.Database.AppNotification
                    {
                        Type = typeName,
                        Kind = "Condition",
                        CreatedUtc = now,
                        SubjectKey = key,
                        OccurrenceKey = "",
                        ObservedCount = obs.Count,
                        FirstObservedUtc = obs.FirstObservedUtc ?? now,
                        LastObservedUtc = now,
                        ArgsVersion = 1,
                    };
                    try
                    {
                        await conn.InsertAsync(fresh); // new episode
                        // Set only on a successful insert, so the update block below skips the row
                        // that was just written.
                        opened = true;
                    }
                    catch (SQLite.SQLiteException ex) when (ex.Result == SQLite.SQLite3.Result.Constraint)
                    {
                        // The same subject was opened concurrently — re-read and
                        // merge as the existing episode.
                        open = await FindOpenAsync(conn, typeName, key);
                        // Returning here still releases the gate through the finally, but Changed
                        // is not raised.
                        if (open is null) return;
                    }
                }
                if (!opened && open is not null)
                {
                    // The count is replaced, not added: an open row at 3 that gets a reading of 5
                    // ends at 5.
                    open.ObservedCount = obs.Count; // the probe's current reading supersedes
                    open.LastObservedUtc = now;
                    // Keeps the older of the two first-seen times, for example stored 10:00 and
                    // observed 09:00 gives 09:00. Only when both are null does it fall back to
                    // now.
                    open.FirstObservedUtc = Earliest(open.FirstObservedUtc, obs.FirstObservedUtc) ?? now;
                    await conn.UpdateAsync(open);
                }
            }
            finally
            {
                Gate.Release();
            }

            RaiseChanged();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Stamping ClosedUtc takes the row out of FindOpenAsync's results, so a later open for the
    /// same subject inserts a fresh episode row.
    /// </summary>
    public async Task CloseConditionAsync(NotificationType type, string subjectKey, CancellationToken ct = default)
    {
        try
        {
            NotificationCatalog.RequireKind(type, NotificationKind.Condition);
            var key = subjectKey ?? "";
            var typeName = type.ToString();

            await Gate.WaitAsync(ct);
            try
            {
                var conn = _connection();
                var open = await FindOpenAsync(conn, typeName, key);
                // This early return releases the gate in the finally and skips Changed.
                if (open is null) return; // idempotent: nothing open, nothing to close
                open.ClosedUtc = _nowUtc();
                await conn.UpdateAsync(open);
            }
            finally
            {
                Gate.Release();
            }

            RaiseChanged();
        }
        catch (Exception)
        {
        }
    }

    public async Task<IReadOnlyList<CalneRel.Models.Database.AppNotification>> GetOpenConditionsAsync(
        CalneRel.Models.Database.User? user,
        CancellationToken ct = default)
    {
        try
        {
            if (user is null) return [];
            // The query takes no gate and filters only kind and open state; type visibility for
            // the user is applied afterwards in memory.
            var rows = await _connection().Table<CalneRel.Models.Database.AppNotification>()
                .Where(r => r.Kind == "Condition" && r.ClosedUtc == null)
                .ToListAsync();
            return Visible(rows, user).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    public async Task<IReadOnlyList<CalneRel.Models.Database.AppNotification>> GetRecentEventsAsync(
        CalneRel.Models.Database.User? user,
        int limit,
        CancellationToken ct = default)
    {
        try
        {
            if (user is null) return [];
            // A limit of 0 becomes 1 and 1000 becomes 500.
            var safeLimit = Math.Clamp(limit, 1, 500);
            // At most the 500 newest events are read before the visibility filter. If many of them
            // are hidden, fewer than the limit come back even when older visible events exist.
            var rows = await _connection().Table<CalneRel.Models.Database.AppNotification>()
                .Where(r => r.Kind == "Event")
                .OrderByDescending(r => r.CreatedUtc)
                .Take(500) // bounded over-fetch, then filter + cap
                .ToListAsync();
            return Visible(rows, user).Take(safeLimit).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// A failed query yields an empty set, so every event then looks unread.
    /// </summary>
    public async Task<ISet<int>> GetReadIdsAsync(CalneRel.Models.Database.User? user, CancellationToken ct = default)
    {
        try
        {
            if (user is null) return new HashSet<int>();
            var rows = await _connection().Table<CalneRel.Models.Database.NotificationReadReceipt>()
                .Where(r => r.UserId == user.Id)
                .ToListAsync();
            return rows.Select(r => r.NotificationId).ToHashSet();
        }
        catch (Exception)
        {
            return new HashSet<int>();
        }
    }

    public async Task<CalneRel.Models.Database.AppNotification?> FindAsync(int notificationId, CancellationToken ct = default)
    {
        // Primary-key lookup; a missing row or any failure gives null.
        try { return await _connection().FindAsync<CalneRel.Models.Database.AppNotification>(notificationId); }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs without the gate and records at most one receipt per user and notification.
    /// </summary>
    public async Task MarkReadAsync(int notificationId, int userId, CancellationToken ct = default)
    {
        try
        {
            var conn = _connection();
            var note = await conn.FindAsync<CalneRel.Models.Database.AppNotification>(notificationId);
            if (note is null) return;
            // Condition rows get no receipts; only events carry read state.
            if (note.Kind == "Condition") return; // nothing to track

            try
            {
                await conn.InsertAsync(new CalneRel.Models.Database.NotificationReadReceipt
                {
                    UserId = userId,
                    NotificationId = notificationId,
                    ReadUtc = _nowUtc(),
                });
            }
            catch (SQLite.SQLiteException ex) when (ex.Result == SQLite.SQLite3.Result.Constraint)
            {
                // Already read — the PK makes the write idempotent.
            }
            // Also raised when the receipt already existed.
            RaiseChanged();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Only events visible to the user are marked. Each MarkReadAsync raises Changed and swallows
    /// its own failures, so the loop goes on past a bad row, and one more Changed follows at the
    /// end.
    /// </summary>
    public async Task MarkAllReadAsync(CalneRel.Models.Database.User? user, CancellationToken ct = default)
    {
        try
        {
            if (user is null) return;
            var rows = await _connection().Table<CalneRel.Models.Database.AppNotification>()
                .Where(r => r.Kind == "Event")
                .ToListAsync();
            foreach (var note in Visible(rows, user))
                await MarkReadAsync(note.Id, user.Id, ct);
            RaiseChanged();
        }
        catch (Exception)
        {
        }
    }

    public async Task PruneAsync(CancellationToken ct = default)
    {
        try
        {
            var conn = _connection();
            // Rows older than 90 days before the clock's now are candidates, compared through tick
            // values.
            var cutoffTicks = _nowUtc().AddDays(-90).Ticks;

            await Gate.WaitAsync(ct);
            try
            {
                // Retention ages closed conditions and events; open conditions
                // are NEVER deleted.
                var expired = await conn.QueryScalarsAsync<int>(
                    "SELECT Id FROM AppNotification WHERE NOT (Kind = 'Condition' AND ClosedUtc IS NULL) "
                    + "AND (CASE WHEN Kind = 'Condition' THEN ClosedUtc ELSE CreatedUtc END) < ?",
                    cutoffTicks);
                // Everything beyond the 500 most recent rows (open conditions
                // excluded) is dropped as well.
                var overflow = await conn.QueryScalarsAsync<int>(
                    "SELECT Id FROM AppNotification WHERE NOT (Kind = 'Condition' AND ClosedUtc IS NULL) "
                    + "ORDER BY (CASE WHEN Kind = 'Condition' THEN ClosedUtc ELSE CreatedUtc END) DESC "
                    + "LIMIT -1 OFFSET ?",
                    500);

                // Distinct removes ids that are both expired and outside the newest 500.
                var victims = expired.Concat(overflow).Distinct().ToList();
                // With nothing to delete, the gate is released in the finally and Changed is not
                // raised.
                if (victims.Count == 0) return;

                // The ids are integers read from the database and are joined into the IN list, for
                // example "4,9,12".
                var ids = string.Join(",", victims);
                // Receipts are deleted before their notifications inside one transaction, so
                // either both deletes apply or neither does.
                await conn.RunInTransactionAsync(tran =>
                {
                    tran.Execute($"DELETE FROM NotificationReadReceipt WHERE NotificationId IN ({ids})");
                    tran.Execute($"DELETE FROM AppNotification WHERE Id IN ({ids})");
                });

                // Raised while the gate is still held; the release happens in the finally
                // afterwards.
                RaiseChanged();
            }
            finally
            {
                Gate.Release();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the first open condition row for this type and subject, or null. Callers hold the
    /// gate when they use it.
    /// </summary>
    private static Task<CalneRel.Models.Database.AppNotification?> FindOpenAsync(
        SQLite.SQLiteAsyncConnection conn, string typeName, string subjectKey) =>
        conn.Table<CalneRel.Models.Database.AppNotification>()
            .Where(r => r.Type == typeName && r.SubjectKey == subjectKey
                        && r.Kind == "Condition" && r.ClosedUtc == null)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Null counts as missing: (null, 09:00) gives 09:00, and (null, null) gives null.
    /// </summary>
    private static DateTime? Earliest(DateTime? a, DateTime? b) =>
        a is null ? b : (b is null ? a : (a <= b ? a : b));

    /// <summary>
    /// Rows whose stored Type string no longer parses as a NotificationType are dropped along with
    /// types the catalog hides from this user.
    /// </summary>
    private static IEnumerable<CalneRel.Models.Database.AppNotification> Visible(
        IEnumerable<CalneRel.Models.Database.AppNotification> rows,
        CalneRel.Models.Database.User user) =>
        rows.Where(r => Enum.TryParse<NotificationType>(r.Type, out var t) && NotificationCatalog.IsVisibleTo(t, user));
}
