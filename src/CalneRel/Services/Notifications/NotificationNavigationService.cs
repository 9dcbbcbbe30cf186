namespace CalneRel.Services.Notifications;

/// <summary>
/// Runs a notification row's navigation through the public Shell API: optionally
/// dismiss the notifications page first, then go to an absolute route. Navigation
/// failures propagate to the caller; the route table is all LOCAL pages.
/// </summary>
public sealed class NotificationNavigationService
{
    /// <summary>Dropdown row / detail action — absolute Shell route.</summary>
    public Task NavigateAsync(NotificationTarget target) => NavigateCoreAsync(target, dismissModal: false);

    /// <summary>Notifications-page row — dismisses the modal first, then routes.</summary>
    public Task NavigateFromNotificationsPageAsync(NotificationTarget target) => NavigateCoreAsync(target, dismissModal: true);

    private static async Task NavigateCoreAsync(NotificationTarget target, bool dismissModal)
    {
        var shell = Microsoft.Maui.Controls.Shell.Current;
        // With no current Shell (for example, before it is built) navigation quietly does nothing.
        if (shell is null) return;

        var destination = NotificationTargetRouter.DestinationFor(target);
        if (!destination.HasRoute) return; // route-less attributions never navigate on a click

        if (dismissModal)
            await shell.GoToAsync("..");

        if (string.IsNullOrWhiteSpace(destination.SettingsSection))
        {
            await shell.GoToAsync(destination.RootRoute);
            return;
        }

        // When Settings is already the current page we select the section
        // directly; from anywhere else we arm the section (the page picks it up
        // at first appearance) and navigate to the Settings root, withdrawing
        // the arm if that navigation fails.
        if (shell.CurrentPage is Views.SettingsView settingsPage)
        {
            // Relies on a route-less check of the current page only. If the modal was dismissed
            // above, CurrentPage is whatever lies under it.
            await settingsPage.GoToSectionAsync(destination.SettingsSection);
            return;
        }

        // The pending section is static, so it outlives this call. It must be set before
        // GoToAsync, because the page reads it when it first appears.
        Views.SettingsNavigationIntent.PendingSection = destination.SettingsSection;
        try
        {
            await shell.GoToAsync(destination.RootRoute);
        }
        catch
        {
            // Arm only the current operation — never leave a stale section for an
            // unrelated Settings visit. Only OUR arming is withdrawn.
            if (Views.SettingsNavigationIntent.PendingSection == destination.SettingsSection)
                Views.SettingsNavigationIntent.PendingSection = null;
            // The original exception is rethrown after cleanup, so callers still see the
            // navigation failure.
            throw;
        }
    }
}
