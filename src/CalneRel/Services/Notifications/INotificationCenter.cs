using CalneRel.Models.Database;

namespace CalneRel.Services.Notifications;

/// <summary>
/// Keeps two kinds of record: events, which are one-off and dropped on a repeated occurrence key,
/// and conditions, which stay open until a recheck closes them.
/// </summary>
public interface INotificationCenter
{
    /// <summary>
    /// Raised after any change to stored notifications, so open screens can reload.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Records an event. No-op when the same occurrence key is already stored (silent drop).</summary>
    Task RaiseAsync(NotificationType type, string occurrenceKey, object? args = null, string? targetKey = null, CancellationToken ct = default);

    /// <summary>Opens a condition, or refreshes the observation of an already-open one without duplicating it.</summary>
    Task OpenOrUpdateConditionAsync(NotificationType type, string subjectKey, ConditionObservation observation, CancellationToken ct = default);

    /// <summary>Closes a condition after a successful recheck showed it gone. No-op when it is not open.</summary>
    Task CloseConditionAsync(NotificationType type, string subjectKey, CancellationToken ct = default);

    /// <summary>
    /// Recipients are chosen at read time from live state, so the same call can give different
    /// users different lists.
    /// </summary>
    Task<IReadOnlyList<AppNotification>> GetOpenConditionsAsync(User user, CancellationToken ct = default);

    /// <summary>
    /// Newest events, capped by limit, filtered to what this user may see.
    /// </summary>
    Task<IReadOnlyList<AppNotification>> GetRecentEventsAsync(User user, int limit, CancellationToken ct = default);

    /// <summary>Ids the user has marked read — absence means unread.</summary>
    Task<ISet<int>> GetReadIdsAsync(User user, CancellationToken ct = default);

    /// <summary>Loads one notification by id for the screen's ids-only navigation contract; null when unknown or swept.</summary>
    Task<AppNotification?> FindAsync(int notificationId, CancellationToken ct = default);

    /// <summary>
    /// Read state is kept per user by receipt rows; the notification row itself is never changed.
    /// </summary>
    Task MarkReadAsync(int notificationId, int userId, CancellationToken ct = default);

    /// <summary>
    /// Marks only what this user can see.
    /// </summary>
    Task MarkAllReadAsync(User user, CancellationToken ct = default);

    /// <summary>
    /// Deletes old and overflowing rows using NotificationRetentionPolicy; an open condition is
    /// never removed.
    /// </summary>
    Task PruneAsync(CancellationToken ct = default);
}
