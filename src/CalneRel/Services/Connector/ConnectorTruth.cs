namespace CalneRel.Services.Connector;

/// <summary>
/// Display-only UI truth (presentation-grade, NOT domain-grade):
/// the operator's question — "is the connector healthy, does it need me?".
///
/// <para>Decision rule (pure, no I/O):
/// 1. LOADING until a read attempt has completed.
/// 2. UNAVAILABLE when the data read failed.
/// 3. HAS_PROBLEMS when the data reports problems or the quarantine count is above zero.
/// 4. UNAVAILABLE when the quarantine could not be read.
/// 5. HEALTHY otherwise.</para>
/// </summary>
public static class ConnectorTruth
{
    /// <summary>
    /// Order matters: a positive quarantine count reports problems even when quarantineRead is
    /// false, while a failed data read hides everything, even known problems.
    /// </summary>
    public static ConnectorTruthState Decide(bool loaded, bool dataRead, bool hasProblems, bool quarantineRead, int quarantineCount)
    {
        if (!loaded) return ConnectorTruthState.Loading;
        if (!dataRead) return ConnectorTruthState.Unavailable;
        if (hasProblems || quarantineCount > 0) return ConnectorTruthState.HasProblems;
        // Reached only with no known problems, so an unread quarantine cannot be shown as healthy.
        if (!quarantineRead) return ConnectorTruthState.Unavailable;
        return ConnectorTruthState.Healthy;
    }
}
