namespace CalneRel.Services.Notifications;

/// <summary>
/// Result of one sweep, for the caller's sweep log (a route whose every probe
/// returned unknown is indistinguishable from "no longer reads the condition",
/// so the sweep reports it).
/// </summary>
/// <param name="HadUnknown">At least one probe could not establish a reading
/// this sweep (a read fault, or an unknown result).</param>
/// <param name="Probed">How many registrations the sweep ran.</param>
public readonly record struct ConditionRefreshOutcome(bool HadUnknown, int Probed);

/// <summary>
/// The unified sweep's per-condition driver: for every registered probe, either
/// the condition is present (open/update the row — re-opening a closed
/// subject starts a FRESH episode) or absent (close it, no event) — or UNKNOWN,
/// which leaves the row's state entirely untouched: no close, no first-seen
/// refresh. Presence is never inferred from an unknown result; a probe that
/// faults is treated as unknown.
/// </summary>
public class NotificationConditionRefresher
{
    private readonly INotificationCenter _centre;
    private readonly IEnumerable<INotificationConditionProbe> _probes;

    public NotificationConditionRefresher(INotificationCenter centre, IEnumerable<INotificationConditionProbe> probes)
    {
        _centre = centre;
        _probes = probes;
    }

    /// <summary>
    /// Runs every probe once. A probe fault never breaks the sweep (probes that
    /// fault are Unknown).
    /// </summary>
    public async Task<ConditionRefreshOutcome> RefreshAsync(CancellationToken ct = default)
    {
        var hadUnknown = false;
        var probed = 0;
        foreach (var probe in _probes)
        {
            probed++;
            ConditionProbeResult result;
            try
            {
                result = await probe.ProbeAsync(ct);
            }
            catch (Exception)
            {
                // The empty subject is never used, because an Unknown result falls through to the
                // default branch.
                result = ConditionProbeResult.Unknown(""); // leave the row state untouched
            }

            // Probes run one after another. A failure inside the centre calls is swallowed there,
            // so it does not stop the loop either.
            switch (result.Presence)
            {
                case ConditionPresence.Present:
                    await _centre.OpenOrUpdateConditionAsync(
                        probe.Type,
                        result.SubjectKey,
                        new ConditionObservation(result.Count, result.FirstObservedUtc),
                        ct);
                    break;
                case ConditionPresence.Absent:
                    // A close of a subject with nothing open is a no-op. That makes reporting
                    // Absent on every sweep harmless.
                    await _centre.CloseConditionAsync(probe.Type, result.SubjectKey, ct);
                    break;
                default: // Unknown
                    hadUnknown = true;
                    break;
            }
        }

        return new ConditionRefreshOutcome(hadUnknown, probed);
    }
}
