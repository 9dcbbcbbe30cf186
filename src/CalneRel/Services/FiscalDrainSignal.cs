using Microsoft.Extensions.DependencyInjection;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>Default drain wake signal: no-op (drain keeps its 30 s tick).</summary>
public sealed class DefaultFiscalDrainSignal : IFiscalDrainSignal
{
    /// <summary>
    /// Must return immediately and never throw, since callers invoke it on the sale path.
    /// </summary>
    public void RequestImmediateDrain()
    {
        // Intentionally empty — the host (App/DI wiring) replaces this with an
        // implementation that pulses the background drain. A no-op still
        // guarantees no sale path is blocked.
    }
}

/// <summary>
/// Static bridge so shared/core-adjacent code (SaleViewProcessor) can request an
/// immediate drain pulse without a hard App dependency. Deterministic no-op if
/// the signal service is not registered. The drain's 30 s tick remains the
/// safety net for candidates that do not arrive via this nudge (e.g. a row
/// enqueued in another process), so this is a latency optimization only.
/// </summary>
public static class FiscalDrainSignals
{
    public static void RequestImmediateDrain()
    {
        try
        {
            // Before the MAUI host exists Current is null and the call becomes a no-op.
            var provider = Microsoft.Maui.IPlatformApplication.Current?.Services;
            // GetService returns null when no signal is registered, which also makes this a no-op.
            provider?.GetService<Interfaces.IFiscalDrainSignal>()?.RequestImmediateDrain();
        }
        catch
        {
            // never let the nudge disturb the caller
        }
    }
}
