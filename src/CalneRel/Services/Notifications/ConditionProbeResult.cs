namespace CalneRel.Services.Notifications;

/// <summary>
/// What one probe found for its condition. Only <see cref="ConditionPresence.Absent"/> closes the
/// condition; <see cref="ConditionPresence.Unknown"/> leaves the stored row as it is.
/// </summary>
public readonly record struct ConditionProbeResult(
    ConditionPresence Presence,
    string SubjectKey,
    int Count,
    DateTime? FirstObservedUtc)
{
    /// <param name="stateEnteredAtUtc">When the state began, if the probe can tell.</param>
    public static ConditionProbeResult Present(int count, string subjectKey = "", DateTime? stateEnteredAtUtc = null) =>
        new(ConditionPresence.Present, subjectKey, count, stateEnteredAtUtc);

    public static ConditionProbeResult Absent(string subjectKey = "") =>
        new(ConditionPresence.Absent, subjectKey, 0, null);

    public static ConditionProbeResult Unknown(string subjectKey = "") =>
        new(ConditionPresence.Unknown, subjectKey, 0, null);
}
