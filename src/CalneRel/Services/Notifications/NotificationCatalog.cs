namespace CalneRel.Services.Notifications;

/// <summary>How a notification's recipients are chosen at read time, from live state — never stored.</summary>
public enum NotificationAudienceKind
{
    /// <summary>
    /// Audience is worked out when the list is read, never stored with the row.
    /// </summary>
    AllAuthenticated,
    AdminOnly,
    RequiresPermission
}

/// <summary>
/// Unknown covers a recheck that could not decide; only Absent justifies closing a condition.
/// </summary>
public enum ConditionPresence
{
    Present,
    Absent,
    Unknown
}
