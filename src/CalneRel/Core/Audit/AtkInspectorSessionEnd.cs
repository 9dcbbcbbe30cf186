namespace CalneRel.Core.Audit;

/// <summary>
/// Pure decisions for ending an inspector audit session.
///
/// 1. Without a configured installation the inspector returns to the welcome page rather than
///    the login page.
/// 2. A session row left unclosed by a crash must be closeable, or the next session's
///    single-active check blocks forever with no path to recovery.
/// </summary>
public static class AtkInspectorSessionEnd
{
    /// <summary>The preference under which how an interrupted session ended is remembered.</summary>
    public const string PendingEndPreferenceKey = "atk.inspector.pending_end";

    /// <summary>
    /// The route the inspector returns to when the session ends.
    /// </summary>
    public static string RouteAfterSession(bool installationIsConfigured)
    {
        // Routes are absolute ("//"), so the navigation stack is reset and Back cannot return to
        // the audit surface.
        if (!installationIsConfigured)
        {
            return "//WelcomePage";
        }

        return "//LoginPage";
    }

    /// <summary>An AuditSession row is closeable only when it has no end time.</summary>
    public static bool IsOrphan(DateTime? endedAt) => endedAt == null;

    /// <summary>
    /// How an orphan is closed: it is stamped with the discovery instant and an explicit reason so
    /// the timeline shows it ended rather than continuing.
    /// </summary>
    public static (DateTime EndedAt, string Reason) CloseOrphan(DateTime discoveredAtUtc)
    {
        // The end time is the discovery instant, not the moment the interruption happened, which
        // is unknown.
        return (discoveredAtUtc, "Interrupted");
    }
}
