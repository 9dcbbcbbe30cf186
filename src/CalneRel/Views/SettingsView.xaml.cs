using Microsoft.Extensions.DependencyInjection;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

/// <summary>
/// Shell for desktop Settings: navigation rail + a
/// region that swaps one cached, long-lived full-page section per selection.
/// Sections come *only* from the container so their constructor-injected
/// services are resolved from the single registered instances.
///
/// Dirty guard: host-level navigations (sidebar, route change,
/// app back) are blocked via Shell.Navigating while the section is dirty;
/// section switches and back navigation ask `_current.CanLeaveAsync()` first.
/// </summary>
public partial class SettingsView : ContentPage
{
    // Route (the rail's SectionRoute) → the page to build. Order mirrors the old
    // nav.xml desktop tabs so the density survey still lines up.
    private static readonly Dictionary<string, Type> RouteTypes = new()
    {
        [nameof(SettingsLandingSection)] = typeof(SettingsLandingSection),
        [nameof(AccountSecuritySettingsPage)] = typeof(AccountSecuritySettingsPage),
        [nameof(FiscalSettingsPage)] = typeof(FiscalSettingsPage),
        [nameof(BusinessReceiptSettingsPage)] = typeof(BusinessReceiptSettingsPage),
        [nameof(FiscalYearArchivesPage)] = typeof(FiscalYearArchivesPage),
        [nameof(UsersSettingsPage)] = typeof(UsersSettingsPage),
        [nameof(DevicesSettingsPage)] = typeof(DevicesSettingsPage),
        [nameof(ReceiptMonitoringSettingsPage)] = typeof(ReceiptMonitoringSettingsPage),
        [nameof(ConnectorSettingsPage)] = typeof(ConnectorSettingsPage),
        [nameof(PreferencesDataSettingsPage)] = typeof(PreferencesDataSettingsPage),
        [nameof(LicenseSettingsPage)] = typeof(LicenseSettingsPage),
        [nameof(LegalPoliciesSettingsPage)] = typeof(LegalPoliciesSettingsPage),
        [nameof(HelpUpdatesSettingsPage)] = typeof(HelpUpdatesSettingsPage),
    };

    private readonly IServiceProvider _services;
    private readonly Dictionary<string, SettingsSection> _sections = [];
    private SettingsSection? _current;
    private string? _currentRoute;
    private bool _shellNavAllowed;
    private bool _switching;
    private bool _deactivated;

    // A master→detail rail/pane on phone only, decided at runtime
    // from the device idiom.
    private static bool IsPhone => DeviceInfo.Current.Idiom == DeviceIdiom.Phone;

    public SettingsView(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        Rail.SectionSelected += OnRailSectionSelected;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Attach once — do not double-subscribe across repeated Settings appearances.
        if (Shell.Current is not null)
        {
            // Removing before adding keeps exactly one subscription, even if OnDisappearing did
            // not run between two appearances.
            Shell.Current.Navigating -= OnShellNavigating;
            Shell.Current.Navigating += OnShellNavigating;
        }

        // Re-evaluate the rail's role-dependent visible items on every appearance.
        Rail.RefreshRoleVisibilityAsync();

        // A section deactivated when Settings was left is activated again on return.
        if (_deactivated)
        {
            _deactivated = false;
            _ = _current?.OnActivatedAsync();
        }

        // One-shot deep link: a pending section overrides the default one.
        if (!string.IsNullOrEmpty(SettingsNavigationIntent.PendingSection))
        {
            // Cleared before switching so the deep link applies to this appearance only and never
            // reopens on later ones.
            var route = SettingsNavigationIntent.PendingSection!;
            SettingsNavigationIntent.PendingSection = null;
            // A deep link skips the phone menu-first step and the landing seed, opening the
            // requested section directly.
            _ = SwitchToAsync(route);
            return;
        }

        if (IsPhone)
        {
            ShowMenu();
            return; // Menu first on phone
        }

        // Seed the region once, on the first appearance.
        if (_current is null)
        {
            // On later appearances the cached current section stays on screen instead of going
            // back to landing.
            _ = SwitchToAsync(nameof(SettingsLandingSection));
        }
    }

    private void ShowMenu()
    {
        // Tablet and desktop always show rail and pane together, so these toggles only act on
        // phones.
        if (!IsPhone)
        {
            return;
        }

        Rail.IsVisible = true;
        DetailPane.IsVisible = false;
        BackBar.IsVisible = false;
    }

    private void ShowDetail()
    {
        if (!IsPhone)
        {
            return;
        }

        Rail.IsVisible = false;
        DetailPane.IsVisible = true;
        BackBar.IsVisible = true;
    }

    private async void OnBackToMenu(object? sender, TappedEventArgs e)
    {
        // Returning to the phone menu also counts as leaving the section, so it is blocked while
        // edits are unsaved.
        if (_current is not null && !await _current.CanLeaveAsync())
        {
            return;
        }

        ShowMenu();
    }

    public void GoToSection(string route) => _ = GoToSectionAsync(route);

    public Task GoToSectionAsync(string route) => SwitchToAsync(route);

    protected override void OnDisappearing()
    {
        if (Shell.Current is not null)
        {
            // Unhooked here so a Settings page that is not showing never blocks app-wide
            // navigation.
            Shell.Current.Navigating -= OnShellNavigating;
        }

        base.OnDisappearing();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // A dialog opened over the section keeps it active; only leaving Settings deactivates it.
        if (_current is null || Navigation.ModalStack.Contains(args.DestinationPage))
            return;
        _current.OnDeactivated();
        _deactivated = true;
    }

    private async void OnRailSectionSelected(object? sender, string route) =>
        await SwitchToAsync(route);

    private async Task SwitchToAsync(string route)
    {
        // A second selection that arrives while a leave prompt or activation is still awaited is
        // dropped, not queued, so two switches never interleave.
        if (_switching)
        {
            return;
        }

        if (route == _currentRoute)
        {
            // Re-selecting the current section just reopens its pane — never
            // dirty-blocked.
            Rail.SetActive(route);
            ShowDetail();
            return;
        }

        // An unknown route is ignored and leaves the current section and rail selection unchanged.
        if (!RouteTypes.TryGetValue(route, out var type))
        {
            return;
        }

        try
        {
            _switching = true;

            // Leaving an edited pane is blocked while it is dirty; on a cancelled
            // switch, restore the rail selection to the pane that is still on screen.
            if (_current is not null && !await _current.CanLeaveAsync())
            {
                // The rail has already highlighted the tapped row, so a refused leave moves the
                // highlight back to the section still shown.
                if (_currentRoute is not null)
                {
                    Rail.SetActive(_currentRoute);
                }

                return; // host switch is cancelable
            }

            // Sections are resolved once from the container and cached.
            if (!_sections.TryGetValue(route, out var section))
            {
                // Resolved only on the first visit to a route; later visits reuse this instance,
                // so the section keeps its state and data between selections.
                section = (SettingsSection)_services.GetRequiredService(type);
                section.HostPage = this;
                _sections[route] = section;
            }

            // Deactivate the outgoing section before it is removed, so only one section is ever
            // active.
            _current?.OnDeactivated();
            SectionRegion.Children.Clear();
            SectionRegion.Children.Add(section);
            _current = section;
            _currentRoute = route;
            Rail.SetActive(route);
            // Selecting a rail row opens the detail pane (no-op on tablet/desktop).
            ShowDetail();

            // Activate the section and wait until its data load finishes. Not
            // dirty-blocked: the switch already passed CanLeaveAsync above.
            await section.OnActivatedAsync();
        }
        catch (Exception ex)
        {
            // A failed resolve or activation is logged and swallowed; the finally still clears the
            // switching flag so the rail stays usable.
            System.Diagnostics.Debug.WriteLine($"CalneRel: settings switch to \"{route}\" failed: {ex}");
        }
        finally
        {
            _switching = false;
        }
    }

    // Blocks host-level navigations (sidebar, route push, window "back") while a
    // section is dirty. The app's dialogs are modal pages that the Shell pushes under a
    // generated route ("D_FAULT_…") and pops while one is on the modal stack: they
    // open over the section and keep its edits, so they pass.
    private void OnShellNavigating(object? sender, ShellNavigatingEventArgs e)
    {
        if (_current is null || !_current.IsDirty || _shellNavAllowed
            || Navigation.ModalStack.Count > 0 || e.Target.Location.OriginalString.StartsWith("D_FAULT_"))
        {
            return;
        }

        var target = e.Target.Location.OriginalString;
        e.Cancel();

        // Cancel first (handler is synchronous), then ask — leaving needs the
        // two-button Cancel/Leave prompt.
        Dispatcher.Dispatch(async () =>
        {
            // Runs after the handler has returned, so the target is captured as a string and the
            // navigation is re-issued rather than resumed; a Cancel answer leaves the user on this
            // page.
            if (!await _current.CanLeaveAsync())
            {
                return;
            }

            // Lets the re-issued GoToAsync pass through this same handler instead of being
            // cancelled again; the finally clears it even if that navigation throws.
            _shellNavAllowed = true;
            try
            {
                await Shell.Current.GoToAsync(target);
            }
            finally
            {
                _shellNavAllowed = false;
            }
        });
    }

    protected override bool OnBackButtonPressed()
    {
        // Phone in detail: back returns to the menu instead of leaving Settings.
        if (IsPhone && DetailPane.IsVisible)
        {
            // The handler must answer synchronously, so the press is consumed now and the prompt
            // runs afterwards; a clean section moves to the menu without prompting.
            Dispatcher.Dispatch(async () =>
            {
                if (_current is null || await _current.CanLeaveAsync())
                {
                    ShowMenu();
                }
            });
            return true;
        }

        if (_current is null || !_current.IsDirty)
        {
            return base.OnBackButtonPressed();
        }

        // Same pattern for a dirty section: the back press is swallowed, and ".." is issued only
        // once the user agrees to leave.
        Dispatcher.Dispatch(async () =>
        {
            if (await _current.CanLeaveAsync())
            {
                await Shell.Current.GoToAsync("..");
            }
        });

        return true;
    }
}
