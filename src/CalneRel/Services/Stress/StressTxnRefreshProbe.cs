/*
 * Measures the Transactions screen's refresh queries against whatever data the connection already
 * holds, using the service for the screen's reads and the raw connection for row counts and the
 * query plan. Each query is first timed alone as a median of three runs after one warm-up, then
 * the whole refresh is timed end to end in sequence. Products reads are then timed while a
 * transactions query or a reports query has been started on the thread pool, to show whether
 * concurrent reads wait on each other. Everything is logged as it goes, and most figures are
 * returned in one record.
 */
using System.Diagnostics;
using System.Linq;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using SQLite;

namespace CalneRel.Services.Stress;

public sealed record StressTxnRefreshResult(
    int TxnCount, int RangeRowCount,
    double DistinctStatusesMs, double DistinctPaymentsMs,
    double CountRangeMs, double CountFullKpiMs,
    double PageMs, double TodayCountMs, double TodayRevenueMs,
    double FullRefreshChainMs,
    double ProductsPageAloneMs, double ProductsPageWhileTxnBusyMs, double TxnBusyQueryMs,
    string PlanDistinctStatuses);

/// <summary>
/// Reproduces the Transactions screen's refresh query set against a seeded dataset and measures
/// (a) each query's cost, (b) the whole refresh's wall time on a single connection, and (c) what it
/// costs a *different* data read while that refresh is mid-flight.
/// </summary>
public static class StressTxnRefreshProbe
{
    public static async Task<StressTxnRefreshResult> RunAsync(
        IDatabaseService db, SQLiteAsyncConnection conn, DateTime nowUtc, Action<string>? log = null)
    {
        // Swapping a null logger for a no-op lets every later log call run without a null check.
        log ??= _ => { };

        // The screen's default range on open: last 30 days.
        var today = DateTime.Today;
        var start = today.AddDays(-30);
        // The end is exclusive and set to tomorrow's midnight, so all of today falls in the range:
        // opened on the 15th, the range runs from the 15th of the previous month up to but not
        // including the 16th.
        var endExcl = today.AddDays(1);
        // The raw SQL below binds tick counts rather than DateTime values, so the same range is
        // passed as ticks there.
        long startTicks = start.Ticks, endTicks = endExcl.Ticks;

        int txnCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM \"Transaction\"").ConfigureAwait(false);
        int rangeRows = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ?",
            startTicks, endTicks).ConfigureAwait(false);
        log($"txnCount={txnCount} rowsInDefault30dRange={rangeRows}");

        // (1) Per-query medians.
        double distinctStatuses = await Median(3, 1, () => db.GetDistinctStatusesAsync(start, endExcl));
        double distinctPayments = await Median(3, 1, () => db.GetDistinctPaymentMethodsAsync(start, endExcl));
        double countRange = await Median(3, 1, () => db.GetTransactionsCountAsync(start, endExcl));
        // ReloadStatsAsync runs GetTransactionsCountAsync twice (KPIs + footer).
        double countFull = await Median(3, 1, () => db.GetTransactionsCountAsync(start, endExcl));
        // The five nulls leave the page unfiltered apart from the date range, and 50 is the page
        // size.
        double pageMs = await Median(3, 1, () => db.GetTransactionsPageAsync(start, endExcl, null, null, null, null, null, 50));
        double todayCount = await Median(3, 1, () => db.GetTodaysTransactionCountAsync());
        double todayRevenue = await Median(3, 1, () => db.GetTodaysRevenueAsync());
        log($"distinctStatuses={distinctStatuses:F0}ms distinctPayments={distinctPayments:F0}ms countRange={countRange:F0}ms page={pageMs:F0}ms today={todayCount:F0}/{todayRevenue:F0}ms");

        // (2) The whole refresh, end to end on one connection, single-threaded.
        var sw = Stopwatch.StartNew();
        await db.GetDistinctStatusesAsync(start, endExcl).ConfigureAwait(false);
        await db.GetDistinctPaymentMethodsAsync(start, endExcl).ConfigureAwait(false);
        await db.GetTransactionsPageAsync(start, endExcl, null, null, null, null, null, 50).ConfigureAwait(false);
        await db.GetTransactionsCountAsync(start, endExcl).ConfigureAwait(false);
        await db.GetTransactionsCountAsync(start, endExcl).ConfigureAwait(false);
        await db.GetTodaysTransactionCountAsync().ConfigureAwait(false);
        await db.GetTodaysRevenueAsync().ConfigureAwait(false);
        sw.Stop();
        double fullChain = sw.Elapsed.TotalMilliseconds;
        log($"FULL refresh chain (sequential, single read conn) = {fullChain:F0}ms");

        // (3) Does the connection serialise reads issued concurrently? See if a long-ish
        // transactions read blocks a products read issued at the same time.
        double prodAlone = await Median(3, 1, () =>
            db.GetProductsPageAsync(null, true, null, null, null, 50));

        // This stopwatch starts before the transactions query is queued and stops only after both
        // reads finish, so it spans the whole concurrent window reported as TxnBusyQueryMs.
        var busySw = Stopwatch.StartNew();
        // Task.Run starts the distinct-statuses query on the thread pool, so the products read on
        // the next lines can be issued while it may still be running.
        var slowTxn = Task.Run(() => db.GetDistinctStatusesAsync(start, endExcl));
        var prodSw = Stopwatch.StartNew();
        await db.GetProductsPageAsync(null, true, null, null, null, 50).ConfigureAwait(false);
        prodSw.Stop();
        await slowTxn.ConfigureAwait(false);
        busySw.Stop();
        double prodWhileBusy = prodSw.Elapsed.TotalMilliseconds;
        log($"products alone={prodAlone:F0}ms  products WHILE a txn distinct runs=" +
            $"{prodWhileBusy:F0}ms (txn distinct={busySw.Elapsed.TotalMilliseconds:F0}ms)");

        // (3b) Reports for this month: time the summary and top products, then a products read
        // issued while a top-products query is in flight.
        var today2 = DateTime.Today;
        var monthStart = new DateTime(today2.Year, today2.Month, 1);
        var monthEnd = monthStart.AddMonths(1);
        var repSumSw = Stopwatch.StartNew();
        // The summary and top-products calls pass different ReportReadConnection values, so each
        // one's timing reflects the connection chosen for it.
        await db.GetSalesSummaryAsync(monthStart, monthEnd, ReportReadConnection.Default).ConfigureAwait(false);
        repSumSw.Stop();
        var repTopSw = Stopwatch.StartNew();
        await db.GetTopProductsAsync(monthStart, monthEnd, 10, ReportReadConnection.Reports).ConfigureAwait(false);
        repTopSw.Stop();
        log($"reports(thisMonth): salesSummary={repSumSw.Elapsed.TotalMilliseconds:F0}ms " +
            $"topProducts={repTopSw.Elapsed.TotalMilliseconds:F0}ms");

        // The results of this section are only logged, and none of its timings go into the
        // returned record.
        var slowRep = Task.Run(() => db.GetTopProductsAsync(monthStart, monthEnd, 10, ReportReadConnection.Reports));
        // The 250 ms pause gives the top-products query time to start before the products read is
        // timed, so the read is more likely to overlap it.
        await Task.Delay(250).ConfigureAwait(false);
        var pRepSw = Stopwatch.StartNew();
        await db.GetProductsPageAsync(null, true, null, null, null, 50).ConfigureAwait(false);
        pRepSw.Stop();
        await slowRep.ConfigureAwait(false);
        log($"products read issued WHILE a reports TopProducts query holds the shared conn = " +
            $"{pRepSw.Elapsed.TotalMilliseconds:F0}ms (alone {prodAlone:F0}ms)");

        // (4) Query plan of the distinct-statuses query.
        string plan = await Explain(conn,
            "SELECT DISTINCT Status FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ? " +
            "AND Status IS NOT NULL AND Status <> '' ORDER BY Status", startTicks, endTicks);

        return new StressTxnRefreshResult(txnCount, rangeRows,
            distinctStatuses, distinctPayments, countRange, countFull, pageMs, todayCount, todayRevenue,
            fullChain, prodAlone, prodWhileBusy, busySw.Elapsed.TotalMilliseconds, plan);
    }

    /// <summary>
    /// The median is the middle element after sorting. Three runs of 12, 9 and 15 ms sort to 9, 12,
    /// 15, and index 3/2 = 1 gives 12. With an even count the upper middle is taken, and zero runs
    /// give 0. The warm-up calls are awaited but not timed.
    /// </summary>
    private static async Task<double> Median(int runs, int warmup, Func<Task> action)
    {
        for (int i = 0; i < warmup; i++) await action().ConfigureAwait(false);
        var times = new List<double>(runs);
        for (int i = 0; i < runs; i++)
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
    /// The plan rows' detail texts are joined with " | ". Any failure comes back as text, so a bad
    /// plan query does not stop the probe from returning its result.
    /// </summary>
    private static async Task<string> Explain(SQLiteAsyncConnection conn, string sql, params object[] args)
    {
        try
        {
            var rows = await conn.QueryAsync<ExplainRow>("EXPLAIN QUERY PLAN " + sql, args);
            return string.Join(" | ", rows.Select(r => r.detail));
        }
        catch (Exception ex) { return "EXPLAIN failed: " + ex.Message; }
    }

    private sealed class ExplainRow
    {
        /// <summary>
        /// The lower-case property name matches the detail column that EXPLAIN QUERY PLAN returns,
        /// because sqlite-net maps result columns to properties by name.
        /// </summary>
        public string detail { get; set; } = "";
    }
}
