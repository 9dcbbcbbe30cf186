/*
 * Builds the Notifications page's grouped list from the notification center's open conditions and
 * recent events. LoadAsync renders the stored rows at once, asks the refresher to re-evaluate
 * conditions, records whether any outcome was unknown, then renders again. RenderAsync reads all
 * data first, turns each row of a known type into a row view model, and only then replaces Groups
 * on the main thread. Conditions form one leading group, and events are bucketed by local day with
 * the newest day first. Selecting a row or marking all as read ends in a re-render, unless the
 * selection navigates away.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CalneRel.Resources.Strings;
using CalneRel.Services.Notifications;

namespace CalneRel.ViewModels;

/// <summary>
/// The personal Notifications page: active problems above recent events,
/// grouped by local day, each resolved through
/// <see cref="NotificationPresentation"/> from the enum value stored in the
/// <c>Type</c> column.
///
/// The refresher and center are injected; this type never creates its own.
/// </summary>
public class NotificationsViewModel : INotifyPropertyChanged
{
    private readonly INotificationCenter _centre;
    private readonly NotificationConditionRefresher _refresher;
    private readonly NotificationNavigationService _navigation;
    /// <summary>
    /// Called again on every render and selection, so rows follow whoever is signed in at that
    /// moment. It may yield null.
    /// </summary>
    private readonly Func<Task<Models.Database.User?>> _currentUser;
    /// <summary>
    /// Set from the refresh outcome's HadUnknown flag in LoadAsync.
    /// </summary>
    private bool _verificationIncomplete;

    /// <summary>
    /// RenderAsync rebuilds this wholesale: one Clear, then one Add per group.
    /// </summary>
    public ObservableCollection<NotificationGroup> Groups { get; } = new();
    /// <summary>
    /// Starts true so the empty state shows until the first render finishes.
    /// </summary>
    private bool _isEmpty = true;

    public NotificationsViewModel(
        INotificationCenter centre,
        NotificationConditionRefresher refresher,
        NotificationNavigationService navigation,
        Func<Task<Models.Database.User?>> currentUser)
    {
        _centre = centre;
        _refresher = refresher;
        _navigation = navigation;
        _currentUser = currentUser;

        // No CanExecute delegate is given, so the command is always enabled.
        MarkAllReadCommand = new Command(async () => await MarkAllReadAsync());
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set { if (_isEmpty != value) { _isEmpty = value; OnPropertyChanged(); } }
    }

    public ICommand MarkAllReadCommand { get; }

    public bool VerificationIncomplete
    {
        get => _verificationIncomplete;
        set => SetProperty(ref _verificationIncomplete, value);
    }

    public string VerificationIncompleteText => AppResources.NotificationsVerificationIncomplete;

    /// <summary>
    /// The page's visible subtitle, taken from the shared resources.
    /// </summary>
    public string Subtitle => AppResources.NotificationsSubtitle;

    /// <summary>
    /// Renders the stored rows, re-checks the live conditions once, then renders again.
    /// </summary>
    public async Task LoadAsync()
    {
        // The first render shows stored rows straight away, so the page is not blank while the
        // refresh runs.
        await RenderAsync();
        var outcome = await _refresher.RefreshAsync();
        // Set on the main thread because bound views react to PropertyChanged.
        await MainThread.InvokeOnMainThreadAsync(() => VerificationIncomplete = outcome.HadUnknown);
        // The second render picks up any conditions the refresh opened or closed.
        await RenderAsync();
    }

    private static DateTime ToLocal(DateTime storedUtc)
    {
        // Kind must be stated before any local-time arithmetic; naive UTC reads
        // as Local and shifts every timestamp.
        return DateTime.SpecifyKind(storedUtc, DateTimeKind.Utc).ToLocalTime();
    }

    private async Task RenderAsync()
    {
        var user = await _currentUser();
        var nowUtc = DateTime.UtcNow;

        var conditionRows = await _centre.GetOpenConditionsAsync(user);
        // Passes 50 to the center as the event limit.
        var eventRows = await _centre.GetRecentEventsAsync(user, 50);
        var readIds = await _centre.GetReadIdsAsync(user);

        // Presentation-time day boundary uses local time.
        var nowLocal = DateTime.Now;
        // nowLocal is read once, so every Stamp and DayHeading in this pass compares against the
        // same instant.
        var conditions = new List<NotificationRowVm>();
        var events = new List<(DateTime LocalDay, NotificationRowVm Row)>();

        foreach (var r in conditionRows.Concat(eventRows))
        {
            if (!Enum.TryParse<NotificationType>(r.Type, out var type))
                continue; // unknown enum value guard — a notification row with no definition never crashes the page

            var def = NotificationCatalog.For(type);
            var text = NotificationTextRenderer.Render(r);
            // An exact match on "Condition" is required; any other Kind value, null included, is
            // treated as an event.
            var isCondition = r.Kind == "Condition";

            // A condition is stamped with its first-observed time when known, otherwise its
            // creation time; an event always uses its creation time.
            var stamped = isCondition ? (r.FirstObservedUtc ?? r.CreatedUtc) : r.CreatedUtc;
            var severity = NotificationCatalog.SeverityFor(type, r.FirstObservedUtc, nowUtc);
            // Only events can be unread. IsUnread is false for every condition and for any event
            // whose Id appears in readIds.
            var row = new NotificationRowVm
            {
                Id = r.Id,
                Title = text.Title,
                Body = text.Body,
                Since = NotificationPresentation.Stamp(stamped, nowLocal),
                IsCondition = isCondition,
                HasTarget = def.Target != NotificationTarget.None,
                ActionLabel = NotificationPresentation.ActionLabel(def.Target),
                Glyph = NotificationPresentation.Glyph(type),
                Severity = severity,
                SeverityColor = ResolveSeverityColor(severity),
                IsUnread = !isCondition && !readIds.Contains(r.Id),
            };

            // Each event is keyed by the local day of the same stamp shown as Since, so its
            // heading and time agree.
            if (isCondition) conditions.Add(row);
            else events.Add((NotificationPresentation.LocalDay(stamped), row));
        }

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            Groups.Clear();

            if (conditions.Count > 0)
                Groups.Add(new NotificationGroup(AppResources.NotificationsActiveProblems, conditions));

            // Event rows are grouped by day, newest first, and keep the center's order inside each
            // day. For example, events on the 3rd and the 5th produce the 5th's group, then the
            // 3rd's.
            foreach (var g in events.GroupBy(e => e.LocalDay).OrderByDescending(g => g.Key))
            {
                Groups.Add(new NotificationGroup(
                    NotificationPresentation.DayHeading(g.Key, nowLocal),
                    g.Select(e => e.Row)));
            }

            // This is true when there are no conditions and no events of a parseable type, for
            // example when every Type fails Enum.TryParse.
            IsEmpty = Groups.Count == 0;
        });
    }

    /// <summary>
    /// Does nothing for a null row or when no user is signed in. A row the user may not see is
    /// neither marked read nor opened.
    /// </summary>
    public async Task OnRowSelectedAsync(NotificationRowVm row)
    {
        if (row is null) return;
        var user = await _currentUser();
        if (user is null) return;

        var notification = await _centre.FindAsync(row.Id);
        if (notification is not null
            && Enum.TryParse<NotificationType>(notification.Type, out var type))
        {
            // A row the user may no longer see is never opened; the list is
            // re-rendered instead.
            if (!NotificationCatalog.IsVisibleTo(type, user))
            {
                await RenderAsync();
                return;
            }

            // The row is marked read before navigating, because the navigation path returns
            // without re-rendering.
            await _centre.MarkReadAsync(notification.Id, user.Id);
            var target = NotificationCatalog.For(type).Target;
            var destination = NotificationTargetRouter.DestinationFor(target);
            if (destination.HasRoute)
            {
                await _navigation.NavigateFromNotificationsPageAsync(target);
                return;
            }
        }

        // Reached when the notification is gone, its type is unknown, or its target has no route;
        // the re-render refreshes the unread state.
        await RenderAsync();
    }

    private async Task MarkAllReadAsync()
    {
        var user = await _currentUser();
        await _centre.MarkAllReadAsync(user);
        await RenderAsync();
    }

    /// <summary>
    /// Resolves the severity color by resource key from the application's
    /// resources, falling back to gray.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color ResolveSeverityColor(NotificationSeverity severity)
    {
        // Application.Current is nullable, so `?.` belongs on it.
        var key = severity switch
        {
            NotificationSeverity.Warning => "WarningColor",
            NotificationSeverity.Critical => "Error",
            _ => "Primary",
        };

        // The resource must exist and be a Color. For example, Critical looks up "Error", and if
        // that key is missing or holds another type, Gray is returned.
        if (Microsoft.Maui.Controls.Application.Current?.Resources is not null
            && Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out var value)
            && value is Microsoft.Maui.Graphics.Color c)
        {
            return c;
        }

        return Microsoft.Maui.Graphics.Colors.Gray;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// Returns whether the value changed, and raises PropertyChanged only when it did.
    /// </summary>
    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(backingStore, value)) return false;
        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
