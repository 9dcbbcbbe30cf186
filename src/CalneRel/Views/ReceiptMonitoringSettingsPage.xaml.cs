/*
 * Backs a settings page for a receipt-file import marked deprecated: it lets the user pick a
 * folder, switch the import on or off, start or stop a file watcher on that folder, drop a test
 * receipt into it and view processing statistics. On the first activation it loads the saved
 * folder path and setting, may start the watcher, subscribes to watcher status events and loads
 * the statistics. Later activations only resubscribe, and deactivation unsubscribes. Each watcher
 * status event refreshes the counts and the activity list on the main thread.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;
using CalneRel.Core.Connector;
using CalneRel.Services.Interfaces;
using Microsoft.Maui.ApplicationModel;

namespace CalneRel.Views;

/// <summary>
/// Izvorna obrada prijemnih računa (deprecated) — odabir mape, start/stop
/// praćenja, test i pregled aktivnosti.
/// </summary>
public partial class ReceiptMonitoringSettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    private readonly IFileWatcherService _fileWatcherService;
    private readonly IFolderPickerService _folderPickerService;

    private string _folderPath = "";
    /// <summary>
    /// Set only after a full first load; if that load stops early because no user is signed in, it
    /// stays false and the next activation loads again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while the switch is set from stored state, so that the Toggled handler does not save
    /// the setting or write an audit entry for a change the user never made.
    /// </summary>
    private bool _initializingToggle;
    /// <summary>
    /// Guards against adding the event handler twice, which would refresh the statistics twice for
    /// each event.
    /// </summary>
    private bool _subscribed;
    private int _totalCount;
    private int _successCount;
    private int _errorCount;

    public ObservableCollection<FileProcessingActivity> Activities { get; } = new();

    public ReceiptMonitoringSettingsPage(
        IAuthenticationService authService,
        IDatabaseService databaseService,
        IPreferencesService preferencesService,
        IFileWatcherService fileWatcherService,
        IFolderPickerService folderPickerService)
        : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _fileWatcherService = fileWatcherService;
        _folderPickerService = folderPickerService;
        // The XAML bindings resolve against this page, reaching Activities and the three count
        // properties.
        BindingContext = this;
    }

    /// <summary>
    /// Each count setter raises PropertyChanged so that bound labels update when RefreshStatsAsync
    /// assigns new values.
    /// </summary>
    public int TotalCount { get => _totalCount; private set { _totalCount = value; OnPropertyChanged(); } }
    public int SuccessCount { get => _successCount; private set { _successCount = value; OnPropertyChanged(); } }
    public int ErrorCount { get => _errorCount; private set { _errorCount = value; OnPropertyChanged(); } }

    public override async Task OnActivatedAsync()
    {
        // The watcher and folder features only run on desktop, so other platforms get an alert and
        // are sent back one level.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacCatalyst())
        {
            await DisplayAlertAsync(AppResources.ErrorWord, AppResources.DesktopOnlyMessage, AppResources.OkBtn);
            await Shell.Current.GoToAsync("..");
            return;
        }

        if (_loaded)
        {
            // Already loaded, so this only reattaches the event handler; the statistics stay as
            // they were until the next status event or a manual refresh.
            Subscribe();
            return;
        }

        await RunBusyAsync(async () =>
        {
            if (await RequireCurrentUserAsync(true) is null)
            {
                return;
            }

            _folderPath = await _preferencesService.GetAsync("receipt_files_path", "");
            FolderPathLabel.Text = string.IsNullOrWhiteSpace(_folderPath) ? AppResources.FolderNotSelected : _folderPath;

            // A stored value of "true" or "false" in any letter case parses to a bool; a missing
            // or other value becomes null, so the policy can tell an unset setting apart from an
            // explicit one.
            bool? storedSetting = bool.TryParse(await _databaseService.GetSettingAsync("legacy.receipt_import.enabled", null), out var parsed)
                ? parsed
                : null;

            bool legacyEnabled = LegacyReceiptImportPolicy.IsEnabled(storedSetting, _folderPath);

            _initializingToggle = true;
            LegacyEnableSwitch.IsToggled = legacyEnabled;
            _initializingToggle = false;

            // The watcher starts automatically only when the import is enabled, the folder still
            // exists and the service is not already watching.
            if (legacyEnabled && !string.IsNullOrWhiteSpace(_folderPath) && Directory.Exists(_folderPath) && !_fileWatcherService.IsWatching)
            {
                await _fileWatcherService.StartWatchingAsync(_folderPath);
            }

            Subscribe();
            UpdateWatcherState();
            await RefreshStatsAsync();
            _loaded = true;
        });
    }

    public override void OnDeactivated()
    {
        Unsubscribe();
    }

    private void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        _fileWatcherService.ProcessingStatusChanged += OnProcessingStatusChanged;
        _subscribed = true;
    }

    private void Unsubscribe()
    {
        if (!_subscribed)
        {
            return;
        }

        _fileWatcherService.ProcessingStatusChanged -= OnProcessingStatusChanged;
        _subscribed = false;
    }

    private void UpdateWatcherState()
    {
        WatcherStatusLabel.Text = _fileWatcherService.IsWatching ? AppResources.StatusActiveWord : AppResources.StatusInactiveWord;
        WatcherStatusLabel.TextColor = _fileWatcherService.IsWatching ? Colors.Green : Colors.Orange;
        ToggleButton.Text = _fileWatcherService.IsWatching ? AppResources.MonitoringStopBtn : AppResources.MonitoringStartBtn;
    }

    private async Task RefreshStatsAsync()
    {
        var stats = await _fileWatcherService.GetProcessingStatsAsync();
        TotalCount = stats.TotalProcessed;
        SuccessCount = stats.SuccessfulCount;
        ErrorCount = stats.ErrorCount;
        Activities.Clear();
        // Keeps at most the first 50 entries, in the order the service returns them, and the
        // empty-state label shows when there are none.
        foreach (var activity in stats.RecentActivity.Take(50))
        {
            Activities.Add(activity);
        }

        ActivityEmptyLabel.IsVisible = Activities.Count == 0;
    }

    private async void OnChooseFolderClicked(object sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            if (!_folderPickerService.IsSupported)
            {
                throw new InvalidOperationException(AppResources.MonitoringFolderPickUnsupported);
            }

            var selected = await _folderPickerService.PickFolderAsync();
            if (string.IsNullOrWhiteSpace(selected))
            {
                return;
            }

            // Kreirati mapu ako ne postoji, zaustaviti watcher prije nove mape.
            Directory.CreateDirectory(selected);
            await _fileWatcherService.StopWatchingAsync();
            _folderPath = selected;
            await _preferencesService.SetAsync("receipt_files_path", selected);

            if (LegacyEnableSwitch.IsToggled)
            {
                await _fileWatcherService.StartWatchingAsync(selected);
            }
            else
            {
                await _fileWatcherService.StartWatchingAsync("");
            }

            FolderPathLabel.Text = selected;
            UpdateWatcherState();

            // The audit entry is written only when a user is signed in and records the new path
            // with the local time.
            if (CurrentUser is not null)
            {
                await _databaseService.LogActionAsync("Settings", "RECEIPT_PATH_CHANGED", "receipt_files_path", null,
                    new { Path = selected, ChangedAt = DateTime.Now }, CurrentUser.Id);
            }
        });
    }

    private async void OnToggleClicked(object sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            // This button acts on the watcher alone and does not change the stored legacy setting.
            if (_fileWatcherService.IsWatching)
            {
                await _fileWatcherService.StopWatchingAsync();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_folderPath) || !Directory.Exists(_folderPath))
                {
                    throw new InvalidOperationException(AppResources.MonitoringChooseExistingFolderFirst);
                }

                // StartWatchingAsync reports failure through its bool result, and that result is
                // turned into an exception for RunBusyAsync.
                if (!await _fileWatcherService.StartWatchingAsync(_folderPath))
                {
                    throw new InvalidOperationException(AppResources.StartFileMonitoringFailedMsg);
                }
            }

            UpdateWatcherState();
        });
    }

    private async void OnLegacyEnableToggled(object sender, ToggledEventArgs e)
    {
        if (_initializingToggle)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            bool enabled = e.Value;

            // The value is stored in lowercase, which the bool.TryParse call in OnActivatedAsync
            // reads back.
            await _databaseService.SetSettingAsync(
                "legacy.receipt_import.enabled",
                enabled ? "true" : "false",
                "Legacy (deprecated) JSON receipt import enabled");

            if (CurrentUser is not null)
            {
                await _databaseService.LogActionAsync("Connector",
                    enabled ? "CONNECTOR_LEGACY_V0_ENABLED" : "CONNECTOR_LEGACY_V0_DISABLED",
                    "legacy.receipt_import.enabled",
                    null,
                    new { Enabled = enabled, FolderPath = _folderPath },
                    CurrentUser.Id);
            }

            if (enabled)
            {
                // When enabled without an existing folder, nothing starts, and UpdateWatcherState
                // shows the watcher as inactive.
                if (!string.IsNullOrWhiteSpace(_folderPath) && Directory.Exists(_folderPath))
                {
                    await _fileWatcherService.StartWatchingAsync(_folderPath);
                }
            }
            else
            {
                await _fileWatcherService.StopWatchingAsync();
            }

            UpdateWatcherState();
        });
    }

    private async void OnOpenFolderClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_folderPath) || !Directory.Exists(_folderPath))
        {
            await DisplayAlertAsync(AppResources.FolderNotFoundTitle, AppResources.FolderNoLongerExistsMsg, AppResources.OkBtn);
            return;
        }

        try
        {
            // Only Windows and Mac Catalyst reach this page; the other branch uses the macOS
            // "open" command.
            if (OperatingSystem.IsWindows())
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{_folderPath}\"",
                    UseShellExecute = true
                });
            }
            else
            {
                var openInfo = new System.Diagnostics.ProcessStartInfo("open");
                // ArgumentList passes the path as a single argument, so spaces in the path need no
                // quoting.
                openInfo.ArgumentList.Add(_folderPath);
                System.Diagnostics.Process.Start(openInfo);
            }
        }
        catch
        {
            // If the folder cannot be opened, its path is shown instead so the user can find it by
            // hand.
            await DisplayAlertAsync(AppResources.FolderPathTitle, _folderPath, AppResources.OkBtn);
        }
    }

    private async void OnCreateTestClicked(object sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            if (string.IsNullOrWhiteSpace(_folderPath) || !Directory.Exists(_folderPath))
            {
                throw new InvalidOperationException(AppResources.MonitoringChooseExistingFolderFirst);
            }

            // The name carries a timestamp to the second, so two clicks within the same second
            // write to the same file and the second write overwrites the first.
            var name = $"test_receipt_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            // The sample totals agree with each other: the net 212 plus tax 38 gives the total of
            // 250, which matches the single item and the single cash payment.
            var json = """
{
  "items": [
    { "name": "Test Coffee", "price": 250, "unit": "cope", "quantity": 1, "total": 250, "taxRate": "E", "type": "TT" }
  ],
  "payments": [
    { "type": 1, "amount": 250, "typeName": "Cash" }
  ],
  "total": 250,
  "totalTax": 38,
  "totalNoTax": 212,
  "totalDiscount": 0
}
""";
            await File.WriteAllTextAsync(Path.Combine(_folderPath, name), json);
            await DisplayAlertAsync(AppResources.TestCreatedTitle, string.Format(AppResources.TestFileCreatedFormat, name), AppResources.OkBtn);
        });
    }

    private async void OnRefreshStatsClicked(object sender, EventArgs e)
    {
        await RunBusyAsync(RefreshStatsAsync);
    }

    private void OnProcessingStatusChanged(object? sender, FileProcessingStatusEventArgs e)
    {
        // The event can arrive off the UI thread, and RefreshStatsAsync changes a bound collection
        // and labels, so the work is moved to the main thread.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await RefreshStatsAsync();
            }
            catch
            {
                // Stats refresh je best-effort.
            }
        });
    }
}
