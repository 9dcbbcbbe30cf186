/*
 * Settings side rail: tapping an item raises SectionSelected with a page route name, and the host
 * calls SetActive with a route to highlight the matching item. Management items start hidden and
 * appear through RefreshRoleVisibilityAsync, which gets the authentication service from the rail's
 * handler context and asks RolePolicy about the current user. That service can only be reached
 * once a handler exists, so the refresh runs on both Loaded and HandlerChanged. Highlight colors
 * come from application resources, with fixed fallback colors when a key is missing.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using CalneRel.Services;

namespace CalneRel.Views
{
    public partial class SettingsNavigationRail : ContentView
    {
        /// <summary>
        /// Carries the tapped item's route string. The home item sends "SettingsLandingSection",
        /// which matches no rail item.
        /// </summary>
        public event EventHandler<string>? SectionSelected;

        public SettingsNavigationRail()
        {
            InitializeComponent();

            // Hidden by default; RefreshRoleVisibilityAsync() shows the
            // management sections once the current user's role is known.
            FiscalButton.IsVisible = false;
            BusinessButton.IsVisible = false;
            ArchivesButton.IsVisible = false;
            UsersButton.IsVisible = false;
            DevicesButton.IsVisible = false;
            MonitoringButton.IsVisible = false;
            ConnectorButton.IsVisible = false;
            LicenseButton.IsVisible = false;
            LegalButton.IsVisible = false;
            // The group header follows the same admin rule as the items under it, so it never
            // shows above an empty group.
            FiscalGroupHeader.IsVisible = false;

            Loaded += (_, _) => RefreshRoleVisibilityAsync();
            // If Loaded fires before a handler is attached, that refresh returns early, and this
            // trigger catches the later attach. A null Handler means detaching, so the refresh is
            // skipped.
            HandlerChanged += (_, _) =>
            {
                if (Handler != null)
                    RefreshRoleVisibilityAsync();
            };
        }

        /// <summary>
        /// Shows the management sections to admins and the users section to those
        /// who may manage users. Called on load and whenever the rail gets a handler.
        /// </summary>
        public async Task RefreshRoleVisibilityAsync()
        {
            try
            {
                // The service comes from the handler's MAUI context. With no handler yet, auth is
                // null and the early return below keeps the hidden defaults.
                var auth = Handler?.MauiContext?.Services
                    .GetService<CalneRel.Services.Interfaces.IAuthenticationService>();
                if (auth == null) return;

                var user = await auth.GetCurrentUserAsync();
                var isAdmin = RolePolicy.IsAdmin(user);

                FiscalButton.IsVisible = isAdmin;
                BusinessButton.IsVisible = isAdmin;
                ArchivesButton.IsVisible = isAdmin;
                // Users visibility has its own policy check, so a non-admin who may manage users
                // sees this item while every other management item stays hidden.
                UsersButton.IsVisible = RolePolicy.CanManageUsers(user);
                DevicesButton.IsVisible = isAdmin;
                // Monitoring is desktop-only and admins-only.
                MonitoringButton.IsVisible = isAdmin && (OperatingSystem.IsWindows() || OperatingSystem.IsMacCatalyst());
                ConnectorButton.IsVisible = isAdmin;
                LicenseButton.IsVisible = isAdmin;
                LegalButton.IsVisible = isAdmin;
                FiscalGroupHeader.IsVisible = isAdmin;
            }
            catch (Exception)
            {
                // Leave defaults on error; highlighting still works.
            }
        }

        /// <summary>Highlights the rail item matching <paramref name="route"/>.</summary>
        public void SetActive(string route)
        {
            // Unknown routes, including "SettingsLandingSection", map to null. No item then equals
            // active, so every item is drawn inactive.
            var active = ItemForRoute(route);
            // The home item is not in this list, so it never gets highlighted styling.
            foreach (var item in new[]
            {
                AccountButton, UsersButton, FiscalButton, BusinessButton, ArchivesButton,
                DevicesButton, MonitoringButton, ConnectorButton, PreferencesButton,
                LicenseButton, LegalButton, HelpUpdatesButton
            })
            {
                SetActiveVisual(item, item == active);
            }
        }

        /// <summary>
        /// These route names must match the strings that the tap handlers pass to Select. A
        /// mismatch leaves that item unhighlighted after navigation.
        /// </summary>
        private Border? ItemForRoute(string route) => route switch
        {
            "AccountSecuritySettingsPage" => AccountButton,
            "FiscalSettingsPage" => FiscalButton,
            "BusinessReceiptSettingsPage" => BusinessButton,
            "FiscalYearArchivesPage" => ArchivesButton,
            "UsersSettingsPage" => UsersButton,
            "DevicesSettingsPage" => DevicesButton,
            "ReceiptMonitoringSettingsPage" => MonitoringButton,
            "ConnectorSettingsPage" => ConnectorButton,
            "PreferencesDataSettingsPage" => PreferencesButton,
            "LicenseSettingsPage" => LicenseButton,
            "LegalPoliciesSettingsPage" => LegalButton,
            "HelpUpdatesSettingsPage" => HelpUpdatesButton,
            _ => null
        };

        private static void SetActiveVisual(Border item, bool active)
        {
            if (item == null) return;
            var res = Application.Current?.Resources;
            // Uses the resource only when the key exists and holds a Color. For example, a missing
            // "PrimaryContainer" key yields SlateBlue.
            Color Get(string key, Color fallback) =>
                res != null && res.TryGetValue(key, out var v) && v is Color c ? c : fallback;

            var background = active ? Get("PrimaryContainer", Colors.SlateBlue) : Colors.Transparent;
            // Inactive items get a transparent background and OnSurfaceVariant text, or gray when
            // that key is absent.
            var foreground = active ? Get("OnPrimaryContainer", Colors.White) : Get("OnSurfaceVariant", Colors.Gray);

            item.BackgroundColor = background;

            // Only Labels that are direct children of a Grid content are restyled. Any other
            // content layout keeps only the background change.
            if (item.Content is Grid grid)
            {
                foreach (var child in grid.Children)
                {
                    if (child is Label label)
                    {
                        label.TextColor = foreground;
                        // Only the label in grid column 1 switches to bold when active. Labels in
                        // other columns change color only.
                        if (Grid.GetColumn(label) == 1)
                            label.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing happens when there are no subscribers.
        /// </summary>
        private void Select(string route) => SectionSelected?.Invoke(this, route);

        private void OnHomeTapped(object? sender, TappedEventArgs e) => Select("SettingsLandingSection");

        private void OnAccountClicked(object? sender, TappedEventArgs e) => Select("AccountSecuritySettingsPage");

        private void OnFiscalClicked(object? sender, TappedEventArgs e) => Select("FiscalSettingsPage");

        private void OnBusinessClicked(object? sender, TappedEventArgs e) => Select("BusinessReceiptSettingsPage");

        private void OnArchivesClicked(object? sender, TappedEventArgs e) => Select("FiscalYearArchivesPage");

        private void OnUsersClicked(object? sender, TappedEventArgs e) => Select("UsersSettingsPage");

        private void OnDevicesClicked(object? sender, TappedEventArgs e) => Select("DevicesSettingsPage");

        private void OnMonitoringClicked(object? sender, TappedEventArgs e) => Select("ReceiptMonitoringSettingsPage");

        private void OnConnectorClicked(object? sender, TappedEventArgs e) => Select("ConnectorSettingsPage");

        private void OnPreferencesClicked(object? sender, TappedEventArgs e) => Select("PreferencesDataSettingsPage");

        private void OnLicenseClicked(object? sender, TappedEventArgs e) => Select("LicenseSettingsPage");

        private void OnLegalClicked(object? sender, TappedEventArgs e) => Select("LegalPoliciesSettingsPage");

        private void OnHelpUpdatesClicked(object? sender, TappedEventArgs e) => Select("HelpUpdatesSettingsPage");
    }
}
