/*
 * Loads, edits and saves the receipt-printer settings: a Windows printer name kept in preferences,
 * and a Bluetooth printer address and a paper width kept as database settings. OnActivatedAsync
 * fills the controls from saved values under the _initializing flag, so that events raised while
 * filling them do not mark the page dirty. User edits go through OnSelectionChanged or
 * SelectWidthTile into MarkDirty and UpdateSaveState, which gate the Save button.
 * SaveSettingsAsync writes the values, records an audit entry and marks the page clean, and test
 * print saves any unsaved edits before testing.
 */
using System.Linq;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;

namespace CalneRel.Views;

/// <summary>Settings → Devices: thermal-printer pairing and paper width.</summary>
public partial class DevicesSettingsPage : SettingsSection
{
    private readonly IDatabaseService _databaseService;
    private readonly IPreferencesService _preferencesService;
    private readonly IThermalPrinterService _thermalPrinterService;
    private readonly IBluetoothPrinterService _bluetoothPrinterService;
    private readonly IToastService _toastService;

    /// <summary>
    /// _loaded makes loading happen once per page instance; _initializing is true only while
    /// OnActivatedAsync pushes saved values into the controls.
    /// </summary>
    private bool _loaded, _initializing;
    private string _savedBluetoothAddress = string.Empty;
    /// <summary>
    /// The tile index is shared by SelectWidthTile, UpdateWidthTileVisuals and TryGetPaperWidth.
    /// </summary>
    private int _widthTile = 1;   // 0 = 58 mm, 1 = 80 mm, 2 = Custom

    public DevicesSettingsPage(
        IAuthenticationService authService,
        IDatabaseService databaseService,
        IPreferencesService preferencesService,
        IThermalPrinterService thermalPrinterService,
        IBluetoothPrinterService bluetoothPrinterService,
        IToastService toastService) : base(authService)
    {
        InitializeComponent();
        _databaseService = databaseService;
        _preferencesService = preferencesService;
        _thermalPrinterService = thermalPrinterService;
        _bluetoothPrinterService = bluetoothPrinterService;
        _toastService = toastService;
        BindingContext = this;
        WindowsPrinterCard.IsVisible = OperatingSystem.IsWindows();
        // The Bluetooth card needs both Android and a service reporting itself available; the
        // Windows card depends on the platform alone.
        BluetoothPrinterCard.IsVisible = OperatingSystem.IsAndroid() && bluetoothPrinterService.IsAvailable;
    }

    public override async Task OnActivatedAsync()
    {
        if (_loaded)
            return;

        await RunBusyAsync(async () =>
        {
            // Returning here leaves _loaded false, so the next activation tries the whole load
            // again.
            if (await RequireCurrentUserAsync(true) is null)
                return;

            _initializing = true;

            var saved = await _preferencesService.GetAsync("selected_printer", string.Empty);
            if (!string.IsNullOrWhiteSpace(saved))
            {
                // Until a scan runs, the picker's only item is the saved name, so it shows as
                // selected without listing printers.
                WindowsPrinterPicker.ItemsSource = new[] { saved };
                WindowsPrinterPicker.SelectedItem = saved;
                WindowsStatusLabel.Text = string.Format(AppResources.DevicesSavedPrinterFormat, saved);
            }
            else
            {
                WindowsStatusLabel.Text = AppResources.DevicesNoSavedPrinter;
            }
            SetWinPrinterPill(!string.IsNullOrWhiteSpace(saved));

            // A missing setting is stored as an empty string, so the address match during a
            // Bluetooth scan never compares against null.
            _savedBluetoothAddress = await _databaseService.GetSettingAsync("bluetooth.printer_address", null) ?? string.Empty;
            BluetoothStatusLabel.Text = string.IsNullOrWhiteSpace(_savedBluetoothAddress)
                ? AppResources.DevicesNoSavedBluetooth
                : string.Format(AppResources.DevicesSavedMacFormat, _savedBluetoothAddress);

            var currentWidth = PaperWidth.ParseMm(await _databaseService.GetSettingAsync("printer.paper_width", null));
            // Only 58 and 80 have their own tiles; any other stored value, for example 72, selects
            // Custom and puts "72" in the entry.
            if (currentWidth == 58) SelectWidthTile(0);
            else if (currentWidth == 80) SelectWidthTile(1);
            else { CustomWidthEntry.Text = currentWidth.ToString(); SelectWidthTile(2); }
            // This label stays in place after loading because UpdateSaveState does not validate
            // the width while the page is clean.
            PaperStatusLabel.Text = string.Format(AppResources.DevicesCurrentWidthFormat, currentWidth);

            _initializing = false;
            _loaded = true;
            // MarkClean runs after _initializing is cleared, so the page starts clean however the
            // controls were filled.
            MarkClean();
            UpdateSaveState();
        });
    }

    private async void OnScanWindowsClicked(object? sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            WindowsStatusLabel.Text = AppResources.DevicesSearchingPrinters;
            var printers = await _thermalPrinterService.GetAvailablePrintersAsync();
            WindowsPrinterPicker.ItemsSource = printers;

            if (printers.Count == 0)
            {
                WindowsStatusLabel.Text = AppResources.DevicesNoWindowsPrinterFound;
                WindowsStatusLabel.TextColor = Colors.Orange;
                return;
            }

            var saved = await _preferencesService.GetAsync("selected_printer", string.Empty);
            // With no exact name match, FirstOrDefault gives null and the picker is left with no
            // selection.
            WindowsPrinterPicker.SelectedItem = printers.FirstOrDefault(p => p == saved);
            WindowsStatusLabel.Text = string.Format(AppResources.DevicesPrintersFoundFormat, printers.Count);
            WindowsStatusLabel.TextColor = Colors.Green;
        });
    }

    private async void OnScanBluetoothClicked(object? sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            if (!_bluetoothPrinterService.IsEnabled)
            {
                BluetoothStatusLabel.Text = AppResources.DevicesBluetoothOff;
                BluetoothStatusLabel.TextColor = Colors.Orange;
                return;
            }

            BluetoothStatusLabel.Text = AppResources.DevicesSearchingPairedDevices;
            var devices = await _bluetoothPrinterService.ListPairedAsync();
            // The picker is given its own list copy of the scan result.
            BluetoothPrinterPicker.ItemsSource = devices.ToList();

            if (devices.Count == 0)
            {
                BluetoothStatusLabel.Text = AppResources.DevicesNoPairedDeviceFound;
                BluetoothStatusLabel.TextColor = Colors.Orange;
                return;
            }

            // The match uses the address loaded at activation or written by the last save.
            BluetoothPrinterPicker.SelectedItem = devices.FirstOrDefault(d => d.Address == _savedBluetoothAddress);
            BluetoothStatusLabel.Text = string.Format(AppResources.DevicesPairedDevicesFoundFormat, devices.Count);
            BluetoothStatusLabel.TextColor = Colors.Green;
        });
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // Suppresses dirty marking for picker changes made while loading.
        if (_initializing)
            return;
        MarkDirty();
        UpdateSaveState();
    }

    private void OnWidth58(object? sender, TappedEventArgs e) => SelectWidthTile(0);
    private void OnWidth80(object? sender, TappedEventArgs e) => SelectWidthTile(1);
    private void OnWidthCustom(object? sender, TappedEventArgs e) => SelectWidthTile(2);

    private void SelectWidthTile(int tile)
    {
        _widthTile = tile;
        UpdateWidthTileVisuals();
        CustomWidthRow.IsVisible = tile == 2;
        // During loading the tile is selected only for display and the page stays clean.
        if (!_initializing)
        {
            MarkDirty();
            UpdateSaveState();
        }
    }

    private void UpdateWidthTileVisuals()
    {
        // The array order must match the tile codes 0, 1 and 2 in _widthTile.
        var tiles = new[] { Tile58, Tile80, TileCustom };
        for (var i = 0; i < tiles.Length; i++)
        {
            var t = tiles[i];
            var selected = i == _widthTile;
            t.BackgroundColor = GetColor(selected ? "PrimaryContainer" : "SurfaceContainer", Colors.Transparent);
            t.Stroke = new SolidColorBrush(GetColor(selected ? "Primary" : "OutlineVariant", Colors.Gray));
            t.StrokeThickness = selected ? 2 : 1;
        }
    }

    private void SetWinPrinterPill(bool configured)
    {
        var color = GetColor(configured ? "Tertiary" : "Outline", Colors.Gray);
        WinPrinterDot.Fill   = new SolidColorBrush(color);
        WinPrinterPillText.Text      = configured ? AppResources.StatusActiveWord : AppResources.LandingStatusNotConfigured;
        WinPrinterPillText.TextColor = color;
    }

    private static Color GetColor(string key, Color fallback)
    {
        // Gives the fallback when there is no current application, the key is missing, or the
        // resource is not a Color.
        return Application.Current?.Resources is { } res && res.TryGetValue(key, out var v) && v is Color c ? c : fallback;
    }

    private bool TryGetPaperWidth(out int width)
    {
        // Text in the Custom entry that does not parse gives 0, which fails the range check below.
        width = _widthTile switch
        {
            0 => 58,
            1 => 80,
            2 when int.TryParse(CustomWidthEntry.Text, out var w) => w,
            _ => 0,
        };
        // For example, Custom with "120" fails, so the label shows the 58–100 error in red and the
        // method returns false.
        var valid = width is >= 58 and <= 100;
        PaperStatusLabel.Text = valid
            ? string.Format(AppResources.DevicesSelectedWidthFormat, width)
            : string.Format(AppResources.DevicesWidthRangeErrorFormat, 58, 100);
        PaperStatusLabel.TextColor = valid ? Colors.Gray : Colors.Red;
        return valid;
    }

    private void UpdateSaveState()
    {
        // Because && short-circuits, the width is validated, and its label rewritten, only when
        // the page is dirty and not busy.
        SaveButton.IsEnabled = IsDirty && !IsPageBusy && TryGetPaperWidth(out _);
    }

    protected override void OnBusyStateChanged()
    {
        // The null check covers busy-state changes raised before the XAML controls exist.
        if (SaveButton is not null) UpdateSaveState();
    }

    private async Task SaveSettingsAsync()
    {
        var user = CurrentUser;
        // With no user or an invalid width, nothing is saved and no message is shown.
        if (user is null || !TryGetPaperWidth(out var width))
            return;

        // The Windows printer name is saved only on Windows and only when the selection is not
        // blank.
        if (OperatingSystem.IsWindows() && WindowsPrinterPicker.SelectedItem?.ToString() is { } printer && !string.IsNullOrWhiteSpace(printer))
        {
            await _preferencesService.SetAsync("selected_printer", printer);
            SetWinPrinterPill(true);
        }
        if (OperatingSystem.IsAndroid() && BluetoothPrinterPicker.SelectedItem is PairedDevice device)
        {
            await _databaseService.SetSettingAsync("bluetooth.printer_address", device.Address, "MAC address of the paired Bluetooth thermal printer");
            _savedBluetoothAddress = device.Address;
        }
        // The paper width is written on every platform.
        await _databaseService.SetSettingAsync("printer.paper_width", width.ToString(), "Receipt paper width in millimetres (58-100)");
        // The audit payload records both picker selections as they stand, even the one that was
        // not saved on this platform.
        await _databaseService.LogActionAsync("Settings", "PRINTER_SETTINGS_SAVED", "printer", null,
            new { Printer = WindowsPrinterPicker.SelectedItem?.ToString(), Bluetooth = (BluetoothPrinterPicker.SelectedItem as PairedDevice)?.Address, PaperWidthMm = width, Date = DateTime.Now }, user.Id);

        MarkClean();
        SaveStatusLabel.Text = string.Format(AppResources.SavedAtTimeFormat, DateTime.Now);
        SaveStatusLabel.TextColor = Colors.Green;
        // After MarkClean this disables Save until the next edit.
        UpdateSaveState();
        _toastService.ShowSuccess(AppResources.SettingsPrinterSavedToast);
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
        => await RunBusyAsync(SaveSettingsAsync);

    private async void OnTestPrintClicked(object? sender, EventArgs e)
    {
        await RunBusyAsync(async () =>
        {
            if (IsDirty)
                await SaveSettingsAsync();

            if (OperatingSystem.IsWindows())
            {
                // On Windows only the printer connection is checked and nothing is printed; other
                // platforms send a real test print.
                var ok = await _thermalPrinterService.IsConnectedAsync();
                await DisplayAlertAsync(ok ? AppResources.SuccessTitle : AppResources.TestFailedTitle, ok ? AppResources.DevicesTestPrintOkMsg : AppResources.TestPrintFailedMsg, AppResources.OkBtn);
            }
            else
            {
                var ok = await _thermalPrinterService.TestPrintAsync();
                await DisplayAlertAsync(ok ? AppResources.SuccessTitle : AppResources.TestFailedTitle, ok ? AppResources.DevicesTestPrintOkMsg : AppResources.TestPrintFailedMsg, AppResources.OkBtn);
            }
        });
    }
}
