/*
 * Counts coupons awaiting reconciliation in a rolling six-month window ending now. The count is
 * reported as a condition probe result.
 */
using CalneRel.Services.Notifications;
using SQLite;

namespace CalneRel.Services.Notifications.Probes;

public class AwaitingReconciliationProbe : INotificationConditionProbe
{
    private readonly Func<SQLiteAsyncConnection> _connection;
    private readonly Func<DateTime> _nowLocal;

    public AwaitingReconciliationProbe(Func<SQLiteAsyncConnection> connection, Func<DateTime>? nowLocal = null)
    {
        _connection = connection;
        // An injectable clock, so tests can fix "now". The window is built from local-time ticks.
        _nowLocal = nowLocal ?? (() => DateTime.Now);
    }

    public NotificationType Type => NotificationType.CouponsAwaitingReconciliation;

    public async Task<ConditionProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        try
        {
            DateTime nowLocal = _nowLocal();
            (string sql, object[] args) = DashboardStatsQuery.ReconciliationPendingCount(nowLocal.AddMonths(-6).Ticks, nowLocal.Ticks);
            int count = await _connection().ExecuteScalarAsync<int>(sql, args);
            return count > 0 ? ConditionProbeResult.Present(count) : ConditionProbeResult.Absent();
        }
        catch (Exception)
        {
            // Any query failure reports Unknown instead of Absent.
            return ConditionProbeResult.Unknown();
        }
    }
}
