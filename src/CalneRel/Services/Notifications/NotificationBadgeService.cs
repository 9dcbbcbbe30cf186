using System.Globalization;
using CalneRel.Models.Database;

namespace CalneRel.Services.Notifications;

/// <summary>What the bell shows: the user's unread events of the badge window plus the open problems.</summary>
public sealed record BadgeState(int UnreadEvents, int OpenProblems)
{
    public static readonly BadgeState None = new(0, 0);

    public int Count => UnreadEvents + OpenProblems;

    /// <summary>The count as the badge prints it, capped at <see cref="NotificationThresholds.BadgeDisplayMax"/> ("99+").</summary>
    public string Text => Count > NotificationThresholds.BadgeDisplayMax
        ? NotificationThresholds.BadgeDisplayMax.ToString(CultureInfo.CurrentCulture) + "+"
        : Count.ToString(CultureInfo.CurrentCulture);
}

/// <summary>
/// The app-wide bell count of the signed-in user. Recounted after every change the center reports
/// and whenever a caller asks (start, resume, logout, a role change). Changed may be raised off the
/// main thread.
/// </summary>
public class NotificationBadgeService
{
    private readonly INotificationCenter _centre;
    private readonly Func<Task<User?>> _currentUser;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public NotificationBadgeService(INotificationCenter centre, Func<Task<User?>> currentUser)
    {
        _centre = centre;
        _currentUser = currentUser;
        _centre.Changed += OnCentreChanged;
    }

    public BadgeState Current { get; private set; } = BadgeState.None;

    public event EventHandler<BadgeState>? Changed;

    /// <summary>
    /// Counts anew; with nobody signed in the badge is empty. A failed count keeps the last state.
    /// Rebuilds run one at a time, so the last one reads the newest rows.
    /// </summary>
    public async Task RebuildAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var state = BadgeState.None;
            var user = await _currentUser();
            if (user is not null)
            {
                var windowStart = DateTime.UtcNow.AddDays(-NotificationThresholds.BadgeWindowDays);
                var events = await _centre.GetRecentEventsAsync(user, NotificationThresholds.RetentionRows);
                var readIds = await _centre.GetReadIdsAsync(user);
                var problems = await _centre.GetOpenConditionsAsync(user);
                state = new BadgeState(
                    events.Count(e => e.CreatedUtc >= windowStart && !readIds.Contains(e.Id)),
                    problems.Count);
            }

            Current = state;
            Changed?.Invoke(this, state);
        }
        catch (Exception)
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    private async void OnCentreChanged(object? sender, EventArgs e) => await RebuildAsync();
}
