namespace CalneRel.Services.Notifications;

/// <summary>
/// The raw SQL the notification sweep runs, kept here so a unit test can execute the real statements
/// against sqlite and assert what they protect — a property of the repository SQL, not a restatement
/// of it.
/// </summary>
public static class NotificationRetentionPolicy
{
    /// <summary>Predicate for a row the sweep is allowed to delete. An open condition names a present hazard and is never one.</summary>
    public const string PrunablePredicate = "NOT (Kind = 'Condition' AND ClosedUtc IS NULL)";

    /// <summary>
    /// Age of a condition runs from when it closed, and of an event from when it was created, so a
    /// long-open condition is not aged out the moment it closes.
    /// </summary>
    public const string AgeExpression = "(CASE WHEN Kind = 'Condition' THEN ClosedUtc ELSE CreatedUtc END)";

    /// <summary>
    /// The single parameter is the cutoff time; rows older than it and prunable are selected.
    /// </summary>
    public const string SelectExpiredIdsSql =
        $"SELECT Id FROM AppNotification WHERE {PrunablePredicate} AND {AgeExpression} < ?";

    /// <summary>
    /// LIMIT -1 means no limit in SQLite; with the newest first, the parameter is how many to keep.
    /// For example, with 500 prunable rows and a parameter of 200, the 300 oldest are selected.
    /// </summary>
    public const string SelectOverflowIdsSql =
        $"SELECT Id FROM AppNotification WHERE {PrunablePredicate} ORDER BY {AgeExpression} DESC LIMIT -1 OFFSET ?";

    /// <summary>
    /// {0} is filled with the id list; receipts are deleted first so no receipt is left pointing at
    /// a removed notification.
    /// </summary>
    public const string DeleteReceiptsForIdsSql = "DELETE FROM NotificationReadReceipt WHERE NotificationId IN ({0})";

    /// <summary>
    /// Same {0} id list as for receipts; this must run after DeleteReceiptsForIdsSql.
    /// </summary>
    public const string DeleteNotificationsByIdsSql = "DELETE FROM AppNotification WHERE Id IN ({0})";
}
