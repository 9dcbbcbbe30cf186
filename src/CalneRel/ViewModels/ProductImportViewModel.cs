/*
 * Drives a product import screen: a picked file is held in memory, its sheets are listed, its
 * header is detected and auto-mapped to product fields, and ProductImportService previews the
 * rows, split into accepted and rejected lists shown 60 to a page. The normal path is
 * PickFileAsync, then MapSheetAsync, then PreviewAsync, and ApplyAsync needs accepted rows from a
 * preview. Later edits to the column pickers, the header toggle, the gross/net choice or the saved
 * profile go back into the preview through RequestRevalidate. The _ignoreRevalidate flag silences
 * it during bulk updates, and _revalidateQueued defers it while a preview is running. Apply and
 * undo check the user's role again before calling the service, and both exports write CSV through
 * ExportShareService.
 */
using System.Windows.Input;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using CalneRel.Core.Catalog;
using CalneRel.Core.Export;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Catalog;
using CalneRel.Services.Interfaces;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;

namespace CalneRel.ViewModels;

public sealed class ProductImportViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rows per page for PageRows; RefreshPage slices the current list by it, so 130 rows give
    /// three pages of 60, 60 and 10.
    /// </summary>
    private const int PageSize = 60;

    private readonly ProductImportService _import;
    private readonly IAlertService _alerts;
    private readonly IAuthenticationService _auth;

    /// <summary>
    /// The whole picked file, kept so detection and each preview re-read it through OpenBytes
    /// without opening the picker again; null means no file, which HasFile and the Preview command
    /// depend on.
    /// </summary>
    private byte[]? _fileBytes;
    private string _fileName = "";
    /// <summary>
    /// _all holds every row of the last preview and is what ApplyAsync sends; _rejected and
    /// _accepted split it by Action and feed paging, the command guards and the rejected export.
    /// </summary>
    private IReadOnlyList<ProductImportValidatedRow> _all = Array.Empty<ProductImportValidatedRow>();
    private IReadOnlyList<ProductImportValidatedRow> _rejected = Array.Empty<ProductImportValidatedRow>();
    private IReadOnlyList<ProductImportValidatedRow> _accepted = Array.Empty<ProductImportValidatedRow>();
    private int _page;
    private bool _hasPreview;
    private bool _showingRejected;
    /// <summary>
    /// Raised by ReloadProfilesAsync so that refilling and reselecting the profile list does not
    /// apply that profile's mapping over the current one.
    /// </summary>
    private bool _suppressProfileApply;
    private bool _showSheet;
    private bool _busy;
    /// <summary>
    /// Detection from the latest PreviewAsync; its decimal separator goes into the preview call,
    /// and SaveProfileAsync stores it with its delimiter, using '.' and ',' while it is still null.
    /// </summary>
    private ProductImportDetection? _detected;
    /// <summary>
    /// Picker indices rather than column indices: 0 means unmapped and n means column n-1, as
    /// converted by ColToIndex and IndexToCol.
    /// </summary>
    private int _mapCode, _mapName, _mapPrice, _mapUnit, _mapTaxCode, _mapTaxRate, _mapCategory, _mapGoodsCategory;

    public ProductImportViewModel(ProductImportService import, IAlertService alerts, IAuthenticationService auth)
    {
        _import = import;
        _alerts = alerts;
        _auth = auth;

        // The CanExecute predicates read HasFile, IsBusy and the row lists, so RaiseCanExecute
        // must run after any of them changes. Pick file, catalog export and profile save have no
        // predicate, so PickFileAsync checks IsBusy itself.
        PickFileCommand = new Command(async () => await PickFileAsync());
        PreviewCommand = new Command(async () => await PreviewAsync(), () => HasFile && !IsBusy);
        ApplyCommand = new Command(async () => await ApplyAsync(), () => _accepted.Count > 0 && !IsBusy);
        UndoCommand = new Command(async () => await UndoAsync(), () => !IsBusy);
        ExportRejectedCommand = new Command(async () => await ExportRejectedAsync(), () => _rejected.Count > 0 && !IsBusy);
        ExportCatalogCommand = new Command(async () => await ExportCatalogAsync());
        SaveProfileCommand = new Command(async () => await SaveProfileAsync());
        // Next has no upper bound here; RefreshPage clamps _page to the last page, so pressing it
        // on the last page redraws that same page.
        NextPageCommand = new Command(() => { _page++; RefreshPage(); });
        PrevPageCommand = new Command(() => { _page = Math.Max(0, _page - 1); RefreshPage(); });
        // Switching between the rejected and accepted lists always starts again at the first page.
        ShowRejectedCommand = new Command(() => { ShowingRejected = true; _page = 0; RefreshPage(); });
        ShowAcceptedCommand = new Command(() => { ShowingRejected = false; _page = 0; RefreshPage(); });
        ToggleHeaderCommand = new Command(() => HasHeader = !HasHeader);
        // Each button only turns its own side on, because the PricesAreNet setter ignores false.
        SelectGrossCommand = new Command(() => PricesAreGross = true);
        SelectNetCommand = new Command(() => PricesAreNet = true);
        ToggleMappingCommand = new Command(() => IsMappingExpanded = !IsMappingExpanded);
    }

    public ObservableCollection<string> ColumnOptions { get; } = new();
    public ObservableCollection<string> SheetNames { get; } = new();
    public ObservableCollection<ProductImportRowVm> PageRows { get; } = new();
    public ObservableCollection<string> ProfileNames { get; } = new();

    public ICommand PickFileCommand { get; }
    public ICommand PreviewCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand ExportRejectedCommand { get; }
    public ICommand ExportCatalogCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand PrevPageCommand { get; }
    public ICommand ShowRejectedCommand { get; }
    public ICommand ShowAcceptedCommand { get; }
    public ICommand ToggleHeaderCommand { get; }
    public ICommand SelectGrossCommand { get; }
    public ICommand SelectNetCommand { get; }

    /// <summary>
    /// Set by the hosting page; after a successful apply it is awaited on the main thread before
    /// the success alert, and when it is null the page stays open.
    /// </summary>
    public Func<Task>? ClosePageAsync { get; set; }

    public ICommand ToggleMappingCommand { get; }

    private bool _mappingExpanded = true;
    private string _fileLabel = "";
    private string _summary = "";
    private string _newChip = "";
    private string _updChip = "";
    private string _rejChip = "";
    private string _pageText = "";
    private string _profileName = "";
    private string _selectedProfile = "";
    private IReadOnlyList<ProductImportProfile> _profiles = Array.Empty<ProductImportProfile>();
    private string _selectedSheet = "";
    private bool _hasHeader = true;
    private bool _gross = true;

    public string PriceColumnHeader => PricesAreGross ? AppResources.ImpPriceColGross : AppResources.ImpPriceColNet;

    /// <summary>
    /// Counts the mapped fields and names the price basis, so code, name and price mapped with net
    /// prices give the format 3 and the net word.
    /// </summary>
    public string MappingSummary => string.Format(AppResources.ImpMappingSummaryFormat, MappedColumnCount, PricesAreGross ? AppResources.ImpPriceWordGross : AppResources.ImpPriceWordNet);

    public double MappingChevronRotation => IsMappingExpanded ? 180 : 0;

    public bool IsMappingExpanded
    {
        get => _mappingExpanded;
        set
        {
            // Set returns false when the value is unchanged, so the chevron is only notified on a
            // real toggle.
            if (!Set(ref _mappingExpanded, value))
                return;
            OnPropertyChanged(nameof(MappingChevronRotation));
        }
    }
    public bool HasFile => _fileBytes is not null;

    public bool HasPreview
    {
        get => _hasPreview;
        set => Set(ref _hasPreview, value);
    }

    public bool ShowingRejected
    {
        get => _showingRejected;
        set
        {
            if (Set(ref _showingRejected, value))
                OnPropertyChanged(nameof(ShowingAccepted));
        }
    }

    public bool ShowingAccepted => !ShowingRejected;

    public string FileLabel
    {
        get => _fileLabel;
        set
        {
            if (Set(ref _fileLabel, value))
                OnPropertyChanged(nameof(FileSubtitle));
        }
    }

    /// <summary>
    /// Shows the picker title until a file name is set.
    /// </summary>
    public string FileSubtitle => string.IsNullOrWhiteSpace(_fileLabel) ? AppResources.ImpPickTitle : _fileLabel;

    public string SummaryText
    {
        get => _summary;
        set => Set(ref _summary, value);
    }

    public string NewChipText
    {
        get => _newChip;
        set => Set(ref _newChip, value);
    }

    public string UpdateChipText
    {
        get => _updChip;
        set => Set(ref _updChip, value);
    }

    public string RejectChipText
    {
        get => _rejChip;
        set => Set(ref _rejChip, value);
    }

    public string PageText
    {
        get => _pageText;
        set => Set(ref _pageText, value);
    }

    public string ProfileName
    {
        get => _profileName;
        set => Set(ref _profileName, value);
    }

    public string SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // A null selection is stored as an empty string, which IsNoneProfile treats as no
            // profile.
            if (!Set(ref _selectedProfile, value ?? ""))
                return;
            // While ReloadProfilesAsync refills the list, the selection changes without applying
            // the profile.
            if (_suppressProfileApply)
                return;
            ApplySelectedProfile();
        }
    }

    public string SelectedSheet
    {
        get => _selectedSheet;
        set
        {
            // Null is stored as an empty string, so a cleared picker never starts a sheet mapping.
            if (!Set(ref _selectedSheet, value ?? ""))
                return;
            // A sheet the user chooses is read as a file's only sheet is: detected, mapped afresh, previewed.
            if (!_ignoreRevalidate && _selectedSheet.Length > 0)
                _ = MapSheetAsync();
        }
    }

    public bool ShowSheetPicker
    {
        get => _showSheet;
        set => Set(ref _showSheet, value);
    }

    public bool HasHeader
    {
        get => _hasHeader;
        set
        {
            if (!Set(ref _hasHeader, value))
                return;
            // Reading the first row as header or data changes every row, so the preview is run
            // again; RequestRevalidate does nothing before the first preview or during a bulk
            // update.
            RequestRevalidate();
        }
    }

    public bool PricesAreGross
    {
        get => _gross;
        set
        {
            // The price basis changes how prices are read, so the dependent texts are notified and
            // the preview is run again.
            if (!Set(ref _gross, value))
                return;
            OnPropertyChanged(nameof(PricesAreNet));
            OnPropertyChanged(nameof(PriceColumnHeader));
            OnPropertyChanged(nameof(MappingSummary));
            RequestRevalidate();
        }
    }

    public bool PricesAreNet
    {
        get => !_gross;
        set
        {
            // Setting false does nothing, so net is only cleared by choosing gross.
            if (value)
                PricesAreGross = false;
        }
    }

    public bool IsBusy
    {
        get => _busy;
        set
        {
            // Busy state gates four commands, so their enabled state is refreshed on each change.
            if (Set(ref _busy, value))
                RaiseCanExecute();
        }
    }

    /// <summary>
    /// Each setter goes through SetMap, which notifies the summary and may schedule a revalidation.
    /// </summary>
    public int MapCode { get => _mapCode; set => SetMap(ref _mapCode, value); }
    public int MapName { get => _mapName; set => SetMap(ref _mapName, value); }
    public int MapPrice { get => _mapPrice; set => SetMap(ref _mapPrice, value); }
    public int MapUnit { get => _mapUnit; set => SetMap(ref _mapUnit, value); }
    public int MapTaxCode { get => _mapTaxCode; set => SetMap(ref _mapTaxCode, value); }
    public int MapTaxRate { get => _mapTaxRate; set => SetMap(ref _mapTaxRate, value); }
    public int MapCategory { get => _mapCategory; set => SetMap(ref _mapCategory, value); }
    public int MapGoodsCategory { get => _mapGoodsCategory; set => SetMap(ref _mapGoodsCategory, value); }

    /// <summary>
    /// Counts picker indices above 0; it feeds MappingSummary and the empty-preview message.
    /// </summary>
    private int MappedColumnCount
    {
        get
        {
            var count = 0;
            if (_mapCode > 0) count++;
            if (_mapName > 0) count++;
            if (_mapPrice > 0) count++;
            if (_mapUnit > 0) count++;
            if (_mapTaxCode > 0) count++;
            if (_mapTaxRate > 0) count++;
            if (_mapCategory > 0) count++;
            if (_mapGoodsCategory > 0) count++;
            return count;
        }
    }

    /// <summary>
    /// Without the role this only warns and does not close the screen; ApplyAsync and UndoAsync
    /// check the role again. The profile list is then reloaded and the current selection kept where
    /// it still exists.
    /// </summary>
    public async Task OnAppearingAsync()
    {
        var user = await _auth.GetCurrentUserAsync();
        if (!RolePolicy.CanManageProducts(user))
            await _alerts.ShowWarningAsync(AppResources.NoPermissionMsg);
        await ReloadProfilesAsync(SelectedProfile);
    }

    private async Task PickFileAsync()
    {
        if (IsBusy)
            return;

        // Windows filters by extension and Android by MIME type; the Android list also allows any
        // type.
        var picked = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = AppResources.ImpPickTitle,
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".csv", ".xlsx", ".xls" } },
                {
                    DevicePlatform.Android, new[]
                    {
                        "text/csv",
                        "text/comma-separated-values",
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                        "application/vnd.ms-excel",
                        "*/*",
                    }
                },
            }),
        });
        // A cancelled picker returns null, and the file already loaded stays as it was.
        if (picked is null)
            return;

        // The file is copied into memory once, and the picker stream is disposed when the method
        // ends.
        await using var stream = await picked.OpenReadAsync();
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        _fileBytes = memory.ToArray();
        _fileName = picked.FileName;
        FileLabel = picked.FileName;
        // HasFile is computed, so it has to be announced here, and RaiseCanExecute then enables
        // Preview.
        OnPropertyChanged(nameof(HasFile));
        RaiseCanExecute();
        // The previous file's preview rows and pages are dropped, so none of them stay visible for
        // the new file.
        HasPreview = false;
        IsMappingExpanded = true;
        _all = Array.Empty<ProductImportValidatedRow>();
        _rejected = Array.Empty<ProductImportValidatedRow>();
        _accepted = Array.Empty<ProductImportValidatedRow>();
        PageRows.Clear();

        try
        {
            using var detectStream = OpenBytes();
            var sheets = await _import.ListSheetsAsync(detectStream, _fileName);
            SheetNames.Clear();
            foreach (var n in sheets)
                SheetNames.Add(n);
            // The sheet picker only appears when the workbook has more than one sheet.
            ShowSheetPicker = sheets.Count > 1;

            // The file's own sheet is mapped below, where a format error is caught.
            _ignoreRevalidate = true;
            try
            {
                // One sheet is selected at once; with several or none the selection is cleared so
                // the user must choose. The guard keeps the SelectedSheet setter from starting its
                // own mapping outside this try.
                SelectedSheet = sheets.Count == 1 ? sheets[0] : "";
            }
            finally
            {
                _ignoreRevalidate = false;
            }

            // Skip the auto-preview when the user has to pick a sheet first.
            if (sheets.Count <= 1)
                await MapSheetAsync();
        }
        catch (SpreadsheetFormatException ex)
        {
            // The message comes from the exception's resource key, and dropping the bytes means a
            // later preview reports that no file is loaded.
            await _alerts.ShowErrorAsync(AppResources.Get(ex.MessageKey));
            _fileBytes = null;
        }
    }

    /// <summary>
    /// Clearing HasPreview first makes the next preview count as a first preview, and it also keeps
    /// RequestRevalidate inert here, since ApplySelectedProfile resets the plain _ignoreRevalidate
    /// flag to false in its own finally.
    /// </summary>
    private async Task MapSheetAsync()
    {
        HasPreview = false;
        // Suppress per-field revalidation while we bulk-update mapping state.
        _ignoreRevalidate = true;
        try
        {
            // Runs synchronously; it sets the header flag, the column options, the auto mapping
            // and the price basis.
            DetectAndMapAsync();
            // A selected profile then overrides the auto mapping, the price basis and the header
            // flag.
            ApplySelectedProfile();
        }
        finally
        {
            _ignoreRevalidate = false;
        }
        await PreviewAsync();
    }

    /// <summary>
    /// Parse the header from already-loaded file bytes (no extra read).
    /// </summary>
    private void DetectAndMapAsync()
    {
        // Reads the header from the in-memory bytes, passing null as the sheet when none is
        // selected.
        using var s = OpenBytes();
        var detection = _import.Detect(s, _fileName, string.IsNullOrWhiteSpace(SelectedSheet) ? null : SelectedSheet);
        HasHeader = detection.HasHeader;
        RebuildColumns(detection.Header);
        // AutoMap picks columns from the header text, and its Price column is used for the net or
        // gross hints below.
        var auto = ProductImportMap.AutoMap(detection.Header);
        ApplyMapping(auto);

        // Header hints on the price column decide whether prices start out net or gross.
        if (ProductImportMap.HeaderIndicatesNet(detection.Header, auto.Price))
        {
            // The net hint is checked first and returns, so it wins when both match; with no hint
            // the current basis is kept.
            PricesAreGross = false;
            return;
        }
        if (ProductImportMap.HeaderIndicatesGross(detection.Header, auto.Price))
            PricesAreGross = true;
    }

    /// <summary>
    /// Reads the header again, restores or rebuilds the mapping, asks the service for a full
    /// preview, then refreshes the summary, chips and page. Revalidations requested meanwhile are
    /// queued and run once it finishes.
    /// </summary>
    private async Task PreviewAsync()
    {
        // An empty byte array is treated the same as no file.
        if (_fileBytes is null || _fileBytes.Length == 0)
        {
            await _alerts.ShowErrorAsync(AppResources.ImpNoFile);
            return;
        }

        // While busy, RequestRevalidate queues a request instead of starting a second preview.
        IsBusy = true;
        try
        {
            // The return sits inside the try, so the finally still clears IsBusy and runs any
            // queued revalidation.
            if (ShowSheetPicker && string.IsNullOrWhiteSpace(SelectedSheet))
            {
                await _alerts.ShowErrorAsync(AppResources.ImpSheet);
                return;
            }

            // Read before HasPreview is set below; it decides whether an earlier mapping may be
            // replaced and whether the mapping panel collapses.
            var firstPreview = !HasPreview;

            // Suppress per-field revalidation while we reshape the mapping.
            _ignoreRevalidate = true;
            try
            {
                using var headerStream = OpenBytes();
                // A header-only detection runs first so the pickers match this sheet's columns
                // before the full read.
                _detected = _import.Detect(headerStream, _fileName, string.IsNullOrWhiteSpace(SelectedSheet) ? null : SelectedSheet);
                var sourceHeader = _detected.Header;
                // The column pickers drop their picks while the options refill, so the mapping is kept
                // across it. Only a file's first preview may carry another file's mapping; later ones
                // carry the user's own, even half made.
                var current = CurrentMapping();
                RebuildColumns(sourceHeader);
                // If a previous file mapped price to column 7 and this header has 5 columns,
                // MappingFitsHeader fails on the first preview and AutoMap is used; on later
                // previews the user's mapping is kept as it is.
                ApplyMapping(!firstPreview || MappingFitsHeader(current, sourceHeader.Count) ? current : ProductImportMap.AutoMap(sourceHeader));
            }
            finally
            {
                _ignoreRevalidate = false;
            }

            // Each read needs its own stream positioned at the start.
            using var stream = OpenBytes();
            // Suppress revalidation while we reshape the mapping after the backend has
            // finished loading the whole file for this preview.
            _ignoreRevalidate = true;
            ProductImportPreview preview;
            try
            {
                // _detected was set just above, so its decimal separator is present here.
                preview = await _import.PreviewAsync(
                    stream,
                    _fileName,
                    string.IsNullOrWhiteSpace(SelectedSheet) ? null : SelectedSheet,
                    CurrentMapping(),
                    PricesAreGross,
                    HasHeader,
                    _detected.DecimalSeparator
                    );
                // The options are rebuilt from the header the preview returned, and the mapping
                // that was sent is restored across the rebuild.
                var applied = CurrentMapping();
                RebuildColumns(preview.Detection.Header);
                ApplyMapping(applied);
            }
            finally
            {
                _ignoreRevalidate = false;
            }
            _all = preview.Rows;
            // Every action other than Reject counts as accepted, so inserts and updates share the
            // accepted list.
            _rejected = preview.Rows.Where(r => r.Action == ProductImportAction.Reject).ToList();
            _accepted = preview.Rows.Where(r => r.Action != ProductImportAction.Reject).ToList();

            SummaryText = string.Format(AppResources.ImpSummaryFormat,
                preview.InsertCount,
                preview.UpdateCount,
                preview.RejectCount);
            NewChipText = string.Format(AppResources.ImpChipNew, preview.InsertCount);
            UpdateChipText = string.Format(AppResources.ImpChipUpdate, preview.UpdateCount);
            RejectChipText = string.Format(AppResources.ImpChipReject, preview.RejectCount);
            HasPreview = true;
            // With no rows, the summary above is replaced: unchanged rows mean the catalog is up
            // to date, otherwise the message shows the table's row count and the mapped field
            // count and is also raised as an error.
            if (preview.Rows.Count == 0)
            {
                SummaryText = preview.UnchangedCount > 0
                    ? string.Format(AppResources.ImpAllUpToDate, preview.UnchangedCount)
                    : string.Format(AppResources.ImpPreviewEmpty, preview.Table.Rows.Count, MappedColumnCount);
                if (preview.UnchangedCount == 0)
                    await _alerts.ShowErrorAsync(SummaryText);
            }

            // Once a preview has come back, the mapping is no longer the active worry — collapse it
            // so the preview list owns the screen and the user does not have to keep scrolling past
            // every column picker on every refresh.
            if (firstPreview)
                IsMappingExpanded = false;

            OnPropertyChanged(nameof(MappingSummary));
            // The rejected list is shown first whenever there are rejects, starting at page one.
            ShowingRejected = preview.RejectCount > 0;
            _page = 0;
            RefreshPage();
        }
        catch (SpreadsheetFormatException ex)
        {
            // A clear, localised message instead of a crash when the file cannot be read.
            await _alerts.ShowErrorAsync(AppResources.Get(ex.MessageKey));
        }
        finally
        {
            // Cleared before the queued rerun, so that rerun can set it again and later requests
            // queue behind it.
            IsBusy = false;

            // Re-validate after the in-flight preview completes so rapid mapping changes cannot leave
            // the screen displaying stale validation that does not match the current mapping.
            if (_revalidateQueued)
            {
                // The flag is cleared before rerunning, so one queued request gives one rerun, and
                // changes made during that rerun queue again.
                _revalidateQueued = false;
                await PreviewAsync();
            }
        }
    }

    /// <summary>
    /// After the confirmation the role is checked again, since OnAppearingAsync only warns. All
    /// preview rows are sent, rejected ones included, together with the user's Id, or 0 when no
    /// user is returned.
    /// </summary>
    private async Task ApplyAsync()
    {
        if (_accepted.Count == 0)
            return;
        if (!await _alerts.ShowConfirmationAsync(AppResources.ImpTitle, AppResources.ImpConfirmApply))
            return;

        var user = await _auth.GetCurrentUserAsync();
        if (!RolePolicy.CanManageProducts(user))
        {
            await _alerts.ShowWarningAsync(AppResources.NoPermissionMsg);
            return;
        }

        IsBusy = true;
        try
        {
            var applied = await _import.ApplyAsync(_all, _fileName, user?.Id ?? 0);
            if (!applied.Ok)
                await _alerts.ShowErrorAsync(AppResources.Get(applied.ErrorKey ?? "ImpNoAccepted"));
            else
            {
                var message = string.Format(AppResources.ImpAppliedFormat, applied.Inserted, applied.Updated);
                // On the main thread the page is closed first, and then the success message is
                // shown.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (ClosePageAsync is not null)
                        await ClosePageAsync();
                    await _alerts.ShowSuccessAsync(message);
                });
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, checks the role, then asks the service to undo the latest import; a
    /// failure without its own key falls back to ImpNothingToUndo.
    /// </summary>
    private async Task UndoAsync()
    {
        if (!await _alerts.ShowConfirmationAsync(AppResources.ImpTitle, AppResources.ImpConfirmUndo))
            return;

        var user = await _auth.GetCurrentUserAsync();
        if (!RolePolicy.CanManageProducts(user))
        {
            await _alerts.ShowWarningAsync(AppResources.NoPermissionMsg);
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _import.UndoLatestAsync();
            if (!result.Ok)
                await _alerts.ShowErrorAsync(AppResources.Get(result.ErrorKey ?? "ImpNothingToUndo"));
            else
                await _alerts.ShowSuccessAsync(AppResources.ImpUndoDone);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The rejected rows are turned into CSV and saved under a fixed file name; a save error
    /// without its own text falls back to ImpNoFile.
    /// </summary>
    private async Task ExportRejectedAsync()
    {
        var csv = ProductImportService.ExportRejectedCsv(_rejected);
        // Encoding.GetBytes never writes the preamble by itself, so the leading U+FEFF is what
        // puts the UTF-8 byte order mark at the start of the file.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetBytes("\uFEFF" + csv);
        var exported = await ExportShareService.SaveAsync(
            bytes,
            "produkte-refuzuar.csv",
            ExportCategory.Catalog,
            AppResources.ImpExportRejected);
        if (!exported.Saved)
            await _alerts.ShowErrorAsync(exported.Error ?? AppResources.ImpNoFile);
        else
            await _alerts.ShowSuccessAsync(string.Format(AppResources.ImpRejectedSaved, exported.Location));
    }

    private async Task ExportCatalogAsync()
    {
        // Same save path as the rejected export, but the CSV comes from the service's catalog
        // export.
        var csv = await _import.ExportCatalogCsvAsync();
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true).GetBytes("\uFEFF" + csv);
        var exported = await ExportShareService.SaveAsync(
            bytes,
            "katalog-produkte.csv",
            ExportCategory.Catalog,
            AppResources.ImpExportCatalog);
        if (!exported.Saved)
            await _alerts.ShowErrorAsync(exported.Error ?? AppResources.ImpNoFile);
        else
            await _alerts.ShowSuccessAsync(string.Format(AppResources.ImpSaved, exported.Location));
    }

    private async Task SaveProfileAsync()
    {
        // With a profile selected, it is overwritten under its own name without a prompt;
        // otherwise the user is asked for one.
        var name = IsNoneProfile(SelectedProfile) ? "" : SelectedProfile.Trim();
        if (name.Length == 0)
        {
            var typed = await _alerts.ShowPromptAsync(
                AppResources.ImpSaveProfile,
                AppResources.ImpProfilePrompt,
                initialValue: "",
                placeholder: AppResources.ImpProfileName);
            name = (typed ?? "").Trim();
        }
        // A cancelled prompt, a blank name or the none label saves nothing.
        if (name.Length == 0 || IsNoneProfile(name))
            return;

        var profile = ProductImportProfile.From(name, CurrentMapping(), PricesAreGross, HasHeader, _detected?.DecimalSeparator ?? '.', _detected?.Delimiter ?? ',');
        await _import.SaveProfileAsync(profile);
        // The reloaded list selects the saved name without applying it again, because the reload
        // suppresses profile apply.
        await ReloadProfilesAsync(name);
        await _alerts.ShowSuccessAsync(AppResources.ImpProfileSaved);
    }

    /// <summary>
    /// The list always begins with the none entry. The requested name is matched ignoring case, and
    /// an unmatched or blank name selects none.
    /// </summary>
    private async Task ReloadProfilesAsync(string selectName)
    {
        _profiles = await _import.LoadProfilesAsync();
        _suppressProfileApply = true;
        try
        {
            ProfileNames.Clear();
            ProfileNames.Add(AppResources.ImpProfileNone);
            foreach (var p in _profiles)
                ProfileNames.Add(p.Name);

            var pick = AppResources.ImpProfileNone;
            if (!string.IsNullOrWhiteSpace(selectName) && !IsNoneProfile(selectName))
            {
                foreach (var p in _profiles)
                    if (string.Equals(p.Name, selectName, StringComparison.OrdinalIgnoreCase))
                    {
                        pick = p.Name;
                        break;
                    }
            }

            // Setting an unchanged value is a no-op inside Set, and a changed one is not applied
            // because of the suppression.
            SelectedProfile = pick;
        }
        finally
        {
            _suppressProfileApply = false;
        }
    }

    /// <summary>
    /// Does nothing without a file or with none selected. The first profile whose name matches
    /// ignoring case is applied under suppression, followed by one revalidation instead of one per
    /// field.
    /// </summary>
    private void ApplySelectedProfile()
    {
        if (IsNoneProfile(SelectedProfile) || _fileBytes is null)
            return;

        foreach (var p in _profiles)
        {
            if (!string.Equals(p.Name, SelectedProfile, StringComparison.OrdinalIgnoreCase))
                continue;

            _ignoreRevalidate = true;
            try
            {
                ApplyMapping(p.ToMapping());
                PricesAreGross = p.PricesAreGross;
                HasHeader = p.HasHeader;
            }
            finally
            {
                _ignoreRevalidate = false;
            }
            OnPropertyChanged(nameof(MappingSummary));
            RequestRevalidate();
            return;
        }
    }

    /// <summary>
    /// The none entry is recognised by its exact localised label, or by a blank value.
    /// </summary>
    private static bool IsNoneProfile(string? name)
        => string.IsNullOrWhiteSpace(name)
           || string.Equals(name, AppResources.ImpProfileNone, StringComparison.Ordinal);

    // ===================== paging =====================
    private void RefreshPage()
    {
        // With 130 rows and _page 5 there are ceil(130/60) = 3 pages, so _page is clamped to 2,
        // rows 120 to 129 are shown and the text gets 3 and 3. An empty list still counts as one
        // page.
        var source = ShowingRejected ? _rejected : _accepted;
        var pages = Math.Max(1, (int)Math.Ceiling(source.Count / (double)PageSize));
        if (_page >= pages)
            _page = pages - 1;
        var start = _page * PageSize;
        PageRows.Clear();
        for (var i = start; i < source.Count && i < start + PageSize; i++)
            PageRows.Add(ToRowVm(source[i]));
        PageText = string.Format(AppResources.ImpPageFormat, _page + 1, pages);
        RaiseCanExecute();
    }

    private ProductImportRowVm ToRowVm(ProductImportValidatedRow row)
    {
        // Any action other than Insert or Update is labelled and styled as a reject.
        var action = row.Action switch
        {
            ProductImportAction.Insert => AppResources.ImpActionInsert,
            ProductImportAction.Update => AppResources.ImpActionUpdate,
            _ => AppResources.ImpActionReject,
        };

        // Rejected rows show their error text; other rows show warnings, which may be empty.
        var reason = row.Action == ProductImportAction.Reject
            ? AppResources.Get(row.ErrorKey)
            : WarningReason(row);

        var kind = row.Action switch
        {
            ProductImportAction.Insert => "insert",
            ProductImportAction.Update => "update",
            _ => "reject",
        };

        // Show the price in the basis (gross or net) the file is being read as.
        var shown = PricesAreGross ? row.GrossPrice : row.NetPrice;

        return new ProductImportRowVm
        {
            SourceRow = row.SourceRow,
            Code = row.Code,
            Name = row.DisplayName,
            PriceText = ProductImportPriceFormat.FileDisplay(shown),
            UnitText = row.Unit,
            CategoryText = row.Category,
            GoodsCategoryText = row.CategoryCode,
            Tax = row.TaxCode,
            ActionKind = kind,
            ActionText = action,
            Reason = reason,
        };
    }

    /// <summary>
    /// Joins the row's error text, if it has one, and the sanitised-name note with a space; with
    /// neither it returns an empty string.
    /// </summary>
    private static string WarningReason(ProductImportValidatedRow row)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(row.ErrorKey))
            parts.Add(AppResources.Get(row.ErrorKey));
        if (row.NameSanitized)
            parts.Add(AppResources.ImpNameSanitized);
        return string.Join(" ", parts);
    }

    // ===================== mapping =====================
    private void RebuildColumns(IReadOnlyList<string> header)
    {
        // Header ["Code","Name"] gives the unmapped label followed by "1 — Code" and "2 — Name",
        // so a picker's index equals ColToIndex of the column it names.
        ColumnOptions.Clear();
        ColumnOptions.Add(AppResources.ImpMapUnmapped);
        for (var i = 0; i < header.Count; i++)
            ColumnOptions.Add($"{i + 1} — {header[i]}");
    }

    /// <summary>
    /// Converts column indices to picker indices; each setter may dispatch a revalidation unless
    /// _ignoreRevalidate is set.
    /// </summary>
    private void ApplyMapping(ProductImportMapping map)
    {
        MapCode = ColToIndex(map.Code);
        MapName = ColToIndex(map.Name);
        MapPrice = ColToIndex(map.Price);
        MapUnit = ColToIndex(map.Unit);
        MapTaxCode = ColToIndex(map.TaxCode);
        MapTaxRate = ColToIndex(map.TaxRate);
        MapCategory = ColToIndex(map.Category);
        MapGoodsCategory = ColToIndex(map.GoodsCategory);
        OnPropertyChanged(nameof(MappingSummary));
    }

    private void SetMap(ref int field, int value, [CallerMemberName] string? name = null)
    {
        // An unchanged value neither notifies nor revalidates.
        if (!Set(ref field, value, name))
            return;
        OnPropertyChanged(nameof(MappingSummary));
        // The preview refills the column pickers' options, so it waits until the picker has set this
        // column: refilled inside its own set, the picker and the mapping overwrite each other forever.
        if (!_ignoreRevalidate)
            Application.Current?.Dispatcher.Dispatch(RequestRevalidate);
    }

    /// <summary>
    /// A plain flag, not a count: whichever finally clears it ends every suppression in progress.
    /// </summary>
    private bool _ignoreRevalidate;
    /// <summary>
    /// Set when a revalidation is asked for during a preview, and consumed in that preview's
    /// finally.
    /// </summary>
    private bool _revalidateQueued;

    private void RequestRevalidate()
    {
        // Before the first preview nothing is run automatically; the Preview command starts the
        // first one.
        if (_ignoreRevalidate || !HasPreview || _fileBytes is null)
            return;

        if (IsBusy)
        {
            _revalidateQueued = true;
            return;
        }

        // Not awaited; PreviewAsync catches spreadsheet format errors itself.
        _ = PreviewAsync();
    }

    /// <summary>
    /// A previously-remembered mapping may hold column indices from another file's header; when the
    /// code, name or price column does not fit the current header, the caller auto-maps again.
    /// </summary>
    private static bool MappingFitsHeader(ProductImportMapping map, int columnCount)
        => columnCount > 0
           && map.Code >= 0 && map.Code < columnCount
           && map.Name >= 0 && map.Name < columnCount
           && map.Price >= 0 && map.Price < columnCount;

    /// <summary>
    /// Turns the picker indices back into column indices, with -1 for unmapped.
    /// </summary>
    private ProductImportMapping CurrentMapping() => new(
        IndexToCol(MapCode), IndexToCol(MapName), IndexToCol(MapPrice), IndexToCol(MapUnit),
        IndexToCol(MapTaxCode), IndexToCol(MapTaxRate), IndexToCol(MapCategory), IndexToCol(MapGoodsCategory));

    // Picker: 0 = unmapped, 1..n = column n-1.
    private static int ColToIndex(int column) => column >= 0 ? column + 1 : 0;
    /// <summary>
    /// Picker 3 gives column 2, and picker 0 gives -1.
    /// </summary>
    private static int IndexToCol(int index) => index > 0 ? index - 1 : -1;

    /// <summary>
    /// A read-only stream over the held array; with no file it reads an empty array.
    /// </summary>
    private MemoryStream OpenBytes() => new(_fileBytes ?? Array.Empty<byte>(), writable: false);

    /// <summary>
    /// Only the four commands with CanExecute predicates are refreshed.
    /// </summary>
    private void RaiseCanExecute()
    {
        ((Command)PreviewCommand).ChangeCanExecute();
        ((Command)ApplyCommand).ChangeCanExecute();
        ((Command)UndoCommand).ChangeCanExecute();
        ((Command)ExportRejectedCommand).ChangeCanExecute();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns whether the value changed, and callers chain their extra notifications and
    /// revalidations on that result.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
