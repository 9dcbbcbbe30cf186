/*
 * Backs the product catalog list: it loads products from the database service in pages of 60,
 * filtered by search text, active status and category, and exposes commands to add, edit,
 * deactivate, import and export products. Every filter change goes through ReloadProductsAsync,
 * which replaces the list. Scrolling calls LoadMoreAsync, which appends rows after a (Name, Id)
 * cursor. Both share the _queryGate semaphore, the _loadVersion stamp and the cursor fields. Any
 * query whose version is no longer current drops its results. OnAppearingAsync loads the user,
 * loads categories once, then loads the first page, in that order.
 */
using CalneRel.Helpers;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CalneRel.ViewModels
{
    public class ProductViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Maps each shown category label to the raw database value it filters on. Keys compare
        /// case-insensitively, so raw values that yield the same label keep only the first raw
        /// value seen.
        /// </summary>
        private readonly Dictionary<string, string> _categoryDisplayToRaw = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Allows one page query at a time; reloads and load-more calls both wait on it.
        /// </summary>
        private readonly SemaphoreSlim _queryGate = new(1, 1);
        /// <summary>
        /// Replaced on every search keystroke; cancelling it aborts the pending debounce delay.
        /// </summary>
        private CancellationTokenSource _searchCts = new();

        // Default load.
        private const int PageSize = 60;
        // Soft memory guard.
        private const int MaxLoadedItems = 1000;

        /// <summary>
        /// Holds only the pages loaded so far, not every matching product.
        /// </summary>
        public RangeObservableCollection<Product> FilteredProducts { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<string> CategoryFilterOptions { get; } = new();

        public ICommand AddProductCommand { get; private set; }
        public ICommand EditProductCommand { get; private set; }
        public ICommand DeleteProductCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand SearchCommand { get; private set; }
        public ICommand SetStatusFilterCommand { get; private set; }
        public ICommand LoadMoreCommand { get; private set; }
        public ICommand ImportProductsCommand { get; private set; }
        public ICommand ExportCatalogCommand { get; private set; }

        private readonly IDatabaseService _databaseService;
        private readonly IAlertService _alertService;
        private readonly IAuthenticationService _authService;
        private readonly Services.Catalog.ProductImportService _productImport;
        private User? _currentUser;

        /// <summary>
        /// ReloadProductsAsync and OnDisappearing increment it. Each query compares its captured
        /// value against it before and after the database call and again on the main thread.
        /// </summary>
        private int _loadVersion;          // bumps per query to discard stale results
        /// <summary>
        /// Together with _lastId, the last loaded row, passed as the starting point of the next
        /// page.
        /// </summary>
        private string? _lastName;
        private int? _lastId;
        private bool _hasMore;
        /// <summary>
        /// 0 or 1, switched only through Interlocked so concurrent scroll events cannot both start
        /// a load.
        /// </summary>
        private int _loadMoreInFlight;     // debounces rapid ScrollToEnd events
        /// <summary>
        /// While true, the SelectedCategoryFilter setter stores values but starts no reload, so
        /// selection changes raised while the options are cleared and refilled trigger no queries.
        /// </summary>
        private bool _isRebuildingCategoryFilters;

        /// <summary>
        /// Editing a catalog is restricted to safe operational roles
        /// </summary>
        public bool CanManageProducts => Services.RolePolicy.CanManageProducts(_currentUser);

        private static bool IsPhoneIdiom =>
            Microsoft.Maui.Devices.DeviceInfo.Current.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Phone;
        public bool ShowDesktopManage => !IsPhoneIdiom && CanManageProducts;
        public bool ShowPhoneManage => IsPhoneIdiom && CanManageProducts;

        private bool _categoriesLoaded;
        /// <summary>
        /// Starts the user load without awaiting it, so _currentUser may still be null until that
        /// finishes. The permission flags are raised again once it completes.
        /// </summary>
        public ProductViewModel(IDatabaseService databaseService, IAlertService alertService,
            IAuthenticationService authService, Services.Catalog.ProductImportService productImport)
        {
            _databaseService = databaseService;
            _alertService = alertService;
            _authService = authService;
            _productImport = productImport;
            InitializeCommands();
            _ = LoadCurrentUserAsync();
        }

        public async Task OnAppearingAsync()
        {
            // Paint the spinner before any await so it shows on first navigation
            // instead of flashing straight to the "no products" state.
            IsLoading = true;
            await Task.Yield();
            await LoadCurrentUserAsync();
            // Set even when loading failed, since LoadCategoriesAsync catches its own errors.
            // After that, only Refresh, save and delete reload categories.
            if (!_categoriesLoaded)
            {
                await LoadCategoriesAsync();
                _categoriesLoaded = true;
            }
            await ReloadProductsAsync();
        }

        /// <summary>
        /// Bumping the version makes any query still running discard its result. A discarded reload
        /// also leaves IsLoading set, until the next reload clears it.
        /// </summary>
        public void OnDisappearing()
        {
            Interlocked.Increment(ref _loadVersion);
            // Exceptions from cancelling the pending debounce are ignored.
            try { _searchCts.Cancel(); } catch { }
        }

        #region Properties

        // Empty-state signal: with virtualized paging FilteredProducts.Count
        // stays at 0 until the first page lands, so a converter alone would
        // flash "no products" mid-load. IsEmpty = not busy AND nothing loaded.
        private bool _isLoading;
        /// <summary>
        /// IsEmpty depends on IsLoading, so a change here also raises IsEmpty.
        /// </summary>
        public bool IsLoading { get => _isLoading; private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); } }

        private bool _isLoadingMore;
        public bool IsLoadingMore { get => _isLoadingMore; private set => SetProperty(ref _isLoadingMore, value); }

        private bool _loadMoreFailed;
        public bool LoadMoreFailed { get => _loadMoreFailed; private set => SetProperty(ref _loadMoreFailed, value); }

        private bool _loadCapReached;
        public bool LoadCapReached { get => _loadCapReached; private set => SetProperty(ref _loadCapReached, value); }

        private int _totalCount;
        /// <summary>
        /// Counts loaded rows, not all matches. Both page loaders set it and also raise
        /// ResultSummary.
        /// </summary>
        public int TotalCount { get => _totalCount; private set { if (SetProperty(ref _totalCount, value)) OnPropertyChanged(nameof(ResultSummary)); } }

        /// <summary>
        /// Example: a first query returns 61 rows, leaving 60 loaded with _hasMore true, so the
        /// "more" format is used with 60.
        /// </summary>
        public string ResultSummary => string.Format(_hasMore ? AppResources.ProductsResultCountMoreFormat : AppResources.ProductsResultCountFormat, TotalCount);

        public bool IsEmpty => !IsLoading && FilteredProducts.Count == 0;

        private string _searchText = string.Empty;
        // Every keystroke resets and re-queries — debounced.
        public string SearchText
        {
            get => _searchText;
            // Starts a debounced reload only when the text actually changed.
            set { if (SetProperty(ref _searchText, value)) _ = DebounceReloadAsync(); }
        }

        private string _statusFilter = "All";
        public string StatusFilter
        {
            get => _statusFilter;
            set
            {
                // Any value other than "Active" or "Inactive" makes ActiveFilter null, meaning no
                // status filter. In that case only "All" also sets IsStatusAll.
                if (!SetProperty(ref _statusFilter, value)) return;
                OnPropertyChanged(nameof(IsStatusAll));
                OnPropertyChanged(nameof(IsStatusActive));
                OnPropertyChanged(nameof(IsStatusInactive));
                // Status changes reload immediately, without the search debounce.
                _ = ReloadProductsAsync();
            }
        }
        public bool IsStatusAll => _statusFilter == "All";
        public bool IsStatusActive => _statusFilter == "Active";
        public bool IsStatusInactive => _statusFilter == "Inactive";

        // Category filter (single, autocomplete); empty = show all
        private string _selectedCategoryFilter = AppResources.FilterCategoryTitle;
        public string SelectedCategoryFilter
        {
            get => _selectedCategoryFilter;
            set
            {
                // The category title string doubles as the "no category" value, so null or blank
                // input is normalized to it.
                var next = string.IsNullOrWhiteSpace(value) ? AppResources.FilterCategoryTitle : value;
                if (!SetProperty(ref _selectedCategoryFilter, next)) return;
                if (!_isRebuildingCategoryFilters)
                    _ = ReloadProductsAsync();
            }
        }

        /// <summary>
        /// Passed to the page query as the active-status filter; null applies no status filter.
        /// </summary>
        private bool? ActiveFilter => _statusFilter switch
        {
            "Active" => true,
            "Inactive" => false,
            _ => null
        };

        // Raw DB category behind the displayed selection; null = show all.
        private string? RawCategoryFilter =>
            !string.IsNullOrWhiteSpace(SelectedCategoryFilter) && SelectedCategoryFilter != AppResources.FilterCategoryTitle
                ? (_categoryDisplayToRaw.TryGetValue(SelectedCategoryFilter, out var raw) ? raw : SelectedCategoryFilter)
                : null;
        #endregion


        /// <summary>
        /// Each call cancels and disposes the previous token source, then waits 250 ms on a fresh
        /// one. Example: typing "abc" quickly makes three calls; the first two delays are
        /// cancelled, so only one reload runs 250 ms after the last key.
        /// </summary>
        private async Task DebounceReloadAsync()
        {
            var prev = _searchCts;
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;
            try
            {
                prev.Cancel();
            }
            catch { }
            finally
            {
                prev.Dispose();
            }
            try
            {
                await Task.Delay(250, token);
                // Covers a cancellation that lands after the delay has finished but before the
                // reload starts.
                if (!token.IsCancellationRequested)
                    await ReloadProductsAsync();
            }
            catch (OperationCanceledException) { }
        }

        #region Command Methods

        private void InitializeCommands()
        {
            AddProductCommand = new Command(async () => await ShowAddProductModalAsync());
            EditProductCommand = new Command<Product>(async (product) => await ShowEditProductModalAsync(product));
            DeleteProductCommand = new Command<Product>(async (product) => await DeleteProductAsync(product));
            // Reloads the user, categories and products in order, so permission flags and category
            // options are current before the list query runs.
            RefreshCommand = new Command(async () => { await LoadCurrentUserAsync(); await LoadCategoriesAsync(); await ReloadProductsAsync(); });
            SearchCommand = new Command(async () => await ReloadProductsAsync());
            // A null parameter falls back to "All".
            SetStatusFilterCommand = new Command<string>((s) => StatusFilter = s ?? "All");
            LoadMoreCommand = new Command(async () => await LoadMoreAsync());
            ImportProductsCommand = new Command(async () => await OpenImportAsync());
            ExportCatalogCommand = new Command(async () => await ExportCatalogAsync());
        }

        /// <summary>
        /// Opens the import screen,
        /// or warns the role without management rights.
        /// </summary>
        private async Task OpenImportAsync()
        {
            // Navigates by Shell route only after the permission check passes.
            if (!await EnsureCanManageAsync()) return;
            await Shell.Current.GoToAsync("ProductImportPage");
        }

        /// <summary>
        /// Exports the catalog as one CSV file and saves it.
        /// </summary>
        private async Task ExportCatalogAsync()
        {
            if (!await EnsureCanManageAsync()) return;
            try
            {
                var csv = await _productImport.ExportCatalogCsvAsync();
                // The UTF8Encoding(true) instance is created with the BOM option set, but GetBytes
                // returns only the encoded text, so the preamble is prepended to it.
                var utf8 = new System.Text.UTF8Encoding(true);
                var bytes = utf8.GetPreamble().Concat(utf8.GetBytes(csv)).ToArray();
                // Saves the UTF-8 bytes (preamble followed by text) under a fixed file name.
                var exported = await ExportShareService.SaveAsync(bytes,
                    "katalog-produkte.csv", Core.Export.ExportCategory.Catalog,
                    AppResources.ImpExportCatalog);
                // When nothing was saved, shows the returned error, or a generic "no file" message
                // if there is none.
                if (!exported.Saved)
                {
                    await _alertService.ShowErrorAsync(exported.Error ?? AppResources.ImpNoFile);
                    return;
                }
                await _alertService.ShowSuccessAsync(string.Format(AppResources.ImpSaved, exported.Location));
            }
            catch (Exception ex)
            {
                // Any exception from export or saving is shown with its message.
                await _alertService.ShowErrorAsync(ex.Message);
            }
        }
        #endregion

        #region Data Loading & Filtering
        private async Task InitializeAsync()
        {
            await LoadCategoriesAsync();
            await ReloadProductsAsync();
        }

        /// <summary>
        /// Failures are only written to debug output, and the existing options stay as they were.
        /// </summary>
        private async Task LoadCategoriesAsync()
        {
            try
            {
                // Raw DB values; display labels are resolved from resources for
                // known markers, others are shown as-is.
                var categories = await _databaseService.GetProductCategoriesAsync();
                // Runs on the main thread because it mutates the bound CategoryFilterOptions
                // collection.
                await MainThread.InvokeOnMainThreadAsync(() => RebuildCategoryFilterOptions(categories));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading categories: {ex.Message}");
            }
        }

        /// <summary>
        /// First query: reset paging cursor, clear, load first page.
        /// Serialized + version-stamped so teardown/search races can't
        /// blank the list.
        /// </summary>
        private async Task ReloadProductsAsync()
        {
            // The version is bumped before waiting on the gate. Example: reload A (version 5)
            // holds the gate when a keystroke starts reload B (version 6). A's result fails the
            // check and is dropped, then B runs.
            var version = Interlocked.Increment(ref _loadVersion);
            IsLoading = true;
            LoadMoreFailed = false;
            LoadCapReached = false;
            await _queryGate.WaitAsync();
            try
            {
                // Skips the database call entirely if a newer query started while this one waited.
                if (version != _loadVersion) return;

                // Asks for one row more than a page; that extra row only signals that more rows
                // exist.
                var result = await _databaseService.GetProductsPageAsync(
                    SearchText?.Trim(),
                    ActiveFilter,
                    RawCategoryFilter,
                    afterName: null,
                    afterId: null,
                    take: PageSize + 1);

                if (version != _loadVersion) return;

                // Example: 61 rows returned means hasMore is true and the first 60 are kept; 40
                // rows means hasMore is false and all 40 are kept.
                var hasMore = result.Count > PageSize;
                var page = hasMore ? result.Take(PageSize).ToList() : result;

                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Checked again on the main thread, since a newer query may have started
                    // between the database call and this dispatch.
                    if (version != _loadVersion) return;
                    FilteredProducts.ReplaceAll(page);
                    // An empty page leaves the cursor null, which makes LoadMoreAsync return
                    // early.
                    _lastName = page.LastOrDefault()?.Name;
                    _lastId = page.LastOrDefault()?.Id;
                    _hasMore = hasMore;
                    TotalCount = page.Count;
                    OnPropertyChanged(nameof(ResultSummary));
                    OnPropertyChanged(nameof(IsEmpty));
                });
            }
            catch (Exception ex)
            {
                // Failures from superseded queries are dropped without an alert.
                if (version != _loadVersion) return;
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadProductsFailedFormat, ex.Message));
            }
            finally
            {
                // Released in finally so the gate is freed on every path. IsLoading is cleared
                // only by the current version, so an older query finishing cannot hide a newer
                // query's spinner.
                _queryGate.Release();
                if (version == _loadVersion) IsLoading = false;
            }
        }

        /// <summary>
        /// Fired by the CollectionView near the end of loaded items. Keyset
        /// page from (lastName,lastId); hasMore from sentinel row; in-flight
        /// debounce; soft loaded-item cap.
        /// </summary>
        private async Task LoadMoreAsync()
        {
            // Sets the flag to 1 only if it was 0; a call that finds it already set returns at
            // once.
            if (Interlocked.CompareExchange(ref _loadMoreInFlight, 1, 0) != 0) return;
            try
            {
                // Does nothing when no more rows exist, a full reload is running, or nothing has
                // been loaded yet.
                if (!_hasMore || IsLoading || _lastId == null) return;

                // Checked before loading, so the list can exceed the cap by less than one page.
                // Example: at 960 items the next page brings it to 1020, and the following call
                // stops paging there.
                if (FilteredProducts.Count >= MaxLoadedItems)
                {
                    _hasMore = false;
                    LoadCapReached = true;
                    OnPropertyChanged(nameof(ResultSummary));
                    return;
                }

                // Captured without incrementing: load-more never supersedes another query, but any
                // reload started meanwhile discards this result.
                var version = _loadVersion;
                IsLoadingMore = true;
                LoadMoreFailed = false;
                await _queryGate.WaitAsync();
                try
                {
                    if (version != _loadVersion) return;

                    var result = await _databaseService.GetProductsPageAsync(
                        SearchText?.Trim(),
                        ActiveFilter,
                        RawCategoryFilter,
                        afterName: _lastName,
                        afterId: _lastId,
                        take: PageSize + 1);

                    if (version != _loadVersion) return;

                    var hasMore = result.Count > PageSize;
                    var page = hasMore ? result.Take(PageSize).ToList() : result;

                    await MainThread.InvokeOnMainThreadAsync(() =>
                    {
                        if (version != _loadVersion) return;
                        foreach (var p in page) FilteredProducts.Add(p);
                        // An empty page keeps the previous cursor.
                        _lastName = page.LastOrDefault()?.Name ?? _lastName;
                        _lastId = page.LastOrDefault()?.Id ?? _lastId;
                        _hasMore = hasMore;
                        TotalCount = FilteredProducts.Count;
                        OnPropertyChanged(nameof(ResultSummary));
                        OnPropertyChanged(nameof(IsEmpty));
                    });
                }
                catch (Exception)
                {
                    // Only sets a flag for the view, with no alert. _hasMore is unchanged, so a
                    // later scroll event can try again.
                    if (version == _loadVersion) LoadMoreFailed = true;
                }
                finally
                {
                    _queryGate.Release();
                    // Cleared whether or not the result was used.
                    IsLoadingMore = false;
                }
            }
            finally
            {
                // Cleared in the outer finally, so early returns also release the in-flight flag.
                Interlocked.Exchange(ref _loadMoreInFlight, 0);
            }
        }

        /// <summary>
        /// Rebuilds the options as the title entry followed by one label per distinct non-blank
        /// category, then restores the selection from its raw value.
        /// </summary>
        private void RebuildCategoryFilterOptions(IEnumerable<string> rawCategories)
        {
            // Read before the map is cleared, because RawCategoryFilter looks labels up in that
            // map.
            var currentRaw = RawCategoryFilter;

            _isRebuildingCategoryFilters = true;
            try
            {
                _categoryDisplayToRaw.Clear();
                CategoryFilterOptions.Clear();
                CategoryFilterOptions.Add(AppResources.FilterCategoryTitle);

                foreach (var raw in rawCategories.Where(c => !string.IsNullOrWhiteSpace(c)))
                {
                    var display = DisplayCategory(raw);
                    // Example: "Tools" and "tools" produce labels that compare equal, so only the
                    // first raw value is kept.
                    if (!_categoryDisplayToRaw.ContainsKey(display))
                    {
                        _categoryDisplayToRaw[display] = raw;
                        CategoryFilterOptions.Add(display);
                    }
                }

                // Preserve the selection by display label mapped from the raw value.
                var display2 = currentRaw == null
                    ? AppResources.FilterCategoryTitle
                    : _categoryDisplayToRaw.FirstOrDefault(p => string.Equals(p.Value, currentRaw, StringComparison.OrdinalIgnoreCase)).Key;
                // Falls back to the title (show all) when the old category is gone. The field is
                // written directly, so no reload starts here; every caller reloads products
                // afterwards.
                _selectedCategoryFilter = string.IsNullOrEmpty(display2) ? AppResources.FilterCategoryTitle : display2;
                OnPropertyChanged(nameof(SelectedCategoryFilter));
            }
            finally
            {
                _isRebuildingCategoryFilters = false;
            }
        }

        // Generated/marker categories get a localized display label.
        private static string DisplayCategory(string raw) => (raw ?? string.Empty).Trim() switch
        {
            "Auto-Created" => AppResources.CategoryAutoCreated,
            "TELRADOR Product" => AppResources.CategoryTelradorProduct,
            var other => other
        };

        /// <summary>
        /// Load current user
        /// </summary>
        private async Task LoadCurrentUserAsync()
        {
            try
            {
                // On failure the previous user is kept; the permission flags are raised either
                // way.
                _currentUser = await _authService.GetCurrentUserAsync();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading current user: {ex.Message}");
            }
            OnPropertyChanged(nameof(CanManageProducts));
            OnPropertyChanged(nameof(ShowDesktopManage));
            OnPropertyChanged(nameof(ShowPhoneManage));
        }

        /// <summary>
        /// True if the current user may manage products; otherwise warns.
        /// </summary>
        private async Task<bool> EnsureCanManageAsync()
        {
            // Checked when the command runs, not only through button visibility.
            if (CanManageProducts) return true;

            await _alertService.ShowWarningAsync(AppResources.NoPermissionMsg);
            return false;
        }

        /// <summary>
        /// Show add product modal
        /// </summary>
        private async Task ShowAddProductModalAsync()
        {
            if (!await EnsureCanManageAsync()) return;

            // A new modal is built for each request, and its save event is routed to
            // OnProductSaved.
            var modal = new AddProductModal(_databaseService, _alertService);
            modal.ProductSaved += OnProductSaved;
            await modal.InitializeAsync();
            await Shell.Current.Navigation.PushAsync(modal);
        }

        /// <summary>
        /// Show edit product modal
        /// </summary>
        private async Task ShowEditProductModalAsync(Product? product)
        {
            // A null product is ignored without any message.
            if (product == null) return;
            if (!await EnsureCanManageAsync()) return;

            try
            {
                var modal = new AddProductModal(_databaseService, _alertService);
                modal.ProductSaved += OnProductSaved;
                await modal.InitializeAsync(product);
                await Shell.Current.Navigation.PushAsync(modal);
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.OpenEditModalErrorFormat, ex.Message));
            }
        }

        /// <summary>
        /// Soft-delete = deactivate, after confirmation.
        /// </summary>
        private async Task DeleteProductAsync(Product? product)
        {
            // Products already inactive are skipped without a prompt.
            if (product == null || !product.IsActive) return;
            if (!await EnsureCanManageAsync()) return;

            var confirmed = await _alertService.ShowConfirmationAsync(
                AppResources.DeleteProductTitle,
                string.Format(AppResources.DeleteProductConfirmFormat, product.Name),
                AppResources.ProdDeactivateAction,
                AppResources.Cancel);

            if (!confirmed) return;

            try
            {
                IsLoading = true;

                // A false result shows an error and skips the refresh; finally still clears
                // IsLoading.
                if (!await _databaseService.DeleteProductAsync(product.Id))
                {
                    await _alertService.ShowErrorAsync(AppResources.DeleteProductFailedMsg);
                    return;
                }

                await _alertService.ShowSuccessAsync(AppResources.ProductDeletedMsg);

                // Categories are rebuilt before the product query, so the selection is remapped
                // first.
                await LoadCategoriesAsync();
                await ReloadProductsAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.DeleteProductErrorFormat, ex.Message));
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Handle product saved event
        /// </summary>
        private async void OnProductSaved(object? sender, Product product)
        {
            try
            {
                if (sender is AddProductModal modal)
                {
                    // Unsubscribes so the closed modal no longer references this view model.
                    modal.ProductSaved -= OnProductSaved;
                }
                // Closes the modal before refreshing categories and products.
                await Shell.Current.Navigation.PopAsync();
                await LoadCategoriesAsync();
                await ReloadProductsAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.RefreshProductsErrorFormat, ex.Message));
            }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns true only when the value changed, which lets setters raise dependent properties
        /// or start reloads on real changes only.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion
    }
}
