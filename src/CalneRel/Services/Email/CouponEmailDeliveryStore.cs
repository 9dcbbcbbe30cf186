using CalneRel.Models.Database;
using SQLite;

namespace CalneRel.Services.Email;

/// <summary>
/// The coupon e-mail queue (table CouponEmailDeliveries): one row per requested mail, from
/// queued through sending to sent, failed or abandoned.
/// </summary>
public sealed class CouponEmailDeliveryStore
{
    public const string StateQueued = "Queued";
    public const string StateSending = "Sending";
    public const string StateSent = "Sent";
    public const string StateFailed = "Failed";
    public const string StateAbandoned = "Abandoned";

    /// <summary>A mail still unsent this long after it was queued is no longer sent.</summary>
    public static readonly TimeSpan AbandonAfter = TimeSpan.FromHours(24);

    private readonly Func<SQLiteAsyncConnection> _connection;
    private readonly Func<DateTime> _nowUtc;

    public CouponEmailDeliveryStore(Func<SQLiteAsyncConnection> connection, Func<DateTime> nowUtc)
    {
        _connection = connection;
        _nowUtc = nowUtc;
    }

    public async Task<CouponEmailDelivery> EnqueueAsync(
        int transactionId, string transactionNumber, string recipient, int operatorUserId)
    {
        var row = new CouponEmailDelivery
        {
            TransactionId = transactionId,
            TransactionNumber = transactionNumber ?? "",
            Recipient = recipient,
            QueuedUtc = _nowUtc(),
            OperatorUserId = operatorUserId,
            State = StateQueued,
        };
        await _connection().InsertAsync(row);
        return row;
    }

    public Task<List<CouponEmailDelivery>> ForTransactionAsync(int transactionId) =>
        _connection().QueryAsync<CouponEmailDelivery>(
            "SELECT * FROM CouponEmailDeliveries WHERE TransactionId = ? ORDER BY QueuedUtc DESC, Id DESC",
            transactionId);

    /// <summary>Queued rows, oldest first, each moved to Sending with one more attempt counted.</summary>
    public async Task<List<CouponEmailDelivery>> ClaimDueAsync()
    {
        var now = _nowUtc();
        var rows = await _connection().QueryAsync<CouponEmailDelivery>(
            "SELECT * FROM CouponEmailDeliveries WHERE State = ? ORDER BY QueuedUtc, Id", StateQueued);
        var claimed = new List<CouponEmailDelivery>();
        foreach (var row in rows)
        {
            var changed = await _connection().ExecuteAsync(
                "UPDATE CouponEmailDeliveries SET State = ?, AttemptCount = AttemptCount + 1, LastAttemptUtc = ? WHERE Id = ? AND State = ?",
                StateSending, now, row.Id, StateQueued);
            if (changed != 1) continue;
            row.State = StateSending;
            row.AttemptCount++;
            row.LastAttemptUtc = now;
            claimed.Add(row);
        }
        return claimed;
    }

    public Task MarkSentAsync(int id) =>
        _connection().ExecuteAsync(
            "UPDATE CouponEmailDeliveries SET State = ?, CompletedUtc = ?, LastError = '' WHERE Id = ?",
            StateSent, _nowUtc(), id);

    /// <summary>A failed attempt: back to the queue for the next drain, or Failed for good.</summary>
    public Task MarkFailedAsync(int id, string error, bool final) =>
        _connection().ExecuteAsync(
            "UPDATE CouponEmailDeliveries SET State = ?, CompletedUtc = ?, LastError = ? WHERE Id = ?",
            final ? StateFailed : StateQueued, final ? _nowUtc() : null, error ?? "", id);

    /// <summary>
    /// Rows a dead process left in Sending go back to the queue; rows unsent for
    /// <see cref="AbandonAfter"/> are abandoned. Returns the number of rows changed.
    /// </summary>
    public async Task<int> SweepAbandonedAsync()
    {
        var now = _nowUtc();
        var requeued = await _connection().ExecuteAsync(
            "UPDATE CouponEmailDeliveries SET State = ? WHERE State = ?", StateQueued, StateSending);
        var abandoned = await _connection().ExecuteAsync(
            "UPDATE CouponEmailDeliveries SET State = ?, CompletedUtc = ? WHERE State = ? AND QueuedUtc < ?",
            StateAbandoned, now, StateQueued, now - AbandonAfter);
        return requeued + abandoned;
    }
}
