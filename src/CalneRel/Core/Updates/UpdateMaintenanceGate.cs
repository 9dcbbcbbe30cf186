using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Core.Updates;

/// <summary>
/// Serializes automatic replacement with every operation that can run code or
/// ask an external authority about the current version. Background discovery,
/// remote machine commands, manual checks and diagnostic uploads enter this
/// gate; once maintenance is entered no such operation can begin until
/// <see cref="ExitMaintenance"/>. Work that began first must leave before the
/// installer is started, so a "new" check cannot lie about the build that is
/// still running.
/// </summary>
public sealed class UpdateMaintenanceGate
{
    /// <summary>
    /// Guards _active and _operations together so entering maintenance and registering work cannot
    /// interleave.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Marks the logical flow that owns a live registration; it flows into awaited continuations
    /// but not back out to the caller.
    /// </summary>
    private readonly AsyncLocal<Scope?> _current = new();
    private bool _active;
    private int _operations;

    public bool IsActive
    {
        get { lock (_lock) return _active; }
    }

    public int ActiveOperations
    {
        get { lock (_lock) return _operations; }
    }

    public bool TryEnterMaintenance()
    {
        lock (_lock)
        {
            if (_active) return false;
            _active = true;
            return true;
        }
    }

    public void ExitMaintenance()
    {
        lock (_lock) _active = false;
    }

    /// <summary>
    /// Registers work only while no install maintenance is active. Null tells
    /// the caller to wait and offer the same work again after exit. The AsyncLocal
    /// trap makes nested calls on the same logical executor non-blocking, so a
    /// coordinating install path cannot deadlock against its own primitive;
    /// unrelated async/background work has no marker and stays fail-closed.
    /// </summary>
    public IDisposable? BeginOperation()
    {
        var current = _current.Value;
        // A flow that already holds an unrevoked scope gets a no-op handle and is neither counted
        // nor blocked by active maintenance.
        if (current is { Revoked: false }) return Nested.Instance;

        lock (_lock)
        {
            // Refusing here, not blocking, is what keeps new work out once maintenance starts.
            if (_active) return null;
            _operations++;
        }
        var scope = new Scope();
        // Set after the lock is released; only this flow and its children see the scope.
        _current.Value = scope;
        return new Registration(this, scope);
    }

    /// <summary>
    /// Waits for every registered operation to finish within <paramref name="timeout"/>.
    /// Returns false (with maintenance still entered) when operations are still
    /// registered — graceful drain failed, and the caller must not start the
    /// installer. Zero active work always returns true immediately, so the
    /// release_10 fast path is unaffected.
    /// </summary>
    public async Task<bool> WaitForQuiescenceAsync(
        TimeSpan timeout,
        TimeSpan pollInterval,
        CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (ActiveOperations == 0) return true;
            // After the deadline the method returns false but leaves maintenance entered; the
            // caller must call ExitMaintenance.
            if (DateTime.UtcNow >= deadline) return false;

            var remaining = deadline - DateTime.UtcNow;
            // The last sleep is trimmed to the remaining time, e.g. 300 ms left with a 1 s
            // interval sleeps 300 ms.
            var delay = remaining < pollInterval ? remaining : pollInterval;
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct).ConfigureAwait(false);
        }
    }

    private void Release()
    {
        lock (_lock)
        {
            // The floor at zero keeps a stray extra release from driving the count negative.
            if (_operations > 0) _operations--;
        }
    }

    private sealed class Scope
    {
        private int _revoked;
        internal bool Revoked => Volatile.Read(ref _revoked) != 0;
        internal void Revoke() => Interlocked.Exchange(ref _revoked, 1);
    }

    private sealed class Registration : IDisposable
    {
        private readonly UpdateMaintenanceGate _gate;
        private readonly Scope _scope;
        private int _disposed;

        internal Registration(UpdateMaintenanceGate gate, Scope scope)
        {
            _gate = gate;
            _scope = scope;
        }

        public void Dispose()
        {
            // Only the first Dispose releases, so disposing twice cannot decrement the count
            // twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Revoked before release so nested calls in this flow stop bypassing the gate once the
            // registration ends.
            _scope.Revoke();
            _gate.Release();
        }
    }

    private sealed class Nested : IDisposable
    {
        internal static readonly Nested Instance = new();
        public void Dispose()
        {
        }
    }
}
