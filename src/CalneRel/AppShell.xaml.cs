using Microsoft.Extensions.DependencyInjection;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Notifications;
using CalneRel.Resources.Strings;
using System.Diagnostics;
using System.Windows.Input;

namespace CalneRel
{
    public partial class AppShell : Shell
    {
        private const string ToastWrapId = "TelradorToastWrapRoot";

        private readonly IAuthenticationService _authService;
        private readonly IAlertService _alertService;
        private readonly IToastService _toastService;
        private readonly NotificationBadgeService _notificationBadges;
        private readonly IServiceProvider _services;
        private readonly CalneRel.Core.Navigation.HeavyPageActivation _heavyPages = new();
        private bool _hasNavigatedOnce = false;
        private bool _isUserMenuOpen;
#if WINDOWS
        private Microsoft.UI.Xaml.UIElement? _userMenuNativeElement;
#endif
        public AppShell(
            IAuthenticationService authService,
            IAlertService alertService,
            IToastService toastService,
            NotificationBadgeService notificationBadges,
            IServiceProvider services)
        {
            InitializeComponent();
            UserMenuPanel.HandlerChanged += OnUserMenuPanelHandlerChanged;
            AppVersionLabel.Text = "v" + CalneRel.Services.AppVersionDisplay.Current();
            _authService = authService;
            _alertService = alertService;
            _toastService = toastService;
            _notificationBadges = notificationBadges;
            _services = services;
            SwitchToAtkAuditCommand = new Command(async () =>
            {
                CloseUserMenu();
                await SwitchToAtkAuditAccessAsync();
            });

            LogoutCommand = new Command(async () =>
            {
                CloseUserMenu();
                // Logout clears the password-change block before the confirmation, whose dialog opens
                // through shell navigation that the block would cancel; a user who stays signed in is
                // held to the change again.
                var mustChangePassword = CalneRel.Core.Accounts.PasswordChangeGate.IsBlocked;
                CalneRel.Core.Accounts.PasswordChangeGate.Satisfied();
                if (!await LogoutAsync() && mustChangePassword)
                    CalneRel.Core.Accounts.PasswordChangeGate.Require();
            });
            // The inspector gate is optional; without it no session-end handler is attached.
            try
            {
                var gate = services.GetService<CalneRel.Services.IAtkInspectorGate>();
                if (gate != null)
                {
                    gate.SessionEnded += OnOfficialSessionEnded;
                }
            }
            catch (Exception)
            {
            }
            // The shell binds to itself so the XAML can use the commands and header properties
            // declared here.
            BindingContext = this;

            RegisterRoutes();

            // On desktop and WinUI the flyout stays as an overlay; the dismissal checks elsewhere
            // close it only in other modes.
            if (DeviceInfo.Idiom == DeviceIdiom.Desktop || DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                FlyoutBehavior = FlyoutBehavior.Flyout;
            }
        }

        public ICommand LogoutCommand { get; }

        public ICommand SwitchToAtkAuditCommand { get; }

        public bool IsUserMenuOpen
        {
            get => _isUserMenuOpen;
            private set
            {
                if (_isUserMenuOpen == value) return;
                _isUserMenuOpen = value;
                OnPropertyChanged();
                // The chevron may not exist yet while the XAML is loading, so it is null-checked.
                if (UserMenuChevron is not null)
                    UserMenuChevron.Rotation = value ? 180 : 0;
            }
        }

        // Header identity.
        private string _currentUserDisplayName = "MimeNia";
        private string _currentUserRole = string.Empty;
        private string _currentUserInitial = "P";

        public string CurrentUserDisplayName
        {
            get => _currentUserDisplayName;
            private set { if (_currentUserDisplayName == value) return; _currentUserDisplayName = value; OnPropertyChanged(); }
        }

        public string CurrentUserRole
        {
            get => _currentUserRole;
            private set { if (_currentUserRole == value) return; _currentUserRole = value; OnPropertyChanged(); }
        }

        public string CurrentUserInitial
        {
            get => _currentUserInitial;
            private set { if (_currentUserInitial == value) return; _currentUserInitial = value; OnPropertyChanged(); }
        }

        // Resolve a heavy page into its shell content the first time a navigation
        // targets its route.
        private void PinHeavyPage(string route)
        {
            // ShouldCreate decides once per route; a later navigation to the same route does
            // nothing here, even if resolving the page threw.
            if (!_heavyPages.ShouldCreate(route))
            {
                return;
            }

            // Route text arrives as "//SalesPage" or similar, so slashes and spaces are trimmed
            // before matching; routes with further segments match no case and nothing is created.
            var page = route.Trim().Trim('/');
            try
            {
                switch (page)
                {
                    case "DashboardPage":
                        DashboardShell.Content = _services.GetRequiredService<CalneRel.Views.DashboardPage>();
                        break;
                    case "SalesPage":
                        SalesShell.Content = _services.GetRequiredService<CalneRel.Views.SalesPage>();
                        break;
                    case "ProductsPage":
                        ProductsShell.Content = _services.GetRequiredService<CalneRel.Views.ProductsPage>();
                        break;
                    case "TransactionsPage":
                        TransactionsShell.Content = _services.GetRequiredService<CalneRel.Views.TransactionsPage>();
                        break;
                    case "ReportsPage":
                        ReportsShell.Content = _services.GetRequiredService<CalneRel.Views.ReportsPage>();
                        break;
                    case "FiscalLedgerPage":
                        FiscalLedgerShell.Content = _services.GetRequiredService<CalneRel.Views.FiscalLedgerPage>();
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        private async void OnNewTransactionClicked(object? sender, EventArgs e)
        {
            try
            {
                CloseUserMenu();
                if (FlyoutBehavior != FlyoutBehavior.Flyout)
                    this.FlyoutIsPresented = false;
                await GoToAsync("//SalesPage");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
            }
        }

        private async void OnSettingsTapped(object? sender, TappedEventArgs e)
        {
            try
            {
                CloseUserMenu();
                if (FlyoutBehavior != FlyoutBehavior.Flyout)
                    this.FlyoutIsPresented = false;
                await GoToAsync("//Settings");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error: {ex.Message}");
            }
        }

        public bool CanAccessAuditorDashboard
        {
            get => _canAccessAuditorDashboard;
            private set
            {
                if (_canAccessAuditorDashboard != value)
                {
                    _canAccessAuditorDashboard = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _canAccessAuditorDashboard;

        /// <summary>
        /// The official session ended: pull navigation off the closed surface,
        /// marshalled to the UI thread.
        /// </summary>
        private void OnOfficialSessionEnded(object? sender, string reason)
        {
            try
            {
                // Session end can be raised off the UI thread, so navigation is dispatched.
                Dispatcher.Dispatch(async () => await LeaveOfficialAuditRootAsync());
            }
            catch (Exception)
            {
            }
        }

        private async Task LeaveOfficialAuditRootAsync()
        {
            try
            {
                // Navigation moves only when the current location is one of the audit routes;
                // otherwise the user stays where they are.
                if (!IsOnAtkRoute())
                {
                    return;
                }
                // If the setup check throws, the app is treated as configured.
                var configured = true;
                try { configured = !await _authService.NeedsInitialSetupAsync(); }
                catch (Exception) { }
                await GoToAsync(CalneRel.Core.Audit.AtkInspectorSessionEnd.RouteAfterSession(configured));
            }
            catch (Exception) { }
        }

        private bool IsOnAtkRoute()
        {
            // The route match is a case-insensitive substring test on the full location, so any
            // route containing these names counts as an audit route.
            var location = CurrentState?.Location?.OriginalString ?? "";
            return location.Contains("AtkAuditSession", StringComparison.OrdinalIgnoreCase)
                || location.Contains("AtkInspectorAccessPage", StringComparison.OrdinalIgnoreCase)
                || location.Contains("AuditorDashboard", StringComparison.OrdinalIgnoreCase);
        }

        protected override void OnNavigating(ShellNavigatingEventArgs args)
        {
            base.OnNavigating(args);
            CloseUserMenu();

            var targetText = args.Target?.Location?.OriginalString ?? string.Empty;
            // Heavy pages are resolved before the gates run, so a target may be created even if
            // this navigation is then cancelled.
            PinHeavyPage(targetText);

            // Official session gate: expiry and route confinement.
            try
            {
                // The gate is resolved through the handler's services here; before a handler
                // exists this yields null, isOfficial is false and only the later checks apply.
                var inspector = Handler?.MauiContext?.Services.GetService<CalneRel.Services.IAtkInspectorGate>();
                var isOfficial = inspector?.HasOfficialPrincipal ?? false;
                if (isOfficial && inspector!.IsExpiring)
                {
                    // End the expired session, then leave the official surface.
                    args.Cancel();
                    Dispatcher.Dispatch(async () =>
                    {
                        try
                        {
                            try { await inspector.EndAsync("TimedOut"); }
                            catch (Exception) { }
                        }
                        finally
                        {
                            await LeaveOfficialAuditRootAsync();
                        }
                    });
                    return;
                }
                // Any non-expiring navigation refreshes the inspector session, including
                // navigations that the policy checks below then cancel.
                inspector?.Touch();
                // An official principal may only reach routes the inspector access policy allows;
                // other targets are cancelled in place without a redirect.
                if (isOfficial && !CalneRel.Core.Audit.AtkInspectorAccessPolicy.MayNavigateTo(
                        targetText, CalneRel.Core.Audit.AuditAccessContext.AtkInspector))
                {
                    args.Cancel();
                    return;
                }

                // This runs for non-official users too, so entering the official audit surface
                // without an official principal cancels and sends navigation away from the audit
                // routes.
                if (!CalneRel.Core.Audit.AtkInspectorAccessPolicy.MayEnterOfficialAuditSurface(
                        targetText, isOfficial))
                {
                    args.Cancel();
                    Dispatcher.Dispatch(async () => await LeaveOfficialAuditRootAsync());
                    return;
                }
            }
            catch (Exception)
            {
                // No inspector service: fall through to the remaining checks.
            }

            if (!CalneRel.Core.Accounts.PasswordChangeGate.MayNavigateTo(
                    targetText, CalneRel.Core.Accounts.PasswordChangeGate.IsBlocked))
            {
                args.Cancel();
                // Navigation cannot be started from inside the navigating event, so
                // the redirect to Settings is dispatched.
                Dispatcher.Dispatch(async () =>
                {
                    try
                    {
                        if (FlyoutBehavior != FlyoutBehavior.Flyout)
                            this.FlyoutIsPresented = false;
                        await _alertService.ShowAlertAsync(
                            AppResources.ChangePasswordRequiredTitle,
                            AppResources.DefaultPasswordMsg,
                            AppResources.OkBtn);
                        await GoToAsync("//Settings");
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            else if (targetText.IndexOf("SetupReadinessGuide", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                args.Cancel();
                Dispatcher.Dispatch(async () =>
                {
                    try
                    {
                        if (FlyoutBehavior != FlyoutBehavior.Flyout)
                            this.FlyoutIsPresented = false;
                        // The dashboard navigation is awaited before the panel is opened, so the
                        // panel opens on the dashboard rather than the page being left.
                        await GoToAsync("//DashboardPage");
                        await _services.GetRequiredService<CalneRel.ViewModels.SetupReadinessViewModel>().OnPanelOpenedAsync();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Setup readiness guide redirect failed: {ex.Message}");
                    }
                });
            }
        }

        /// <summary>
        /// The display name falls back from full name to username to "MimeNia", so it is never
        /// empty and the initial can always take its first character.
        /// </summary>
        private void UpdateCurrentUserSummary(Models.Database.User? user)
        {
            var name = user?.FullName?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = user?.Username?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = "MimeNia";

            CurrentUserDisplayName = name;
            CurrentUserRole = user?.Role?.Trim() ?? string.Empty;
            // Example: a full name of "  ana " becomes "ana" with initial "A".
            CurrentUserInitial = name[..1].ToUpperInvariant();
        }

        /// <summary>
        /// Wraps the current page's content in a grid once, layering the menu backdrop,
        /// notification dropdown and toasts above it.
        /// </summary>
        private void AttachToastHost()
        {
            // Modal pages are left untouched so their content is not rewrapped.
            if (Shell.Current?.Navigation?.ModalStack?.Count > 0)
                return;

            if (CurrentPage is not ContentPage page || page.Content is not View oldContent)
                return;

            // The AutomationId marks an already wrapped page, which stops a page from being
            // wrapped twice.
            if (oldContent is Grid g && g.AutomationId == ToastWrapId)
                return;

            var wrap = new Grid { AutomationId = ToastWrapId };
            // The original content is detached by replacing it before it is added to the wrap, so
            // it only has one parent.
            page.Content = wrap;
            wrap.Add(oldContent);

            var dismiss = new BoxView
            {
                AutomationId = "UserMenuDismissBackdrop",
                Color = Colors.Transparent,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            // The transparent backdrop is visible only while the user menu is open, catching
            // outside taps to close it.
            dismiss.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(IsUserMenuOpen), source: this));
            var dismissTap = new TapGestureRecognizer();
            dismissTap.Tapped += (_, _) => CloseUserMenu();
            dismiss.GestureRecognizers.Add(dismissTap);
            wrap.Add(dismiss);

            // Order matters: the dropdown and toasts are added after the backdrop so they sit
            // above it and stay tappable.
            TryAddNotificationDropdown(wrap);
            wrap.Add(new CalneRel.Controls.ToastHost(_toastService));
        }

        private void TryAddNotificationDropdown(Grid wrap)
        {
            try
            {
                var services = Application.Current?.Handler?.MauiContext?.Services;
                if (services is null)
                    return;

                var controller = services.GetService<NotificationDropdownController>();
                var center = services.GetService<INotificationCenter>();
                var auth = services.GetService<IAuthenticationService>();
                var navService = services.GetService<NotificationNavigationService>();

                // The dropdown is added only when all four services resolve; otherwise the page
                // gets toasts without it.
                if (controller is null || center is null || auth is null || navService is null)
                    return;

                wrap.Add(new CalneRel.Controls.NotificationDropdownHost(
                    controller,
                    center,
                    auth,
                    navService));
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Notification dropdown skipped: {ex.Message}");
            }
        }

        private async Task HandleLoginNavigation()
        {
            try
            {
                if (Shell.Current == null) return;

                if (_authService == null || _alertService == null)
                {
                    await Shell.Current.GoToAsync("//LoginPage");
                    return;
                }

                bool isLoggedIn = await _authService.IsAuthenticatedAsync();

                // The first call only sends an unauthenticated user to login; the logout
                // confirmation is asked only on later calls.
                if (!_hasNavigatedOnce)
                {
                    _hasNavigatedOnce = true;
                    if (isLoggedIn)
                        return;

                    await Shell.Current.GoToAsync("//LoginPage");
                    return;
                }

                if (isLoggedIn)
                {
                    bool wantsLogout = await _alertService.ShowConfirmationAsync(
                        AppResources.AlreadyLoggedInTitle,
                        AppResources.AlreadyLoggedInMsg,
                        AppResources.YesLogoutBtn,
                        AppResources.Cancel);

                    if (wantsLogout)
                    {
                        // Badges are rebuilt after logout so counts from the previous user do not
                        // remain.
                        await _authService.LogoutAsync();
                        await _notificationBadges.RebuildAsync();
                        await Shell.Current.GoToAsync("//LoginPage");
                    }
                }
                else
                {
                    await Shell.Current.GoToAsync("//LoginPage");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Navigation error: {ex.Message}");
                try
                {
                    if (Shell.Current != null)
                        await Shell.Current.GoToAsync("//LoginPage");
                }
                catch (Exception ex2)
                {
                    System.Diagnostics.Debug.WriteLine($"Fallback navigation error: {ex2.Message}");
                }
            }
        }

        private void RegisterRoutes()
        {
            Routing.RegisterRoute("AddProductModal", typeof(Views.AddProductModal));
            Routing.RegisterRoute("ReturnItemsPage", typeof(Views.ReturnItemsPage));
            Routing.RegisterRoute("NotificationsPage", typeof(Views.NotificationsPage));
            Routing.RegisterRoute("ProductImportPage", typeof(Views.ProductImportPage));
            Routing.RegisterRoute("AtkInspectorAccessPage", typeof(Views.AtkInspectorAccessPage));
        }

        public async Task NavigateToAuditorDashboardAsync()
        {
            try
            {
                var user = await _authService.GetCurrentUserAsync();
                if (user == null)
                {
                    await _alertService.ShowErrorAsync(AppResources.AuditorLoginRequiredMsg, null);
                    return;
                }

                // A signed-in user still needs the role check before the warning and navigation.
                if (!CalneRel.Services.RolePolicy.CanAccessAuditorDashboard(user))
                {
                    await _alertService.ShowErrorAsync(AppResources.AuditorAccessDeniedMsg, AppResources.AccessDeniedTitle);
                    return;
                }

                bool confirmed = await _alertService.ShowConfirmationAsync(
                    AppResources.AuditorAccess,
                    AppResources.AuditorAccessWarningMsg,
                    AppResources.YesContinueBtn,
                    AppResources.Cancel);

                if (confirmed)
                {
                    await Shell.Current.GoToAsync("//AuditorDashboard");
                }
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.AuditorAccessFailedFormat, ex.Message), null);
            }
        }

        private async Task SwitchToAtkAuditAccessAsync()
        {
            try
            {
                bool confirmed = await _alertService.ShowConfirmationAsync(
                    AppResources.AtkOfficialAccessSwitch,
                    AppResources.AtkOfficialAccessSwitchConfirmMsg,
                    AppResources.YesBtn,
                    AppResources.NoBtn);

                if (!confirmed)
                    return;

                // The normal user is logged out before the inspector access page opens, so the two
                // sessions never overlap.
                await _authService.LogoutAsync();
                await _notificationBadges.RebuildAsync();
                if (FlyoutBehavior != FlyoutBehavior.Flyout)
                    this.FlyoutIsPresented = false;
                await GoToAsync("//AtkInspectorAccessPage");
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LogoutFailedFormat, ex.Message), null);
            }
        }

        /// <summary>True when the user confirmed the logout.</summary>
        private async Task<bool> LogoutAsync()
        {
            bool confirmed = false;
            try
            {
                confirmed = await _alertService.ShowConfirmationAsync(
                    AppResources.Logout,
                    AppResources.LogoutConfirmMsg,
                    AppResources.YesBtn,
                    AppResources.NoBtn);

                if (confirmed)
                {
                    await _authService.LogoutAsync();
                    await _notificationBadges.RebuildAsync();
                    await Shell.Current.GoToAsync("//LoginPage");
                }
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LogoutFailedFormat, ex.Message), null);
            }
            return confirmed;
        }

        private void OnUserMenuAnchorClicked(object? sender, EventArgs e)
        {
            if (!IsUserMenuOpen)
            {
                // Opening the user menu closes the notification dropdown first so both are never
                // open together.
                try { Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services.GetService<CalneRel.Services.Notifications.NotificationDropdownController>()?.Close(); } catch { }
            }
            IsUserMenuOpen = !IsUserMenuOpen;
            if (IsUserMenuOpen)
                Dispatcher.Dispatch(() => AccountSecurityMenuButton?.Focus());
        }

        private void OnUserMenuPanelHandlerChanged(object? sender, EventArgs e)
        {
#if WINDOWS
            // The old native element is unhooked before the new one is taken, so a recreated
            // handler never leaves duplicate or stale key handlers.
            if (_userMenuNativeElement is not null)
                _userMenuNativeElement.KeyDown -= OnUserMenuNativeKeyDown;

            _userMenuNativeElement = UserMenuPanel.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            if (_userMenuNativeElement is not null)
                _userMenuNativeElement.KeyDown += OnUserMenuNativeKeyDown;
#endif
        }

#if WINDOWS
        private void OnUserMenuNativeKeyDown(object? sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (!IsUserMenuOpen || e.Key != Windows.System.VirtualKey.Escape)
                return;

            // Escape is marked handled only while the menu is open, so other Escape handling is
            // left alone.
            e.Handled = true;
            CloseUserMenu(restoreFocus: true);
        }
#endif

        private async void OnAccountSecurityMenuClicked(object? sender, EventArgs e)
        {
            CloseUserMenu();
            try
            {
                if (FlyoutBehavior != FlyoutBehavior.Flyout)
                    FlyoutIsPresented = false;

                // When Settings is already shown, the section is opened directly instead of
                // through the pending intent.
                if (CurrentPage is Views.SettingsView currentSettings)
                {
                    await currentSettings.GoToSectionAsync("AccountSecuritySettingsPage");
                    return;
                }

                Views.SettingsNavigationIntent.PendingSection = "AccountSecuritySettingsPage";
                try
                {
                    await GoToAsync("//Settings");
                }
                catch
                {
                    // The pending section is cleared only if it still holds this request, so an
                    // intent set elsewhere in the meantime is kept.
                    if (Views.SettingsNavigationIntent.PendingSection == "AccountSecuritySettingsPage")
                        Views.SettingsNavigationIntent.PendingSection = null;
                    throw;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Account and Security navigation failed: {ex}");
            }
        }

        internal void CloseUserMenu(bool restoreFocus = false)
        {
                if (!IsUserMenuOpen)
                    return;
    
                IsUserMenuOpen = false;
    
                if (restoreFocus)
                    Dispatcher.Dispatch(() => UserMenuAnchorButton?.Focus());
        }

        protected override bool OnBackButtonPressed()
        {
                // Back first closes an open user menu and consumes the press; otherwise the
                // default back handling runs.
                if (IsUserMenuOpen)
                {
                    CloseUserMenu(restoreFocus: true);
                    return true;
                }
                return base.OnBackButtonPressed();
        }
    }
}
