namespace CalneRel.Core.Ipc;

/// <summary>
/// Outcome of starting immediate work after the durable wake was requested. Neither variant changes
/// persisted state — the durable wake is the delivery guarantee and survives every failure here.
/// </summary>
public enum FastPathStartOutcome
{
    /// <summary>Immediate worker started.</summary>
    Started,
    /// <summary>Starting the immediate worker from this context was refused by the OS.</summary>
    BlockedByOs,
    /// <summary>No immediate worker could be started at all (every attempt threw).</summary>
    Failed,
}

/// <summary>Result of the drain-then-dispatch ordering for one accepted Sales command.</summary>
/// <param name="DurableWakeScheduled">True once the durable wake request is enqueued.</param>
/// <param name="FastPath">Immediate worker start outcome.</param>
/// <param name="Order">Evidence order of the steps that ran.</param>
public sealed record SalesAgentDispatchResult(
    bool DurableWakeScheduled,
    FastPathStartOutcome FastPath,
    IReadOnlyList<string> Order)
{
    /// <summary>Always true: the stored command awaits the next connector drain and is never lost.</summary>
    public bool Recoverable => true;
}

/// <summary>
/// Wake-before-start dispatch. The durable wake request runs <b>first</b>, isolated from failure;
/// only then is an immediate fast path attempted.
/// </summary>
public static class SalesAgentDrainDispatch
{
    public const string DurableWakeStep = "durable-wake";
    public const string FastPathStep = "fast-path";

    /// <summary>
    /// Execute the ordering. <paramref name="enqueueDurableWake"/> requests the durable wake.
    /// <paramref name="startFastPath"/> returns the classified fast-path outcome; any exception is
    /// caught and classified as <see cref="FastPathStartOutcome.Failed"/>.
    /// </summary>
    public static SalesAgentDispatchResult Dispatch(
        Action enqueueDurableWake,
        Func<FastPathStartOutcome> startFastPath)
    {
        var order = new List<string>(2);

        var wakeScheduled = false;
        try
        {
            // The step is recorded and the flag set only after the call returns, so a throw leaves
            // neither the order entry nor a true flag.
            enqueueDurableWake();
            order.Add(DurableWakeStep);
            wakeScheduled = true;
        }
        catch
        {
            // A scheduling failure must not stop the fast path or suppress the outcome.
        }

        FastPathStartOutcome outcome;
        try
        {
            // The fast-path step is added before the call, so it appears in Order even when the
            // start throws and is classified Failed.
            order.Add(FastPathStep);
            outcome = startFastPath();
        }
        catch
        {
            outcome = FastPathStartOutcome.Failed;
        }

        return new SalesAgentDispatchResult(wakeScheduled, outcome, order);
    }
}
