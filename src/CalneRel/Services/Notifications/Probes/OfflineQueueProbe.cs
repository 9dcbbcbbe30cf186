/*
 * Reports fiscal coupons queued but not yet sent, together with when the oldest of them was
 * issued.
 */
using SQLite;

namespace CalneRel.Services.Notifications.Probes;

public class OfflineQueueProbe : INotificationConditionProbe
{
    private readonly Func<SQLiteAsyncConnection> _connection;

    public OfflineQueueProbe(Func<SQLiteAsyncConnection> connection) => _connection = connection;

    public NotificationType Type => NotificationType.OfflineQueuePending;

    public async Task<ConditionProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        try
        {
            var conn = _connection();
            // Unsent, unsynced rows with a fiscal number are counted. CANCEL or RETURN coupons
            // whose correction effects are not yet applied are excluded.
            const string where = @"SubmissionState = 'NotSent'
              AND IsSynced = 0
              AND FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> ''
              AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL)";

            int count = await conn.ExecuteScalarAsync<int>($@"SELECT COUNT(*) FROM ""Transaction"" WHERE {where}");
            // Checking the count first means MIN below runs only when at least one row matches, so
            // it is never null.
            if (count <= 0) return ConditionProbeResult.Absent();

            long minDateTicks = await conn.ExecuteScalarAsync<long>($@"SELECT MIN(TransactionDate) FROM ""Transaction"" WHERE {where}");
            // TransactionDate ticks are treated as local time. With Unspecified kind,
            // ToUniversalTime converts from the local zone; at UTC+2, 10:00 stored becomes 08:00
            // UTC.
            DateTime minDateLocal = DateTime.SpecifyKind(new DateTime(minDateTicks), DateTimeKind.Unspecified);
            return ConditionProbeResult.Present(count, stateEnteredAtUtc: minDateLocal.ToUniversalTime());
        }
        catch (Exception)
        {
            return ConditionProbeResult.Unknown();
        }
    }
}
