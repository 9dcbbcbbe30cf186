/*
 * Plain data types for reporting sync state and results, plus an exception for product concurrency
 * conflicts.
 */
namespace CalneRel.Services.Interfaces;

// Sync Status Model
public class SyncStatus
{
    public DateTime? LastSyncTime { get; set; }
    public bool IsLastSyncSuccessful { get; set; }
    public int PendingTransactions { get; set; }
    public int FailedTransactions { get; set; }
    public string LastSyncMessage { get; set; }
    public bool IsSyncInProgress { get; set; }
}

public class SyncResult
{
    public bool IsSuccess { get; set; }
    public int TotalTransactions { get; set; }
    public int SyncedCount { get; set; }
    public int FailedCount { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
    public DateTime SyncStartTime { get; set; }
    public DateTime SyncEndTime { get; set; }
    /// <summary>
    /// Duration is worked out on every read from the two times. It has no meaning until both times
    /// are set.
    /// </summary>
    public TimeSpan Duration => SyncEndTime - SyncStartTime;
    public string Message { get; set; }
    public bool NoConnectivity { get; set; }
}

public class SyncStatistics
{
    public int TotalTransactions { get; set; }
    public int SyncedTransactions { get; set; }
    public int PendingTransactions { get; set; }
    public int FailedTransactions { get; set; }
    /// <summary>
    /// The rate is a percentage: 3 synced out of 4 total gives 75. A total of zero gives 0 rather
    /// than dividing by zero.
    /// </summary>
    public decimal SyncSuccessRate => TotalTransactions > 0 ?
        (decimal)SyncedTransactions / TotalTransactions * 100 : 0;
    public DateTime? LastSuccessfulSync { get; set; }
    public DateTime? LastSyncAttempt { get; set; }
}

// Exceptions
public class ProductConcurrencyException : Exception
{
    /// <summary>
    /// Carries only a message. No inner exception and no conflicting values are kept.
    /// </summary>
    public ProductConcurrencyException(string message) : base(message) { }
}
