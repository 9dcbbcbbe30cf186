/*
 * Tracks whether the app is offline as one nullable start time and a reason, both guarded by a
 * lock. MarkOffline records the first disconnect and raises OfflineStateChanged with true.
 * MarkOnlineAsync clears that state, writes one audit entry describing the outage, and then raises
 * the event with false. A repeated call in the same state returns early and raises nothing.
 */
using System;
using System.Threading.Tasks;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

public class OfflineStateService : IOfflineStateService
{
    private readonly IAuditService _audit;
    private readonly ITimeService _time;
    private readonly object _gate = new();
    private DateTime? _offlineSinceUtc;
    private string _offlineReason = "";

    public OfflineStateService(IAuditService audit, ITimeService time)
    {
        _audit = audit;
        _time = time;
    }

    public bool IsOffline => _offlineSinceUtc.HasValue;
    public DateTime? OfflineSinceUtc => _offlineSinceUtc;

    public event EventHandler<bool>? OfflineStateChanged;

    public void MarkOffline(string reason)
    {
        var changed = false;
        lock (_gate)
        {
            // Only the first call while offline sets the time, so later calls keep the original
            // start and reason.
            if (_offlineSinceUtc.HasValue) return;
            _offlineSinceUtc = _time.NowUtc;
            _offlineReason = reason ?? "";
            changed = true;
        }

        // The event is raised after leaving the lock, so handlers run without holding _gate.
        if (changed) OfflineStateChanged?.Invoke(this, true);
    }

    public async Task MarkOnlineAsync(int replayedCouponCount)
    {
        DateTime? sinceUtc;
        string reason;
        lock (_gate)
        {
            // The values are copied and cleared under the lock, so a MarkOffline that arrives
            // after this point starts a new outage. Example: offline at 10:00:00 and back at
            // 11:30:15 gives a duration of 01:30:15.
            if (!_offlineSinceUtc.HasValue) return;
            sinceUtc = _offlineSinceUtc;
            reason = _offlineReason;
            _offlineSinceUtc = null;
            _offlineReason = "";
        }

        var reconnectedUtc = _time.NowUtc;
        var duration = sinceUtc.HasValue
            ? reconnectedUtc - sinceUtc.Value
            : TimeSpan.Zero;

        // Any audit failure is swallowed, so the online event below still fires.
        try
        {
            var details = $"Disconnect: {sinceUtc:yyyy-MM-dd HH:mm:ss} UTC; " +
                          $"Reconnect: {reconnectedUtc:yyyy-MM-dd HH:mm:ss} UTC; " +
                          $"Duration: {duration:hh\\:mm\\:ss}; " +
                          $"Reason: {reason}; " +
                          $"Replayed coupons: {replayedCouponCount}";

            await _audit.LogSystemModificationAsync(
                "CONNECTIVITY_RESUME",
                details,
                "system",
                _time.NowLocal);
        }
        catch
        {
        }

        OfflineStateChanged?.Invoke(this, false);
    }
}
