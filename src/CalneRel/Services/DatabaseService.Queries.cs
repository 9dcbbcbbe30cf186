/*
 * Holds DatabaseService's queries and writes for products, transactions, dashboard figures, the
 * sync queue, exports and reports. Each method obtains a connection from GetDbAsync, or from
 * GetReadConnectionAsync for reports with a caller-chosen connection. It then runs one or a few
 * parameterized statements. Paging, search, facet, queue and export SQL comes from Core builders
 * as (sql, args) pairs that are run unchanged, with full-text variants chosen when the search
 * table exists. Transaction updates first compare the new row against the stored one through
 * FiscalSnapshotGuard. Day windows start at local midnight and end before the next, and all sales
 * figures share the issued-sale predicate.
 */
using System.Text;
using CalneRel.Core.Export;
using CalneRel.Core.Reports;
using CalneRel.Models.Database;
using CalneRel.Models.Reports;
using CalneRel.Services.Interfaces;
using SQLite;

namespace CalneRel.Services;

/// <summary>
/// Product, transaction, dashboard, queue, export and report queries. Dates are stored as ticks
/// (storeDateTimeAsTicks), so date bounds are bound as DateTime.Ticks.
/// </summary>
public partial class DatabaseService
{
    /// <summary>
    /// Issued sales: the predicate the sales summary and the dashboard's today figures count.
    /// StressTransactionBenchmark and StressDashboardProbe explain the same text, so keep them in step.
    /// </summary>
    private static string IssuedSale(string p = "") =>
        $"{p}Status IN ('Fiscalized','Completed','Printed','Partially Refunded','Refunded','Cancelled') AND {p}SubmissionState <> 'Rejected' AND ({p}ReferenceNo IS NULL OR {p}ReferenceNo = '')";

    /// <summary>
    /// Built once without a prefix for single-table queries. Queries that join TransactionItems use
    /// IssuedSale("t.") instead, because both tables have TotalAmount and TaxAmount columns.
    /// </summary>
    private static readonly string IssuedSaleSql = IssuedSale();

    /// <summary>
    /// sqlite_master lists tables, views, indexes and triggers, so any object with this name
    /// counts. This adds one query to each call that uses it.
    /// </summary>
    private static async Task<bool> HasTableAsync(SQLiteAsyncConnection db, string name) =>
        await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM sqlite_master WHERE name = ?", name).ConfigureAwait(false) > 0;

    // ───── Products ─────

    public async Task<List<Product>> GetProductsAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // The name is compared case-insensitively, and Id breaks ties between names that differ
        // only in case, so the order is stable.
        return await db.QueryAsync<Product>("SELECT * FROM Products ORDER BY Name COLLATE NOCASE, Id").ConfigureAwait(false);
    }

    public async Task<List<Product>> GetProductsPageAsync(string? search, bool? isActive, string? category, string? afterName, int? afterId, int take)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        bool fts = await HasTableAsync(db, ProductSearchSchema.FtsTableName).ConfigureAwait(false);
        // A null search reaches the builder as an empty string. The SQL and its arguments come
        // back together, so the placeholders and values stay aligned.
        var (sql, args) = ProductPageQuery.BuildPageQuery(search ?? "", isActive, category, afterName, afterId, take, fts);
        return await db.QueryAsync<Product>(sql, args!).ConfigureAwait(false);
    }

    public async Task<Product?> GetProductByCodeAsync(string code)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // The TRIM guard keeps blank or whitespace-only codes from ever matching. When several
        // products share a code that differs only in case, the lowest Id is returned.
        return await db.FindWithQueryAsync<Product>(
            "SELECT * FROM Products WHERE ProductCode IS NOT NULL AND TRIM(ProductCode) <> '' AND ProductCode = ? COLLATE NOCASE ORDER BY Id LIMIT 1",
            code).ConfigureAwait(false);
    }

    public async Task<Product?> GetProductByNameAsync(string name)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.FindWithQueryAsync<Product>(
            "SELECT * FROM Products WHERE Name = ? COLLATE NOCASE ORDER BY Id LIMIT 1", name).ConfigureAwait(false);
    }

    public async Task<List<Product>> SearchProductsDropdownAsync(string search, int limit)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        bool fts = await HasTableAsync(db, ProductSearchSchema.FtsTableName).ConfigureAwait(false);
        // The same builder as the product page, with no status, category or position filters and
        // the limit as the page size.
        var (sql, args) = ProductPageQuery.BuildPageQuery(search ?? "", null, null, null, null, limit, fts);
        return await db.QueryAsync<Product>(sql, args!).ConfigureAwait(false);
    }

    /// <summary>Categories of active products (a deactivated product drops out of the filter).</summary>
    public async Task<List<string>> GetProductCategoriesAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // TRIM merges " Drinks" and "Drinks". DISTINCT compares the trimmed text with the default
        // binary collation, so "drinks" and "Drinks" still appear as two entries, which NOCASE
        // then sorts next to each other.
        return await db.QueryScalarsAsync<string>(
            "SELECT DISTINCT TRIM(Category) FROM Products WHERE IsActive = 1 AND Category IS NOT NULL AND TRIM(Category) <> '' ORDER BY 1 COLLATE NOCASE")
            .ConfigureAwait(false);
    }

    public async Task<Product> CreateProductAsync(Product product)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        await db.InsertAsync(product).ConfigureAwait(false);
        return product;
    }

    /// <summary>
    /// Writes the product; with <paramref name="logAction"/> the change is logged, with
    /// <paramref name="previous"/> as its old values. The connector passes false and audits itself.
    /// </summary>
    public async Task<bool> UpdateProductAsync(Product product, Product? previous = null, bool logAction = true)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // Logs only when a row was actually changed. previous may be null, in which case the log
        // gets no old values.
        var updated = await db.UpdateAsync(product).ConfigureAwait(false) > 0;
        if (updated && logAction)
            await LogActionAsync("Products", "UPDATE", product.Id.ToString(), previous, product).ConfigureAwait(false);
        return updated;
    }

    /// <summary>Deactivates the product; rows stay so sales that name it keep a valid product.</summary>
    public async Task<bool> DeleteProductAsync(int productId)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // Writes no audit entry. The ticks are local time, like the other stored dates here.
        return await db.ExecuteAsync(
            "UPDATE Products SET IsActive = 0, ModifiedDate = ? WHERE Id = ?",
            DateTime.Now.Ticks, productId).ConfigureAwait(false) > 0;
    }

    public async Task<ProductAutoCreateStats> GetProductAutoCreateStatsAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var today = DateTime.Today;
        // Goes back to Monday: (DayOfWeek + 6) % 7 gives 0 on Monday, 2 on Wednesday and 6 on
        // Sunday.
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // Each window is open-ended from its local midnight up to now, so today's count is
        // included in the week and month counts.
        async Task<int> CountSince(DateTime since) => await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM Products WHERE IsAutoCreated = 1 AND CreatedDate >= ?", since.Ticks).ConfigureAwait(false);

        return new ProductAutoCreateStats
        {
            TotalAutoCreatedProducts = await db.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM Products WHERE IsAutoCreated = 1").ConfigureAwait(false),
            AutoCreatedToday = await CountSince(today).ConfigureAwait(false),
            AutoCreatedThisWeek = await CountSince(weekStart).ConfigureAwait(false),
            AutoCreatedThisMonth = await CountSince(monthStart).ConfigureAwait(false),
            LastAutoCreated = await db.ExecuteScalarAsync<DateTime?>(
                "SELECT MAX(CreatedDate) FROM Products WHERE IsAutoCreated = 1").ConfigureAwait(false),
            MostCreatedCategories = await db.QueryScalarsAsync<string>(
                "SELECT Category FROM Products WHERE IsAutoCreated = 1 AND Category IS NOT NULL AND TRIM(Category) <> '' GROUP BY Category ORDER BY COUNT(*) DESC, Category LIMIT ?",
                5).ConfigureAwait(false),
            RecentlyCreatedProducts = await db.QueryScalarsAsync<string>(
                "SELECT Name FROM Products WHERE IsAutoCreated = 1 AND Name IS NOT NULL ORDER BY CreatedDate DESC, Id DESC LIMIT ?",
                10).ConfigureAwait(false),
        };
    }

    // ───── Transactions ─────

    public async Task<Transaction?> CreateTransactionAsync(Transaction transaction)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.InsertAsync(transaction).ConfigureAwait(false) > 0 ? transaction : null;
    }

    public async Task<TransactionItem?> CreateTransactionItemAsync(TransactionItem item)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.InsertAsync(item).ConfigureAwait(false) > 0 ? item : null;
    }

    /// <summary>The header and its lines in one database transaction: all are stored or none.</summary>
    public async Task<Transaction?> CreateTransactionWithItemsAsync(Transaction transaction, List<TransactionItem> items)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // The header is inserted first so that its Id is available to every line. An exception on
        // any insert rolls the whole set back and is rethrown from the await.
        await db.RunInTransactionAsync(conn =>
        {
            conn.Insert(transaction);
            foreach (var item in items)
            {
                item.TransactionId = transaction.Id;
                conn.Insert(item);
            }
        }).ConfigureAwait(false);
        // Items are attached only after the commit. The method returns the header or throws; it
        // does not return null.
        transaction.Items = items;
        return transaction;
    }

    /// <summary>
    /// Both public updates run the same guarded write, so neither can bypass the fiscal checks.
    /// </summary>
    public Task<bool> UpdateTransactionAsync(Transaction transaction) => UpdateGuardedAsync(transaction);

    public Task<bool> UpdateTransactionLifecycleAsync(Transaction transaction) => UpdateGuardedAsync(transaction);

    /// <summary>
    /// Writes the row after checking it against the stored one: a frozen row's fiscal content
    /// must not change, and issued identifiers are set once (FiscalSnapshotGuard throws).
    /// </summary>
    private async Task<bool> UpdateGuardedAsync(Transaction transaction)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var original = await db.FindAsync<Transaction>(transaction.Id).ConfigureAwait(false);
        // A row that no longer exists is reported as false without any write.
        if (original == null)
            return false;
        // The frozen-content check applies only to frozen rows. The set-once identity check below
        // runs for every row.
        if (FiscalSnapshotGuard.IsFrozen(original))
            FiscalSnapshotGuard.EnsureFrozenContentIsUnchanged(original, transaction);
        FiscalSnapshotGuard.EnsureIdentityIsSetOnce(original, transaction);
        return await db.UpdateAsync(transaction).ConfigureAwait(false) > 0;
    }

    /// <summary>
    /// Writes a line after checking it against the stored one: its issued content must not change and
    /// its returned quantity only advances, up to the quantity sold (FiscalSnapshotGuard throws).
    /// </summary>
    public async Task<bool> UpdateTransactionItemAsync(TransactionItem item)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var original = await db.FindAsync<TransactionItem>(item.Id).ConfigureAwait(false);
        if (original == null)
            return false;
        // Runs for every line, with no frozen test before it.
        FiscalSnapshotGuard.EnsureFrozenItemContentIsUnchanged(original, item);
        return await db.UpdateAsync(item).ConfigureAwait(false) > 0;
    }

    public async Task<Transaction?> GetTransactionByIdAsync(int id)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.FindAsync<Transaction>(id).ConfigureAwait(false);
    }

    public async Task<Transaction?> GetTransactionByIntegrationInboxIdAsync(int inboxId)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.FindWithQueryAsync<Transaction>(
            "SELECT * FROM \"Transaction\" WHERE IntegrationInboxId = ? ORDER BY Id LIMIT 1", inboxId).ConfigureAwait(false);
    }

    public async Task<List<TransactionItem>> GetTransactionItemsAsync(int transactionId)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.QueryAsync<TransactionItem>(
            "SELECT * FROM TransactionItems WHERE TransactionId = ? ORDER BY Id", transactionId).ConfigureAwait(false);
    }

    public async Task<List<TransactionItem>> GetTransactionItemsByTransactionIdsAsync(IReadOnlyCollection<int> transactionIds)
    {
        // An empty list returns at once without opening the database.
        if (transactionIds.Count == 0)
            return new List<TransactionItem>();
        var db = await GetDbAsync().ConfigureAwait(false);
        // One placeholder per value, so three ids give "?,?,?" and each value stays a bound
        // parameter.
        var placeholders = string.Join(",", transactionIds.Select(_ => "?"));
        return await db.QueryAsync<TransactionItem>(
            $"SELECT * FROM TransactionItems WHERE TransactionId IN ({placeholders}) ORDER BY TransactionId, Id",
            transactionIds.Cast<object>().ToArray()).ConfigureAwait(false);
    }

    public async Task<List<Transaction>> GetTransactionsByNumbersAsync(IReadOnlyCollection<string> transactionNumbers)
    {
        if (transactionNumbers.Count == 0)
            return new List<Transaction>();
        var db = await GetDbAsync().ConfigureAwait(false);
        var placeholders = string.Join(",", transactionNumbers.Select(_ => "?"));
        // No ORDER BY, so callers get no particular order. Repeated numbers in the input do not
        // repeat rows.
        return await db.QueryAsync<Transaction>(
            $"SELECT * FROM \"Transaction\" WHERE TransactionNumber IN ({placeholders})",
            transactionNumbers.Cast<object>().ToArray()).ConfigureAwait(false);
    }

    /// <summary>Both bounds inclusive (ZReportService passes the day's last tick as end).</summary>
    public async Task<List<Transaction>> GetTransactionsByDateRangeAsync(DateTime start, DateTime end)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // The end bound is inclusive, unlike the half-open ranges elsewhere in this file, so
        // callers pass the last tick rather than the next midnight.
        return await db.QueryAsync<Transaction>(
            "SELECT * FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate <= ? ORDER BY TransactionDate, Id",
            start.Ticks, end.Ticks).ConfigureAwait(false);
    }

    public async Task<List<Transaction>> GetTodaysTransactionsAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var today = DateTime.Today;
        // A half-open window from local midnight to the next midnight, newest first, with Id
        // keeping equal times in a stable order.
        return await db.QueryAsync<Transaction>(
            "SELECT * FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ? ORDER BY TransactionDate DESC, Id DESC",
            today.Ticks, today.AddDays(1).Ticks).ConfigureAwait(false);
    }

    public async Task<List<Transaction>> GetTransactionsPageAsync(DateTime start, DateTime endExclusive, IReadOnlyList<string>? statuses,
        string? paymentMethod, string? search, long? cursorTicks = null, int? cursorId = null, int pageSize = 50)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        bool fts = await HasTableAsync(db, TransactionSearchSchema.FtsTableName).ConfigureAwait(false);
        var (sql, args) = TransactionListQuery.BuildPageQuery(
            start, endExclusive, statuses, paymentMethod, search, cursorTicks, cursorId, pageSize, fts);
        var page = await db.QueryAsync<Transaction>(sql, args).ConfigureAwait(false);
        // An empty page skips the cancellation lookup entirely.
        if (page.Count == 0) return page;
        // A sale that a cancel document references shows as Cancelled (TransactionPresentationPolicy.Classify).
        var cancelled = await db.QueryScalarsAsync<string>(
            $"SELECT ReferenceNo FROM \"Transaction\" correction WHERE correction.ReferenceNo IN ({string.Join(",", page.Select(_ => "?"))}) AND {TransactionPresentationPolicy.CancelDocumentPredicateSql("correction.")}",
            page.Select(t => (object)t.TransactionNumber).ToArray()).ConfigureAwait(false);
        foreach (var t in page) t.HasCommittedCancellation = cancelled.Contains(t.TransactionNumber);
        return page;
    }

    public async Task<int> GetTransactionsCountAsync(DateTime start, DateTime endExclusive, IReadOnlyList<string>? statuses = null,
        string? paymentMethod = null, string? search = null)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        bool fts = await HasTableAsync(db, TransactionSearchSchema.FtsTableName).ConfigureAwait(false);
        var (sql, args) = TransactionListQuery.BuildCountQuery(start, endExclusive, statuses, paymentMethod, search, fts);
        // Built from the same filters as the page query, without position or size, so the total
        // matches what paging returns.
        return await db.ExecuteScalarAsync<int>(sql, args).ConfigureAwait(false);
    }

    /// <summary>The facet tokens (TransactionPresentationPolicy) present in the range, for the status filter.</summary>
    public async Task<List<string>> GetDistinctStatusesAsync(DateTime start, DateTime endExclusive)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // The facet expression is evaluated per row and deduplicated, so only facets that actually
        // occur in the range are offered.
        return await db.QueryScalarsAsync<string>(
            $"SELECT DISTINCT {TransactionPresentationPolicy.SqlFacetExpression("t.")} FROM \"Transaction\" t WHERE t.TransactionDate >= ? AND t.TransactionDate < ? ORDER BY 1",
            start.Ticks, endExclusive.Ticks).ConfigureAwait(false);
    }

    public async Task<List<string>> GetDistinctPaymentMethodsAsync(DateTime start, DateTime endExclusive)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        return await db.QueryScalarsAsync<string>(
            "SELECT DISTINCT TRIM(PaymentMethod) FROM \"Transaction\" WHERE TransactionDate >= ? AND TransactionDate < ? AND PaymentMethod IS NOT NULL AND TRIM(PaymentMethod) <> '' ORDER BY 1",
            start.Ticks, endExclusive.Ticks).ConfigureAwait(false);
    }

    // ───── Dashboard ─────

    public async Task<Dictionary<string, object>> GetDashboardMetricsAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var today = DateTime.Today;
        // Today's window runs from local midnight to the next midnight and is shared by all four
        // figures.
        long startTicks = today.Ticks, endTicks = today.AddDays(1).Ticks;
        // Transaction count and revenue use the issued-sale predicate, which also keeps refunded
        // and cancelled sales but leaves out any row with a ReferenceNo. Returns and cancellations
        // are counted separately by facet.
        var sales = await TodaysSalesAsync(db, startTicks, endTicks).ConfigureAwait(false);
        // These dictionary keys are what callers read, so renaming one changes the result they
        // see.
        return new Dictionary<string, object>
        {
            ["todaysTransactions"] = sales.Cnt,
            ["todaysRevenue"] = sales.Sales,
            ["todaysReturns"] = await CountFacetAsync(db, TransactionPresentationPolicy.ReturnDocument, startTicks, endTicks).ConfigureAwait(false),
            ["todaysCancellations"] = await CountFacetAsync(db, TransactionPresentationPolicy.CancelDocument, startTicks, endTicks).ConfigureAwait(false),
        };
    }

    public async Task<decimal> GetTodaysRevenueAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var today = DateTime.Today;
        // Runs the full summary query and keeps only the revenue; the count method below does the
        // same for the count.
        return (await TodaysSalesAsync(db, today.Ticks, today.AddDays(1).Ticks).ConfigureAwait(false)).Sales;
    }

    public async Task<int> GetTodaysTransactionCountAsync()
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var today = DateTime.Today;
        return (await TodaysSalesAsync(db, today.Ticks, today.AddDays(1).Ticks).ConfigureAwait(false)).Cnt;
    }

    private static async Task<ReportSummaryRow> TodaysSalesAsync(SQLiteAsyncConnection db, long startTicks, long endTicks)
    {
        // An aggregate without GROUP BY yields one row even when nothing matches: COUNT is 0 and
        // the SUMs are NULL.
        var rows = await db.QueryAsync<ReportSummaryRow>(
            "SELECT COUNT(*) AS Cnt, SUM(TotalAmount) AS Sales, SUM(TaxAmount) AS Tax FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql,
            startTicks, endTicks).ConfigureAwait(false);
        return rows.FirstOrDefault() ?? new ReportSummaryRow();
    }

    private static async Task<int> CountFacetAsync(SQLiteAsyncConnection db, string facet, long startTicks, long endTicks)
    {
        // The two bounds come first, matching the two placeholders in the base text. AppendFilter
        // adds its clauses and their arguments together.
        var args = new List<object> { startTicks, endTicks };
        var sql = new StringBuilder("SELECT COUNT(*) FROM \"Transaction\" t WHERE t.TransactionDate >= ? AND t.TransactionDate < ?");
        TransactionPresentationPolicy.AppendFilter(sql, [facet], args, "t.");
        return await db.ExecuteScalarAsync<int>(sql.ToString(), args.ToArray()).ConfigureAwait(false);
    }

    // ───── Sync queue and reconciliation ─────

    /// <summary>The unsent queue, oldest first.</summary>
    public async Task<List<Transaction>> GetUnsyncedNotSentAsync(int limit)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        // Oldest first by date and then Id, so the queue drains in a stable order.
        return await db.QueryAsync<Transaction>(
            $"SELECT * FROM \"Transaction\" WHERE {TransactionQueuePredicates.UnsyncedNotSentWhere} ORDER BY TransactionDate, Id LIMIT ?",
            limit).ConfigureAwait(false);
    }

    public async Task<int> GetReconciliationPendingCountAsync(DateTime start, DateTime end)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var (sql, args) = DashboardStatsQuery.ReconciliationPendingCount(start.Ticks, end.Ticks);
        return await db.ExecuteScalarAsync<int>(sql, args).ConfigureAwait(false);
    }

    public async Task<List<Transaction>> GetReconciliationPendingListAsync(DateTime start, DateTime end, int limit)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var (sql, args) = DashboardStatsQuery.ReconciliationPendingList(start.Ticks, end.Ticks, limit);
        return await db.QueryAsync<Transaction>(sql, args).ConfigureAwait(false);
    }

    public async Task<(int Count, DateTime? LastSync, DateTime? LastAttempt)> GetSyncStatsAggregateAsync(DateTime start, DateTime end)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var (sql, args) = DashboardStatsQuery.SyncStatsAggregate(start.Ticks, end.Ticks);
        var row = (await db.QueryAsync<SyncStatsRow>(sql, args).ConfigureAwait(false)).FirstOrDefault();
        // A missing row is treated as nothing synced: a zero count and no dates.
        return row == null ? (0, null, null) : (row.Cnt, row.MaxSync, row.MaxAttempt);
    }

    private sealed class SyncStatsRow
    {
        public int Cnt { get; set; }
        public DateTime? MaxSync { get; set; }
        public DateTime? MaxAttempt { get; set; }
    }

    // ───── Untransmitted ATK export ─────

    public async Task<int> CountUntransmittedForExportAsync(UntransmittedBucket bucket, DateTime start, DateTime endExclusive)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var (sql, args) = UntransmittedExportQuery.Count(bucket, start.Ticks, endExclusive.Ticks);
        return await db.ExecuteScalarAsync<int>(sql, args).ConfigureAwait(false);
    }

    public async Task<List<Transaction>> GetUntransmittedExportPageAsync(UntransmittedBucket bucket, DateTime start, DateTime endExclusive, int afterId, int pageSize)
    {
        var db = await GetDbAsync().ConfigureAwait(false);
        var (sql, args) = UntransmittedExportQuery.Page(bucket, start.Ticks, endExclusive.Ticks, afterId, pageSize);
        return await db.QueryAsync<Transaction>(sql, args).ConfigureAwait(false);
    }

    // ───── Reports ─────

    public async Task<ReportSummaryRow> GetSalesSummaryAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn)
    {
        // Reports read through the connection the caller selects, not the shared one used above.
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        var rows = await db.QueryAsync<ReportSummaryRow>(
            "SELECT COUNT(*) AS Cnt, SUM(TotalAmount) AS Sales, SUM(TaxAmount) AS Tax FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql,
            start.Ticks, endExclusive.Ticks).ConfigureAwait(false);
        return rows.FirstOrDefault() ?? new ReportSummaryRow();
    }

    /// <summary>
    /// Return and cancel documents. Sales is the negative of their amount, so the negation in
    /// DatabaseReportAggregateSource gives a positive Kthime that NETO subtracts.
    /// </summary>
    public async Task<ReportSummaryRow> GetReturnsSummaryAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn)
    {
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        var args = new List<object> { start.Ticks, endExclusive.Ticks };
        // ABS then negation makes every document negative whatever its stored sign: amounts of 20
        // and -5 both count as their size, giving Sales of -25.
        var sql = new StringBuilder(
            "SELECT COUNT(*) AS Cnt, -SUM(ABS(t.TotalAmount)) AS Sales, -SUM(ABS(t.TaxAmount)) AS Tax FROM \"Transaction\" t " +
            "WHERE t.TransactionDate >= ? AND t.TransactionDate < ?");
        TransactionPresentationPolicy.AppendFilter(sql,
            [TransactionPresentationPolicy.ReturnDocument, TransactionPresentationPolicy.CancelDocument], args, "t.");
        var rows = await db.QueryAsync<ReportSummaryRow>(sql.ToString(), args.ToArray()).ConfigureAwait(false);
        return rows.FirstOrDefault() ?? new ReportSummaryRow();
    }

    /// <summary>Issued sales not yet confirmed by ATK (a subset of the sales summary).</summary>
    public async Task<ReportSummaryRow> GetPendingSalesSummaryAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn)
    {
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        // The extra condition is bound as a parameter. A NULL SubmissionState fails both this test
        // and the issued-sale test, so such rows are never counted.
        var rows = await db.QueryAsync<ReportSummaryRow>(
            "SELECT COUNT(*) AS Cnt, SUM(TotalAmount) AS Sales, SUM(TaxAmount) AS Tax FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql + " AND SubmissionState <> ?",
            start.Ticks, endExclusive.Ticks, "Confirmed").ConfigureAwait(false);
        return rows.FirstOrDefault() ?? new ReportSummaryRow();
    }

    /// <summary>DayNum is TransactionDate ticks / TicksPerDay (DatabaseReportAggregateSource turns it back into a date).</summary>
    public async Task<List<ReportDayRow>> GetSalesByDayAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn)
    {
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        // Integer division of local-time ticks, so days break at local midnight. A sale at 15:00
        // on day N has ticks N·TicksPerDay plus 15·TicksPerHour, which gives DayNum N.
        return await db.QueryAsync<ReportDayRow>(
            "SELECT TransactionDate / ? AS DayNum, SUM(TotalAmount) AS Amount, COUNT(*) AS Cnt FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql + " GROUP BY DayNum ORDER BY DayNum",
            TimeSpan.TicksPerDay, start.Ticks, endExclusive.Ticks).ConfigureAwait(false);
    }

    public async Task<List<ReportHourRow>> GetSalesByHourAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn)
    {
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        // The remainder is the time since local midnight, and dividing by TicksPerHour gives 0 to
        // 23, so 15:30 falls in hour 15. Hours without sales produce no row.
        return await db.QueryAsync<ReportHourRow>(
            "SELECT (TransactionDate % ?) / ? AS Hour, SUM(TotalAmount) AS Amount, COUNT(*) AS Cnt FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql + " GROUP BY Hour ORDER BY Hour",
            TimeSpan.TicksPerDay, TimeSpan.TicksPerHour, start.Ticks, endExclusive.Ticks).ConfigureAwait(false);
    }

    /// <summary>Lines of issued sales by product, by gross revenue (line net + line tax).</summary>
    public async Task<List<ReportProductRow>> GetTopProductsAsync(DateTime start, DateTime endExclusive, int limit, ReportReadConnection conn)
    {
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        // Groups on the code and name pair, so one code sold under two names gives two rows.
        // Revenue ties are ordered by code.
        return await db.QueryAsync<ReportProductRow>(
            "SELECT COALESCE(i.ProductCode,'') AS Code, COALESCE(i.ProductName,'') AS Name, SUM(i.Quantity) AS Qty, " +
            "SUM(i.TotalAmount + i.TaxAmount) AS Revenue " +
            "FROM TransactionItems i JOIN \"Transaction\" t ON t.Id = i.TransactionId " +
            "WHERE t.TransactionDate >= ? AND t.TransactionDate < ? AND " + IssuedSale("t.") +
            " GROUP BY COALESCE(i.ProductCode,''), COALESCE(i.ProductName,'') ORDER BY Revenue DESC, Code LIMIT ?",
            start.Ticks, endExclusive.Ticks, limit).ConfigureAwait(false);
    }

    /// <summary>
    /// The SQL aggregate by primary method, with multi-payment rows rebuilt from PaymentsJson by
    /// PaymentBreakdownMerge.
    /// </summary>
    public async Task<List<ReportPaymentRow>> GetPaymentBreakdownAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn)
    {
        var db = await GetReadConnectionAsync(conn).ConfigureAwait(false);
        // Grouped on the raw PaymentMethod with no TRIM. This aggregate counts a multi-payment
        // sale entirely under its primary method, and the merge below receives both sets of rows.
        var aggregate = await db.QueryAsync<ReportPaymentRow>(
            "SELECT PaymentMethod AS Method, COUNT(*) AS Cnt, SUM(TotalAmount) AS Amount FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql + " GROUP BY PaymentMethod",
            start.Ticks, endExclusive.Ticks).ConfigureAwait(false);
        // Only a JSON array of two or more objects has a '}' followed by a '{'; CountPaymentLines decides.
        var multi = await db.QueryAsync<MultiPaymentRow>(
            "SELECT PaymentMethod, TotalAmount, PaymentsJson FROM \"Transaction\" " +
            "WHERE TransactionDate >= ? AND TransactionDate < ? AND " + IssuedSaleSql + " AND PaymentsJson LIKE ?",
            start.Ticks, endExclusive.Ticks, "%}%{%").ConfigureAwait(false);
        return PaymentBreakdownMerge.Apply(
                aggregate.Select(a => new PaymentBreakdownMerge.Entry(a.Method, a.Cnt, a.Amount)),
                multi.Select(m => new PaymentBreakdownMerge.MultiRow(m.PaymentMethod, m.TotalAmount, m.PaymentsJson)))
            .Select(e => new ReportPaymentRow { Method = e.Method, Cnt = e.Cnt, Amount = e.Amount })
            .ToList();
    }

    /// <summary>
    /// Filled by column name from the SELECT above, so the property names must match those columns.
    /// </summary>
    private sealed class MultiPaymentRow
    {
        public string PaymentMethod { get; set; } = "";
        public decimal TotalAmount { get; set; }
        public string? PaymentsJson { get; set; }
    }
}
