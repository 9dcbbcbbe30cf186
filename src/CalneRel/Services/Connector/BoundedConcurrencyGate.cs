namespace CalneRel.Services.Connector;

/// <summary>
/// Fail-fast bounded-concurrency gate: TryAcquire returns false immediately at the cap
/// instead of queuing or blocking a thread.
/// </summary>
public sealed class BoundedConcurrencyGate : IDisposable
{
    private readonly SemaphoreSlim _slots;

    public BoundedConcurrencyGate(int maxConcurrent) =>
        _slots = new SemaphoreSlim(maxConcurrent, maxConcurrent);

    /// <summary>
    /// A zero timeout makes this return at once: false when every slot is taken.
    /// </summary>
    public bool TryAcquire() => _slots.Wait(0);

    /// <summary>
    /// Call once per successful TryAcquire; an extra release throws SemaphoreFullException at the
    /// cap.
    /// </summary>
    public void Release() => _slots.Release();

    public int Available => _slots.CurrentCount;

    public void Dispose() => _slots.Dispose();
}
