/*
 * Reports a broken ledger chain as a condition by running an injected verification function.
 */
namespace CalneRel.Services.Notifications.Probes;

public class LedgerChainProbe : INotificationConditionProbe
{
    private readonly Func<Task<(bool Ok, long Checked, int BrokenAt)>> _verify;

    public LedgerChainProbe(Func<Task<(bool Ok, long Checked, int BrokenAt)>> verify)
    {
        _verify = verify;
    }

    public NotificationType Type => NotificationType.LedgerChainBroken;

    public async Task<ConditionProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        try
        {
            (bool ok, _, _) = await _verify();
            // Only the Ok flag is used. The checked count and break position are discarded, so a
            // broken chain is always reported with a count of 1.
            return ok ? ConditionProbeResult.Absent() : ConditionProbeResult.Present(1);
        }
        catch (Exception)
        {
            return ConditionProbeResult.Unknown();
        }
    }
}
