using System.Diagnostics;
using System.Linq;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using SQLite;

namespace CalneRel.Services.Stress;

/// <summary>
/// Benchmarks the product list's paged query path against a stressed profile:
///
///   1. INITIAL LOAD — the first page of the unfiltered list.
///   2. LOAD MORE — keyset-cursor pages (last name + last id), up to 25 pages.
///   3. SEARCH — a token term, an SKU prefix and a broad two-character term.
///
/// The generated page SQL is also run through EXPLAIN QUERY PLAN and checked for
/// OFFSET paging and the expected name/id ordering.
/// </summary>
public static class StressProductBenchmark
{
    /// <summary>
    /// Each page query asks for PageSize + 1 rows; the extra row only signals that another page
    /// exists and is never shown, so 61 rows fetched means 60 visible and more to come.
    /// </summary>
    private const int PageSize = 60;

    public static async Task<StressBenchResult> RunAsync(
        IDatabaseService db, SQLiteAsyncConnection conn, Action<string>? log = null)
    {
        // A no-op default lets every later step call log unconditionally.
        log ??= _ => { };

        var productCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Products").ConfigureAwait(false);
        // ProductSearch may be a table or a view; its absence switches both the match count and
        // the generated page SQL to the non-FTS path.
        var ftsAvailable = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type IN ('table','view') AND name='ProductSearch'")
            .ConfigureAwait(false) > 0;
        log($"products={productCount} ftsAvailable={ftsAvailable}");

        // ---------------------------------------------------------------
        // 1. INITIAL LOAD — one page plus one probe row.
        // ---------------------------------------------------------------
        var initialMs = await TimeMedianAsync(iterations: 5, warmup: 2,
            () => db.GetProductsPageAsync(null, null, null, null, null, PageSize + 1)).ConfigureAwait(false);
        log($"initial load median={initialMs:F1}ms");

        // ---------------------------------------------------------------
        // 2. LOAD MORE — walk the keyset cursor page by page.
        // ---------------------------------------------------------------
        var loadMoreTimes = new List<double>();
        // Fetched once, untimed, only to seed the cursor; the timed initial-load runs above are
        // not reused for this.
        var firstPage = await db.GetProductsPageAsync(null, null, null, null, null, PageSize + 1).ConfigureAwait(false);
        // Dropping the probe row matters: a cursor taken from row 61 would skip one product on the
        // next page.
        var firstVisible = firstPage.Count > PageSize ? firstPage.Take(PageSize).ToList() : firstPage;
        string? lastName = firstVisible.LastOrDefault()?.Name;
        int? lastId = firstVisible.LastOrDefault()?.Id;
        var pages = 0;
        // Capped at 25 timed pages, so at most 1,500 rows past the first page are walked however
        // large the profile is.
        while (pages < 25 && lastId.HasValue)
        {
            var sw = Stopwatch.StartNew();
            var page = await db.GetProductsPageAsync(null, null, null, lastName, lastId, PageSize + 1).ConfigureAwait(false);
            sw.Stop();
            loadMoreTimes.Add(sw.Elapsed.TotalMilliseconds);
            var hasMore = page.Count > PageSize;
            var visible = hasMore ? page.Take(PageSize).ToList() : page;
            // An empty page ends the walk before the cursor is read, since visible[Count - 1]
            // would throw on zero rows.
            if (visible.Count == 0) break;
            lastName = visible[visible.Count - 1].Name;
            lastId = visible[visible.Count - 1].Id;
            // A short page is the last one; it is timed but not counted, so pages counts only
            // pages that had more after them.
            if (!hasMore) break;
            pages++;
        }
        var loadMoreMedian = Median(loadMoreTimes);
        // Max() throws on an empty list, so an empty walk reports 0 instead.
        var loadMoreMax = loadMoreTimes.Count > 0 ? loadMoreTimes.Max() : 0.0;
        log($"load-more pages={pages} median={loadMoreMedian:F1}ms max={loadMoreMax:F1}ms");

        // ---------------------------------------------------------------
        // 3. SEARCH — token, SKU prefix and a broad two-character term.
        // ---------------------------------------------------------------
        var searchToken = await TimeMedianAsync(iterations: 5, warmup: 2,
            () => db.GetProductsPageAsync("Buke", null, null, null, null, PageSize + 1)).ConfigureAwait(false);
        var searchPrefix = await TimeMedianAsync(iterations: 5, warmup: 2,
            () => db.GetProductsPageAsync("SKU-0001", null, null, null, null, PageSize + 1)).ConfigureAwait(false);
        var searchBroad = await TimeMedianAsync(iterations: 5, warmup: 2,
            () => db.GetProductsPageAsync("Bu", null, null, null, null, PageSize + 1)).ConfigureAwait(false);

        var broadMatches = 0;
        if (ftsAvailable)
        {
            // A null FTS query leaves broadMatches at 0, the same value as when FTS is missing.
            var ftsQuery = ProductPageQuery.BuildFtsQuery("Bu");
            if (ftsQuery != null)
            {
                broadMatches = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM ProductSearch WHERE ProductSearch MATCH ?", ftsQuery).ConfigureAwait(false);
            }
        }
        log($"search token={searchToken:F1}ms prefix={searchPrefix:F1}ms broad('Bu')={searchBroad:F1}ms matches={broadMatches}");

        // ---------------------------------------------------------------
        // EXPLAIN QUERY PLAN for the generated page SQL, reported verbatim.
        // ---------------------------------------------------------------
        var (sqlInitial, argsInitial) = ProductPageQuery.BuildPageQuery(null, null, null, null, null, PageSize + 1, ftsAvailable);
        // When the walk produced no cursor, the placeholder "Z" and id 1 still yield cursor-shaped
        // SQL so its plan can be explained.
        var (sqlCursor, argsCursor) = ProductPageQuery.BuildPageQuery(null, null, null, lastName ?? "Z", lastId ?? 1, PageSize + 1, ftsAvailable);
        var (sqlSearch, argsSearch) = ProductPageQuery.BuildPageQuery("Buke", null, null, null, null, PageSize + 1, ftsAvailable);
        var (sqlBroad, argsBroad) = ProductPageQuery.BuildPageQuery("Bu", null, null, null, null, PageSize + 1, ftsAvailable);

        var planInitial = await ExplainAsync(conn, sqlInitial, argsInitial).ConfigureAwait(false);
        var planCursor = await ExplainAsync(conn, sqlCursor, argsCursor).ConfigureAwait(false);
        var planSearch = await ExplainAsync(conn, sqlSearch, argsSearch).ConfigureAwait(false);
        var planBroad = await ExplainAsync(conn, sqlBroad, argsBroad).ConfigureAwait(false);

        // Checks the generated text, not the plan; keyset paging is expected to need no OFFSET on
        // either the first page or a cursor page.
        var usesOffset = sqlInitial.Contains("OFFSET", StringComparison.OrdinalIgnoreCase)
                         || sqlCursor.Contains("OFFSET", StringComparison.OrdinalIgnoreCase);
        // An ordinal, exact-substring match: any change to spacing, alias or collation in the
        // generated ORDER BY turns this false.
        var orderedByNameThenId = sqlInitial.Contains("ORDER BY p.Name COLLATE NOCASE, p.Id", StringComparison.Ordinal);

        return new StressBenchResult(
            productCount, ftsAvailable, initialMs, loadMoreMedian, loadMoreMax, pages,
            searchToken, searchPrefix, searchBroad, broadMatches,
            orderedByNameThenId, usesOffset,
            planInitial, planCursor, planSearch, planBroad);
    }

    /// <summary>Warms <paramref name="warmup"/> times (page cache), then returns the
    /// MEDIAN of <paramref name="iterations"/> wall-clock timings, in milliseconds.
    /// Median, not mean: a single GC pause must not move the answer.</summary>
    private static async Task<double> TimeMedianAsync(int iterations, int warmup, Func<Task> action)
    {
        // Warm-up results are discarded; only the iterations after them are timed.
        for (var i = 0; i < warmup; i++) await action().ConfigureAwait(false);
        var times = new List<double>(iterations);
        for (var i = 0; i < iterations; i++)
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
        var mid = sorted.Count / 2;
        // For an even count the two middle values are averaged: timings 3, 5, 8, 20 give (5 + 8) /
        // 2 = 6.5.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    private static async Task<string> ExplainAsync(SQLiteAsyncConnection conn, string sql, object[] args)
    {
        try
        {
            // The page SQL's own parameters are passed unchanged, because the EXPLAIN QUERY PLAN
            // prefix adds no placeholders.
            var rows = await conn.QueryAsync<ExplainRow>("EXPLAIN QUERY PLAN " + sql, args)
                .ConfigureAwait(false);
            return string.Join(" | ", rows.Select(r => r.detail));
        }
        catch (Exception ex)
        {
            // A failed plan becomes text in the result rather than aborting the rest of the
            // benchmark.
            return "EXPLAIN failed: " + ex.Message;
        }
    }

    /// <summary>One row of EXPLAIN QUERY PLAN output; only the detail column is read.</summary>
    private sealed class ExplainRow
    {
        /// <summary>
        /// The lowercase name matches the column name SQLite returns, which is what the row mapping
        /// binds to.
        /// </summary>
        public string detail { get; set; } = "";
    }
}
