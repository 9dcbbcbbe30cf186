namespace CalneRel.Services.Interfaces;

/// <summary>
/// Interface for synchronization service
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Event raised when sync state changes
    /// </summary>
    event EventHandler? SyncStateChanged;

    /// <summary>
    /// Sync all unsynchronized transactions
    /// </summary>
    /// <returns>Sync result with success/failure details</returns>
    Task<SyncResult> SyncAllTransactionsAsync();

    /// <summary>
    /// Sync a specific transaction
    /// </summary>
    /// <param name="transactionId">Transaction ID to sync</param>
    /// <returns>True if successful</returns>
    Task<bool> SyncTransactionAsync(int transactionId);

    /// <summary>
    /// Get unsynchronized transactions
    /// </summary>
    /// <returns>Unsynced transactions</returns>
    Task<List<CalneRel.Models.Database.Transaction>> GetUnsyncedTransactionsAsync();

    /// <summary>
    /// Check if sync is in progress
    /// </summary>
    bool IsSyncInProgress { get; }

    /// <summary>
    /// Retry failed synchronizations
    /// </summary>
    /// <returns>Sync result for retry attempts</returns>
    Task<SyncResult> RetryFailedSyncsAsync();

    /// <summary>
    /// Get transactions that still need Tax Authority reconciliation.
    /// </summary>
    Task<List<CalneRel.Models.Database.Transaction>> GetReconciliationPendingAsync(int maxItems = 50);

    /// <summary>
    /// Count transactions that still need Tax Authority reconciliation.
    /// </summary>
    Task<int> GetReconciliationPendingCountAsync();

    /// <summary>
    /// Starts the app-lifetime sync loop. The loop wakes on the given
    /// interval or immediately via <see cref="WakeAutoSync"/>.
    /// </summary>
    void StartAutoSyncLoop(TimeSpan baseInterval);

    /// <summary>Wake the auto-sync loop immediately.</summary>
    void WakeAutoSync();

    /// <summary>
    /// Get last synchronization status
    /// </summary>
    /// <returns>Last sync status information</returns>
    Task<SyncStatus> GetLastSyncStatusAsync();

    /// <summary>
    /// Mark a transaction as successfully synced (for manual sync operations)
    /// </summary>
    /// <param name="transactionId">Transaction ID to mark as synced</param>
    /// <param name="fiscalNumber">Fiscal number received</param>
    /// <returns>True if successfully marked</returns>
    Task<bool> MarkTransactionAsSyncedAsync(int transactionId, string fiscalNumber);

    /// <summary>
    /// Get sync statistics
    /// </summary>
    /// <returns>Sync statistics information</returns>
    Task<SyncStatistics> GetSyncStatisticsAsync();
}
