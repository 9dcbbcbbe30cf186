/*
 * Declares a data-access contract for the app's local database. It covers setup and per-user
 * initialization, key/value settings and update telemetry, an action log, the company and its
 * users with their passwords, products and reference lists, transactions with their items,
 * dashboard figures, sync and reconciliation queries, the untransmitted ATK export, reports,
 * fiscal device bindings and an update readiness snapshot. Every member returns a Task. Lookups
 * that can miss return nullable results, and many writes report success as a bool.
 */
using CalneRel.Core.Export;
using CalneRel.Models.Database;
using CalneRel.Models.Reports;

namespace CalneRel.Services.Interfaces;

public interface IDatabaseService
{
    // Lifecycle
    Task InitializeDatabaseAsync();
    Task<bool> IsDatabaseInitializedAsync();
    Task InitializeDatabaseForUser(string username, string password);

    // Settings
    Task<string?> GetSettingAsync(string key, string? defaultValue = null);
    Task<bool> SetSettingAsync(string key, string value, string? description = null);
    Task<Dictionary<string, string>> GetAllSettingsAsync();
    /// <summary>
    /// Records one update stage per call; platform is the only text that must be given, and the
    /// rest may be null when a stage has no such value.
    /// </summary>
    Task RecordUpdateTelemetryAsync(string stage, string? outcome, string? code, string? installedVersion,
        string? targetVersion, string? applicationId, string platform, string? channel);

    // Change log
    Task LogActionAsync(string tableName, string actionType, string recordId, object? details, object? metadata, int createdBy = 0);

    // Company
    Task<Company?> GetCompanyAsync();
    Task<Company> CreateCompanyAsync(Company company);
    Task<bool> UpdateCompanyAsync(Company company);

    // Users
    Task<List<User>> GetAllUsersAsync();
    Task<User?> GetUserByIdAsync(int id);
    Task<User?> GetUserByUsernameAsync(string username);
    Task<int> GetTotalUserCountAsync();
    Task<bool> CreateUserAsync(User user, string password);
    Task<bool> UpdateUserAsync(User user);
    Task<bool> UpdatePasswordAsync(int userId, string newPassword);
    Task<bool> ValidatePasswordAsync(string username, string password);
    Task<bool> AdminResetPasswordAsync(int userId, string newPassword);
    Task<bool> ResetUserPasswordAsync(int userId);
    Task<bool> DeactivateUserAsync(int userId);
    Task<bool> DeleteUserAsync(int userId);

    // Products
    Task<List<Product>> GetProductsPageAsync(string? search, bool? isActive, string? category, string? afterName, int? afterId, int take);
    Task<Product?> GetProductByCodeAsync(string code);
    Task<Product?> GetProductByNameAsync(string name);
    Task<List<Product>> SearchProductsDropdownAsync(string search, int limit);
    Task<List<string>> GetProductCategoriesAsync();
    Task<Product> CreateProductAsync(Product product);
    /// <summary>
    /// previous is optional and logAction defaults to true, so a caller that must not write a log
    /// entry has to pass false.
    /// </summary>
    Task<bool> UpdateProductAsync(Product product, Product? previous = null, bool logAction = true);
    Task<bool> DeleteProductAsync(int productId);
    Task<ProductAutoCreateStats> GetProductAutoCreateStatsAsync();

    // Reference data
    Task<List<MeasuringUnit>> GetMeasuringUnitsAsync();
    Task<List<GoodsServiceCategory>> GetGoodsServiceCategoriesAsync();

    // Transactions
    Task<Transaction?> CreateTransactionAsync(Transaction transaction);
    Task<TransactionItem?> CreateTransactionItemAsync(TransactionItem item);
    /// <summary>
    /// Takes the transaction header and its item list together in one call, instead of
    /// CreateTransactionAsync followed by CreateTransactionItemAsync for each item.
    /// </summary>
    Task<Transaction?> CreateTransactionWithItemsAsync(Transaction transaction, List<TransactionItem> items);
    Task<bool> UpdateTransactionAsync(Transaction transaction);
    Task<bool> UpdateTransactionLifecycleAsync(Transaction transaction);
    Task<bool> UpdateTransactionItemAsync(TransactionItem item);
    Task<Transaction?> GetTransactionByIdAsync(int id);
    Task<Transaction?> GetTransactionByIntegrationInboxIdAsync(int inboxId);
    Task<List<TransactionItem>> GetTransactionItemsAsync(int transactionId);
    Task<List<TransactionItem>> GetTransactionItemsByTransactionIdsAsync(IReadOnlyCollection<int> transactionIds);
    Task<List<Transaction>> GetTransactionsByDateRangeAsync(DateTime start, DateTime end);
    Task<List<Transaction>> GetTransactionsByNumbersAsync(IReadOnlyCollection<string> transactionNumbers);
    Task<List<Transaction>> GetTodaysTransactionsAsync();
    /// <summary>
    /// Dates are filtered over the half-open range from start up to endExclusive. The next page is
    /// requested with the cursor pair cursorTicks and cursorId, and pageSize defaults to 50.
    /// </summary>
    Task<List<Transaction>> GetTransactionsPageAsync(DateTime start, DateTime endExclusive, IReadOnlyList<string>? statuses,
        string? paymentMethod, string? search, long? cursorTicks = null, int? cursorId = null, int pageSize = 50);
    /// <summary>
    /// Accepts the same filters as GetTransactionsPageAsync but no cursor or page size, so the same
    /// arguments describe both a page and its total.
    /// </summary>
    Task<int> GetTransactionsCountAsync(DateTime start, DateTime endExclusive, IReadOnlyList<string>? statuses = null,
        string? paymentMethod = null, string? search = null);
    Task<List<string>> GetDistinctStatusesAsync(DateTime start, DateTime endExclusive);
    Task<List<string>> GetDistinctPaymentMethodsAsync(DateTime start, DateTime endExclusive);

    // Dashboard
    Task<Dictionary<string, object>> GetDashboardMetricsAsync();
    Task<decimal> GetTodaysRevenueAsync();
    Task<int> GetTodaysTransactionCountAsync();

    // Sync / reconciliation
    Task<List<Transaction>> GetUnsyncedNotSentAsync(int limit);
    Task<int> GetReconciliationPendingCountAsync(DateTime start, DateTime end);
    Task<List<Transaction>> GetReconciliationPendingListAsync(DateTime start, DateTime end, int limit);
    Task<(int Count, DateTime? LastSync, DateTime? LastAttempt)> GetSyncStatsAggregateAsync(DateTime start, DateTime end);

    // Untransmitted ATK export
    Task<int> CountUntransmittedForExportAsync(UntransmittedBucket bucket, DateTime start, DateTime endExclusive);
    /// <summary>
    /// Pages by afterId with pageSize over the same bucket and range that
    /// CountUntransmittedForExportAsync counts.
    /// </summary>
    Task<List<Transaction>> GetUntransmittedExportPageAsync(UntransmittedBucket bucket, DateTime start, DateTime endExclusive, int afterId, int pageSize);

    // Reports
    Task<ReportSummaryRow> GetSalesSummaryAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn);
    Task<ReportSummaryRow> GetReturnsSummaryAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn);
    Task<ReportSummaryRow> GetPendingSalesSummaryAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn);
    Task<List<ReportDayRow>> GetSalesByDayAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn);
    Task<List<ReportHourRow>> GetSalesByHourAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn);
    Task<List<ReportProductRow>> GetTopProductsAsync(DateTime start, DateTime endExclusive, int limit, ReportReadConnection conn);
    Task<List<ReportPaymentRow>> GetPaymentBreakdownAsync(DateTime start, DateTime endExclusive, ReportReadConnection conn);

    // Fiscal device binding
    Task<FiscalDeviceBinding?> GetFiscalDeviceBindingAsync(string certThumbprint);
    Task UpsertFiscalDeviceBindingAsync(FiscalDeviceBinding binding);

    // Updates
    Task<UpdateFiscalReadinessSnapshot> GetUpdateFiscalReadinessSnapshotAsync();
}
