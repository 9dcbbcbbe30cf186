/*
 * Measures how long transaction-history, detail, dashboard and report queries take, then captures
 * SQLite query plans for comparable SQL. RunAsync first counts rows and checks whether the
 * full-text search table exists. It times each IDatabaseService call through TimeMedianAsync,
 * which does warm-up runs and then takes the median of the timed runs. It walks keyset pages by
 * carrying the last row's date ticks and Id forward. Finally it runs EXPLAIN QUERY PLAN through
 * ExplainAsync and packs all timings, counts and plan text into one StressTxnBenchResult.
 */
using System.Diagnostics;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using SQLite;

namespace CalneRel.Services.Stress;

/// <summary>
/// Isolates transaction history query cost.
/// Timings are raw SQLite / IDatabaseService calls.
/// </summary>
public static class StressTransactionBenchmark
{
    /// <summary>
    /// The explicit paging walk and every explained LIMIT use this size; timed page calls that omit
    /// a size rely on the service's default.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>
    /// WHERE fragment interpolated into the explained summary statement: it keeps the listed
    /// statuses, drops rejected submissions and drops rows with a non-empty ReferenceNo.
    /// </summary>
    private const string IssuedSaleSql =
        """Status IN ('Fiscalized','Completed','Printed','Partially Refunded','Refunded','Cancelled') AND SubmissionState <> 'Rejected' AND (ReferenceNo IS NULL OR ReferenceNo = '')""";

    public static async Task<StressTxnBenchResult> RunAsync(
        IDatabaseService db,
        SQLiteAsyncConnection conn,
        DateTime nowUtc,
        Action<string>? log = null)
    {
        // A no-op logger lets every log call below run without null checks.
        log ??= _ => { };

        int total = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM \"Transaction\"").ConfigureAwait(false);
        // The flag later decides whether BuildPageQuery emits FTS or plain search SQL for the
        // broad-search plan.
        int ftsRows = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE name='TransactionSearch'")
            .ConfigureAwait(false);
        bool ftsAvailable = ftsRows > 0;

        // The wide window runs from 1000 days before nowUtc to one day after; monthStart narrows
        // the lower bound to 30 days for the date-range and specific-search timings.
        var wideStart = nowUtc.AddDays(-1000);
        var wideEnd = nowUtc.AddDays(1);
        var monthStart = nowUtc.AddDays(-30);

        log($"transactions={total} ftsAvailable={ftsAvailable}");

        double msInitial = await TimeMedianAsync(5, warmup: 2, () =>
            db.GetTransactionsPageAsync(wideStart, wideEnd, null, null, null));

        double msCountOnly = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionsCountAsync(wideStart, wideEnd, null, null, null));

        log($"initial page={msInitial:F1}ms count={msCountOnly:F1}ms");

        // Load-more pages are timed inline rather than through TimeMedianAsync, because each call
        // needs the cursor returned by the previous page.
        var loadMoreTimes = new List<double>();
        // This untimed first page seeds the cursor; an empty result leaves cursorId null, so the
        // loop never runs.
        var page = await db.GetTransactionsPageAsync(wideStart, wideEnd, null, null, null, null, null, PageSize)
            .ConfigureAwait(false);
        long? cursorTicks = page.LastOrDefault()?.TransactionDate.Ticks;
        int? cursorId = page.LastOrDefault()?.Id;

        // At most 25 follow-up pages (25 × 50 = 1250 rows past the first page). An empty page
        // still has its time recorded before the break, and a short page ends the walk after
        // advancing the cursor.
        for (int i = 0; i < 25 && cursorId.HasValue; i++)
        {
            var sw = Stopwatch.StartNew();
            var next = await db.GetTransactionsPageAsync(
                wideStart,
                wideEnd,
                null,
                null,
                null,
                cursorTicks,
                cursorId,
                PageSize).ConfigureAwait(false);
            sw.Stop();
            loadMoreTimes.Add(sw.Elapsed.TotalMilliseconds);
            if (next.Count == 0) break;
            // The cursor is the last row's (ticks, Id) pair, which matches the descending
            // date-then-Id order, so rows sharing a TransactionDate are still split by Id.
            cursorTicks = next[^1].TransactionDate.Ticks;
            cursorId = next[^1].Id;
            if (next.Count < PageSize) break;
        }

        // Max throws on an empty list, hence the guard.
        log($"load-more pages={loadMoreTimes.Count} median={Median(loadMoreTimes):F1}ms max={(loadMoreTimes.Count > 0 ? loadMoreTimes.Max() : 0):F1}ms");

        double msStatus = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionsPageAsync(wideStart, wideEnd, ["Fiscalized"], null, null));

        double msDateRange = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionsPageAsync(monthStart, wideEnd, null, null, null));

        // The same specific number is timed over the 30-day and full windows to show the date
        // bound's effect; "STR" below is a broad term matching far more rows.
        double msSearchSpecific = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionsPageAsync(monthStart, wideEnd, null, null, "STR-000000100"));

        double msSearchSpecificFull = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionsPageAsync(wideStart, wideEnd, null, null, "STR-000000100"));

        double msSearchBroad = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionsPageAsync(wideStart, wideEnd, null, null, "STR"));

        log($"status={msStatus:F1}ms dateRange={msDateRange:F1}ms searchSpecific(30d)={msSearchSpecific:F1}ms searchSpecific(full)={msSearchSpecificFull:F1}ms searchBroad={msSearchBroad:F1}ms");

        // Item lookup always uses transaction Id 1.
        double msDetails = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetTransactionItemsAsync(1));

        double msDashboard = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetDashboardMetricsAsync());

        // The summary reads through the Default connection, while top products and by-day use
        // Reports and take only three timed runs.
        double msReportsSummary = await TimeMedianAsync(5, warmup: 1, () =>
            db.GetSalesSummaryAsync(wideStart, wideEnd, ReportReadConnection.Default));

        double msTopProducts = await TimeMedianAsync(3, warmup: 1, () =>
            db.GetTopProductsAsync(wideStart, wideEnd, 10, ReportReadConnection.Reports));

        double msByDay = await TimeMedianAsync(3, warmup: 1, () =>
            db.GetSalesByDayAsync(wideStart, wideEnd, ReportReadConnection.Reports));

        log($"details={msDetails:F1}ms dashboard={msDashboard:F1}ms reportsSummary={msReportsSummary:F1}ms top={msTopProducts:F1}ms byDay={msByDay:F1}ms");

        // An extra untimed call supplies the issued count and sales total.
        var summaryRow = await db.GetSalesSummaryAsync(wideStart, wideEnd, ReportReadConnection.Default)
            .ConfigureAwait(false);

        var issuedCount = summaryRow.Cnt;
        // For example, 840 issued rows out of 1200 gives 70.0; an empty table yields 0 instead of
        // dividing by zero.
        double issuedPct = total > 0 ? Math.Round(100.0 * issuedCount / total, 1) : 0;

        log($"issued-sale rows={issuedCount}/{total} ({issuedPct}%) total={summaryRow.Sales:F2}");

        // These hand-written statements bind dates as ticks and give the plans SQLite picks for
        // first-page, next-page and status-filtered shapes.
        string explainFirst = await ExplainAsync(conn,
            """SELECT * FROM "Transaction" WHERE TransactionDate >= ? AND TransactionDate < ? ORDER BY TransactionDate DESC, Id DESC LIMIT ?""",
            wideStart.Ticks, wideEnd.Ticks, PageSize).ConfigureAwait(false);

        // The row-value comparison is the keyset condition; nowUtc ticks and Id 1 are sample
        // cursor values.
        string explainNext = await ExplainAsync(conn,
            """SELECT * FROM "Transaction" WHERE TransactionDate >= ? AND (TransactionDate, Id) < (?, ?) ORDER BY TransactionDate DESC, Id DESC LIMIT ?""",
            wideStart.Ticks, nowUtc.Ticks, 1, PageSize).ConfigureAwait(false);

        string explainStatus = await ExplainAsync(conn,
            """SELECT * FROM "Transaction" WHERE TransactionDate >= ? AND TransactionDate < ? AND Status IN (?) ORDER BY TransactionDate DESC, Id DESC LIMIT ?""",
            wideStart.Ticks, wideEnd.Ticks, "Fiscalized", PageSize).ConfigureAwait(false);

        // This plan comes from BuildPageQuery's own SQL and arguments, so it follows the FTS or
        // non-FTS path chosen by ftsAvailable.
        var (searchSql, searchArgs) = TransactionListQuery.BuildPageQuery(
            wideStart,
            wideEnd,
            null,
            null,
            "STR",
            null,
            null,
            PageSize,
            ftsAvailable: ftsAvailable);

        string explainSearchBroad = await ExplainAsync(conn, searchSql, searchArgs).ConfigureAwait(false);

        string explainSummary = await ExplainAsync(conn,
            $"""SELECT COUNT(*), SUM(TotalAmount), SUM(TaxAmount) FROM "Transaction" WHERE TransactionDate >= ? AND TransactionDate < ? AND {IssuedSaleSql}""",
            wideStart.Ticks, wideEnd.Ticks).ConfigureAwait(false);

        return new StressTxnBenchResult(
            total,
            msInitial,
            msCountOnly,
            Median(loadMoreTimes),
            loadMoreTimes.Count > 0 ? loadMoreTimes.Max() : 0,
            loadMoreTimes.Count,
            msStatus,
            msDateRange,
            msSearchSpecific,
            msSearchSpecificFull,
            msSearchBroad,
            msDetails,
            msDashboard,
            msReportsSummary,
            msTopProducts,
            msByDay,
            issuedCount,
            summaryRow.Sales,
            issuedPct,
            ftsAvailable,
            explainFirst,
            explainNext,
            explainStatus,
            explainSearchBroad,
            explainSummary);
    }

    /// <summary>
    /// Warm-up results are discarded so first-call costs stay out of the timed set.
    /// </summary>
    private static async Task<double> TimeMedianAsync(int runs, int warmup, Func<Task> action)
    {
        for (int i = 0; i < warmup; i++)
            await action().ConfigureAwait(false);

        var times = new List<double>(runs);
        for (int i = 0; i < runs; i++)
        {
            var sw = Stopwatch.StartNew();
            await action().ConfigureAwait(false);
            sw.Stop();
            times.Add(sw.Elapsed.TotalMilliseconds);
        }

        return Median(times);
    }

    private static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        int mid = sorted.Count / 2;
        // With an odd count it returns the middle value; with an even count it averages the two
        // middle values, e.g. [3,5,8,10] gives (5+8)/2 = 6.5.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>
    /// Any exception turns into a message string, so one failing plan does not abort the whole run.
    /// </summary>
    private static async Task<string> ExplainAsync(SQLiteAsyncConnection conn, string sql, params object[] args)
    {
        try
        {
            var rows = await conn.QueryAsync<ExplainRow>("EXPLAIN QUERY PLAN " + sql, args).ConfigureAwait(false);
            // Each plan row contributes its detail text, joined with " | " into one line.
            return string.Join(" | ", rows.Select(r => r.detail));
        }
        catch (Exception ex)
        {
            return $"EXPLAIN failed: {ex.Message}";
        }
    }

    /// <summary>
    /// The lowercase property matches the detail column of EXPLAIN QUERY PLAN output so sqlite-net
    /// can map it.
    /// </summary>
    private sealed class ExplainRow
    {
        public string detail { get; set; } = "";
    }
}
