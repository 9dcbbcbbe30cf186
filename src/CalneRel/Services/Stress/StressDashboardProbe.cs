/*
 * Measures how a seeded transaction database performs on dashboard and reconciliation reads,
 * before and after SQLite's ANALYZE, and returns the counts, timings and query plans as one
 * record. RunAsync counts rows by SubmissionState and within a six-month window. It then times the
 * database and sync-service calls and captures query plans, runs ANALYZE, and repeats the
 * dashboard and reconciliation timings and plans. TimeMedianAsync reports median timings, and
 * ExplainAsync turns plan rows or errors into text.
 */
using System.Diagnostics;
using CalneRel.Services.Interfaces;
using SQLite;

namespace CalneRel.Services.Stress;

/// <summary>Measured numbers from <see cref="StressDashboardProbe"/>.</summary>
public sealed record StressDashboardProbeResult(
    int TotalTransactions,
    int ConfirmedCount,
    int NotSentCount,
    int RejectedCount,
    int SentUnconfirmedCount,
    int OtherCount,
    int SixMonthRangeRowCount,
    int ReconciliationPendingCount,
    double ReconciliationCountMs,
    double SyncStatsMs,
    double DashboardMetricsMsBefore,
    double ReconciliationMsBefore,
    double DashboardMetricsMsAfter,
    double ReconciliationMsAfter,
    double AnalyzeSeconds,
    string PlanDashboardTodayBefore,
    string PlanReconRangeBefore,
    string PlanDashboardTodayAfter,
    string PlanReconRangeAfter);

/// <summary>
/// Diagnostic timing + query analysis on an existing seeded DB, for the dashboards bundle.
/// </summary>
public static class StressDashboardProbe
{
    /// <summary>
    /// Filter shared by both dashboard plan queries, so the before and after plans describe the
    /// same statement. It keeps the listed statuses, drops rejected submissions and drops rows with
    /// a non-empty ReferenceNo.
    /// </summary>
    private const string IssuedSaleSql =
        "Status IN ('Fiscalized','Completed','Printed','Partially Refunded','Refunded','Cancelled') " +
        "AND SubmissionState <> 'Rejected' AND (ReferenceNo IS NULL OR ReferenceNo = '')";

    public static async Task<StressDashboardProbeResult> RunAsync(
        IDatabaseService db,
        ISyncService sync,
        SQLiteAsyncConnection conn,
        DateTime nowUtc,
        Action<string>? log = null)
    {
        // A no-op logger lets the rest of the method call log without null checks.
        log ??= _ => { };

        var total = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM \"Transaction\"").ConfigureAwait(false);

        async Task<int> CountState(string s) =>
            await conn.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM \"Transaction\" WHERE SubmissionState = ?", s).ConfigureAwait(false);

        var confirmed = await CountState("Confirmed");
        var notSent = await CountState("NotSent");
        var rejected = await CountState("Rejected");
        var sentUnconfirmed = await CountState("SentUnconfirmed");
        // Other covers every row outside the four named states, including null SubmissionState.
        // For example, a total of 1000 with 600+200+50+100 gives 50.
        var other = total - confirmed - notSent - rejected - sentUnconfirmed;
        log($"SubmissionState breakdown: Confirmed={confirmed} NotSent={notSent} Rejected={rejected} SentUnconfirmed={sentUnconfirmed} Other={other}");

        // Dates are compared as tick counts, so TransactionDate must be stored as ticks. This
        // window includes both ends, unlike today's window, which excludes its end.
        var sixMonthCutoff = nowUtc.AddMonths(-6);
        var sixMoTicksStart = sixMonthCutoff.Ticks;
        var sixMoCount = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate <= ?",
            sixMoTicksStart, nowUtc.Ticks).ConfigureAwait(false);
        log($"reconciliation 6-month range rows loaded into memory: {sixMoCount}");

        // Today's window runs from midnight of nowUtc up to, but not including, the next midnight.
        var todayStart = nowUtc.Date.Ticks;
        var todayEnd = nowUtc.Date.AddDays(1).Ticks;

        var dmBefore = await TimeMedianAsync(3, 1, () => db.GetDashboardMetricsAsync()).ConfigureAwait(false);
        // The result is discarded. This call makes sure the later reconciliation timings, which
        // use no warm-up runs of their own, are not the first call.
        await sync.GetReconciliationPendingAsync(50).ConfigureAwait(false);
        var reconCount = await sync.GetReconciliationPendingCountAsync().ConfigureAwait(false);
        var reconBefore = await TimeMedianAsync(3, 0, () => sync.GetReconciliationPendingAsync(50)).ConfigureAwait(false);
        var reconCountMs = await TimeMedianAsync(3, 0, () => sync.GetReconciliationPendingCountAsync()).ConfigureAwait(false);
        var syncStatsMs = await TimeMedianAsync(3, 1, () => sync.GetSyncStatisticsAsync()).ConfigureAwait(false);

        var planDashBefore = await ExplainAsync(conn,
            "SELECT COUNT(*), SUM(TotalAmount) FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql,
            todayStart, todayEnd).ConfigureAwait(false);

        var planReconBefore = await ExplainAsync(conn,
            "SELECT * FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate <= ? " +
            "ORDER BY TransactionDate DESC",
            sixMoTicksStart, nowUtc.Ticks).ConfigureAwait(false);

        log($"BEFORE: dashboardMetrics={dmBefore:F1}ms reconciliation={reconBefore:F1}ms (pending={reconCount})");

        // This stopwatch also supplies AnalyzeSeconds in the result, so it must not be restarted
        // before the return.
        var sw = Stopwatch.StartNew();
        await conn.ExecuteAsync("ANALYZE").ConfigureAwait(false);
        sw.Stop();
        log($"ANALYZE took {sw.Elapsed.TotalSeconds:F1}s");

        // Only the dashboard metrics and the reconciliation list are re-timed after ANALYZE. The
        // count and sync-statistics timings exist only from before it.
        var dmAfter = await TimeMedianAsync(3, 1, () => db.GetDashboardMetricsAsync()).ConfigureAwait(false);
        var reconAfter = await TimeMedianAsync(3, 0, () => sync.GetReconciliationPendingAsync(50)).ConfigureAwait(false);

        var planDashAfter = await ExplainAsync(conn,
            "SELECT COUNT(*), SUM(TotalAmount) FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql,
            todayStart, todayEnd).ConfigureAwait(false);

        var planReconAfter = await ExplainAsync(conn,
            "SELECT * FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate <= ? " +
            "ORDER BY TransactionDate DESC",
            sixMoTicksStart, nowUtc.Ticks).ConfigureAwait(false);

        log($"AFTER: dashboardMetrics={dmAfter:F1}ms reconciliation={reconAfter:F1}ms");

        return new StressDashboardProbeResult(
            total, confirmed, notSent, rejected, sentUnconfirmed, other,
            sixMoCount, reconCount,
            reconCountMs, syncStatsMs,
            dmBefore, reconBefore, dmAfter, reconAfter,
            sw.Elapsed.TotalSeconds,
            planDashBefore, planReconBefore, planDashAfter, planReconAfter);
    }

    /// <summary>
    /// Warm-up results are not recorded. Sorted times [4, 5, 9] with three runs give index 1, so 5
    /// ms. With an even count, the upper middle value is taken, and zero runs return 0.
    /// </summary>
    private static async Task<double> TimeMedianAsync(int runs, int warmup, Func<Task> action)
    {
        for (var i = 0; i < warmup; i++)
            await action().ConfigureAwait(false);

        var times = new List<double>(runs);
        for (var i = 0; i < runs; i++)
        {
            var sw = Stopwatch.StartNew();
            await action().ConfigureAwait(false);
            sw.Stop();
            times.Add(sw.Elapsed.TotalMilliseconds);
        }

        times.Sort();
        return times.Count == 0 ? 0 : times[times.Count / 2];
    }

    /// <summary>
    /// The EXPLAIN QUERY PLAN prefix makes SQLite return plan steps instead of results, and each
    /// detail is joined with " | ". Any exception comes back as text, so one failed plan does not
    /// abort the probe.
    /// </summary>
    private static async Task<string> ExplainAsync(SQLiteAsyncConnection conn, string sql, params object[] args)
    {
        try
        {
            var rows = await conn.QueryAsync<ExplainRow>("EXPLAIN QUERY PLAN " + sql, args).ConfigureAwait(false);
            return string.Join(" | ", rows.Select(r => r.detail));
        }
        catch (Exception ex)
        {
            return "EXPLAIN failed: " + ex.Message;
        }
    }

    /// <summary>
    /// The lower-case property name lets sqlite-net map the detail column of each plan row by name.
    /// </summary>
    private sealed class ExplainRow
    {
        public string detail { get; set; } = "";
    }
}
