// Stand-in for MAUI's platform dispatcher (the UI thread's queue) on a machine with no screen:
// one dedicated "main" thread runs all dispatched work in order, with a SynchronizationContext so
// awaits inside dispatched work come back to it. Timers tick on that thread too.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace CalneRel.HeadlessHost;

/// <summary>The single main-thread dispatcher. Work is queued and run in order on its own thread.</summary>
public sealed class HeadlessDispatcher : IDispatcher
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    internal HeadlessDispatcher()
    {
        _thread = new Thread(Run) { IsBackground = true, Name = "HeadlessHost main thread" };
        _thread.Start();
    }

    /// <summary>Raised (on the main thread) when dispatched work throws; the thread keeps running.</summary>
    internal event Action<Exception>? UnhandledException;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    internal bool IsMainThread => Thread.CurrentThread == _thread;

    // Like the platform queues, Dispatch always queues, also when called on the main thread:
    // callers use it to defer work until the current handler has returned.
    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HeadlessDispatcherTimer(this);

    /// <summary>Runs <paramref name="func"/> on the main thread (inline when already on it).</summary>
    internal T Invoke<T>(Func<T> func)
    {
        if (IsMainThread)
            return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    private void Run()
    {
        SynchronizationContext.SetSynchronizationContext(new HeadlessSynchronizationContext(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[HeadlessHost] unhandled exception on the main thread: {ex}");
                try { UnhandledException?.Invoke(ex); } catch { }
            }
        }
    }
}

/// <summary>Hands the one main-thread dispatcher to every thread, as there is only one UI thread here.</summary>
internal sealed class HeadlessDispatcherProvider : IDispatcherProvider
{
    private readonly HeadlessDispatcher _dispatcher;

    public HeadlessDispatcherProvider(HeadlessDispatcher dispatcher) => _dispatcher = dispatcher;

    public IDispatcher? GetForCurrentThread() => _dispatcher;
}

internal sealed class HeadlessSynchronizationContext : SynchronizationContext
{
    private readonly HeadlessDispatcher _dispatcher;

    public HeadlessSynchronizationContext(HeadlessDispatcher dispatcher) => _dispatcher = dispatcher;

    public override void Post(SendOrPostCallback d, object? state) => _dispatcher.Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state) => _dispatcher.Invoke(() => { d(state); return 0; });

    public override SynchronizationContext CreateCopy() => this;
}

internal sealed class HeadlessDispatcherTimer : IDispatcherTimer
{
    private readonly HeadlessDispatcher _dispatcher;
    private readonly object _gate = new();
    private Timer? _timer;
    private int _generation;

    public HeadlessDispatcherTimer(HeadlessDispatcher dispatcher) => _dispatcher = dispatcher;

    public TimeSpan Interval { get; set; }

    public bool IsRepeating { get; set; } = true;

    public bool IsRunning { get; private set; }

    public event EventHandler? Tick;

    public void Start()
    {
        lock (_gate)
        {
            StopCore();
            IsRunning = true;
            var generation = ++_generation;
            var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            _timer = new Timer(_ => _dispatcher.Dispatch(() => OnTick(generation)), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }
    }

    public void Stop()
    {
        lock (_gate)
            StopCore();
    }

    private void StopCore()
    {
        _generation++;
        _timer?.Dispose();
        _timer = null;
        IsRunning = false;
    }

    private void OnTick(int generation)
    {
        lock (_gate)
        {
            // A tick queued before Stop/Start belongs to an old run and is dropped.
            if (generation != _generation || !IsRunning)
                return;
            if (!IsRepeating)
                StopCore();
        }
        Tick?.Invoke(this, EventArgs.Empty);
    }
}
