namespace CalneRel.Core.Audit;

/// <summary>
/// The retention rule applied to audit sessions: 6 years.
/// </summary>
public static class AtkAuditSessionRetention
{
    /// <summary>Retention period in years.</summary>
    public const int Years = 6;

    /// <summary>
    /// The instant before which a session falls outside the retention window.
    /// </summary>
    public static System.DateTime Cutoff(System.DateTime now) => now.AddYears(-Years);

    /// <summary>
    /// May the retention operation remove this session?
    ///
    /// An audit session still in progress holds the only timeline of that audit's activity, so an
    /// in-progress session is never eligible; a completed one is eligible once it started before
    /// the cutoff.
    /// </summary>
    public static bool MayPurge(DateTime startedAt, DateTime? endedAt, DateTime now)
    {
        // A session with no end time is never purged, however old it is.
        if (endedAt == null)
        {
            return false;
        }

        // The comparison is strict: for now = 2030-06-01 the cutoff is 2024-06-01, and a session
        // started exactly at that instant is kept.
        return startedAt < Cutoff(now);
    }
}
