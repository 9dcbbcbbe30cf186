using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// The durable pre-send barrier required by the fiscal policy:
///
///   1. reload the stored sale;
///   2. canonicalize the amounts and lines;
///   3. persist a frozen snapshot;
///   4. confirm the snapshot survived by reading it back;
///   5. record the pre-send state, and only then transmit.
///
/// Up to stage 5 every failure is treated as <b>NOT SENT</b>. It is recorded and
/// the call returns without ever reaching the ATK printer. <b>Fail closed</b>: if
/// the snapshot cannot be proven durable, nothing is transmitted.
/// </summary>
public sealed class FiscalPreSendGate
{
    /// <summary>Lifecycle a coupon is forced into when the pre-send barrier cannot be proven.</summary>
    public const string AbortedStatus = "Fiscal Failed";

    /// <summary>
    /// Returns null when the sale has no stored row; FreezeAsync and the marker step both read it
    /// as "not durable" and abort.
    /// </summary>
    private readonly Func<int, Task<Transaction?>> _loadDurable;
    /// <summary>
    /// Returns true only when the snapshot row and its lines were committed; false or a throw
    /// leaves the caller's frozen marker rolled back.
    /// </summary>
    private readonly Func<Transaction, IReadOnlyList<TransactionItem>, Task<bool>> _freezeSnapshot;
    private readonly Func<Transaction, Task<bool>> _persistLifecycle;
    /// <summary>
    /// Called with the sale id, the aborted status and the abort note; used only when the lifecycle
    /// write fails.
    /// </summary>
    private readonly Func<int, string, string, Task<bool>> _forceStatus;
    /// <summary>
    /// Optional. When null, no lines are canonicalized, frozen, verified or reloaded, and only the
    /// header amounts are checked.
    /// </summary>
    private readonly Func<int, Task<List<TransactionItem>>>? _loadItems;
    private readonly Func<DateTime> _utcNow;

    public FiscalPreSendGate(
        Func<int, Task<Transaction?>> loadDurable,
        Func<Transaction, IReadOnlyList<TransactionItem>, Task<bool>> freezeSnapshot,
        Func<Transaction, Task<bool>> persistLifecycle,
        Func<int, string, string, Task<bool>> forceStatus,
        Func<int, Task<List<TransactionItem>>>? loadItems = null,
        Func<DateTime>? utcNow = null)
    {
        _loadDurable = loadDurable ?? throw new ArgumentNullException(nameof(loadDurable));
        _freezeSnapshot = freezeSnapshot ?? throw new ArgumentNullException(nameof(freezeSnapshot));
        _persistLifecycle = persistLifecycle ?? throw new ArgumentNullException(nameof(persistLifecycle));
        _forceStatus = forceStatus ?? throw new ArgumentNullException(nameof(forceStatus));
        _loadItems = loadItems;
        // Injected clock so the frozen and pre-send timestamps can be pinned in tests.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    private static FreezeFailure Fail(string code, string detail) => new(code, detail);

    /// <summary>The outcome of the freeze attempt, for the operator-visible log.</summary>
    public sealed record FreezeFailure(string Code, string Detail);

    /// <summary>The pre-send attempt was aborted because the durable snapshot could not be proven.</summary>
    public sealed record Abort(string Code, string Detail, bool TerminalStatePersisted);

    /// <summary>
    /// Completes the pre-send barrier and only then calls <paramref name="transmit"/>.
    /// If the barrier cannot be proven, the delegate is <b>never</b> invoked.
    /// </summary>
    public async Task<(TResult? Result, Abort? Aborted)> TransmitAsync<TResult>(
        Transaction transaction,
        Func<Transaction, Task<string?>> prepare,
        Func<Transaction, Task<TResult>> transmit,
        bool recordPreSendMarker = true)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(prepare);
        ArgumentNullException.ThrowIfNull(transmit);

        // The freeze runs before prepare, so prepare only ever sees a transaction whose amounts
        // and lines match the verified stored record.
        var failure = await FreezeAsync(transaction);
        if (failure is not null)
        {
            var nothing = default(TResult);
            return (nothing, await AbortAsync(transaction, failure));
        }

        // The coupon is "not sent" until the pre-send barrier and the marker below are
        // durable.
        string? preparationFailure = null;
        try
        {
            // A non-null string from prepare is a refusal; its text becomes the persisted abort
            // detail.
            preparationFailure = await prepare(transaction);
        }
        catch (Exception ex)
        {
            preparationFailure = $"The coupon could not be prepared for transmission. {ex.Message}";
        }

        if (preparationFailure is not null)
        {
            var nothing = default(TResult);
            return (nothing, await AbortAsync(transaction,
                Fail(AbortCodes.CouponNotPrepared, preparationFailure)));
        }

        // The barrier requires a durable `Pending_*`/transport-Unknown state before
        // transmission, not merely a frozen snapshot. Persist that state now, then
        // reload it before any printer call.
        try
        {
            // Reloaded again rather than trusting the freeze result, so the marker decision uses
            // the row as it stands now.
            var durable = await _loadDurable(transaction.Id)
                ?? throw new InvalidOperationException("the coupon is no longer stored");
            // With the marker turned off, the in-memory state is copied from the stored row so
            // transmit starts from what is on disk, not from a stale local value.
            if (!recordPreSendMarker)
            {
                // SE caller supplied an explicit lifecycle state. Align this local copy to the
                // already reloaded durable record and let the transport define its pre-call state.
                transaction.SubmissionState = durable.SubmissionState;
                transaction.LastSubmissionUtc = durable.LastSubmissionUtc;
            }
            else if (IsPreSendMarkerRecorded(durable))
            {
                // This coupon already crossed the barrier; preserve its lifecycle state.
                transaction.SubmissionState = durable.SubmissionState;
                transaction.LastSubmissionUtc = durable.LastSubmissionUtc;
            }
            else
            {
                // Written before transmit; if the app dies during the printer call, the stored
                // "SentUnconfirmed" plus timestamp stops a blind resend.
                transaction.SubmissionState = "SentUnconfirmed";
                transaction.LastSubmissionUtc = _utcNow();
                if (!await _persistLifecycle(transaction))
                    throw new InvalidOperationException("no row was written");
            }
        }
        catch (Exception ex)
        {
            var nothing = default(TResult);
            return (nothing, await AbortAsync(transaction,
                Fail(AbortCodes.StateNotRecorded,
                    $"Could not record the pre-send state ({ex.Message}); not transmitting, to avoid a duplicate registration.")));
        }

        // Exceptions from transmit are not caught here; the sale stays at the pre-send marker
        // rather than being marked not sent.
        var result = await transmit(transaction);
        return (result, null);
    }

    /// <summary>
    /// True only when the durable lifecycle says a previous transport attempt may
    /// already have crossed into the printer/Autofiscalize path and therefore must
    /// never be replayed or adopted as "sent" without explicit verification.
    /// </summary>
    public static bool IsPreSendMarkerRecorded(Transaction? stored) =>
        stored?.SubmissionState == "SentUnconfirmed" &&
        stored.LastSubmissionUtc.HasValue;

    /// <summary>
    /// Reload then freeze unless already frozen, then verify. Returns null only when
    /// safe to transmit, carrying the stored amounts and items. Never throws.
    /// </summary>
    public async Task<FreezeFailure?> FreezeAsync(Transaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        try
        {
            var durable = await _loadDurable(transaction.Id);
            if (durable == null)
            {
                return Fail(AbortCodes.NoDurableRecord,
                    "The sale is not stored locally; refusing to transmit a coupon with no durable record.");
            }

            // An already frozen sale skips comparison and re-freezing; its stored content is
            // adopted as is below.
            if (!FiscalSnapshotGuard.IsFrozen(durable))
            {
                // Once the pre-send marker exists, the stored sale is the sole source
                // of truth. Later callers may normalize or omit decorative fields while
                // handing us a projection; do not compare or re-freeze that projection.
                var mutation = FiscalSnapshotGuard.DescribeContentDifference(durable, transaction);
                if (mutation is not null)
                {
                    return Fail(AbortCodes.ContentChanged,
                        $"The sale held in memory no longer matches the stored record (field '{mutation}'); refusing to freeze a snapshot that was changed after the sale was saved.");
                }

                // First canonicalize the amounts so the content hash and payload both
                // reflect what will be transmitted. Then reject amounts the tax server
                // could not read back exactly (more than two decimals, or NaN/Infinity)
                // before any durable state is written or any marker advances.
                FiscalSnapshotGuard.Canonicalize(durable);
                // Checked right after canonicalizing and before any write, so rejected amounts
                // never advance the frozen marker.
                if (!FiscalSnapshotGuard.IsStorageStable(durable))
                {
                    return Fail(AbortCodes.UnstableAmounts,
                        "Canonical coupon amounts are not storage-stable; refusing to transmit amounts that would not read back identically.");
                }

                // A null result from the loader is treated as no lines, not as a failure.
                var lines = _loadItems is null
                    ? new List<TransactionItem>()
                    : await _loadItems(transaction.Id) ?? new List<TransactionItem>();
                foreach (TransactionItem item in lines)
                {
                    FiscalSnapshotGuard.CanonicalizeItem(item);
                    if (!FiscalSnapshotGuard.IsItemStorageStable(item))
                    {
                        return Fail(AbortCodes.UnstableAmounts,
                            $"Line '{item.ProductName}' has amounts that are not storage-stable; refusing to transmit a coupon whose lines would not read back identically.");
                    }
                }

                // Freeze the CANONICAL values, not whatever (possibly 3-decimal) values
                // the caller's transaction still carries — otherwise readback verification
                // would compare the database against un-canonicalized amounts and fail.
                FiscalSnapshotGuard.AdoptCanonicalMoney(durable, transaction);

                // Keep the caller's transaction untouched until the snapshot commit
                // below proves durable. Otherwise a failed freeze could leave an
                // in-memory marker that suppresses the next normalization attempt.
                var expected = (
                    transaction.TotalAmount,
                    transaction.TaxAmount,
                    transaction.SubTotal,
                    transaction.DiscountAmount);
                // Saved so a failed or throwing commit can put back the exact earlier marker,
                // including null.
                var previousMarker = transaction.FiscalFrozenUtc;
                transaction.FiscalFrozenUtc = _utcNow();

                var committed = false;
                try
                {
                    committed = await _freezeSnapshot(transaction, lines);
                }
                finally
                {
                    // Runs on both a false return and an exception, so the caller never holds a
                    // frozen marker the database does not.
                    if (!committed)
                        transaction.FiscalFrozenUtc = previousMarker;
                }

                if (!committed)
                {
                    return Fail(AbortCodes.SnapshotNotStored,
                        "Could not freeze the pre-send fiscal snapshot (nothing was committed).");
                }

                var readBack = await _loadDurable(transaction.Id);
                // Success from the freeze delegate is not enough; the row must also read back as
                // frozen.
                if (readBack == null || !FiscalSnapshotGuard.IsFrozen(readBack))
                {
                    return Fail(AbortCodes.SnapshotNotStored,
                        "The pre-send fiscal snapshot did not freeze durably.");
                }

                // Verify the round trip before anything reaches the printer: the row
                // must read back as the canonical values that will be transmitted. Any
                // drift is treated as "did not freeze" and the coupon is not sent.
                if (readBack.TotalAmount != expected.Item1 ||
                    readBack.TaxAmount != expected.Item2 ||
                    readBack.SubTotal != expected.Item3 ||
                    readBack.DiscountAmount != expected.Item4)
                {
                    return Fail(AbortCodes.SnapshotMismatch,
                        "The frozen fiscal snapshot does not read back as written; refusing to transmit amounts that differ from the stored record.");
                }

                var verified = await VerifyFrozenLinesAsync(transaction.Id, lines);
                if (verified != null)
                    return verified;

                // From here on, the amounts adopted are the ones just read back, not the ones in
                // memory.
                durable = readBack;
            }

            // Adopt the stored sale ONLY after the snapshot barrier proves the
            // immutable amounts. A mutation mismatch above leaves the
            // caller's in-memory sale untouched and cannot be transmitted.
            FiscalSnapshotGuard.RestoreFrozenContent(durable, transaction);

            // Lines are a separate table. Prefer the DURABLE lines over whatever the
            // ViewModel happens to hold, so a stale in-memory list can't drive the
            // printed body either.
            if (_loadItems is not null)
            {
                var lines = await _loadItems(transaction.Id);
                // An empty or null reload keeps the caller's lines instead of blanking the printed
                // body.
                if (lines is { Count: > 0 })
                    transaction.Items = lines;
            }
            return null;
        }
        catch (Exception ex)
        {
            // Every exception on this path becomes a failure result, so FreezeAsync does not throw
            // past its argument check.
            return Fail(AbortCodes.SnapshotNotStored,
                $"Could not freeze the pre-send fiscal snapshot. {ex.Message}");
        }
    }

    /// <summary>
    /// Re-reads the committed lines and proves every one of them carries exactly
    /// the amounts that exist in memory. Returns a terminal failure when not,
    /// or null when the snapshot reads back identically.
    /// </summary>
    private async Task<FreezeFailure?> VerifyFrozenLinesAsync(int transactionId, List<TransactionItem> committed)
    {
        // Without a loader, or with no committed lines, there is nothing to compare, and the lines
        // count as verified.
        if (_loadItems is null || committed.Count == 0)
            return null;

        List<TransactionItem>? storedLines = await _loadItems(transactionId);
        // A count difference fails before matching by id, so extra stored rows cannot hide behind
        // a one-sided lookup.
        if (storedLines is null || storedLines.Count != committed.Count)
            return Fail(AbortCodes.SnapshotMismatch,
                "The frozen sale lines could not be read back.");

        var stored = new Dictionary<int, TransactionItem>();
        // Keyed by row id; if ids repeat, the last row wins.
        foreach (TransactionItem row in storedLines)
            stored[row.Id] = row;
        foreach (TransactionItem item in committed)
        {
            if (!stored.TryGetValue(item.Id, out TransactionItem? row) ||
                !FiscalSnapshotGuard.ItemMoneyMatchesExactly(item, row))
            {
                return Fail(AbortCodes.SnapshotMismatch,
                    $"Line '{item.ProductName}' does not read back as written; refusing to transmit item amounts that differ from the stored record.");
            }
        }
        return null;
    }

    /// <summary>
    /// Records a fail-closed terminal state for a sale that was never transmitted,
    /// so the operator is never left staring at a generic "Pending" with no cause.
    /// The persisted row is the source of truth for why the coupon is no good.
    /// </summary>
    public async Task<Abort> AbortAsync(Transaction transaction, FreezeFailure failure)
    {
        var reason = failure.Detail;

        // Cleared offline flag keeps the aborted sale from being picked up as queued for a later
        // send.
        transaction.SubmissionState = "NotSent";
        transaction.IsOffline = false;
        transaction.Status = AbortedStatus;
        var note = $"Fiscal pre-send abort (NOT transmitted to ATK): {reason}";
        if (string.IsNullOrEmpty(transaction.Notes))
            transaction.Notes = note;
        else if (!transaction.Notes.Contains(note))
            transaction.Notes = transaction.Notes + "\n" + note;

        var persisted = false;
        try { persisted = await _persistLifecycle(transaction); }
        catch (Exception) { /* fall through to the raw forced update */ }

        // The lifecycle row write is the primary path. If it could not be verified
        // (disk full, transient lock, connection error), retry with a raw update so
        // the sale is still marked terminal rather than silently left "Pending".
        if (!persisted)
        {
            // The fallback writes only the status and the note; SubmissionState and the offline
            // flag stay set only in memory.
            try { persisted = await _forceStatus(transaction.Id, AbortedStatus, note); }
            catch (Exception) { /* the in-memory transaction still carries the state */ }
        }

        // TerminalStatePersisted is false when neither write succeeded, so callers can tell a
        // recorded abort from one held only in memory.
        return new Abort(failure.Code, reason, persisted);
    }

    /// <summary>Stable, searchable abort reason codes persisted with the sale.</summary>
    public static class AbortCodes
    {
        public const string NoDurableRecord = "PRESEND_NO_RECORD";
        public const string ContentChanged = "PRESEND_CONTENT_CHANGED";
        public const string UnstableAmounts = "PRESEND_UNSTABLE_AMOUNTS";
        public const string SnapshotNotStored = "PRESEND_SNAPSHOT_NOT_STORED";
        public const string SnapshotMismatch = "PRESEND_SNAPSHOT_MISMATCH";
        public const string CouponNotPrepared = "PRESEND_COUPON_NOT_PREPARED";
        /// <summary>
        /// Not used inside this class.
        /// </summary>
        public const string PayloadMismatch = "PRESEND_PAYLOAD_MISMATCH";
        public const string StateNotRecorded = "PRESEND_STATE_NOT_RECORDED";
    }
}
