/*
 * Shows a dropdown overlay listing the current user's open problem conditions and their three most
 * recent notifications. While the host is loaded, it listens to the controller's OpenChanged
 * event. Opening closes the shell user menu, rebuilds both lists from the notification centre and
 * only then shows the panel. Closing hides it. Row taps, backdrop taps and "view all" close the
 * dropdown through the controller before acting, while "mark all read" reloads the lists in place.
 */
using System.Collections.ObjectModel;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using CalneRel.ViewModels;

namespace CalneRel.Controls;

public partial class NotificationDropdownHost : Grid
{
    private readonly NotificationDropdownController _controller;
    private readonly INotificationCenter _centre;
    private readonly IAuthenticationService _auth;
    private readonly NotificationNavigationService _navigation;

    /// <summary>
    /// Caps only the rows shown in the recent section. The unread count still covers every fetched
    /// event, up to 500.
    /// </summary>
    private const int RecentLimit = 3;

    public ObservableCollection<NotificationRowVm> Problems { get; } = [];
    public ObservableCollection<NotificationRowVm> Recent { get; } = [];

    public NotificationDropdownHost(
        NotificationDropdownController controller,
        INotificationCenter centre,
        IAuthenticationService auth,
        NotificationNavigationService navigation)
    {
        InitializeComponent();

        _controller = controller;
        _centre = centre;
        _auth = auth;
        _navigation = navigation;

        Rows.ItemsSource = Problems;
        RecentRows.ItemsSource = Recent;

        Loaded += OnHostLoaded;
        Unloaded += OnHostUnloaded;
    }

    private void OnHostLoaded(object? sender, EventArgs e)
    {
        // Removing before adding keeps a single subscription if Loaded fires more than once.
        _controller.OpenChanged -= OnOpenChanged;
        _controller.OpenChanged += OnOpenChanged;
        IsVisible = false;
    }

    private void OnHostUnloaded(object? sender, EventArgs e)
    {
        // Detaches so the controller stops calling into a host that has left the visual tree.
        _controller.OpenChanged -= OnOpenChanged;
        IsVisible = false;
    }

    /// <summary>
    /// Exceptions are swallowed here because this is an async void event handler. The panel is made
    /// visible only after LoadAsync completes.
    /// </summary>
    private async void OnOpenChanged(object? sender, bool open)
    {
        try
        {
            if (!open)
            {
                IsVisible = false;
                return;
            }
            
            (Shell.Current as AppShell)?.CloseUserMenu(false);
            await LoadAsync();
            IsVisible = true;
        }
        catch (Exception)
        {

        }
    }

    private async Task LoadAsync()
    {
        // Clearing first stops repeated opens or reloads from duplicating rows.
        Problems.Clear();
        Recent.Clear();

        var user = await _auth.GetCurrentUserAsync();
        var nowUtc = DateTime.UtcNow;
        var nowLocal = DateTime.Now;

        foreach (var row in await _centre.GetOpenConditionsAsync(user))
        {
            // Condition rows never carry an unread marker.
            var vm = Build(row, nowUtc, nowLocal, isCondition: true, isUnread: false);
            if (vm != null) Problems.Add(vm);
        }
        // Shows either the list or the empty label, never both.
        Rows.IsVisible = Problems.Count > 0;
        EmptyLabel.IsVisible = Problems.Count == 0;

        var unread = 0;
        // A failure in this section leaves unread at zero and Recent possibly part-filled, while
        // the problems section above stays intact.
        try
        {
            var events = await _centre.GetRecentEventsAsync(user, 500);
            var readIds = await _centre.GetReadIdsAsync(user);

            // Counts unread events across the whole fetched set. For example, 500 events with 3
            // read ids gives 497, though at most three rows are listed.
            unread = events.Count(r => !readIds.Contains(r.Id));

            foreach (var row in events.Take(RecentLimit))
            {
                var vm = Build(row, nowUtc, nowLocal,
                               isCondition: false,
                               isUnread: !readIds.Contains(row.Id));
                if (vm != null) Recent.Add(vm);
            }
        }
        catch (Exception)
        {

        }

        RecentHeader.IsVisible = Recent.Count > 0;
        RecentRows.IsVisible = Recent.Count > 0;

        UnreadPill.IsVisible = unread > 0;
        UnreadPillLabel.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, CalneRel.Resources.Strings.AppResources.NotificationsUnreadPillFormat, unread);
    }

    private static NotificationRowVm? Build(
        Models.Database.AppNotification row,
        DateTime nowUtc, DateTime nowLocal, bool isCondition, bool isUnread)
    {
        // Rows whose Type text does not parse as a NotificationType produce null, and the callers
        // skip them.
        if (!Enum.TryParse<NotificationType>(row.Type, out var type)) return null;

        var def = NotificationCatalog.For(type);
        var text = NotificationTextRenderer.Render(row);

        // Conditions date from when they were first observed, falling back to creation time.
        // Events always use creation time.
        var since = isCondition ? row.FirstObservedUtc ?? row.CreatedUtc : row.CreatedUtc;

        return new NotificationRowVm
        {
            Id = row.Id,
            Title = text.Title,
            Body = text.Body,
            Since = NotificationPresentation.Stamp(since, nowLocal),
            Glyph = NotificationPresentation.Glyph(type),
            IsCondition = isCondition,
            HasTarget = def.Target != NotificationTarget.None,
            ActionLabel = NotificationPresentation.ActionLabel(def.Target),
            Severity = NotificationCatalog.SeverityFor(type, row.FirstObservedUtc, nowUtc),
            SeverityColor = ResolveSeverityColor(NotificationCatalog.SeverityFor(type, row.FirstObservedUtc, nowUtc)),
            IsUnread = isUnread,
        };
    }

    /// <summary>
    /// Reloads afterwards so the row markers and the unread pill reflect the new state.
    /// </summary>
    private async void OnMarkAllReadClicked(object? sender, EventArgs e)
    {
        try
        {
            await _centre.MarkAllReadAsync(await _auth.GetCurrentUserAsync());
            await LoadAsync();
        }
        catch (Exception) { }
    }

    private void OnBackdropTapped(object? sender, TappedEventArgs e) => _controller.Close();

    private async void OnRowSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection lets the same row be tapped again, since SelectionChanged fires
        // only when the selection changes.
        if (e.CurrentSelection.FirstOrDefault() is not NotificationRowVm vm) return;
        if (sender is CollectionView cv) cv.SelectedItem = null;

        _controller.Close();

        try
        {
            // Looks the notification up again by id, checks that its type is visible to the
            // current user, then marks it read before any navigation.
            var stored = await _centre.FindAsync(vm.Id);
            if (stored is null || !Enum.TryParse<NotificationType>(stored.Type, out var type))
                return;

            var user = await _auth.GetCurrentUserAsync();
            if (user is null || !NotificationCatalog.IsVisibleTo(type, user)) return;

            await _centre.MarkReadAsync(stored.Id, user.Id);

            var target = NotificationCatalog.For(type).Target;
            // Navigates only when the target has a route, so targets without one just get marked
            // read.
            if (NotificationTargetRouter.DestinationFor(target).HasRoute)
                await _navigation.NavigateAsync(target);
        }
        catch (Exception)
        {
        }
    }

    private async void OnViewAllClicked(object? sender, EventArgs e)
    {
        _controller.Close();
        try
        {
            if (Shell.Current != null)
                await Shell.Current.GoToAsync("NotificationsPage");
        }
        catch (Exception) { }
    }

    private static Color ResolveSeverityColor(NotificationSeverity severity)
    {
        // Warning maps to the WarningColor resource and Critical to Error, and any other severity
        // falls back to Primary. Gray is returned when the key is missing or its value is not a
        // Color.
        var key = severity switch
        {
            NotificationSeverity.Warning => "WarningColor",
            NotificationSeverity.Critical => "Error",
            _ => "Primary",
        };
        if (Application.Current?.Resources != null
            && Application.Current.Resources.TryGetValue(key, out var value)
            && value is Color color) return color;

        return Colors.Gray;
    }
}
