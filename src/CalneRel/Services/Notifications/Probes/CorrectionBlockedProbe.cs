/*
 * Counts correction coupons that are waiting to be sent but cannot go out yet, because the
 * transaction they correct is not confirmed.
 */
using SQLite;

namespace CalneRel.Services.Notifications.Probes;

public class CorrectionBlockedProbe : INotificationConditionProbe
{
    private readonly Func<SQLiteAsyncConnection> _connection;

    public CorrectionBlockedProbe(Func<SQLiteAsyncConnection> connection) => _connection = connection;

    public NotificationType Type => NotificationType.CorrectionBlockedByParent;

    public async Task<ConditionProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        try
        {
            // The NOT clause combined with the following IN clause keeps only CANCEL or RETURN
            // coupons whose CorrectionEffectsAppliedUtc is set. EXISTS requires the parent row to
            // exist with a SubmissionState other than Confirmed, and a null state counts as not
            // confirmed. A dangling CorrectsTransactionId is not counted.
            const string sql = @"SELECT COUNT(*) FROM ""Transaction"" WHERE SubmissionState = 'NotSent'
              AND IsSynced = 0
              AND FiscalNumber IS NOT NULL AND TRIM(FiscalNumber) <> ''
              AND NOT (COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectionEffectsAppliedUtc IS NULL) AND COALESCE(FiscalCouponTypeAtIssue,'') IN ('CANCEL','RETURN') AND CorrectsTransactionId IS NOT NULL AND EXISTS (SELECT 1 FROM ""Transaction"" p             WHERE p.Id = ""Transaction"".CorrectsTransactionId               AND COALESCE(p.SubmissionState,'') <> 'Confirmed')";
            int count = await _connection().ExecuteScalarAsync<int>(sql);
            return count > 0 ? ConditionProbeResult.Present(count) : ConditionProbeResult.Absent();
        }
        catch (Exception)
        {
            return ConditionProbeResult.Unknown();
        }
    }
}
