/*
 * Counts queued fiscal coupons whose send attempts have reached the repeated-failure threshold.
 */
using SQLite;

namespace CalneRel.Services.Notifications.Probes;

public class TransmissionFailureProbe : INotificationConditionProbe
{
    private readonly Func<SQLiteAsyncConnection> _connection;

    public TransmissionFailureProbe(Func<SQLiteAsyncConnection> connection) => _connection = connection;

    public NotificationType Type => NotificationType.TransmissionRepeatedlyFailed;

    public async Task<ConditionProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        try
        {
            // This uses the same unsent-coupon filter as the offline queue. A null SyncRetryCount
            // counts as 0, so rows that were never retried do not match.
            const string sql = @"SELECT COUNT(*) FROM ""Transaction"" WHERE SubmissionState = 'NotSent'
              AND IsSynced = 0
              AND FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> ''
              AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL) AND COALESCE(SyncRetryCount,0) >= ?";
            // The threshold is bound as a parameter; with the value 3, a coupon is counted from
            // its third recorded retry.
            int count = await _connection().ExecuteScalarAsync<int>(sql, new object[] { NotificationThresholds.TransmissionFailureAttempts });
            return count > 0 ? ConditionProbeResult.Present(count) : ConditionProbeResult.Absent();
        }
        catch (Exception)
        {
            return ConditionProbeResult.Unknown();
        }
    }
}
