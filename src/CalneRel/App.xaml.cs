/*
 * Boots and supervises the application shell. The constructor applies the theme and stores
 * injected services, and OnStart runs InitializeApplicationAsync. That method loads preferences
 * and startup state, starts the local HTTP server and several background loops, then routes to a
 * setup, login, password, onboarding or dashboard page. OnSleep ends an official inspector session
 * and stops the HTTP server. OnResume restarts the server and re-checks setup and login state,
 * redirecting only when the current route is not a pre-auth page. Most steps swallow their own
 * exceptions, so one failing service cannot stop startup.
 */
using CalneRel.Core.Accounts;
using CalneRel.Core.Audit;
using CalneRel.Core.Connector;
using CalneRel.Resources.Styles;
using CalneRel.Services;
using CalneRel.Services.Control;
using CalneRel.Services.Email;
using CalneRel.Services.Identity;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Legal;
using CalneRel.Services.Notifications;
using CalneRel.Services.Printing;
using CalneRel.Services.Stress;
using CalneRel.Services.Support;
using CalneRel.Services.Updates;
using CalneRel.ViewModels;
using CalneRel.Views;
using CalneRel.Resources.Strings;

namespace CalneRel
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        /// <summary>
        /// Process-wide theme name read through CurrentTheme. It changes only through ApplyTheme,
        /// which stores the normalized value even when no resources are available yet.
        /// </summary>
        private static string _currentTheme = "Dark";

        /// <summary>Theme admin: "Dark" ose "Light".</summary>
        public static string CurrentTheme => _currentTheme;

        public static void ApplyTheme(string theme)
        {
            // Normalizes the input: only a case-insensitive match of "Light" gives "Light".
            // Anything else, including null or "Blue", falls back to "Dark".
            var t = string.Equals(theme, "Light", StringComparison.OrdinalIgnoreCase) ? "Light" : "Dark";
            _currentTheme = t;
            // The field is already updated at this point, so CurrentTheme reflects the request
            // even when there is no application or resource collection to swap into.
            var merged = Microsoft.Maui.Controls.Application.Current?.Resources?.MergedDictionaries;
            if (merged == null) return;
            try
            {
                // The first merged dictionary holding a "Background" key is taken as the active
                // theme dictionary and replaced. If none matches, the new dictionary is simply
                // added alongside the others.
                var old = merged.FirstOrDefault(d => d.ContainsKey("Background"));
                ResourceDictionary newDict = t == "Light" ? new ThemeLight() : new ThemeDark();
                // Removing before adding means repeated calls replace the theme dictionary rather
                // than accumulate copies, as long as each theme dictionary carries the key
                // searched for above.
                if (old != null) merged.Remove(old);
                merged.Add(newDict);
            }
            catch (Exception) { }
        }
        private readonly IAuthenticationService _authService;
        private readonly IDatabaseService _databaseService;
        private readonly IAlertService _alertService;
        private readonly AppShell _appShell;
        private readonly IHttpServerService _httpServer;
        private readonly ITimeService _timeService;
        private readonly IIntegrityService _integrityService;
        private readonly CertStatusViewModel _certStatus;
        private readonly IAuditService _auditService;
        private readonly ICertRenewalService _certRenewal;
        private readonly ISyncService _syncService;
        private readonly NotificationBadgeService _notificationBadges;
        /// <summary>
        /// Set once by HookConnectivityAutoSync, so a retried initialization does not subscribe the
        /// connectivity handler a second time.
        /// </summary>
        private bool _connectivityHooked;
        // Optional supportability log. Null means the app runs without it.
        private readonly ISupportEventLog? _supportEvents;

        /// <summary>IP LAN e pajisjes nga ky telefon - vendoset pas startimit.</summary>
        public static string? LocalNetworkUrl { get; private set; }

        /// <summary>
        /// Services arrive through the constructor. ISupportEventLog is optional and defaults to
        /// null, in which case startup is simply not recorded as a support step.
        /// </summary>
        public App(
            IAuthenticationService authService,
            IDatabaseService databaseService,
            IAlertService alertService,
            AppShell appShell,
            IHttpServerService httpServer,
            ITimeService timeService,
            IIntegrityService integrityService,
            CertStatusViewModel certStatus,
            IAuditService auditService,
            ICertRenewalService certRenewal,
            ISyncService syncService,
            NotificationBadgeService notificationBadges,
            ISupportEventLog? supportEvents = null)
        {
            _supportEvents = supportEvents;
            InitializeComponent();
            // InitializeComponent runs first so the XAML resources exist to swap into. The stored
            // preference is applied later, in InitializeApplicationAsync.
            ApplyTheme(CurrentTheme); // "Dark" ose "Light" - default: Dark

            _authService = authService;
            _databaseService = databaseService;
            _alertService = alertService;
            _appShell = appShell;
            _httpServer = httpServer;
            _timeService = timeService;
            _integrityService = integrityService;
            _certStatus = certStatus;
            _auditService = auditService;
            _certRenewal = certRenewal;
            _syncService = syncService;
            _notificationBadges = notificationBadges;
        }

        /// <summary>
        /// Auto-sync kur rrjeti kthehet. Pa këtë, porositë e bëra jashtë rrjetit
        /// presin deri në 90 sekonda për loop-in e auto-sync.
        /// </summary>
        private void HookConnectivityAutoSync()
        {
            if (_connectivityHooked) return;
            _connectivityHooked = true;
            try
            {
                // Subscribed on the shared connectivity object and never removed here, so the
                // handler stays for the life of the process.
                Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += async (s, e) =>
                {
                    // The handler is an async lambda on an event, so an exception here would reach
                    // no caller. Every failure is caught and dropped, and the next connectivity
                    // change or the periodic loop tries again.
                    try
                    {
                        // Only a change to full internet access triggers work. Other access levels
                        // are ignored, and when access returns, WakeAutoSync is called before the
                        // full transaction sync is awaited.
                        if (e.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
                        {
                            // Pak respiro: profili WiFi/data aktivizohet para se rruga të jetë reale.
                            await Task.Delay(TimeSpan.FromSeconds(4));
                            _syncService.WakeAutoSync();
                            await _syncService.SyncAllTransactionsAsync();
                        }
                    }
                    catch (Exception) { /* rrjeti i pabesueshëm */ }
                };
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The override must be async void. InitializeApplicationAsync catches its own errors and
        /// routes them to HandleInitializationError, so the step is usually marked Ok after that
        /// handler returns, even after a retry or exit choice. Fail records only exceptions that
        /// escape it.
        /// </summary>
        protected override async void OnStart()
        {
            // Startup is recorded as one support step: ok, or the exception
            // type name only, without a stack trace.
            ISupportStep? startup = _supportEvents?.Step("startup", "launch");
            try
            {
                await InitializeApplicationAsync();
                startup?.Ok();
            }
            catch (Exception ex)
            {
                startup?.Fail(ex.GetType().Name);
            }
            finally
            {
                // Runs on every path, after either Ok or Fail, closing the step.
                startup?.Dispose();
            }
        }
        
        // Runs when the app goes to background
        protected override async void OnSleep()
        {
            // Placed outside the try, so the inspector session is ended even if base.OnSleep or
            // the server stop throws.
            CloseOfficialAtkSessionOnSleep();
            try
            {
                base.OnSleep();
                // Stop local HTTP server when app goes to background
                if (_httpServer != null)
                    await _httpServer.StopAsync();
            }
            catch (Exception) { }
        }

        private void CloseOfficialAtkSessionOnSleep()
        {
            try
            {
                // Resolved from the window's service provider at call time. A null Handler,
                // MauiContext or gate makes the check below return early.
                var gate = Handler?.MauiContext?.Services.GetService<IAtkInspectorGate>();
                // Only an official inspector session is ended when the app is backgrounded.
                if (gate?.HasOfficialPrincipal != true)
                    return;
                gate.EndAsync("Backgrounded");
            }
            catch (Exception) { }
        }
        
        protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
        {
            // The injected AppShell is the single root page of the window. Startup and resume
            // navigate it through Shell.Current.
            return new Microsoft.Maui.Controls.Window(_appShell)
            {
                Title = "MimeNia",
                TitleBar = new Microsoft.Maui.Controls.TitleBar
                {
                    Title = "MimeNia",
                    BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#020D20"),
                    ForegroundColor = Microsoft.Maui.Graphics.Colors.White,
                    HeightRequest = 32
                }
            };
        }
        
        /// <summary>
        /// Both services are optional; if either cannot be resolved, the call does nothing.
        /// </summary>
        private async Task ArchiveAuditChainAsync()
        {
            var services = Handler?.MauiContext?.Services;
            var chain = services?.GetService<AuditChainService>();
            var sink = services?.GetService<IAuditArchiveSink>();
            if (chain == null || sink == null) return;

            // Audit entries older than six years move to the archive sink,
            // in at most 20 batches of 500 per pass.
            var cutoff = DateTime.UtcNow.AddYears(-6);
            // The cutoff is computed once in UTC, so every batch of a call uses the same six-year
            // boundary. One call handles at most 20 × 500 = 10,000 entries. Any batch outcome
            // other than Archived ends the call, and the rest waits for the next daily pass.
            for (int pass = 0; pass < 20; pass++)
            {
                var step = await chain.ArchiveAsync(sink, cutoff, 500);
                if (step.Outcome != AuditArchiveOutcome.Archived) break;
            }
        }
        
        /// <summary>
        /// Runs the full startup sequence and is re-entered from HandleInitializationError on
        /// retry. The order of steps matters: theme and startup state come first, the fiscal ledger
        /// starts before any sync, and role permissions load before navigation. Background loops
        /// start before the first page is shown. Only the outer catch turns an unhandled failure
        /// into the retry/exit dialog.
        /// </summary>
        private async Task InitializeApplicationAsync()
        {
            try
            {
                // Theme from DB before showing (avoid Light flash on first load)
                try
                {
                    // A missing preference service or a failed read leaves the theme set in the
                    // constructor.
                    var prefService = Handler?.MauiContext?.Services.GetService<IPreferencesService>();
                    if (prefService != null)
                        ApplyTheme(await prefService.GetAsync("app_theme", "Dark"));
                }
                catch (Exception) { }

                // The database-unavailable and initial-setup states each end startup here with a
                // single navigation, so none of the services or loops below start in those states.
                var startupState = await _authService.EvaluateStartupStateAsync();
                if (startupState == AppStartupState.DatabaseUnavailable)
                {
                    await Shell.Current.GoToAsync("//DatabaseUnavailablePage");
                    return;
                }

                if (startupState == AppStartupState.NeedsInitialSetup)
                {
                    await Shell.Current.GoToAsync("//WelcomePage");
                    return;
                }
                // Fiscal transmission ledger, started before any sync.
                try
                {
                    var ledger = Handler?.MauiContext?.Services.GetService<FiscalTransmissionLedger>();
                    if (ledger != null) await ledger.StartAsync();
                }
                catch (Exception) { /* ledger failure never blocks startup */ }

                // Drain the identity grant-consume outbox early; never throws into startup.
                try
                {
                    var identity = Handler?.MauiContext?.Services.GetService<IPlanetIdentityOrchestrator>();
                    if (identity != null)
                        await identity.DrainGrantConsumeOutboxAsync();
                }
                catch (Exception) { /* identity unavailable: keeps last known decision */ }

                // Device check-in when due. Best-effort, never blocks startup.
                try
                {
                    var checkin = Handler?.MauiContext?.Services.GetService<IDeviceCheckinService>();
                    // Task.Run detaches the check-in from startup. Its Sent result is read and
                    // discarded, and any exception ends only that task.
                    if (checkin != null)
                        _ = Task.Run(async () =>
                        {
                            try { _ = (await checkin.RunIfDueAsync()).Sent; }
                            catch (Exception) { /* best-effort */ }
                        });
                }
                catch (Exception) { }

                // Role permissions, loaded before any screen binds to them.
                try
                {
                    var rolePerms = Handler?.MauiContext?.Services.GetService<IRolePermissionService>();
                    if (rolePerms != null) await rolePerms.LoadAndApplyAsync();
                }
                catch (Exception) { }
                
                // Start HTTP server in background to not block app startup
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Listens on port 8080, the same port OnResume uses to restart the server.
                        // LocalNetworkUrl keeps its previous value, null on first start, until
                        // this call succeeds.
                        await _httpServer.StartAsync(8080);
                        LocalNetworkUrl = _httpServer.LocalNetworkUrl;
                    }
                    catch (Exception) { /* Gracefully ignore server errors, app continues to work */ }
                });
                
                // Called without awaiting. The intervals are 1 hour for time sync, 6 hours for
                // integrity checks, 90 seconds for auto-sync and 24 hours for certificate renewal.
                _timeService.StartBackgroundSyncAsync(TimeSpan.FromHours(1));
                _integrityService.StartBackgroundLoopAsync(TimeSpan.FromHours(6));
                HookConnectivityAutoSync();
                _syncService.StartAutoSyncLoop(TimeSpan.FromSeconds(90));
                _certStatus.Start();
                _certRenewal.StartBackgroundLoopAsync(TimeSpan.FromHours(24));

                // Announcement retention, off the critical path.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var center = Handler?.MauiContext?.Services.GetService<INotificationCenter>();
                        if (center != null) await center.PruneAsync();
                    }
                    catch (Exception) { /* retention must never affect startup */ }
                });

                // Record snapshot coverage for this deployment version.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The label includes AppInfo.VersionString, so each app version produces a
                        // different label from the previous one.
                        var layoutRecord = Handler?.MauiContext?.Services?.GetService<ISnapshotBoundaryService>();
                        if (layoutRecord != null)
                            await layoutRecord.EnsureRecordedAsync(
                                $"snapshot-coverage deployment {AppInfo.VersionString}");
                    }
                    catch (Exception) { /* evidence only, never startup */ }
                });

                // Coupon email: sweep abandoned items, then keep draining every 15 minutes.
                _ = Task.Run(async () =>
                {
                    // If the service is not registered, the task ends at once. Otherwise the
                    // abandoned-item sweep runs once, then the loop drains every 15 minutes for
                    // the life of the process. A failed drain simply waits for the next tick.
                    var email = Handler?.MauiContext?.Services.GetService<CouponEmailService>();
                    if (email == null) return;
                    await email.SweepAbandonedAsync();
                    while (true)
                    {
                        try { await email.DrainAsync(); } catch (Exception) { /* retried next tick */ }
                        await Task.Delay(TimeSpan.FromMinutes(15));
                    }
                });

                // Reconcile the update audit state after a restart, in the background.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var updates = Handler.MauiContext?.Services.GetService<IUpdateAuditRecorder>();
                        if (updates != null) await updates.ReconcileAfterRestartAsync();
                    }
                    catch (Exception) { }
                });

                // Daily archive pass: audit chain, transmission ledger, then
                // inspector session recovery and cleanup.
                _ = Task.Run(async () =>
                {
                    // Runs for the life of the process. The first pass starts during startup, and
                    // each later pass follows a 24-hour delay.
                    while (true)
                    {
                        try { await ArchiveAuditChainAsync(); }
                        catch (Exception) { /* retried next tick */ }
                        try
                        {
                            var txLedger = Handler.MauiContext?.Services
                                .GetService<IFiscalTransmissionLedger>();
                            // Recovery and purge are nested inside this try. An exception from
                            // ledger archiving therefore skips them until the next daily pass,
                            // while their own failures are caught separately and do not affect the
                            // ledger step.
                            if (txLedger != null) await txLedger.ArchiveOlderThanAsync(6);

                            try
                            {
                                var atkRecovery = Handler?.MauiContext?.Services
                                    .GetService<IAtkInspectorSessionRecovery>();
                                if (atkRecovery != null)
                                {
                                    await atkRecovery.RecoverAsync();
                                    await atkRecovery.PurgeExpiredSessionsAsync();
                                }
                            }
                            catch (Exception) { /* local disk, best-effort */ }
                        }
                        catch (Exception) { /* retried next tick */ }
                        try { await Task.Delay(TimeSpan.FromHours(24)); }
                        catch (OperationCanceledException) { break; }
                    }
                });

                // Read before the badges and receipt watcher are set up, and used afterwards to
                // choose the landing page.
                var isAuthenticated = await _authService.IsAuthenticatedAsync();
                // Badge + app total from the outbox so the dashboard is correct
                // on arrival (sync + DB are ready by now).
                await _notificationBadges.RebuildAsync();
                
                try
                {
                    var receiptService = Handler.MauiContext?.Services.GetService<IFileWatcherService>();
                    var prefService = Handler.MauiContext?.Services.GetService<IPreferencesService>();
                    // A missing preference service yields the same default as a missing
                    // preference.
                    var receiptPath = prefService != null ? await prefService.GetAsync("receipt_files_path", "") : "";
                    // Decide the legacy import gate first, then start the watcher
                    // once with the final path.
                    var importCap = bool.TryParse(
                        await _databaseService.GetSettingAsync("legacy.receipt_import.enabled"),
                        out var capParsed) ? capParsed : (bool?)null;
                    // bool.TryParse accepts only true or false in any letter case. For example,
                    // "True" gives true, while a missing value or one like "yes" gives null. The
                    // policy then decides from that value and the configured path, and when it
                    // refuses, the watcher gets an empty path instead of the configured one.
                    var watcherPath = LegacyReceiptImportPolicy.IsEnabled(importCap, receiptPath) ? receiptPath : "";
                    
                    if (receiptService != null)
                    {
                        await receiptService.StartWatchingAsync(watcherPath);
                    }
                }
                catch (Exception) { }
                
                // The loading indicator is hidden before any alert or navigation that follows.
                await _alertService.HideLoadingAsync();
                
                if (isAuthenticated)
                {
                    var currentUser = await _authService.GetCurrentUserAsync();
                    // A null user passes false, so only a loaded user with MustChangePassword true
                    // reaches the policy as true. When entry is refused, the gate is set, an alert
                    // is shown, and the user lands on Settings without reaching the fiscal drain
                    // below.
                    if (!LocalUserAccountPolicy.MayEnterApplication(currentUser?.MustChangePassword == true))
                    {
                        PasswordChangeGate.Require();
                        await _alertService.ShowAlertAsync(
                            AppResources.ChangePasswordRequiredTitle,
                            AppResources.DefaultPasswordMsg,
                            AppResources.OkBtn);
                        await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//Settings");
                        return;
                    }

                    // Stress runs only: TELRADOR_STRESS_OPEN opens a screen
                    // directly instead of the dashboard.
                    if (StressProfile.OverrideDataDir != null)
                    {
                        // The value is trimmed and lower-cased before matching, so " Reports "
                        // opens //ReportsPage. An unset or unknown value yields null, and startup
                        // continues with the onboarding check.
                        var target = Environment.GetEnvironmentVariable("TELRADOR_STRESS_OPEN")?.Trim().ToLowerInvariant() switch
                        {
                            "products" => "//ProductsPage",
                            "transactions" => "//TransactionsPage",
                            "reports" => "//ReportsPage",
                            "dashboard" => "//DashboardPage",
                            _ => null
                        };
                        if (target != null)
                        {
                            await Shell.Current.GoToAsync(target);
                            return;
                        }
                    }
                    try
                    {
                        var certSvc = Handler?.MauiContext?.Services.GetService<IFiscalCertificateService>();
                        // A missing certificate service counts as onboarded, and an exception from
                        // the check is swallowed, so both cases fall through to the dashboard.
                        if (certSvc != null && !await certSvc.IsOnboardedAsync())
                        {
                            await Shell.Current.GoToAsync("//OnboardingPage");
                            return;
                        }
                    }
                    catch (Exception) { }
                    await Shell.Current.GoToAsync("//DashboardPage");
                    // An admin who has not yet accepted the current policies
                    // sees the acceptance page as a modal. Best-effort: never
                    // blocks startup.
                    try
                    {
                        // Checked after the dashboard navigation, so the modal is pushed on top of
                        // it. Non-admins never see it from here.
                        if (RolePolicy.IsAdmin(currentUser))
                        {
                            var policyAccept = Handler?.MauiContext?.Services.GetService<IPolicyAcceptanceService>();
                            if (policyAccept != null && await policyAccept.NeedsAcceptanceAsync())
                            {
                                var modal = Handler?.MauiContext?.Services.GetService<LegalAcceptancePage>();
                                if (modal != null && Microsoft.Maui.Controls.Shell.Current != null)
                                    await Microsoft.Maui.Controls.Shell.Current.Navigation.PushModalAsync(modal);
                            }
                        }
                    }
                    catch (Exception) { /* best-effort */ }
                    // Reached only on the normal authenticated path; the password, stress and
                    // onboarding branches return before this call.
                    FiscalDrainSignals.RequestImmediateDrain();
                }
                else
                {
                    // An unauthenticated user goes straight to login. None of the password,
                    // onboarding or policy checks run.
                    await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//LoginPage");
                }
            }
            catch (Exception ex)
            {
                await HandleInitializationError(ex);
            }
        }
        
        // Runs when app comes back from background
        protected override async void OnResume()
        {
            // Every path, including the early return after an inspector redirect, ends in the
            // finally that rebuilds badges. Errors in the checks are swallowed.
            try
            {
                // If background stop left server stopped, restart it while keeping current page
                try
                {
                    // Checked first, so a user left on an inspector screen whose official session
                    // ended during sleep is moved away before any other routing.
                    if (await RedirectAfterOfficialSessionEndedAsync())
                        return;

                    if (!_httpServer.IsRunning)
                    {
                        // Restarts on port 8080, the port used at startup, when OnSleep or a
                        // failure left the server stopped.
                        await _httpServer.StartAsync(8080);
                    }
                    
                    // Check if user is still authenticated
                    if (_databaseService is DatabaseService dbService && await dbService.IsDatabaseInitializedAsync())
                    {
                        // Reached only when the service is the concrete DatabaseService and
                        // reports itself initialized. A setup-needed state sends the user to the
                        // welcome page unless a pre-auth page is already showing.
                        if (await _authService.NeedsInitialSetupAsync())
                        {
                            if (!IsOnPreAuthPage())
                                await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//WelcomePage");
                            return;
                        }

                        // An authenticated user stays on the current page. An unauthenticated one
                        // is sent to login unless already on a pre-auth page, which leaves sign-up
                        // or password-reset flows in place.
                        var isAuthenticated = await _authService.IsAuthenticatedAsync();
                        
                        // If not authenticated and not on pre-auth page, go to login
                        if (!isAuthenticated && !IsOnPreAuthPage())
                        {
                            await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//LoginPage");
                        }
                    }
                }
                catch (Exception) { }
            }
            finally
            {
                await _notificationBadges.RebuildAsync();
            }
        }

        private async Task<bool> RedirectAfterOfficialSessionEndedAsync()
        {
            try
            {
                // Acts only on the two inspector routes. Elsewhere it returns false, and OnResume
                // carries on with its normal checks.
                if (!IsOnRoute("AtkAuditSession") && !IsOnRoute("AtkInspectorAccessPage"))
                    return false;

                var gate = Handler?.MauiContext?.Services.GetService<IAtkInspectorGate>();
                // A still-present official principal means the session is active, so the inspector
                // screen stays.
                if (gate?.HasOfficialPrincipal == true)
                    return false;

                // Defaults to true when the setup check throws, so the route is chosen as for an
                // already configured installation.
                var configured = true;
                try { configured = !await _authService.NeedsInitialSetupAsync(); }
                catch (Exception) { }
                await Microsoft.Maui.Controls.Shell.Current.GoToAsync(
                    AtkInspectorSessionEnd.RouteAfterSession(configured));
                // True tells OnResume that navigation already happened and its remaining checks
                // are skipped. Any exception reports false instead.
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool IsOnRoute(string route)
        {
            // Uses the original string of the current shell location. When there is no shell or
            // state, the empty fallback matches no route.
            var currentLocation = Microsoft.Maui.Controls.Shell.Current?.CurrentState?.Location?.OriginalString ?? string.Empty;
            // A case-insensitive substring test: //LoginPage matches "LoginPage", and any location
            // containing the route text matches as well.
            return currentLocation.Contains(route, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Routes that may show without a signed-in user, so OnResume leaves them in place instead
        /// of redirecting to login or welcome. The two inspector routes are included so resume does
        /// not send an inspector session to login.
        /// </summary>
        private static readonly string[] PreAuthRoutes = new[]
        {
            "WelcomePage",
            "SignUpPage",
            "LoginPage",
            "ForgotPasswordPage",
            "OnboardingPage",
            "DatabaseUnavailablePage",
            "StartupRecoveryPage",
            "AtkInspectorAccessPage",
            "AtkAuditSession"
        };

        private static bool IsOnPreAuthPage() => PreAuthRoutes.Any(IsOnRoute);
        
        /// <summary>
        /// Shows the first-run welcome, then opens the login page. If the alert or navigation
        /// fails, a setup error alert is shown instead.
        /// </summary>
        private async Task HandleFirstRunAsync()
        {
            try
            {
                await _alertService.ShowAlertAsync(
                    AppResources.WelcomeToTELRADOR,
                    AppResources.FirstRunWelcomeMsg,
                    AppResources.ContinueBtn);
                
                // Navigate to login page
                await Shell.Current.GoToAsync("//LoginPage");
            }
            catch (Exception ex)
            {
                _ = ex;
                await _alertService.ShowErrorAsync(
                    AppResources.SetupErrorMsg,
                    AppResources.SetupErrorTitle);
            }
        }
        
        /// <summary>
        /// Called from the outer catch of InitializeApplicationAsync. Retry re-runs the whole
        /// startup sequence, including starting its background tasks again. Exit quits the
        /// application.
        /// </summary>
        private async Task HandleInitializationError(Exception ex)
        {
            try
            {
                await _alertService.HideLoadingAsync();

                var message = AppResources.InitErrorMsg;
                var retry = await _alertService.ShowConfirmationAsync(
                    AppResources.InitErrorTitle,
                    message,
                    AppResources.RetryBtn,
                    AppResources.ExitBtn);
                
                if (retry)
                {
                    await InitializeApplicationAsync();
                }
                else
                {
                    Microsoft.Maui.Controls.Application.Current?.Quit();
                }
            }
            catch (Exception)
            {
                // If the dialog itself fails, the login page is the last fallback, and a failure
                // there is dropped.
                try
                {
                    await Shell.Current.GoToAsync("//LoginPage");
                }
                catch (Exception) { }
            }
        }
    }
}
