using SQLite;

namespace CalneRel.Services.Notifications;

/// <summary>DDL for the notification model. Separate from the table
/// definition on purpose: this is partial-index DDL that stays out of design-time
/// schema tooling. Indexed-upsert writes serialize in SQLite and retry busy up to
/// <c>SQLiteSettings.BusyTimeoutSeconds</c> — sub-millisecond collision; scan
/// writers are time-scoped.</summary>
public static class AppNotificationSchema
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so this can run at each startup. A unique index fails to
    /// build if duplicates already exist.
    /// </summary>
    public static async Task EnsureAsync(SQLiteAsyncConnection conn)
    {
        // One Event row per type and occurrence key; a second insert with the same pair is
        // rejected.
        await conn.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_AppNotification_EventOccurrence " +
            "ON AppNotification(Type, OccurrenceKey) WHERE Kind = 'Event'");
        // Partial index: only one open Condition per subject, while closed rows may pile up
        // freely.
        await conn.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_AppNotification_OpenCondition " +
            "ON AppNotification(Type, SubjectKey) WHERE Kind = 'Condition' AND ClosedUtc IS NULL");
        // One read receipt per user and notification.
        await conn.ExecuteAsync(
            "CREATE UNIQUE INDEX IF NOT EXISTS UX_NotificationReadReceipt_UserNotification " +
            "ON NotificationReadReceipt(UserId, NotificationId)");
        // Serves newest-first lists filtered by kind.
        await conn.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_AppNotification_Kind_Created " +
            "ON AppNotification(Kind, CreatedUtc DESC)");
    }
}
