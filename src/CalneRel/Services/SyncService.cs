/*
 * Pushes locally queued fiscal transactions to ATK and keeps the rest of the app informed about
 * sync state. SyncAllTransactionsAsync and RetryFailedSyncsAsync share one semaphore, so only one
 * pass submits rows at a time. Each pass walks its list in order, calls SyncTransactionAsync for
 * each row and waits between rows with a per-coupon backoff. StartAutoSyncLoop runs a background
 * loop that starts a full sync while the persisted queue is non-empty and the device reports
 * internet, and waits longer after failed cycles; WakeAutoSync cuts that wait short. A full sync
 * that finds queued rows stores its result as a setting, and every full sync that takes the lock
 * republishes the offline-queue and reconciliation notification conditions.
 */
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using CalneRel.Services.Support;
using System.Text.Json;

namespace CalneRel.Services;

public partial class SyncService : ISyncService
{
    private readonly IDatabaseService _databaseService;
    private readonly IFiscalService _fiscalService;
    private readonly IAlertService _alertService;
    private readonly IOfflineStateService _offlineState;
    /// <summary>
    /// Held for the whole of a full sync or a retry pass; both wait at most one second for it and
    /// give up with an "already in progress" result instead of queuing behind the running pass.
    /// </summary>
    private readonly SemaphoreSlim _syncSemaphore = new(1, 1);
    /// <summary>
    /// Set only while SyncAllTransactionsAsync holds the semaphore. The auto-sync loop reads it to
    /// skip a cycle, and GetLastSyncStatusAsync copies it into the status it returns.
    /// </summary>
    private bool _isSyncInProgress;
    /// <summary>
    /// Guards StartAutoSyncLoop so that repeated calls start only one background loop.
    /// </summary>
    private bool _autoSyncStarted;
    /// <summary>
    /// Starts at zero with a maximum count of one. The loop waits on it as an interruptible sleep,
    /// and WakeAutoSync releases it to end the current wait early.
    /// </summary>
    private readonly SemaphoreSlim _autoSyncWake = new(0, 1);
    /// <summary>
    /// Written by WakeAutoSync and consumed by the loop task on another thread, so volatile keeps
    /// the loop from reading a cached value.
    /// </summary>
    private volatile bool _resetAutoSyncBackoff;
    /// <summary>
    /// Optional. When it is null, PublishQueueConditionsAsync does nothing.
    /// </summary>
    private readonly INotificationCenter? _notifications;
    /// <summary>
    /// Optional. When it is null, every support step below is skipped through the null-conditional
    /// calls.
    /// </summary>
    private readonly ISupportEventLog? _supportEvents;
    
   
    public bool IsSyncInProgress => _isSyncInProgress;

    /// <summary>
    /// Raised from the finally blocks of SyncAllTransactionsAsync and RetryFailedSyncsAsync, so it
    /// fires after every pass that got the semaphore, whether the pass succeeded, failed or
    /// returned early.
    /// </summary>
    public event EventHandler? SyncStateChanged;

    private void RaiseSyncStateChanged() => SyncStateChanged?.Invoke(this, EventArgs.Empty);

    
    
    /// <summary>
    /// The notification and support-log dependencies default to null, so the service also works
    /// without either of them.
    /// </summary>
    public SyncService(
        IDatabaseService databaseService,
        IFiscalService fiscalService,
        IAlertService alertService,
        IOfflineStateService offlineState,
        INotificationCenter? notifications = null,
        ISupportEventLog? supportEvents = null)
    {
        _databaseService = databaseService;
        _fiscalService = fiscalService;
        _alertService = alertService;
        _offlineState = offlineState;
        _notifications = notifications;
        _supportEvents = supportEvents;
    }

    /// <summary>
    /// Keeps the queue conditions true to reality after every sync, in
    /// either direction. Offline queue: open+update while anything is queued,
    /// close once the queue is empty and raise a recovery notice when
    /// something was synced. Reconciliation: open+update while coupons await
    /// reconciliation, close when none are left. All failures are swallowed
    /// internally - a conditions write must never mask a sync result.
    /// </summary>
    private async Task PublishQueueConditionsAsync(int syncedCount)
    {
        if (_notifications == null)
        {
            return;
        }

        try
        {
            // The cap of 500 also caps the reported count. With 800 queued rows the condition
            // shows 500, and the oldest date is taken from those 500 rows only.
            List<Transaction> unsynced = await _databaseService.GetUnsyncedNotSentAsync(500);
            if (unsynced.Count > 0)
            {
                DateTime oldestUtc = unsynced.Min(t => t.TransactionDate).ToUniversalTime();
                await _notifications.OpenOrUpdateConditionAsync(
                    NotificationType.OfflineQueuePending, "",
                    new ConditionObservation(unsynced.Count, oldestUtc));
            }
            else
            {
                await _notifications.CloseConditionAsync(NotificationType.OfflineQueuePending, "");
                if (syncedCount > 0)
                {
                    // Fires only when the queue is now empty and this cycle sent at least one
                    // coupon. An empty queue after a cycle that sent nothing closes the condition
                    // silently.
                    await _notifications.RaiseAsync(
                        NotificationType.SyncRecovered,
                        CouponNotificationKeys.SyncRecovery(DateTime.UtcNow),
                        new { Transmitted = syncedCount });
                }
            }
        }
        catch (Exception)
        {
            /// conditions are best-effort; a failed write skips to the next cycle
        }

        // This is a separate try block, so a failed offline-queue write still lets the
        // reconciliation condition be refreshed.
        try
        {
            // GetReconciliationPendingCountAsync returns 0 on a database error, and that takes the
            // else branch and closes the condition.
            int pending = await GetReconciliationPendingCountAsync();
            if (pending > 0)
            {
                await _notifications.OpenOrUpdateConditionAsync(
                    NotificationType.CouponsAwaitingReconciliation, "",
                    new ConditionObservation(pending, null));
            }
            else
            {
                await _notifications.CloseConditionAsync(NotificationType.CouponsAwaitingReconciliation, "");
            }
        }
        catch (Exception)
        {
            /// best-effort, as above
        }
    }

    public void StartAutoSyncLoop(TimeSpan baseInterval)
    {
        if (_autoSyncStarted)
        {
            return;
        }

        _autoSyncStarted = true;
        // The loop is started without being awaited and runs for the life of the process. No
        // caller observes its exceptions, so every step inside catches its own errors.
        _ = Task.Run(async () =>
        {
            // Values below 15 s are raised to 15 s. With a 60 s interval, baseMs is 60000.
            int baseMs = (int)Math.Max(15000, baseInterval.TotalMilliseconds);
            int consecutiveFailures = 0;
            // The first cycle waits 10 s after the loop starts.
            await Task.Delay(TimeSpan.FromSeconds(10));
            while (true)
            {
                int delayMs = baseMs;
                try
                {
                    if (_resetAutoSyncBackoff)
                    {
                        _resetAutoSyncBackoff = false;
                        consecutiveFailures = 0;
                    }
                    // While the device is offline no sync is attempted and the failure count is
                    // reset, so the first online cycle waits only the base interval.
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        consecutiveFailures = 0;
                    }
                    else if (!_isSyncInProgress)
                    {
                        // GetUnsyncedTransactionsAsync returns an empty list on a database error,
                        // so an unreadable queue counts as an idle cycle and does not count as a
                        // failure.
                        if ((await GetUnsyncedTransactionsAsync()).Count > 0)
                        {
                            SyncResult cycle = await SyncAllTransactionsAsync();
                            // FailedCount is also 0 for results that returned early (semaphore
                            // busy, no internet, fiscal service not configured, empty queue), so
                            // those cycles reset the backoff as well.
                            if (cycle.SyncedCount > 0 || cycle.FailedCount == 0)
                            {
                                /// at least one coupon got through: ATK is alive, the
                                /// backoff restarts at its floor
                                consecutiveFailures = 0;
                            }
                            else
                            {
                                consecutiveFailures++;
                            }
                        }
                        else
                        {
                            consecutiveFailures = 0;
                        }
                    }
                }
                catch (Exception)
                {
                    consecutiveFailures++;
                }
                // With baseMs 60000: one failure waits 120000 ms plus up to 59999 ms of jitter,
                // three failures wait 480000 ms, and four failures would be 960000 ms, which is
                // capped to 600000 ms. The exponent stops at 8, so the product is at most 256
                // times baseMs.
                if (consecutiveFailures > 0)
                {
                    /// doubles per consecutive failed cycle, caps at 10 min, and
                    /// a random extra base-interval of jitter keeps a fleet of
                    /// terminals from retrying in lockstep after an outage
                    long multiplied = baseMs * (long)Math.Pow(2, Math.Min(consecutiveFailures, 8));
                    delayMs = (int)Math.Min(600000, multiplied);
                    delayMs += Random.Shared.Next(0, baseMs);
                }
                try
                {
                    // Returns after delayMs, or earlier when WakeAutoSync releases the semaphore.
                    // Either way the loop runs its next cycle.
                    await _autoSyncWake.WaitAsync(delayMs);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    /// keep the loop alive across transient errors
                }
            }
        });
    }

    /// <summary>
    /// Wake the background sync loop for an immediate cycle and clear its
    /// failure backoff. A full semaphore (wake already pending) is ignored.
    /// </summary>
    public void WakeAutoSync()
    {
        // The flag is set before the release, so the loop has already seen it when it wakes and
        // clears consecutiveFailures in that same cycle.
        _resetAutoSyncBackoff = true;
        try
        {
            // The semaphore's maximum is 1, so a release is only attempted while no wake is
            // pending. The catch covers two callers racing past this check.
            if (_autoSyncWake.CurrentCount == 0)
            {
                _autoSyncWake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            /// already a wake pending - nothing to do
        }
    }

    public async Task<SyncResult> SyncAllTransactionsAsync()
    {
        var result = new SyncResult
        {
            SyncStartTime = DateTime.Now,
            IsSuccess = false
        };

        // Prevent concurrent sync operations
        if (!await _syncSemaphore.WaitAsync(TimeSpan.FromSeconds(1)))
        {
            result.Errors.Add("Sync is already in progress");
            result.Message = "Another sync operation is already running";
            result.SyncEndTime = DateTime.Now;
            return result;
        }

        // Every return inside this try still runs the finally block, which releases the semaphore,
        // republishes the queue conditions and raises SyncStateChanged.
        try
        {
            _isSyncInProgress = true;

            // Check network connectivity
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                // These early exits do not call UpdateLastSyncStatusAsync, so the stored last-sync
                // result keeps the previous cycle's values.
                _offlineState.MarkOffline("Network unreachable at sync time");
                result.Errors.Add("No internet connection available");
                result.Message = "Cannot sync without internet connection";
                result.SyncEndTime = DateTime.Now;
                return result;
            }

            // Check fiscal service configuration
            bool isConfigured = await _fiscalService.IsConfiguredAsync();
            if (!isConfigured)
            {
                result.Errors.Add("Fiscal system not configured");
                result.Message = "Please complete fiscal onboarding first";
                result.SyncEndTime = DateTime.Now;
                return result;
            }
            
            
            /// the persisted queue is authoritative (survives restart)
            var unsyncedTransactions = await GetUnsyncedTransactionsAsync();
            // TotalTransactions is at most 500 because of the cap in GetUnsyncedNotSentAsync.
            result.TotalTransactions = unsyncedTransactions.Count;

            if (unsyncedTransactions.Count == 0)
            {
                result.IsSuccess = true;
                result.Message = "No transactions to sync";
                result.SyncEndTime = DateTime.Now;
                return result;
            }

            using (var cycle = _supportEvents?.Step("sync", "cycle"))
            {
                // Connectivity is checked again after the queue read. This result is stored and
                // flagged NoConnectivity, while the earlier check leaves no trace in the settings.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    result.IsSuccess = false;
                    result.NoConnectivity = true;
                    result.Message =
                        "No internet connection; nothing was sent to ATK. " +
                        $"{unsyncedTransactions.Count} coupon(s) stay queued.";
                    result.Errors.Add(result.Message);
                    result.SyncEndTime = DateTime.Now;
                    cycle?.Refused($"no_connectivity_{unsyncedTransactions.Count}");
                    await UpdateLastSyncStatusAsync(result);
                    return result;
                }

                int consecutiveFailures = 0;
                // Rows are sent one at a time in the order the queue query returned them. A
                // failure on one row never stops the loop.
                foreach (var transaction in unsyncedTransactions)
                {
                    using var one = _supportEvents?.Step("sync", "coupon", transaction.TransactionNumber);
                    try
                    {
                        bool success = await SyncTransactionAsync(transaction.Id);
                        if (success)
                        {
                            one?.Ok("confirmed");
                            result.SyncedCount++;
                            consecutiveFailures = 0;
                        }
                        else
                        {

                            result.FailedCount++;
                            consecutiveFailures++;
                            // Reads the SyncErrorMessage stored on the row after the attempt. If
                            // the row cannot be read or has no note, the generic message below is
                            // used.
                            string normalized = await ReadSyncFailureReasonAsync(transaction.Id);
                            one?.Fail("not_confirmed");
                            result.Errors.Add(string.IsNullOrWhiteSpace(normalized)
                                ? $"Failed to sync transaction {transaction.TransactionNumber}"
                                : $"{transaction.TransactionNumber}: {normalized}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The support step records only the exception type name, while the full
                        // exception message goes into result.Errors.
                        one?.Fail(ex.GetType().Name);
                        result.FailedCount++;
                        consecutiveFailures++;
                        string errorMessage = $"Error syncing transaction {transaction.TransactionNumber}: {ex.Message}";
                        result.Errors.Add(errorMessage);
                    }

                    /// a struggling ATK gets backed off exponentially per coupon, so one
                    /// slow coupon does not trigger an instant retry of the next one.
                    await Task.Delay(BackoffDelay(consecutiveFailures));
                }

                // One failed row out of 40 gives IsSuccess false and the message "Synced 39
                // transactions, 1 failed".
                result.IsSuccess = result.FailedCount == 0;
                cycle?.Ok(result.IsSuccess ? "all_sent" : $"partial_{result.FailedCount}");
                result.Message = result.IsSuccess
                    ? $"Successfully synced all {result.SyncedCount} transactions"
                    : $"Synced {result.SyncedCount} transactions, {result.FailedCount} failed";

                /// Store last sync result and timestamp
                await UpdateLastSyncStatusAsync(result);

                /// A sync cycle reaching out to ATK is a stronger liveness signal than
                /// the passive Connectivity event (which only sees the NIC).
                if (_offlineState.IsOffline && Connectivity.NetworkAccess == NetworkAccess.Internet)
                {
                    // Only an ATK round trip while marked offline flips the state back to online,
                    // and it passes the synced count, which may be 0.
                    await _offlineState.MarkOnlineAsync(result.SyncedCount);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors that escape the per-row handlers, such as a failing fiscal configuration
            // check, end up here. IsSuccess stays false and the last-sync setting is not written.
            result.Errors.Add($"Sync operation failed: {ex.Message}");
            result.Message = "Sync operation encountered an error";
        }
        finally
        {
            _isSyncInProgress = false;
            result.SyncEndTime = DateTime.Now;
            _syncSemaphore.Release();
            // Runs after the semaphore is released, so its database reads do not hold up the next
            // pass.
            await PublishQueueConditionsAsync(result.SyncedCount);
            RaiseSyncStateChanged();
        }

        return result;
    }

    /// <summary>
    /// The stored failure note for a transaction, trimmed for operator-facing
    /// copy. Best-effort: an empty string when the row or note is unreadable.
    /// </summary>
    private async Task<string> ReadSyncFailureReasonAsync(int transactionId)
    {
        try
        {
            Transaction? row = await _databaseService.GetTransactionByIdAsync(transactionId);
            return (row?.SyncErrorMessage ?? string.Empty).Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    public async Task<List<Transaction>> GetUnsyncedTransactionsAsync()
    {
        try
        {
            /// the retry authority: every row not confirmed and not sent, up to 500.
            return await _databaseService.GetUnsyncedNotSentAsync(500);
        }
        catch (Exception)
        {
            // An empty list makes SyncAllTransactionsAsync report "No transactions to sync" with
            // IsSuccess true.
            return new List<Transaction>();
        }
    }

    public async Task<SyncResult> RetryFailedSyncsAsync()
    {
        var result = new SyncResult
        {
            SyncStartTime = DateTime.Now,
            IsSuccess = false
        };

        // Shares the main sync's semaphore so a retry pass never submits the same rows as a
        // running full sync.
        if (!await _syncSemaphore.WaitAsync(TimeSpan.FromSeconds(1)))
        {
            result.Errors.Add("Sync is already in progress");
            result.Message = "Another sync operation is already running";
            result.SyncEndTime = DateTime.Now;
            return result;
        }

        try
        {
            // Selection rules are in GetFailedSyncTransactionsAsync: recent NotSent rows with
            // fewer than three retries, oldest attempt first.
            var failedTransactions = await GetFailedSyncTransactionsAsync();
            result.TotalTransactions = failedTransactions.Count;

            if (failedTransactions.Count == 0)
            {
                result.IsSuccess = true;
                result.Message = "No failed transactions to retry";
                result.SyncEndTime = DateTime.Now;
                return result;
            }

            int consecutiveFailures = 0;

            // Process failed transactions with backoff to avoid overwhelming the server
            foreach (var transaction in failedTransactions)
            {
                // Like the main sync, this pass holds the sync semaphore, but it does not check
                // connectivity first.
                var success = await SyncTransactionAsync(transaction.Id);

                if (success)
                {
                    result.SyncedCount++;
                    consecutiveFailures = 0;
                }
                else
                {
                    result.FailedCount++;
                    consecutiveFailures++;
                    result.Errors.Add($"Retry failed for transaction {transaction.TransactionNumber}");
                }

                /// Same backoff as the main sync so a failing ATK is given room to recover.
                await Task.Delay(BackoffDelay(consecutiveFailures));
            }

            result.IsSuccess = result.FailedCount == 0;
            result.Message = $"Retry completed: {result.SyncedCount} successful, {result.FailedCount} failed";
        }
        catch (Exception ex)
        {
            result.Errors.Add($"Retry operation failed: {ex.Message}");
            result.Message = "Retry operation encountered an error";
        }
        finally
        {
            result.SyncEndTime = DateTime.Now;
            _syncSemaphore.Release();
            RaiseSyncStateChanged();
        }

        return result;
    }

    public async Task<SyncStatus> GetLastSyncStatusAsync()
    {
        try
        {
            // Reads the SyncResult JSON that UpdateLastSyncStatusAsync wrote under the same key.
            var lastSyncJson = await _databaseService.GetSettingAsync("last_sync_data");

            var status = new SyncStatus
            {
                IsSyncInProgress = _isSyncInProgress,
            };

            if (!string.IsNullOrEmpty(lastSyncJson))
            {
                try
                {
                    var lastSyncResult = JsonSerializer.Deserialize<SyncResult>(lastSyncJson);
                    // A missing or default SyncEndTime deserializes to year 1, which the year 2000
                    // guard turns into null rather than a bogus timestamp.
                    status.LastSyncTime = lastSyncResult?.SyncEndTime is { Year: >= 2000 } ? lastSyncResult.SyncEndTime : null;
                    status.IsLastSyncSuccessful = lastSyncResult?.IsSuccess ?? false;
                    status.LastSyncMessage = lastSyncResult?.Message;
                }
                catch (Exception)
                {
                    // Ignore deserialization errors
                }
            }

            // Both counts are always reported as 0 here.
            status.PendingTransactions = 0;
            status.FailedTransactions = 0;

            return status;
        }
        catch (Exception)
        {
            // On a settings read failure, only the in-progress flag is filled in.
            return new SyncStatus
            {
                IsSyncInProgress = _isSyncInProgress,
            };
        }
    }

    public async Task<bool> MarkTransactionAsSyncedAsync(int transactionId, string fiscalNumber)
    {
        try
        {
            var transaction = await _databaseService.GetTransactionByIdAsync(transactionId);
            if (transaction == null)
                return false;

            transaction.IsSynced = true;
            transaction.SubmissionState = "Confirmed";
            // An empty fiscal number keeps any AtkTransactionId already on the row instead of
            // blanking it.
            if (!string.IsNullOrEmpty(fiscalNumber))
            {
                transaction.AtkTransactionId = fiscalNumber;
            }
            transaction.SyncDate = DateTime.Now;
            // Clearing the note keeps ReadSyncFailureReasonAsync from returning a stale reason for
            // a confirmed row.
            transaction.SyncErrorMessage = "";

            // The result is whatever UpdateTransactionAsync returns. A missing row or any
            // exception gives false.
            return await _databaseService.UpdateTransactionAsync(transaction);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[SyncService] Error in MarkTransactionAsSyncedAsync for transaction {transactionId}: {ex.Message}");
            return false;
        }
    }

    public async Task<SyncStatistics> GetSyncStatisticsAsync()
    {
        try
        {
            var broadRange = DateTime.Now.AddMonths(-3);
            // The window covers the last three months up to now.
            var (synced, lastSynced, lastAttempt) = await _databaseService.GetSyncStatsAggregateAsync(broadRange, DateTime.Now);
            return new SyncStatistics
            {
                TotalTransactions = synced,
                SyncedTransactions = synced,
                PendingTransactions = 0,
                FailedTransactions = 0,
                LastSuccessfulSync = lastSynced,
                LastSyncAttempt = lastAttempt
            };
        }
        catch (Exception)
        {
            return new SyncStatistics();
        }
    }

    /// <summary>
    /// Up to maxItems transactions awaiting reconciliation in the last 6 months;
    /// empty on DB error.
    /// </summary>
    public async Task<List<Transaction>> GetReconciliationPendingAsync(int maxItems = 50)
    {
        try
        {
            // A maxItems of 0 or less still asks for one row. The window covers the last six
            // months.
            return await _databaseService.GetReconciliationPendingListAsync(
                DateTime.Now.AddMonths(-6), DateTime.Now, Math.Max(1, maxItems));
        }
        catch (Exception)
        {
            return new List<Transaction>();
        }
    }

    /// <summary>
    /// Count of transactions awaiting reconciliation in the last 6 months.
    /// 0 on DB error.
    /// </summary>
    public async Task<int> GetReconciliationPendingCountAsync()
    {
        try
        {
            return await _databaseService.GetReconciliationPendingCountAsync(DateTime.Now.AddMonths(-6), DateTime.Now);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private async Task<List<Transaction>> GetFailedSyncTransactionsAsync()
    {
        var failedTransactions = await _databaseService.GetTransactionsByDateRangeAsync(
            DateTime.Now.AddMonths(-1),
            DateTime.Now);

        // A row qualifies only if it has been attempted at least once, was attempted within the
        // last month and has a SyncRetryCount below 3, with null treated as 0. A count of 2 is
        // retried, a count of 3 is skipped, and the oldest LastSyncAttempt comes first.
        return failedTransactions
            .Where(t => !t.IsSynced &&
                        t.SubmissionState == "NotSent" &&
                        (t.Status == "Printed" || t.Status == "Failed") &&
                        t.LastSyncAttempt.HasValue &&
                        (t.SyncRetryCount ?? 0) >= 0 &&
                        (t.SyncRetryCount ?? 0) < 3)
            .OrderBy(t => t.LastSyncAttempt)
            .ToList();
    }

    private async Task UpdateTransactionSyncError(Transaction transaction, string errorMessage)
    {
        // The fields are changed before logging, so the audit entry shows the incremented
        // SyncRetryCount. A null count becomes 1.
        transaction.LastSyncAttempt = DateTime.Now;
        transaction.SyncErrorMessage = errorMessage;
        transaction.SyncRetryCount = (transaction.SyncRetryCount ?? 0) + 1;

        // Log the sync error
        try
        {
            await _databaseService.LogActionAsync("Transactions", "SYNC_FAILED", transaction.Id.ToString(), null,
                new
                {
                    transaction.TransactionNumber,
                    Error = errorMessage,
                    transaction.SyncRetryCount,
                    NetworkStatus = Connectivity.NetworkAccess.ToString()
                });
        }
        catch (Exception)
        {
            // Ignore logging errors
        }

        // Only the logging call is guarded, so a failure in UpdateTransactionAsync reaches the
        // caller.
        await _databaseService.UpdateTransactionAsync(transaction);
    }

    private async Task UpdateLastSyncStatusAsync(SyncResult result)
    {
        try
        {
            // The whole SyncResult is stored, including its Errors list, and
            // GetLastSyncStatusAsync reads back only the end time, success flag and message.
            var json = JsonSerializer.Serialize(result);
            await _databaseService.SetSettingAsync("last_sync_data", json);
        }
        catch (Exception)
        {
            // Ignore storage errors
        }
    }

    private static TimeSpan BackoffDelay(int consecutiveFailures)
    {
        if (consecutiveFailures <= 0)
        {
            // Between successful rows the pause is a fixed 250 ms.
            return TimeSpan.FromMilliseconds(250);
        }

        // The delay doubles per consecutive failure: 1 gives 500 ms, 2 gives 1000 ms, 6 gives
        // 16000 ms, and from 7 on (32000 ms) it is capped at 30000 ms.
        return TimeSpan.FromMilliseconds(Math.Min(30000, 250 * Math.Pow(2, consecutiveFailures)));
    }
}
