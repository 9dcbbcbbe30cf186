/*
 * Tracks offline state. Marking online takes the count of replayed coupons, and an event carries
 * the state as a bool.
 */
namespace CalneRel.Services;

public interface IOfflineStateService
{
    bool IsOffline { get; }
    DateTime? OfflineSinceUtc { get; }

    event EventHandler<bool>? OfflineStateChanged;

    void MarkOffline(string reason);
    Task MarkOnlineAsync(int replayedCouponCount);
}
