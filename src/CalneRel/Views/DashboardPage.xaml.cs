using CalneRel.Services;
using CalneRel.Services.Notifications;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class DashboardPage : ContentPage
{
    /// <summary>
    /// Wires the notification bell to the live <see cref="NotificationBadgeService"/>.
    /// Resolved lazily (not constructor-injected) from the application's service provider.
    /// </summary>
    private NotificationBadgeService? _badges;

    private void HookBadge()
    {
        // The ??= operator caches the first successful lookup. If the handler or MauiContext isn't
        // ready, the badge stays unhooked, and the next OnAppearing tries again.
        _badges ??= Application.Current?.Handler?.MauiContext?.Services.GetService<NotificationBadgeService>();
        if (_badges is null) return;

        // Hooked on every appearing and unhooked on every disappearing. If the two calls stop
        // pairing up, the handler gets added twice and Apply runs twice for each change.
        _badges.Changed += OnBadgeChanged;
        // Applies the current state straight away, because Changed only fires on later updates.
        Bell.Apply(_badges.Current);
    }

    private void UnhookBadge()
    {
        if (_badges is not null) _badges.Changed -= OnBadgeChanged;
    }

    private void OnBadgeChanged(object? sender, BadgeState state)
    {
        Bell.Apply(state);
    }

    private const double MOBILE_WIDTH_THRESHOLD = 800.0;
    private bool? _lastIsDesktop;
    private readonly SetupReadinessViewModel _readiness;

    public DashboardPage(DashboardViewModel viewModel, SetupReadinessViewModel readiness)
    {
        InitializeComponent();
        BindingContext = viewModel;

        // Owned here (not injected into DashboardViewModel) so its DependencyService
        // lookup stays out of the dashboard VM's constructor.
        _readiness = readiness;
        ReadinessCard.BindingContext = readiness;
        ReadinessTab.BindingContext = readiness;

        DeviceIdiom idiom = DeviceInfo.Idiom;
        // Tablets count as desktop here, but this only guesses from the idiom before sizing. Once
        // the page has a real Width, ApplyResponsiveLayout replaces the guess using the 800
        // threshold.
        bool isDesktop = idiom == DeviceIdiom.Desktop || idiom == DeviceIdiom.Tablet;
        _lastIsDesktop = isDesktop;
        SetLayout(isDesktop);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        HookBadge();
        // Apply responsive layout once the page has actually been sized by the
        // host window — matches the BankPage pattern so first paint is correct
        // regardless of how OnSizeAllocated behaves on this platform.
        _lastIsDesktop = null;
        // Resetting the cache first forces SetLayout to run even when the width class hasn't
        // changed. This reapplies the grid definitions each time the page appears, not only when
        // the width crosses the threshold.
        ApplyResponsiveLayout();

        if (BindingContext is DashboardViewModel vm)
        {
            // Live connectivity/queue indicator — subscribed only while visible.
            vm.HookLiveStatus();
            // The live status hook comes before the await, so it is in place even while the load
            // is still pending.
            await vm.InitializeAsync();
        }

        // Setup readiness is independent of the data ViewModel (no tenant
        // needed), so it refreshes on its own — including the first,
        // delayed auto-open of the guided Setup step until onboarding is
        // done (see SetupReadinessViewModel.OnDashboardAppearingAsync).
        try
        {
            await _readiness.OnDashboardAppearingAsync();
        }
        catch (Exception ex)
        {
            // Data loads even if this overlay fails.
            System.Diagnostics.Debug.WriteLine(
                $"[DashboardPage] Setup readiness load failed: {ex}");
        }

        // Tenant label is loaded independently of the dashboard data ViewModel
        // (no tenant needed to load it) and cached — see
        // FiscalIdentityText. Display-only; failure leaves the label blank.
        BusinessIdentityLabel.Text = await FiscalIdentityText.GetCompactAsync();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        ApplyResponsiveLayout();
    }

    private void ApplyResponsiveLayout()
    {
        // Before the page is measured, Width is -1 or NaN. Classifying it at that point would pick
        // the mobile layout and cache it.
        if (Width <= 0 || double.IsNaN(Width)) return;
        // A width of exactly 800 counts as desktop. For example, 799 gives the stacked layout and
        // 800 gives side by side.
        bool isDesktop = Width >= MOBILE_WIDTH_THRESHOLD;
        // Only a change between desktop and mobile rebuilds the grids. Without this guard, every
        // OnSizeAllocated call would clear and re-add the row and column definitions.
        if (_lastIsDesktop == isDesktop) return;
        _lastIsDesktop = isDesktop;
        SetLayout(isDesktop);
    }

    private void SetLayout(bool isDesktop)
    {
        try
        {
            if (isDesktop)
            {
                // Desktop / tablet: 3 KPI cards side-by-side, then 2 content panels side-by-side.
                KpiGrid.ColumnDefinitions.Clear();
                KpiGrid.RowDefinitions.Clear();
                KpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                KpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                KpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                KpiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                KpiGrid.ColumnSpacing = 16;
                KpiGrid.RowSpacing = 0;
                PlaceCard(KpiCard0, 0, 0);
                PlaceCard(KpiCard1, 1, 0);
                PlaceCard(KpiCard2, 2, 0);

                ContentGrid.ColumnDefinitions.Clear();
                ContentGrid.RowDefinitions.Clear();
                // A 2:1 star split gives the first content panel two-thirds of the width. For
                // example, with 900 of width left after spacing, the panels get 600 and 300.
                ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ContentGrid.ColumnSpacing = 16;
                ContentGrid.RowSpacing = 0;
                PlaceCard(ContentCard0, 0, 0);
                PlaceCard(ContentCard1, 1, 0);
            }
            else
            {
                // Mobile: stack everything vertically, full width.
                KpiGrid.ColumnDefinitions.Clear();
                KpiGrid.RowDefinitions.Clear();
                KpiGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // One Auto row for each KPI card. The count has to match the three PlaceCard calls
                // below.
                for (int i = 0; i < 3; i++)
                    KpiGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                KpiGrid.ColumnSpacing = 0;
                KpiGrid.RowSpacing = 24;
                PlaceCard(KpiCard0, 0, 0);
                PlaceCard(KpiCard1, 0, 1);
                PlaceCard(KpiCard2, 0, 2);

                ContentGrid.ColumnDefinitions.Clear();
                ContentGrid.RowDefinitions.Clear();
                ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                ContentGrid.ColumnSpacing = 0;
                ContentGrid.RowSpacing = 24;
                PlaceCard(ContentCard0, 0, 0);
                PlaceCard(ContentCard1, 0, 1);
            }
        }
        catch (Exception ex)
        {
            // Layout swap must not crash the dashboard during navigation.
            System.Diagnostics.Debug.WriteLine($"[DashboardPage] Layout swap failed: {ex}");
        }
    }

    /// <summary>
    /// Only sets the attached Grid position. The card must already be a child of the grid it is
    /// placed in.
    /// </summary>
    private static void PlaceCard(View card, int col, int row)
    {
        Grid.SetColumn(card, col);
        Grid.SetRow(card, row);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        UnhookBadge();
        // Pairs with HookLiveStatus in OnAppearing, so the subscription only lasts while the page
        // is visible.
        if (BindingContext is DashboardViewModel vm) vm.UnhookLiveStatus();
    }

    private async void OnNeedsReviewTapped(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("//FiscalLedgerPage");
        }
        catch (Exception ex)
        {
            // Navigation must never crash the dashboard.
            System.Diagnostics.Debug.WriteLine(
                $"[DashboardPage] Navigation to FiscalLedgerPage failed: {ex}");
        }
    }

    private async void OnLicenseBannerTapped(object? sender, EventArgs e)
    {
        try
        {
            // Set before navigating so the Settings page can open the licence section when it
            // appears.
            SettingsNavigationIntent.PendingSection = "LicenseSettingsPage";
            await Shell.Current.GoToAsync("//Settings");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[DashboardPage] Navigation to Settings (License) failed: {ex}");
        }
    }

    private void OnMenuClicked(object? sender, EventArgs e)
    {
        try
        {
            // Shell.Current can be null when there is no Shell host, so the check avoids an
            // exception there.
            if (Shell.Current is not null)
                Shell.Current.FlyoutIsPresented = true;
        }
        catch (Exception ex)
        {
            // Opening the drawer must never crash the dashboard.
            System.Diagnostics.Debug.WriteLine(
                $"[DashboardPage] Failed to open flyout: {ex}");
        }
    }
}
