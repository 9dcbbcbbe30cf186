/*
 * Backs the dashboard page. It pulls today's metrics and recent activity from the database
 * service, the pending (unsynced) transaction list and last-sync state from the sync service, and
 * network state from MAUI Connectivity. It exposes all of this as change-notifying properties and
 * commands for binding. LoadDashboardDataAsync is the main refresh path: it runs the metric,
 * pending-list, sync-status and activity loaders in order, then repaints the connection chip,
 * which reads the UnsyncedCount those loaders set. The full pending list is held in memory, and
 * ApplyFiltersAsync turns it into one filtered, paged slice, rerun whenever a filter or page
 * setting changes. Manual sync commands guard on IsSyncInProgress and reload the same state
 * afterwards, while HookLiveStatus and UnhookLiveStatus attach and detach handlers that rerun
 * these loaders on the main thread when connectivity, the offline flag, background sync or file
 * processing changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Models.Database;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using CalneRel.Resources.Strings;

namespace CalneRel.ViewModels
{
    /// <summary>
    /// Every public property raises PropertyChanged through SetProperty only when its value
    /// actually changes, and the setters of source values also re-announce the derived display
    /// strings that format them.
    /// </summary>
    public class DashboardViewModel : INotifyPropertyChanged
    {
        private readonly IDatabaseService _databaseService;
        private readonly ISyncService _syncService;
        private readonly INavigationService _navigationService;
        private readonly IAlertService _alertService;
        /// <summary>
        /// _offlineState and _fileWatcher are null-checked before subscribing and unsubscribing, so
        /// live status still works for the other events when either one is not supplied.
        /// </summary>
        private readonly IOfflineStateService _offlineState;
        private readonly IFileWatcherService _fileWatcher;
        /// <summary>
        /// The four handler fields hold the exact delegate instances that HookLiveStatus
        /// subscribes. Keeping them is what lets UnhookLiveStatus remove those same instances,
        /// because a freshly built lambda would not match and the old subscription would stay
        /// attached.
        /// </summary>
        private EventHandler<FileProcessingStatusEventArgs>? _fileWatchHandler;
        private EventHandler<Microsoft.Maui.Networking.ConnectivityChangedEventArgs>? _connHandler;
        private EventHandler<bool>? _offlineHandler;
        private EventHandler? _syncHandler;
        /// <summary>
        /// Guards HookLiveStatus and UnhookLiveStatus. Repeated appear/disappear calls then neither
        /// double-subscribe, which would run every refresh twice per event, nor try to remove
        /// handlers that were never added.
        /// </summary>
        private bool _liveStatusHooked;

        // ✅ PROPERTIES
        private DateTime _currentDateTime = DateTime.Now;
        /// <summary>
        /// Today's counters are filled by LoadBasicMetricsAsync from the database metrics
        /// dictionary; transactions feed TodayCouponCountText, and returns plus cancellations feed
        /// ReturnsCancelSummary.
        /// </summary>
        private int _todayTransactions;
        private decimal _todayRevenue;
        private int _todayReturns;
        private int _todayCancellations;

        /// <summary>
        /// Reads through to a static on App and raises no change notification, so bindings see only
        /// the value present when they read it.
        /// </summary>
        public string LocalNetworkUrl => App.LocalNetworkUrl;
        private string _systemStatus = AppResources.SystemOnline;
        private string _appVersion = AppVersionDisplay.Current();
        private string _platform = DeviceInfo.Platform.ToString();
        private string _connectionStatus = AppResources.ConnectedWord;
        private string _currentUser = "Admin";
        /// <summary>
        /// Starts with the same green that UpdateConnectionStatus uses for the online,
        /// nothing-pending state, matching the initial green SystemIcon until the first status
        /// update runs.
        /// </summary>
        private Color _statusColor = Color.FromArgb("#68dba9");
        private int _unsyncedCount = 0;
        /// <summary>
        /// Shown until LoadSyncStatusAsync formats a real time or substitutes the all-synced or
        /// error text.
        /// </summary>
        private string _lastSyncTime = AppResources.NeverWord;
        private bool _isSyncInProgress = false;
        private string _syncButtonText = AppResources.SyncDataBtn;
        private Color _syncButtonColor = Colors.Blue;
        private string _systemIcon = "🟢";
        private bool _isLoading;
        /// <summary>
        /// Holds only the current page of the filtered pending list and is refilled in place by
        /// ApplyFiltersAsync; the complete sorted list lives in _allUnsyncedTransactions.
        /// </summary>
        private ObservableCollection<Transaction> _unsyncedTransactions = new ObservableCollection<Transaction>();
        private bool _hasUnsyncedTransactions;
        private bool _hasNeedsReview;
        private string _needsReviewTitle = "";
        private string _needsReviewBody = "";
        private string _needsReviewMessage = "";
        /// <summary>
        /// Set only by ComputeOfflineDeadline, which runs on each successful
        /// LoadUnsyncedTransactionsAsync pass.
        /// </summary>
        private bool _hasOfflineDeadlineWarning;
        private string _offlineDeadlineWarning = "";

        public string SystemIcon
        {
            get => _systemIcon;
            set => SetProperty(ref _systemIcon, value);
        }

        public DateTime CurrentDateTime
        {
            get => _currentDateTime;
            set
            {
                // SetProperty returns true only on a real change, so LastUpdatedDisplay is
                // re-announced only when the timestamp it formats actually moved.
                if (SetProperty(ref _currentDateTime, value))
                    OnPropertyChanged(nameof(LastUpdatedDisplay));
            }
        }

        /// <summary>
        /// Computed on every read with no backing field; it depends on the CurrentDateTime setter
        /// to raise its change event.
        /// </summary>
        public string LastUpdatedDisplay => string.Format(AppResources.LastUpdatedFormat, CurrentDateTime);

        /// <summary>
        /// Formatted from UnsyncedCount on every read; its change event is raised by the
        /// UnsyncedCount setter.
        /// </summary>
        public string PendingCountDisplay => string.Format(AppResources.PendingCountFormat, UnsyncedCount);

        public int TodayTransactions
        {
            get => _todayTransactions;
            set
            {
                if (SetProperty(ref _todayTransactions, value))
                    OnPropertyChanged(nameof(TodayCouponCountText));
            }
        }

        public string TodayCouponCountText => string.Format(AppResources.DashboardCouponCountFormat, TodayTransactions);

        public int TodayReturns
        {
            get => _todayReturns;
            set
            {
                // TodayReturns and TodayCancellations both notify the same combined summary, since
                // it formats both numbers.
                if (SetProperty(ref _todayReturns, value))
                    OnPropertyChanged(nameof(ReturnsCancelSummary));
            }
        }

        public int TodayCancellations
        {
            get => _todayCancellations;
            set
            {
                if (SetProperty(ref _todayCancellations, value))
                    OnPropertyChanged(nameof(ReturnsCancelSummary));
            }
        }

        /// <summary>
        /// Reads the backing fields directly, which hold the same values as the TodayReturns and
        /// TodayCancellations properties.
        /// </summary>
        public string ReturnsCancelSummary => string.Format(AppResources.ReturnsCancelSummaryFormat, _todayReturns, _todayCancellations);

        public Color StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        /// <summary>
        /// Rebuilt from scratch by LoadRecentActivitiesAsync on each refresh. The collection
        /// instance itself never changes, so the property needs no setter notification.
        /// </summary>
        public ObservableCollection<RecentActivity> RecentActivities { get; } = new ObservableCollection<RecentActivity>();

        public string SystemStatus
        {
            get => _systemStatus;
            set => SetProperty(ref _systemStatus, value);
        }

        public string AppVersion
        {
            get => _appVersion;
            set => SetProperty(ref _appVersion, value);
        }

        public string Platform
        {
            get => _platform;
            set => SetProperty(ref _platform, value);
        }

        public string ConnectionStatus
        {
            get => _connectionStatus;
            set => SetProperty(ref _connectionStatus, value);
        }

        public string CurrentUser
        {
            get => _currentUser;
            set => SetProperty(ref _currentUser, value);
        }

        public decimal TodayRevenue
        {
            get => _todayRevenue;
            set => SetProperty(ref _todayRevenue, value);
        }

        public int UnsyncedCount
        {
            get => _unsyncedCount;
            set
            {
                if (SetProperty(ref _unsyncedCount, value))
                    OnPropertyChanged(nameof(PendingCountDisplay));
            }
        }

        // "Last synced" — relative time, "Never", or "All synced"
        public string LastSyncTime
        {
            get => _lastSyncTime;
            set => SetProperty(ref _lastSyncTime, value);
        }

        /// <summary>
        /// Reflects both local command runs and the sync service's own flag. SyncDataAsync and
        /// RetryFailedSyncsAsync set it around their work, and LoadSyncStatusAsync overwrites it
        /// with the service's IsSyncInProgress value.
        /// </summary>
        public bool IsSyncInProgress
        {
            get => _isSyncInProgress;
            set => SetProperty(ref _isSyncInProgress, value);
        }

        public string SyncButtonText
        {
            get => _syncButtonText;
            set => SetProperty(ref _syncButtonText, value);
        }

        public Microsoft.Maui.Graphics.Color SyncButtonColor
        {
            get => _syncButtonColor;
            set => SetProperty(ref _syncButtonColor, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// The code always refills the existing collection in place rather than assigning a new one
        /// through this setter.
        /// </summary>
        public ObservableCollection<Transaction> UnsyncedTransactions
        {
            get => _unsyncedTransactions;
            set => SetProperty(ref _unsyncedTransactions, value);
        }

        /// <summary>
        /// Full pending list, newest first, as last fetched by LoadUnsyncedTransactionsAsync.
        /// Filtering and paging read from it without calling the sync service again.
        /// </summary>
        private List<Transaction> _allUnsyncedTransactions = new List<Transaction>();

        public bool HasUnsyncedTransactions
        {
            get => _hasUnsyncedTransactions;
            set => SetProperty(ref _hasUnsyncedTransactions, value);
        }

        /// <summary>
        /// The review flag and its three strings are filled together from the reconciliation
        /// pending count, and the strings are emptied when that count is zero.
        /// </summary>
        public bool HasNeedsReview
        {
            get => _hasNeedsReview;
            set => SetProperty(ref _hasNeedsReview, value);
        }

        public string NeedsReviewTitle
        {
            get => _needsReviewTitle;
            set => SetProperty(ref _needsReviewTitle, value);
        }

        public string NeedsReviewBody
        {
            get => _needsReviewBody;
            set => SetProperty(ref _needsReviewBody, value);
        }

        public string NeedsReviewMessage
        {
            get => _needsReviewMessage;
            set => SetProperty(ref _needsReviewMessage, value);
        }

        public bool HasOfflineDeadlineWarning
        {
            get => _hasOfflineDeadlineWarning;
            set => SetProperty(ref _hasOfflineDeadlineWarning, value);
        }

        public string OfflineDeadlineWarning
        {
            get => _offlineDeadlineWarning;
            set => SetProperty(ref _offlineDeadlineWarning, value);
        }

        /// <summary>
        /// Uses the compiler-provided field keyword for its backing storage, so the setter still
        /// routes through SetProperty and raises change notification.
        /// </summary>
        public string UnsyncedTransactionsTitle { get; set => SetProperty(ref field, value); } = AppResources.PendingSyncTitle;

        /// <summary>
        /// Changing any filter or the page size starts ApplyFiltersAsync without awaiting it. The
        /// discard keeps the setter synchronous, and ApplyFiltersAsync catches its own exceptions,
        /// so nothing surfaces from the unobserved task.
        /// </summary>
        public string SelectedStatusFilter
        {
            get => _selectedStatusFilter;
            set
            {
                if (SetProperty(ref _selectedStatusFilter, value))
                {
                    _ = ApplyFiltersAsync();
                }
            }
        }
        /// <summary>
        /// "All" is the value that turns status filtering off; any other value must equal a
        /// Transaction.Status exactly, case included.
        /// </summary>
        private string _selectedStatusFilter = "All";

        public DateTime FilterStartDate
        {
            get => _filterStartDate;
            set
            {
                if (SetProperty(ref _filterStartDate, value))
                {
                    _ = ApplyFiltersAsync();
                }
            }
        }
        /// <summary>
        /// The default window covers the last seven days through today, compared by calendar date
        /// only. A transaction from eight days ago stays hidden until the start date is moved back.
        /// </summary>
        private DateTime _filterStartDate = DateTime.Today.AddDays(-7);

        public DateTime FilterEndDate
        {
            get => _filterEndDate;
            set
            {
                if (SetProperty(ref _filterEndDate, value))
                {
                    _ = ApplyFiltersAsync();
                }
            }
        }
        private DateTime _filterEndDate = DateTime.Today;

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value))
                {
                    _ = ApplyFiltersAsync();
                }
            }
        }
        private string _searchText = "";

        /// <summary>
        /// Setting CurrentPage alone does not refilter. The page-navigation methods set it and then
        /// call ApplyFiltersAsync themselves.
        /// </summary>
        public int CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }
        private int _currentPage = 1;

        /// <summary>
        /// A new page size keeps the current page number, and ApplyFiltersAsync clamps it if that
        /// page no longer exists. For example, with 35 items, page 4 at 10 per page becomes page 1
        /// after switching to 50 per page, since ceil(35/50) is 1.
        /// </summary>
        public int ItemsPerPage
        {
            get => _itemsPerPage;
            set
            {
                if (SetProperty(ref _itemsPerPage, value))
                {
                    _ = ApplyFiltersAsync();
                }
            }
        }
        private int _itemsPerPage = 10;

        /// <summary>
        /// Never below 1, even when nothing matches, so clamping CurrentPage down to it cannot
        /// produce page 0.
        /// </summary>
        public int TotalPages
        {
            get => _totalPages;
            set => SetProperty(ref _totalPages, value);
        }
        private int _totalPages = 1;

        public int TotalItems
        {
            get => _totalItems;
            set => SetProperty(ref _totalItems, value);
        }
        private int _totalItems = 0;

        /// <summary>
        /// CanGoToPreviousPage and CanGoToNextPage are recomputed by UpdatePaginationProperties
        /// after each filter pass, and the previous/next commands check them before moving.
        /// </summary>
        public bool CanGoToPreviousPage
        {
            get => _canGoToPreviousPage;
            set => SetProperty(ref _canGoToPreviousPage, value);
        }
        private bool _canGoToPreviousPage = false;

        public bool CanGoToNextPage
        {
            get => _canGoToNextPage;
            set => SetProperty(ref _canGoToNextPage, value);
        }
        private bool _canGoToNextPage = false;

        public bool IsFiltersExpanded
        {
            get => _isFiltersExpanded;
            set => SetProperty(ref _isFiltersExpanded, value);
        }
        private bool _isFiltersExpanded = false;

        /// <summary>
        /// True only while SyncAllVisibleAsync runs. It is separate from IsSyncInProgress, which
        /// the other sync commands check.
        /// </summary>
        public bool IsSyncingAll
        {
            get => _isSyncingAll;
            set => SetProperty(ref _isSyncingAll, value);
        }
        private bool _isSyncingAll = false;

        // ✅ Picker items
        public ObservableCollection<string> StatusFilterOptions { get; } = new ObservableCollection<string>
        {
            "All",
            "Printed",
            "Failed",
            "Fiscalized"
        };

        /// <summary>
        /// Page sizes offered to the picker; the default ItemsPerPage of 10 is one of them.
        /// </summary>
        public ObservableCollection<int> ItemsPerPageOptions { get; } = new ObservableCollection<int>
        {
            5, 10, 20, 50
        };

        // ✅ COMMANDS
        public ICommand RefreshCommand { get; }
        public ICommand SyncDataCommand { get; }
        public ICommand RetryFailedSyncsCommand { get; }
        public ICommand ViewSyncDetailsCommand { get; }
        public ICommand NewTransactionCommand { get; }
        public ICommand ViewReportsCommand { get; }
        public ICommand ViewTransactionsCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand LogoutCommand { get; }

        /// <summary>
        /// Commands taking a Transaction receive the tapped item as their parameter, and their
        /// handlers return immediately when it is null.
        /// </summary>
        public ICommand ViewUnsyncedTransactionCommand { get; }
        public ICommand SyncSingleTransactionCommand { get; }
        public ICommand SyncAllVisibleCommand { get; }
        public ICommand RefreshUnsyncedCommand { get; }

        public ICommand ToggleFiltersCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand GoToPreviousPageCommand { get; }
        public ICommand GoToNextPageCommand { get; }
        public ICommand GoToFirstPageCommand { get; }
        public ICommand GoToLastPageCommand { get; }

        // Dashboard status chips bind to these.
        public CertStatusViewModel Cert { get; }
        public LicenseStatusViewModel License { get; }

        /// <summary>
        /// All dependencies arrive through the constructor, and only command objects are built
        /// here. No data loads until InitializeAsync or a refresh runs.
        /// </summary>
        public DashboardViewModel(
       IDatabaseService databaseService,
       ISyncService syncService,
       INavigationService navigationService,
       IAlertService alertService,
       CertStatusViewModel cert,
       LicenseStatusViewModel license,
       IOfflineStateService offlineState,
       IFileWatcherService fileWatcher)
        {
            _databaseService = databaseService;
            _syncService = syncService;
            _navigationService = navigationService;
            _alertService = alertService;
            Cert = cert;
            License = license;
            _offlineState = offlineState;
            _fileWatcher = fileWatcher;

            // Initialize commands
            RefreshCommand = new Command(async () => await RefreshAsync());
            SyncDataCommand = new Command(async () => await SyncDataAsync());
            RetryFailedSyncsCommand = new Command(async () => await RetryFailedSyncsAsync());
            ViewSyncDetailsCommand = new Command(async () => await ViewSyncDetailsAsync());
            NewTransactionCommand = new Command(async () => await NewTransactionAsync());
            ViewReportsCommand = new Command(async () => await ViewReportsAsync());
            ViewTransactionsCommand = new Command(async () => await ViewTransactionsAsync());
            SettingsCommand = new Command(async () => await SettingsAsync());
            LogoutCommand = new Command(async () => await LogoutAsync());

            ViewUnsyncedTransactionCommand = new Command<Transaction>(async (transaction) => await ViewUnsyncedTransactionAsync(transaction));
            SyncSingleTransactionCommand = new Command<Transaction>(async (transaction) => await SyncSingleTransactionAsync(transaction));
            SyncAllVisibleCommand = new Command(async () => await SyncAllVisibleAsync());
            RefreshUnsyncedCommand = new Command(async () => await LoadUnsyncedTransactionsAsync());
            ToggleFiltersCommand = new Command(() => IsFiltersExpanded = !IsFiltersExpanded);
            ClearFiltersCommand = new Command(async () => await ClearFiltersAsync());
            GoToPreviousPageCommand = new Command(async () => await GoToPreviousPageAsync());
            GoToNextPageCommand = new Command(async () => await GoToNextPageAsync());
            GoToFirstPageCommand = new Command(async () => await GoToPageAsync(1));
            // The last-page lambda reads TotalPages when executed, not when the command is built,
            // so it targets the page count from the latest filter pass.
            GoToLastPageCommand = new Command(async () => await GoToPageAsync(TotalPages));
        }

        /// <summary>
        /// First load of the page: raises IsLoading while dashboard data and the two compliance
        /// chips load in sequence, and clears it in finally whichever path is taken.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                IsLoading = true;

                await LoadDashboardDataAsync();

                // Compliance status chips — independent and best-effort, so a failure in
                // either must never block the rest of the dashboard.
                try { await Cert.RefreshAsync(); } catch { }
                try { await License.RefreshAsync(); } catch { }
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadDashboardFailedFormat, ex.Message), AppResources.ErrorWord);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Subscribe to connectivity, the offline flag, and background-sync completion so the
        /// Dashboard chips/banners update the instant state changes (even while idle on this page).
        /// Idempotent. Call from OnAppearing; pair with <see cref="UnhookLiveStatus"/> in OnDisappearing.
        /// </summary>
        public void HookLiveStatus()
        {
            if (_liveStatusHooked) return;
            _liveStatusHooked = true;

            // Each handler posts its work to the main thread because it updates bound properties
            // and ObservableCollections. The separate try/catch around each loader keeps one
            // failure from skipping the next step.
            _connHandler = (_, __) => MainThread.BeginInvokeOnMainThread(async () =>
            {
                UpdateConnectionStatus();                     // repaint State chip immediately
                try { await LoadUnsyncedTransactionsAsync(); } catch { } // review banner + pending list
            });

            // An offline-flag change only needs the chip repainted, so no data is reloaded.
            _offlineHandler = (_, _) => MainThread.BeginInvokeOnMainThread(() => UpdateConnectionStatus());

            // After a background sync, the pending list reloads first, then the count and
            // last-sync text, then recent activity. UpdateConnectionStatus runs last so it reads
            // the refreshed UnsyncedCount.
            _syncHandler = (_, _) => MainThread.BeginInvokeOnMainThread(async () =>
            {
                try { await LoadUnsyncedTransactionsAsync(); } catch { }   // flushed batches leave the pending list
                try { await LoadSyncStatusAsync(); } catch { }             // pending count + last-sync + sync button
                try { await LoadRecentActivitiesAsync(); } catch { }       // recent activity
                UpdateConnectionStatus();
            });

            // Keep the Dashboard metrics/coupon counts live when a file lands while this page is
            // visible.
            _fileWatchHandler = (_, e) =>
            {
                // Only successful file processing triggers a reload; failed events return before
                // anything is queued on the main thread.
                if (!e.IsSuccess) return;
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    // Reloads metrics, pending list, sync status and activity so newly imported
                    // coupons appear in today's counts while the page is open.
                    try { await LoadDashboardDataAsync(); } catch { }
                    try { await LoadUnsyncedTransactionsAsync(); } catch { }
                    UpdateConnectionStatus();
                });
            };

            // Any exception from subscribing to Connectivity is swallowed, so the remaining three
            // subscriptions still go ahead.
            try { Connectivity.ConnectivityChanged += _connHandler; } catch { }
            if (_offlineState != null) _offlineState.OfflineStateChanged += _offlineHandler;
            _syncService.SyncStateChanged += _syncHandler;
            if (_fileWatcher != null) _fileWatcher.ProcessingStatusChanged += _fileWatchHandler;
        }

        /// <summary>Unsubscribe from the live status events. Safe if not hooked.</summary>
        public void UnhookLiveStatus()
        {
            // The flag is cleared first, so a second call returns immediately.
            if (!_liveStatusHooked) return;
            _liveStatusHooked = false;

            try { if (_connHandler != null) Connectivity.ConnectivityChanged -= _connHandler; } catch { }
            if (_offlineState != null && _offlineHandler != null)
                _offlineState.OfflineStateChanged -= _offlineHandler;
            if (_syncHandler != null) _syncService.SyncStateChanged -= _syncHandler;
            if (_fileWatcher != null && _fileWatchHandler != null)
                _fileWatcher.ProcessingStatusChanged -= _fileWatchHandler;

            // Dropping the delegate references lets a later HookLiveStatus build fresh handlers,
            // and the view model no longer holds closures it does not use.
            _connHandler = null;
            _offlineHandler = null;
            _syncHandler = null;
            _fileWatchHandler = null;
        }

        /// <summary>
        /// Manual refresh path. It runs the same loaders as InitializeAsync but does not toggle
        /// IsLoading, so the page content stays visible while it updates.
        /// </summary>
        private async Task RefreshAsync()
        {
            await LoadDashboardDataAsync();

            // Re-check both compliance chips on a manual refresh, still best-effort.
            try { await Cert.RefreshAsync(); } catch { }
            try { await License.RefreshAsync(); } catch { }
        }

        private async Task SyncDataAsync()
        {
            // Refuses a second run while a sync is marked in progress, including one reported by
            // the sync service through LoadSyncStatusAsync.
            if (IsSyncInProgress)
            {
                await _alertService.ShowInfoAsync(AppResources.SyncInProgressMsg, AppResources.SyncInProgressTitle);
                return;
            }

            try
            {
                // The flag and button state are set before the confirmation dialog, so the button
                // shows the syncing text while the user decides. The finally block resets both on
                // every exit, including the decline path.
                IsSyncInProgress = true;
                UpdateSyncButtonState();

                // Large batches need confirmation: 51 pending transactions bring up the dialog,
                // while exactly 50 start syncing straight away.
                if (UnsyncedCount > 50)
                {
                    var confirmed = await _alertService.ShowConfirmationAsync(
                        AppResources.LargeSyncTitle,
                        string.Format(AppResources.LargeSyncMsgFormat, UnsyncedCount));

                    if (!confirmed)
                    {
                        IsSyncInProgress = false;
                        UpdateSyncButtonState();
                        return;
                    }
                }

                var result = await _syncService.SyncAllTransactionsAsync();

                if (result.IsSuccess)
                {
                    await _alertService.ShowSuccessAsync(
                        string.Format(AppResources.SyncSuccessfulMsgFormat, result.SyncedCount, result.Duration.TotalSeconds),
                        AppResources.SyncSuccessfulTitle);
                }
                else
                {
                    // Distinguish connectivity failures from partial/full sync failure,
                    // and show concrete error details instead of a generic message.
                    string message;
                    // For a connectivity failure, the service's message is shown as-is when
                    // present. Otherwise the synced and failed counts are reported, e.g. 8 synced
                    // and 2 failed.
                    if (result.NoConnectivity)
                    {
                        message = result.Message ?? AppResources.SyncNoConnectivityMsg;
                    }
                    else
                    {
                        message = string.Format(AppResources.SyncCompletedIssuesMsgFormat, result.SyncedCount, result.FailedCount);
                    }

                    // At most three error lines are appended, joined by newlines, so a batch with
                    // many failures still fits in one alert.
                    if (result.Errors.Any())
                    {
                        message += string.Format(AppResources.SyncFirstErrorsFormat, string.Join("\n", result.Errors.Take(3)));
                    }

                    await _alertService.ShowWarningAsync(message, AppResources.SyncCompletedIssuesTitle);
                }

                // Refresh data (this also refreshes the pending count + sync button)
                await LoadDashboardDataAsync();
                await LoadUnsyncedTransactionsAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.SyncOperationFailedFormat, ex.Message), AppResources.SyncErrorTitle);
            }
            finally
            {
                // Runs whether the sync succeeded, reported issues, threw or was declined, so the
                // button always leaves the syncing state when this method ends.
                IsSyncInProgress = false;
                UpdateSyncButtonState();
            }
        }

        private async Task RetryFailedSyncsAsync()
        {
            if (IsSyncInProgress)
            {
                await _alertService.ShowInfoAsync(AppResources.SyncInProgressMsg, AppResources.SyncInProgressTitle);
                return;
            }

            try
            {
                IsSyncInProgress = true;
                UpdateSyncButtonState();

                var result = await _syncService.RetryFailedSyncsAsync();
                // A total of zero means nothing was in a failed state, and that case gets its own
                // informational message instead of a success alert.
                if (result.TotalTransactions == 0)
                {
                    await _alertService.ShowInfoAsync(AppResources.NoFailedSyncsMsg, AppResources.NoFailedSyncsTitle);
                }
                else if (result.IsSuccess)
                {
                    await _alertService.ShowSuccessAsync(
                        string.Format(AppResources.RetrySuccessfulMsgFormat, result.SyncedCount),
                        AppResources.RetrySuccessfulTitle);
                }
                else
                {
                    await _alertService.ShowWarningAsync(
                        string.Format(AppResources.RetryCompletedMsgFormat, result.SyncedCount, result.FailedCount),
                        AppResources.RetryCompletedTitle);
                }

                await LoadDashboardDataAsync();
                await LoadUnsyncedTransactionsAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.RetryOperationFailedFormat, ex.Message), AppResources.RetryErrorTitle);
            }
            finally
            {
                IsSyncInProgress = false;
                UpdateSyncButtonState();
            }
        }

        /// <summary>
        /// Combines statistics and last-sync status from two service calls into one informational
        /// alert. Missing last-success or last-attempt times print the never text, and present ones
        /// use a month/day/year hour:minute pattern.
        /// </summary>
        private async Task ViewSyncDetailsAsync()
        {
            try
            {
                var syncStats = await _syncService.GetSyncStatisticsAsync();
                var lastSync = await _syncService.GetLastSyncStatusAsync();

                string message = string.Format(AppResources.SyncStatsMsgFormat,
                    syncStats.TotalTransactions,
                    syncStats.SyncedTransactions,
                    syncStats.PendingTransactions,
                    syncStats.FailedTransactions,
                    syncStats.SyncSuccessRate,
                    syncStats.LastSuccessfulSync?.ToString("MM/dd/yyyy HH:mm") ?? AppResources.NeverWord,
                    syncStats.LastSyncAttempt?.ToString("MM/dd/yyyy HH:mm") ?? AppResources.NeverWord,
                    lastSync.IsLastSyncSuccessful ? AppResources.StatusSuccessShort : AppResources.StatusIssuesShort,
                    lastSync.LastSyncMessage ?? AppResources.NoMessageWord);

                await _alertService.ShowInfoAsync(message, AppResources.SyncDetailsTitle);
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadSyncDetailsFailedFormat, ex.Message), AppResources.ErrorWord);
            }
        }

        /// <summary>
        /// Navigation commands use absolute Shell routes (the // prefix), which replace the current
        /// navigation stack instead of pushing a page onto it.
        /// </summary>
        private async Task NewTransactionAsync()
        {
            await _navigationService.NavigateToAsync("//SalesPage");

        }

        private async Task ViewReportsAsync()
        {
            
                await _navigationService.NavigateToAsync("//ReportsPage");
            
        }

        private async Task ViewTransactionsAsync()
        {
            await _navigationService.NavigateToAsync("//TransactionsPage");
        }

        private async Task SettingsAsync()
        {
            await _navigationService.NavigateToAsync("//Settings");

        }

        /// <summary>
        /// Logs out only after confirmation. AppShell's own LogoutCommand is used when the current
        /// shell is an AppShell and the command can execute; otherwise the code navigates to the
        /// login route.
        /// </summary>
        private async Task LogoutAsync()
        {
            try
            {
                var result = await _alertService.ShowConfirmationAsync(AppResources.Logout, AppResources.LogoutConfirmMsg);
                if (result)
                {
                    if (Shell.Current is AppShell appShell && appShell.LogoutCommand.CanExecute(null))
                    {
                        appShell.LogoutCommand.Execute(null);
                    }
                    else
                    {
                        await _navigationService.NavigateToAsync("//LoginPage");
                    }
                }
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LogoutFailedFormat, ex.Message));
            }
        }


        /// <summary>
        /// Runs the loaders in a fixed order, ending with the connection chip, which depends on the
        /// UnsyncedCount set earlier. The pending-list, sync-status and activity loaders catch
        /// their own exceptions. Only an exception from LoadBasicMetricsAsync reaches this catch,
        /// and it skips every later step for this call, leaving their previous values on screen.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            try
            {
                CurrentDateTime = DateTime.Now;

                await LoadBasicMetricsAsync();
                await LoadUnsyncedTransactionsAsync();
                await LoadSyncStatusAsync();
                await LoadRecentActivitiesAsync();
                UpdateConnectionStatus();
            }
            catch (Exception ex)
            {
                // Silently handle errors
            }
        }

        /// <summary>
        /// Missing dictionary keys fall back to zero. Any exception here propagates to
        /// LoadDashboardDataAsync.
        /// </summary>
        private async Task LoadBasicMetricsAsync()
        {
            var metrics = await _databaseService.GetDashboardMetricsAsync();

            TodayTransactions = (int)metrics.GetValueOrDefault("todaysTransactions", 0);
            TodayRevenue = (decimal)metrics.GetValueOrDefault("todaysRevenue", 0M);
            TodayReturns = (int)metrics.GetValueOrDefault("todaysReturns", 0);
            TodayCancellations = (int)metrics.GetValueOrDefault("todaysCancellations", 0);
        }

        private async Task LoadSyncStatusAsync()
        {
            try
            {
                var syncStatus = await _syncService.GetLastSyncStatusAsync();

                // The pending count is taken from a fresh service query here, independent of the
                // list LoadUnsyncedTransactionsAsync keeps.
                var unsyncedTransactions = await _syncService.GetUnsyncedTransactionsAsync();
                UnsyncedCount = unsyncedTransactions.Count;

                // Raw LastSyncTime would otherwise render as the DateTime zero value
                // ("1/1/0001 12:00:00 AM") whenever no real sync has ever completed.
                var syncTime = syncStatus.LastSyncTime;
                // Only times from the year 2000 up to one day ahead of now are used. Within that
                // range, 45 minutes ago formats as 45 minutes, 3.5 hours ago as 3 hours
                // (truncated), and a day or older as month/day and time.
                if (syncTime is { } lastSync && lastSync.Year >= 2000 && lastSync <= DateTime.Now.AddDays(1))
                {
                    var elapsed = DateTime.Now - lastSync;
                    if (elapsed.TotalMinutes < 1)
                        LastSyncTime = AppResources.JustNow;
                    else if (elapsed.TotalHours < 1)
                        LastSyncTime = string.Format(AppResources.MinAgoFormat, (int)elapsed.TotalMinutes);
                    else if (elapsed.TotalDays < 1)
                        LastSyncTime = string.Format(AppResources.HrAgoFormat, (int)elapsed.TotalHours);
                    else
                        LastSyncTime = lastSync.ToString("MM/dd HH:mm");
                }
                else
                {
                    // With no usable time, an empty queue reads as all synced and a non-empty one
                    // as never synced.
                    LastSyncTime = UnsyncedCount == 0 ? AppResources.AllSyncedTitle : AppResources.NeverWord;
                }

                // Adopts the service's in-progress flag, so a sync running in the background also
                // puts the button into its syncing state.
                IsSyncInProgress = syncStatus.IsSyncInProgress;

                UpdateSyncButtonState();
            }
            catch (Exception ex)
            {
                // On failure the count is reset to zero and the error word shown, replacing any
                // earlier values.
                UnsyncedCount = 0;
                LastSyncTime = AppResources.ErrorWord;
            }
        }

        private async Task LoadRecentActivitiesAsync()
        {
            try
            {
                // Cleared first and rebuilt every time, so entries never accumulate across
                // refreshes.
                RecentActivities.Clear();

                var todaysTransactions = await _databaseService.GetTodaysTransactionsAsync();
                // Keeps the five newest of today's transactions; the sync entry inserted later can
                // bring the list to six.
                var recentTransactions = todaysTransactions
                    .OrderByDescending(t => t.TransactionDate)
                    .Take(5);

                foreach (var transaction in recentTransactions)
                {
                    var timeAgo = DateTime.Now - transaction.TransactionDate;
                    // Under an hour shows whole minutes (42 min 50 s shows 42); an hour or more
                    // shows the clock time of the transaction.
                    var timeDescription = timeAgo.TotalMinutes < 60
                        ? string.Format(AppResources.ActivityMinAgoFormat, (int)timeAgo.TotalMinutes)
                        : transaction.TransactionDate.ToString("HH:mm");

                    // Color the dot by the true state: synced / confirmed = green,
                    // rejected / failed / cancelled = red, anything still waiting = amber.
                    string dotHex;
                    // Checks run in order, so a transaction that is synced or confirmed gets the
                    // green dot even if its Status reads Failed. Failure and rejection states are
                    // tested only after that, and everything else falls to amber.
                    if (transaction.IsSynced
                        || transaction.SubmissionState == "Confirmed"
                        || string.Equals(transaction.Status, "Fiscalized", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(transaction.Status, "Completed", StringComparison.OrdinalIgnoreCase))
                    {
                        dotHex = "#68dba9"; // synced / confirmed — green ("ok")
                    }
                    else if (transaction.SubmissionState == "Rejected"
                        || string.Equals(transaction.Status, "Failed", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(transaction.Status, "Fiscal Failed", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(transaction.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
                    {
                        dotHex = "#ffb4ab"; // sync failure / rejection / cancellation — red ("not accepted")
                    }
                    else
                    {
                        dotHex = "#f0b760"; // Printed, awaiting sync — amber
                    }

                    // The amount is shown with two decimals followed by a euro sign, after the
                    // customer name.
                    RecentActivities.Add(new RecentActivity
                    {
                        Icon = GetTransactionIcon(transaction),
                        Title = string.Format(AppResources.ActivityTxnTitleFormat, transaction.TransactionNumber),
                        Description = $"{transaction.CustomerName} - {transaction.TotalAmount:F2} €",
                        Time = timeDescription,
                        AccentColor = Microsoft.Maui.Graphics.Color.FromArgb(dotHex)
                    });
                }

                // A sync entry is added only when the last sync is under 24 hours old, and it is
                // inserted at index 0 so it heads the list above the transactions.
                var lastSync = await _syncService.GetLastSyncStatusAsync();
                if (lastSync.LastSyncTime != null && (DateTime.Now - lastSync.LastSyncTime.Value).TotalHours < 24)
                {
                    var syncTimeAgo = DateTime.Now - lastSync.LastSyncTime.Value;
                    var syncTimeDescription = syncTimeAgo.TotalMinutes < 60
                        ? string.Format(AppResources.ActivityMinAgoFormat, (int)syncTimeAgo.TotalMinutes)
                        : lastSync.LastSyncTime.Value.ToString("HH:mm");

                    RecentActivities.Insert(0, new RecentActivity
                    {
                        Icon = lastSync.IsLastSyncSuccessful ? "✅" : "❌",
                        Title = AppResources.ActivityDataSyncTitle,
                        Description = lastSync.LastSyncMessage ?? AppResources.ActivitySyncCompleted,
                        Time = syncTimeDescription
                    });
                }

                // A placeholder keeps the list from rendering empty when there are no transactions
                // today and no recent sync.
                if (!RecentActivities.Any())
                {
                    RecentActivities.Add(new RecentActivity
                    {
                        Icon = "ℹ️",
                        Title = AppResources.ActivityWelcomeTitle,
                        Description = AppResources.ActivityNoneDesc,
                        Time = AppResources.ActivityNowTime
                    });
                }
            }
            catch (Exception ex)
            {
                // Silently handle errors
            }
        }

        /// <summary>
        /// Online means MAUI reports full Internet access, so local-only, constrained or unknown
        /// access counts as offline. Offline outranks pending work; otherwise any pending count
        /// gives the amber state with the count in the text, and zero gives green.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            var isOnline = Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet;
            ConnectionStatus = isOnline ? AppResources.ConnectedWord : AppResources.OfflineWord;

            if (!isOnline)
            {
                SystemIcon = "🔴";
                SystemStatus = AppResources.SystemOffline;
                StatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#ffb4ab");
            }
            else if (UnsyncedCount > 0)
            {
                SystemIcon = "🟡";
                SystemStatus = string.Format(AppResources.SystemOnlinePendingFormat, UnsyncedCount);
                StatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#fbbf24");
            }
            else
            {
                SystemIcon = "🟢";
                SystemStatus = AppResources.SystemOnlineAllSynced;
                StatusColor = Microsoft.Maui.Graphics.Color.FromArgb("#68dba9");
            }
        }

        /// <summary>
        /// Syncing outranks pending, so a run in progress shows the syncing text even with items
        /// queued. Otherwise a non-zero count appears in red button text, and zero gives the plain
        /// green button.
        /// </summary>
        private void UpdateSyncButtonState()
        {
            if (IsSyncInProgress)
            {
                SyncButtonText = AppResources.SyncingBtn;
                SyncButtonColor = Microsoft.Maui.Graphics.Colors.Orange;
            }
            else if (UnsyncedCount > 0)
            {
                SyncButtonText = string.Format(AppResources.SyncDataBtnFormat, UnsyncedCount);
                SyncButtonColor = Microsoft.Maui.Graphics.Colors.Red;
            }
            else
            {
                SyncButtonText = AppResources.SyncDataBtn;
                SyncButtonColor = Microsoft.Maui.Graphics.Colors.Green;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on Status; unknown or differently cased values get the
        /// generic document icon.
        /// </summary>
        private string GetTransactionIcon(Transaction transaction)
        {
            return transaction.Status switch
            {
                "Completed" => "✅",
                "Fiscalized" => "🏛️",
                "Printed" => "🖨️",
                "Failed" => "❌",
                "Draft" => "📝",
                "Cancelled" => "🚫",
                _ => "📄"
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters do not pass it.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the old by the type's default
        /// comparer. Callers use the true result to notify the display properties that depend on
        /// the changed value.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Picks one warning, with the monthly rule outranking the 48-hour rule. On the 12th, a
        /// pending transaction from the previous month triggers the monthly text. On the 5th, with
        /// only same-month items, one 50 hours old triggers the 48-hour text with a count of 1, and
        /// one 23 hours old triggers nothing. A null or empty list clears the warning.
        /// </summary>
        private void ComputeOfflineDeadline(List<Transaction> unsynced)
        {
            if (unsynced == null || unsynced.Count == 0)
            {
                HasOfflineDeadlineWarning = false;
                OfflineDeadlineWarning = "";
                return;
            }
            // One captured time is used for both rules, so they compare against the same instant.
            var now = DateTime.Now;
            // 48h rule
            int overDeadline = unsynced.Count(t => (now - t.TransactionDate).TotalHours > 48);
            // end-of-month rule: past the 10th of the month, anything from a prior month is overdue
            bool monthlyOverdue = now.Day >= 10 && unsynced.Any(t =>
                t.TransactionDate.Year < now.Year ||
                (t.TransactionDate.Year == now.Year && t.TransactionDate.Month < now.Month));

            if (monthlyOverdue)
            {
                HasOfflineDeadlineWarning = true;
                OfflineDeadlineWarning = AppResources.OfflineDeadlineMonthly;
            }
            else if (overDeadline > 0)
            {
                HasOfflineDeadlineWarning = true;
                OfflineDeadlineWarning = string.Format(AppResources.OfflineDeadline48Format, overDeadline);
            }
            else
            {
                HasOfflineDeadlineWarning = false;
                OfflineDeadlineWarning = "";
            }
        }

        /// <summary>
        /// Central pending-list loader. It fetches from the sync service, sorts newest first, and
        /// sets the count. It then refreshes the visible page, deadline warning, review banner and
        /// title, and finally the button and chip, which read the new count. On failure it shows an
        /// error title and a zero count.
        /// </summary>
        private async Task LoadUnsyncedTransactionsAsync()
        {
            try
            {
                var unsynced = await _syncService.GetUnsyncedTransactionsAsync();
                _allUnsyncedTransactions = unsynced
                    .OrderByDescending(t => t.TransactionDate)
                    .ToList();

                UnsyncedCount = _allUnsyncedTransactions.Count;
                // Awaited before HasUnsyncedTransactions is set, so the page content is already in
                // place when the section becomes visible.
                await ApplyFiltersAsync();

                HasUnsyncedTransactions = _allUnsyncedTransactions.Any();
                ComputeOfflineDeadline(_allUnsyncedTransactions);

                // Reconciliation review banner
                try
                {
                    // Wrapped separately so a failing count query keeps the previous banner values
                    // without skipping the title and status updates below.
                    var pending = await _syncService.GetReconciliationPendingCountAsync();
                    HasNeedsReview = pending > 0;
                    NeedsReviewTitle = HasNeedsReview ? AppResources.NeedsReviewBannerTitle : "";
                    NeedsReviewBody = HasNeedsReview ? string.Format(AppResources.NeedsReviewBannerBodyFormat, pending) : "";
                    NeedsReviewMessage = HasNeedsReview ? string.Format(AppResources.NeedsReviewBannerFormat, pending) : "";
                }
                catch { /* non-critical */ }

                if (HasUnsyncedTransactions)
                {
                    UnsyncedTransactionsTitle = string.Format(AppResources.PendingSyncTitleFormat, _allUnsyncedTransactions.Count);
                }
                else
                {
                    UnsyncedTransactionsTitle = AppResources.AllSyncedTitle;
                }

                UpdateSyncButtonState();
                UpdateConnectionStatus();
            }
            catch (Exception ex)
            {
                HasUnsyncedTransactions = false;
                UnsyncedTransactionsTitle = AppResources.ErrorLoadingTitle;
                UnsyncedCount = 0;
                UpdateSyncButtonState();
                UpdateConnectionStatus();
            }
        }

        /// <summary>
        /// Applies status, date range and search in sequence to the in-memory list, then slices out
        /// one page. For example, 23 matches at 10 per page gives 3 pages, and page 3 skips 20 and
        /// shows the last 3.
        /// </summary>
        private async Task ApplyFiltersAsync()
        {
            try
            {
                var filteredItems = _allUnsyncedTransactions.AsEnumerable();

                // Apply status filter
                if (SelectedStatusFilter != "All")
                {
                    // Status comparison is exact and case-sensitive against the picker values.
                    filteredItems = filteredItems.Where(t => t.Status == SelectedStatusFilter);
                }

                // Apply date filter
                filteredItems = filteredItems.Where(t =>
                    t.TransactionDate.Date >= FilterStartDate.Date &&
                    t.TransactionDate.Date <= FilterEndDate.Date);

                // Apply search filter
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // Search is a case-insensitive substring match on transaction number, customer
                    // name, or sync error text, done by lower-casing both sides. Error text is
                    // checked only when present.
                    var searchLower = SearchText.ToLower();
                    filteredItems = filteredItems.Where(t =>
                        t.TransactionNumber.ToLower().Contains(searchLower) ||
                        t.CustomerName.ToLower().Contains(searchLower) ||
                        (!string.IsNullOrEmpty(t.SyncErrorMessage) && t.SyncErrorMessage.ToLower().Contains(searchLower)));
                }

                var filteredList = filteredItems.ToList();

                // Update pagination
                TotalItems = filteredList.Count;
                // Math.Max keeps at least one page, so an empty result still shows page 1 of 1.
                TotalPages = Math.Max(1, (int)Math.Ceiling((double)TotalItems / ItemsPerPage));

                // Ensure current page is valid
                if (CurrentPage > TotalPages)
                    CurrentPage = TotalPages;

                // Apply pagination
                var paginatedItems = filteredList
                    .Skip((CurrentPage - 1) * ItemsPerPage)
                    .Take(ItemsPerPage)
                    .ToList();

                // Update UI
                UnsyncedTransactions.Clear();
                foreach (var item in paginatedItems)
                {
                    UnsyncedTransactions.Add(item);
                }

                // Navigation flags are derived from the page values just computed.
                UpdatePaginationProperties();
                // ✅ DON'T update HasUnsyncedTransactions here - it already exists in LoadUnsyncedTransactionsAsync
            }
            catch (Exception ex)
            {
                // Silently handle errors
            }
        }

        /// <summary>
        /// Previous is allowed above page 1 and next below the last page; with a single page both
        /// are off.
        /// </summary>
        private void UpdatePaginationProperties()
        {
            CanGoToPreviousPage = CurrentPage > 1;
            CanGoToNextPage = CurrentPage < TotalPages;
        }

        private async Task ViewUnsyncedTransactionAsync(Transaction transaction)
        {
            if (transaction == null)
                return;

            try
            {
                // The details text is built first but shown only if the user picks the
                // full-details option; the action sheet itself shows just the title and buttons.
                string details = string.Format(AppResources.TxnDetailsBodyFormat,
                    transaction.TransactionNumber,
                    transaction.TransactionDate,
                    transaction.CustomerName,
                    transaction.TotalAmount,
                    transaction.Status,
                    transaction.PaymentMethod);

                if (!string.IsNullOrEmpty(transaction.SyncErrorMessage))
                {
                    details += string.Format(AppResources.TxnDetailsLastErrorFormat, transaction.SyncErrorMessage);
                }

                if (transaction.LastSyncAttempt.HasValue)
                {
                    // A missing retry count is shown as zero.
                    details += string.Format(AppResources.TxnDetailsLastAttemptFormat, transaction.LastSyncAttempt, transaction.SyncRetryCount ?? 0);
                }

                details += string.Format(AppResources.TxnDetailsFiscalReceiptFormat, transaction.FiscalNumber ?? AppResources.NotSetWord, transaction.ReceiptNumber ?? AppResources.NotSetWord);
                var action = await _alertService.ShowActionSheetAsync(
                    AppResources.TransactionDetailsTitle,
                    AppResources.Cancel,
                    null,
                    AppResources.SyncNowBtn,
                    AppResources.ViewFullDetailsBtn);

                // The chosen button is identified by comparing the returned text with the same
                // resource strings; cancel matches neither and does nothing.
                if (action == AppResources.SyncNowBtn)
                {
                    await SyncSingleTransactionAsync(transaction);
                }
                else if (action == AppResources.ViewFullDetailsBtn)
                {
                    await _alertService.ShowAlertAsync(AppResources.TransactionDetailsTitle, details, AppResources.CloseBtn);
                }
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.ViewTxnDetailsFailedFormat, ex.Message), AppResources.ErrorWord);
            }
        }

        private async Task SyncSingleTransactionAsync(Transaction transaction)
        {
            if (transaction == null)
                return;

            // Tracks whether the loading overlay is up, so it is hidden once, either right after
            // the sync call or in the catch block.
            bool loadingShown = false;
            try
            {
                await _alertService.ShowLoadingAsync(string.Format(AppResources.SyncingTransactionFormat, transaction.TransactionNumber));
                loadingShown = true;

                var success = await _syncService.SyncTransactionAsync(transaction.Id);

                if (loadingShown)
                {
                    try
                    {
                        await _alertService.HideLoadingAsync();
                        loadingShown = false;
                    }
                    catch { }
                }

                if (success)
                {
                    await _alertService.ShowSuccessAsync(
                        String.Format(AppResources.SyncSingleSuccessMsgFormat, transaction.TransactionNumber),
                        AppResources.SyncSuccessfulTitle);
                    // After success, both the pending list and the sync status reload, so the row
                    // leaves the list and the button count drops.
                    await LoadUnsyncedTransactionsAsync();
                    await LoadSyncStatusAsync();
                }
                else
                {
                    // On failure the transaction is reread to show the error text stored by the
                    // sync attempt. The generic unknown-error text is used when none is stored or
                    // the row is not found.
                    Transaction updated = await _databaseService.GetTransactionByIdAsync(transaction.Id);
                    string errorMessage = !string.IsNullOrEmpty(updated?.SyncErrorMessage)
                        ? updated.SyncErrorMessage
                        : AppResources.UnknownErrorOccurred;

                    await _alertService.ShowErrorAsync(
                        string.Format(AppResources.SyncSingleFailedMsgFormat, transaction.TransactionNumber, errorMessage),
                        AppResources.SyncFailedTitle);

                    await LoadUnsyncedTransactionsAsync();
                }
            }
            catch (Exception ex)
            {
                if (loadingShown)
                {
                    try { await _alertService.HideLoadingAsync(); } catch { }
                }

                // The error alert is wrapped as well, so a failure while showing it does not
                // escape the command.
                try
                {
                    await _alertService.ShowErrorAsync(string.Format(AppResources.SyncTransactionErrorFormat, ex.Message), AppResources.SyncErrorTitle);
                }
                catch { }
            }
        }

        /// <summary>
        /// Syncs only the rows on the current page, one at a time, counting successes and failures.
        /// An exception for one row counts as a failure and the loop continues.
        /// </summary>
        private async Task SyncAllVisibleAsync()
        {
            if (!UnsyncedTransactions.Any())
            {
                await _alertService.ShowInfoAsync(AppResources.NoTransactionsToSyncMsg, AppResources.NoTransactionsTitle);
                return;
            }

            var confirm = await _alertService.ShowConfirmationAsync(
                AppResources.SyncAllVisibleTitle,
                string.Format(AppResources.SyncAllVisibleMsgFormat, UnsyncedTransactions.Count));

            if (!confirm)
                return;

            try
            {
                IsSyncingAll = true;
                int total = UnsyncedTransactions.Count;
                int syncedCount = 0;
                int failedCount = 0;

                await _alertService.ShowLoadingAsync(string.Format(AppResources.SyncingNTransactionsFormat, total));

                // Iterates a snapshot because the bound collection can be refilled during the
                // awaits, and changing it mid-enumeration would throw.
                foreach (var transaction in UnsyncedTransactions.ToList())
                {
                    try
                    {
                        var success = await _syncService.SyncTransactionAsync(transaction.Id);
                        if (success)
                        {
                            syncedCount++;
                        }
                        else
                        {
                            failedCount++;
                        }

                        // A half-second pause follows each call that returns, so ten rows add
                        // about five seconds in total.
                        await Task.Delay(500);
                    }
                    catch
                    {
                        failedCount++;
                    }
                }

                if (failedCount == 0)
                {
                    await _alertService.ShowSuccessAsync(string.Format(AppResources.SyncAllSuccessMsgFormat, syncedCount), AppResources.SyncCompleteTitle);
                }
                else
                {
                    await _alertService.ShowWarningAsync(
                        string.Format(AppResources.SyncAllPartialMsgFormat, syncedCount, failedCount),
                        AppResources.SyncCompleteTitle);
                }

                await LoadUnsyncedTransactionsAsync();
                await LoadSyncStatusAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.BulkSyncErrorFormat, ex.Message), AppResources.SyncErrorTitle);
            }
            finally
            {
                // The overlay is hidden in finally, covering full success, partial failure and
                // exceptions alike.
                try { await _alertService.HideLoadingAsync(); } catch { }
                IsSyncingAll = false;
            }
        }

        /// <summary>
        /// Each filter setter that changes a value starts its own ApplyFiltersAsync pass.
        /// CurrentPage is reset last, and the final awaited pass then shows page 1 under the
        /// default filters.
        /// </summary>
        private async Task ClearFiltersAsync()
        {
            SelectedStatusFilter = "All";
            FilterStartDate = DateTime.Today.AddDays(-7);
            FilterEndDate = DateTime.Today;
            SearchText = "";
            CurrentPage = 1;
            await ApplyFiltersAsync();
        }

        /// <summary>
        /// Guarded by the flags from the last filter pass, so stepping past either end does
        /// nothing.
        /// </summary>
        private async Task GoToPreviousPageAsync()
        {
            if (CanGoToPreviousPage)
            {
                CurrentPage--;
                await ApplyFiltersAsync();
            }
        }

        private async Task GoToNextPageAsync()
        {
            if (CanGoToNextPage)
            {
                CurrentPage++;
                await ApplyFiltersAsync();
            }
        }

        /// <summary>
        /// Page numbers outside 1 to TotalPages are ignored; the last-page command passes
        /// TotalPages, which is always in range.
        /// </summary>
        private async Task GoToPageAsync(int page)
        {
            if (page >= 1 && page <= TotalPages)
            {
                CurrentPage = page;
                await ApplyFiltersAsync();
            }
        }

    }


}
