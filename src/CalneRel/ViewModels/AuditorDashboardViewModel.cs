using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Core.Audit;
using CalneRel.Core.Export;
using CalneRel.Helpers;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;
using CalneRel.Services;
using CalneRel.Services.Interfaces;

using ReportScope = CalneRel.Core.Audit.AuditReportScope;
using ScopeText = CalneRel.Services.AuditReportScopeText;

namespace CalneRel.ViewModels
{
    /// <summary>
    /// Auditor dashboard ViewModel with real audit data from audit_logs table
    /// </summary>
    public class AuditorDashboardViewModel : INotifyPropertyChanged
    {
        private readonly IAuditService _auditService;
        private readonly IAlertService _alertService;
        private readonly IDatabaseService _databaseService;
        private readonly IAuditAccessGate _accessGate;
        private readonly IAtkInspectorGate? _inspectorGate;

        /// <summary>
        /// The session id registered by the audit-access gate for this session.
        /// </summary>
        private int? _accessSessionId;

        /// <summary>
        /// The role in effect for this audit session - ATK inspector while an inspector session is open,
        /// otherwise business admin.
        /// </summary>
        public AuditAccessContext AccessContext =>
            _inspectorGate?.Session != null ? AuditAccessContext.AtkInspector : AuditAccessContext.BusinessAdmin;

        /// <summary>
        /// True when the current form of entry is the ATK-inspector session, in which controls that edit
        /// business data are withheld.
        /// </summary>
        public bool IsOfficialAtkSession => AuditAccessContexts.IsOfficialAtkSession(AccessContext);

        /// <summary>
        /// True when the ATK audit-access banner should be shown - the Official form only.
        /// </summary>
        public bool ShowOfficialAtkBanner => IsOfficialAtkSession;

        /// <summary>
        /// True when the writing audit commands may run - false for the Official form.
        /// </summary>
        public bool CanRunWritingCommands => !IsOfficialAtkSession;

        /// <summary>
        /// True when the explicit End-session control should be shown - the Official form only.
        /// </summary>
        public bool ShowEndAtkSession => IsOfficialAtkSession;

        /// <summary>
        /// The explicit End-session control bound from the Official session banner - reveals the named confirmation.
        /// </summary>
        public ICommand EndAtkSessionCommand { get; private set; }

        /// <summary>
        /// Confirms the explicit end of the Official form of entry.
        /// </summary>
        public ICommand ConfirmEndAtkSessionCommand { get; private set; }

        /// <summary>
        /// Cancels the end-session confirmation - the session stays Official.
        /// </summary>
        public ICommand CancelEndAtkSessionCommand { get; private set; }

        /// <summary>
        /// Whether the end-session confirmation layer is shown.
        /// </summary>
        public bool IsEndAtkSessionConfirmVisible
        {
            get => _isEndAtkSessionConfirmVisible;
            set { _isEndAtkSessionConfirmVisible = value; OnPropertyChanged(); }
        }

        // --- Mandatory audit access gate: auditor identity and purpose are confirmed before any data is shown. ---

        private bool _isGateOpen;
        private string _gateAuditorName = "";

        /// <summary>
        /// Backing flags for the diagnostics panes.
        /// </summary>
        private bool _isTransactionTabVisible;

        private bool _isErrorTabVisible;
        private bool _isSystemTabVisible;
        private bool _isAccessTabVisible;
        private bool _isExportTabVisible;

        /// <summary>
        /// The audit-log type the operator has chosen from the approved list
        /// (<c>ALL</c> by default) rather than a raw typed code.
        /// </summary>
        private AuditLogTypeOption _selectedLogType;
        private string _gateEmployeeId = "";
        private string _gateInstitution = "";

        /// <summary>
        /// True when the last integrity check found the chain in recovery, so the incident may be closed.
        /// </summary>
        private bool _canCloseChainIncident;

        private string _gateControlNumber = "";

        private string _gatePurpose = "";
        private string _gateError = "";
        private Color _transactionTabColor = Colors.LightGray;
        private Color _errorTabColor = Colors.LightGray;
        private Color _systemTabColor = Colors.LightGray;
        private Color _accessTabColor = Colors.LightGray;
        private Color _exportTabColor = Colors.LightGray;
        private string _selectedExportFormat = "CSV";
        private string _integrityStatus = string.Empty;
        private Color _integrityStatusColor = Colors.Gray;

        public AuditorDashboardViewModel(IAuditService auditService, IAlertService alertService, IDatabaseService databaseService, IAuditAccessGate accessGate, IAtkInspectorGate? inspectorGate = null)
        {
            _auditService = auditService;
            _alertService = alertService;
            _databaseService = databaseService;
            _accessGate = accessGate;
            _inspectorGate = inspectorGate;

            // Initialize collections
            TransactionLogs = new RangeObservableCollection<AuditLogEntry>();
            ErrorLogs = new RangeObservableCollection<AuditLogEntry>();
            SystemLogs = new RangeObservableCollection<AuditLogEntry>();
            AccessLogs = new RangeObservableCollection<AuditLogEntry>();
            AvailableArchives = new ObservableCollection<string>();
            LogTypes = new ObservableCollection<AuditLogTypeOption>
            {
                new AuditLogTypeOption("ALL", AppResources.AuditLogTypeAll),
                new AuditLogTypeOption("TRANSACTION", AppResources.AuditLogTypeTransaction),
                new AuditLogTypeOption("ERROR", AppResources.AuditLogTypeError),
                new AuditLogTypeOption("LOGIN", AppResources.AuditLogTypeLogin),
                new AuditLogTypeOption("LOGOUT", AppResources.AuditLogTypeLogout),
                new AuditLogTypeOption("SYSTEM_MODIFICATION", AppResources.AuditLogTypeSystemModification),
                new AuditLogTypeOption("FISCAL_DEVICE", AppResources.AuditLogTypeFiscalDevice),
            };

            // Set default date range (last 30 days)
            StartDate = DateTime.Now.AddDays(-30);
            EndDate = DateTime.Now;

            // Pagination starts at page 1 with the standard page size; the log-type filter defaults to All.
            CurrentPage = 1;
            PageSize = 50;
            SelectedLogType = LogTypes[0];

            // Set default export format
            IsCsvSelected = true;

            // The Transaction pane is visible by default.
            IsTransactionTabVisible = true;
            TransactionTabColor = ActiveTabColor;
            ErrorTabColor = InactiveTabColor;
            SystemTabColor = InactiveTabColor;
            AccessTabColor = InactiveTabColor;
            ExportTabColor = InactiveTabColor;

            InitializeCommands();

            // An inspector session that is already open skips the identity gate. Data loading is
            // fire-and-forget, and LoadInitialDataAsync shows its own alert for any failure.
            if (_inspectorGate?.Session != null)
            {
                // An ATK inspector session has already passed its own identity gate, so show the audit view straight away.
                IsGateOpen = false;
                _ = LoadInitialDataAsync();
            }
            else IsGateOpen = true;   // mandatory gate: entry BEFORE any tab or data is shown
        }

        /// <summary>When true, the auditor-identity gate is displayed and the audit content is hidden.</summary>
        public bool IsGateOpen
        {
            get => _isGateOpen;
            // ShowPagination and IsContentVisible depend on the gate, so they are raised here too.
            set { _isGateOpen = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsContentVisible)); OnPropertyChanged(nameof(ShowPagination)); }
        }

        /// <summary>Audit content is visible only once the audit-access gate has been completed.</summary>
        public bool IsContentVisible => !IsGateOpen;

        public string GateAuditorName { get => _gateAuditorName; set { _gateAuditorName = value; OnPropertyChanged(); } }
        public string GateEmployeeId { get => _gateEmployeeId; set { _gateEmployeeId = value; OnPropertyChanged(); } }
        public string GateInstitution { get => _gateInstitution; set { _gateInstitution = value; OnPropertyChanged(); } }
        public string GateControlNumber { get => _gateControlNumber; set { _gateControlNumber = value; OnPropertyChanged(); } }
        public string GatePurpose { get => _gatePurpose; set { _gatePurpose = value; OnPropertyChanged(); OnPropertyChanged(nameof(GatePurposeCharCount)); } }

        /// <summary>Live purpose counter against the admissible band (50–200).</summary>
        public string GatePurposeCharCount => $"{(_gatePurpose ?? "").Trim().Length} / 50–200";
        public string GateError { get => _gateError; set { _gateError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasGateError)); } }
        public bool HasGateError => !string.IsNullOrEmpty(_gateError);

        public ICommand SubmitGateCommand { get; private set; }

        private async Task SubmitGateAsync()
        {
            GateError = "";
            var form = new AuditorPurposeForm
            {
                AuditorName = GateAuditorName,
                EmployeeId = GateEmployeeId,
                Institution = GateInstitution,
                ControlNumber = GateControlNumber,
                Purpose = GatePurpose,
            };
            // Validation runs before any session is registered, so a rejected form leaves no
            // session behind.
            var (ok, error) = form.Validate();
            if (!ok) { GateError = error ?? AppResources.InvalidFormMsg; return; }

            // No session id means the audit session could not be registered.
            var sessionId = await _accessGate.BeginSessionAsync(form);
            // The id is stored even when it is null, which clears the id of any earlier session.
            _accessSessionId = sessionId;
            if (!sessionId.HasValue) { GateError = AppResources.AuditSessionFailedMsg; return; }

            // The date range is reset to the last 30 days when the gate opens. StartDate and
            // EndDate raise no change of their own, so it is announced by hand.
            StartDate = DateTime.Now.AddDays(-30);
            EndDate = DateTime.Now;
            OnPropertyChanged(nameof(StartDate));
            OnPropertyChanged(nameof(EndDate));
            // The gate closes only after a session id exists, and data loads only after that.
            IsGateOpen = false;
            await LoadInitialDataAsync();
        }

        // Audit Statistics
        public int TotalTransactions { get; set; }
        public int TotalErrors { get; set; }
        public decimal TotalRevenue { get; set; }
        public int ActiveUsers { get; set; }

        // Filter Parameters
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        // Audit Log Collections
        public RangeObservableCollection<AuditLogEntry> TransactionLogs { get; }
        public RangeObservableCollection<AuditLogEntry> ErrorLogs { get; }
        public RangeObservableCollection<AuditLogEntry> SystemLogs { get; }
        public RangeObservableCollection<AuditLogEntry> AccessLogs { get; }
        public ObservableCollection<string> AvailableArchives { get; }

        /// <summary>
        /// The picker's choices - the approved, named log types plus All - instead of a hand-typed
        /// code. Display text is localized; the code is not.
        /// </summary>
        public ObservableCollection<AuditLogTypeOption> LogTypes { get; }

        // Resolved per read so the active/inactive fill tracks the live theme.
        private static Color ActiveTabColor => Res("PrimaryContainer", Color.FromArgb("#4c1d95"));
        private static Color InactiveTabColor => Res("SurfaceContainerHigh", Color.FromArgb("#222a3d"));

        private static Color Res(string key, Color fallback)
        {
            var res = Application.Current?.Resources;
            // A resource with the key but of a type other than Color also falls back.
            return res != null && res.TryGetValue(key, out var v) && v is Color c ? c : fallback;
        }

        // Dashboard redesign overlay display property
        public bool ShowPagination => !IsExportTabVisible && !IsGateOpen;

        // Pagination
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }

        /// <summary>
        /// True when the last page fetched came back full, which is the only way to know whether a
        /// further page may exist without asking the service for a count it does not provide.
        /// </summary>
        private bool _lastPageFull;

        // Tab Visibility
        public bool IsTransactionTabVisible
        {
            get => _isTransactionTabVisible;
            set { _isTransactionTabVisible = value; OnPropertyChanged(); }
        }

        public bool IsErrorTabVisible
        {
            get => _isErrorTabVisible;
            set { _isErrorTabVisible = value; OnPropertyChanged(); }
        }

        public bool IsSystemTabVisible
        {
            get => _isSystemTabVisible;
            set { _isSystemTabVisible = value; OnPropertyChanged(); }
        }

        public bool IsAccessTabVisible
        {
            get => _isAccessTabVisible;
            set { _isAccessTabVisible = value; OnPropertyChanged(); }
        }

        public bool IsExportTabVisible
        {
            get => _isExportTabVisible;
            set { _isExportTabVisible = value; OnPropertyChanged(); }
        }

        // Tab Colors
        public Color TransactionTabColor
        {
            get => _transactionTabColor;
            set { _transactionTabColor = value; OnPropertyChanged(); }
        }

        public Color ErrorTabColor
        {
            get => _errorTabColor;
            set { _errorTabColor = value; OnPropertyChanged(); }
        }

        public Color SystemTabColor
        {
            get => _systemTabColor;
            set { _systemTabColor = value; OnPropertyChanged(); }
        }

        public Color AccessTabColor
        {
            get => _accessTabColor;
            set { _accessTabColor = value; OnPropertyChanged(); }
        }

        public Color ExportTabColor
        {
            get => _exportTabColor;
            set { _exportTabColor = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The chosen audit-log type. The operator picks one approved type or All, and the view-model
        /// maps it to the stored code only at the query boundary.
        /// </summary>
        public AuditLogTypeOption SelectedLogType
        {
            get => _selectedLogType;
            set { _selectedLogType = value; OnPropertyChanged(); }
        }

        // Export Format Selection
        public bool IsCsvSelected
        {
            get => _selectedExportFormat == "CSV";
            // Setting any of these to false is ignored, so the radio group can be unset only by
            // choosing another format.
            set { if (value) SetExportFormat("CSV"); }
        }

        public bool IsJsonSelected
        {
            get => _selectedExportFormat == "JSON";
            set { if (value) SetExportFormat("JSON"); }
        }

        public bool IsPdfSelected
        {
            get => _selectedExportFormat == "PDF";
            set { if (value) SetExportFormat("PDF"); }
        }

        private void SetExportFormat(string format)
        {
            // Returning early on the same format avoids raising three change events with no
            // change.
            if (_selectedExportFormat == format)
                return;

            _selectedExportFormat = format;
            OnPropertyChanged(nameof(IsCsvSelected));
            OnPropertyChanged(nameof(IsJsonSelected));
            OnPropertyChanged(nameof(IsPdfSelected));
        }

        // Integrity Status
        public string IntegrityStatus
        {
            get => _integrityStatus;
            set { _integrityStatus = value; OnPropertyChanged(); }
        }

        public Color IntegrityStatusColor
        {
            get => _integrityStatusColor;
            set { _integrityStatusColor = value; OnPropertyChanged(); }
        }

        public bool CanCloseChainIncident
        {
            // Both conditions must hold: the last check found the chain in recovery, and the
            // session is not the Official ATK form. The setter raises a change only for this
            // property, so a change in session role alone does not refresh the binding.
            get => _canCloseChainIncident && CanRunWritingCommands;
            set { _canCloseChainIncident = value; OnPropertyChanged(); }
        }

        public Command CloseChainIncidentCommand { get; private set; }

        /// <summary>
        /// Backing field for the integrity-check result banner's visibility.
        /// </summary>
        private bool _showIntegrityStatus;

        public bool ShowIntegrityStatus
        {
            get => _showIntegrityStatus;
            set { _showIntegrityStatus = value; OnPropertyChanged(); }
        }

        // Commands
        public ICommand ApplyFilterCommand { get; private set; }
        public ICommand ShowTransactionLogsCommand { get; private set; }
        public ICommand ShowErrorLogsCommand { get; private set; }
        public ICommand ShowSystemLogsCommand { get; private set; }
        public ICommand ShowAccessLogsCommand { get; private set; }
        public ICommand ShowExportTabCommand { get; private set; }
        public ICommand PreviousPageCommand { get; private set; }
        public ICommand NextPageCommand { get; private set; }
        public ICommand ExportCurrentPeriodCommand { get; private set; }
        public ICommand ExportAllDataCommand { get; private set; }
        public ICommand ViewArchiveCommand { get; private set; }
        public ICommand ExportArchiveCommand { get; private set; }
        public ICommand VerifyIntegrityCommand { get; private set; }

        private void InitializeCommands()
        {
            ApplyFilterCommand = new Command(async () => await ApplyFilterAsync());
            ShowTransactionLogsCommand = new Command(async () => await ShowTransactionLogsAsync());
            ShowErrorLogsCommand = new Command(async () => await ShowErrorLogsAsync());
            ShowSystemLogsCommand = new Command(async () => await ShowSystemLogsAsync());
            ShowAccessLogsCommand = new Command(async () => await ShowAccessLogsAsync());
            ShowExportTabCommand = new Command(() => ShowExportTab());
            // The page can never go below 1; the same check is repeated inside PreviousPageAsync.
            PreviousPageCommand = new Command(async () => await PreviousPageAsync(), () => CurrentPage > 1);
            // Next is enabled only while the last fetch returned a full page. With 50 per page, a
            // page of exactly 50 enables Next even when no rows follow, so the next click can land
            // on an empty page.
            NextPageCommand = new Command(async () => await NextPageAsync(), () => _lastPageFull);
            ExportCurrentPeriodCommand = new Command(async () => await ExportCurrentPeriodAsync());
            ExportAllDataCommand = new Command(async () => await ExportAllDataAsync());
            ViewArchiveCommand = new Command<string>(async (archiveName) => await ViewArchiveAsync(archiveName));
            ExportArchiveCommand = new Command<string>(async (archiveName) => await ExportArchiveAsync(archiveName));
            VerifyIntegrityCommand = new Command(async () => await VerifyIntegrityAsync());
            CloseChainIncidentCommand = new Command(async () => await CloseChainIncidentAsync());
            EndAtkSessionCommand = new Command(() => IsEndAtkSessionConfirmVisible = true);
            CancelEndAtkSessionCommand = new Command(() => IsEndAtkSessionConfirmVisible = false);
            ConfirmEndAtkSessionCommand = new Command(async () => await EndAtkSessionAsync());

            SubmitGateCommand = new Command(async () => await SubmitGateAsync());
        }

        /// <summary>
        /// Loads initial data for the dashboard. Only reachable after the mandatory audit-access
        /// gate has been completed, so even the summary statistics are never laid out
        /// while the gate is still open.
        /// </summary>
        private async Task LoadInitialDataAsync()
        {
            try
            {
                await LoadStatisticsAsync();
                await LoadTransactionLogsAsync();
                await LoadAvailableArchivesAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadInitialDataFailedFormat, ex.Message));
            }
        }

        /// <summary>
        /// Loads audit statistics for the selected period
        /// </summary>
        private async Task LoadStatisticsAsync()
        {
            try
            {
                var stats = await _auditService.GetAuditStatisticsAsync(StartDate, EndDate);
                TotalTransactions = stats.TotalTransactions;
                TotalErrors = stats.TotalErrors;
                TotalRevenue = stats.TotalRevenue;

                // Get active users count
                var users = await _databaseService.GetAllUsersAsync();
                // This counts every user returned, whether or not the user is active.
                ActiveUsers = users.Count;

                OnPropertyChanged(nameof(TotalTransactions));
                OnPropertyChanged(nameof(TotalErrors));
                OnPropertyChanged(nameof(TotalRevenue));
                OnPropertyChanged(nameof(ActiveUsers));
            }
            catch (Exception)
            {
                // Statistics are optional — silently continue if they can't be loaded
            }
        }

        /// <summary>
        /// Applies the date range, resets pagination and reloads whichever pane is currently active.
        /// </summary>
        private async Task ApplyFilterAsync()
        {
            try
            {
                await _alertService.ShowLoadingAsync(AppResources.ApplyingFiltersMsg);

                // The filter goes back to page 1 because the old page number may lie beyond the
                // new range.
                CurrentPage = 1;
                await LoadStatisticsAsync();

                // The export pane matches none of these branches, so only the statistics reload
                // while it is showing.
                if (IsTransactionTabVisible)
                    await LoadTransactionLogsAsync();
                else if (IsErrorTabVisible)
                    await LoadErrorLogsAsync();
                else if (IsSystemTabVisible)
                    await LoadSystemLogsAsync();
                else if (IsAccessTabVisible)
                    await LoadAccessLogsAsync();

                await _alertService.HideLoadingAsync();
            }
            catch (Exception ex)
            {
                await _alertService.HideLoadingAsync();
                await _alertService.ShowErrorAsync(string.Format(AppResources.ApplyFilterFailedFormat, ex.Message));
            }
        }

        /// <summary>
        /// Shows transaction logs tab
        /// </summary>
        private async Task ShowTransactionLogsAsync()
        {
            SetActiveTab("transaction");
            await LoadTransactionLogsAsync();
        }

        /// <summary>
        /// Shows error logs tab
        /// </summary>
        private async Task ShowErrorLogsAsync()
        {
            SetActiveTab("error");
            await LoadErrorLogsAsync();
        }

        /// <summary>
        /// Shows system logs tab
        /// </summary>
        private async Task ShowSystemLogsAsync()
        {
            SetActiveTab("system");
            await LoadSystemLogsAsync();
        }

        /// <summary>
        /// Shows access/login logs tab
        /// </summary>
        private async Task ShowAccessLogsAsync()
        {
            SetActiveTab("access");
            await LoadAccessLogsAsync();
        }

        /// <summary>
        /// Shows export options tab
        /// </summary>
        private void ShowExportTab()
        {
            SetActiveTab("export");
        }

        /// <summary>
        /// Sets active tab and hides others
        /// </summary>
        private void SetActiveTab(string tabName)
        {
            // Hide all tabs
            IsTransactionTabVisible = false;
            IsErrorTabVisible = false;
            IsSystemTabVisible = false;
            IsAccessTabVisible = false;
            IsExportTabVisible = false;

            // Reset tab colors
            TransactionTabColor = InactiveTabColor;
            ErrorTabColor = InactiveTabColor;
            SystemTabColor = InactiveTabColor;
            AccessTabColor = InactiveTabColor;
            ExportTabColor = InactiveTabColor;

            // Show selected tab and highlight it
            switch (tabName.ToLower())
            {
                case "transaction":
                    IsTransactionTabVisible = true;
                    TransactionTabColor = ActiveTabColor;
                    break;
                case "error":
                    IsErrorTabVisible = true;
                    ErrorTabColor = ActiveTabColor;
                    break;
                case "system":
                    IsSystemTabVisible = true;
                    SystemTabColor = ActiveTabColor;
                    break;
                case "access":
                    IsAccessTabVisible = true;
                    AccessTabColor = ActiveTabColor;
                    break;
                case "export":
                    IsExportTabVisible = true;
                    ExportTabColor = ActiveTabColor;
                    break;
            }

            // Every tab switch starts at page 1, because the page number of one pane has no
            // meaning in another.
            CurrentPage = 1;
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(ShowPagination));
            // CurrentPage is reset here without reloading, so the paging buttons must be
            // re-evaluated or Previous stays enabled from the old page.
            RefreshPagingButtons();
        }

        /// <summary>
        /// Re-evaluates the Previous/Next buttons' enabled state.
        ///
        /// Both are command-bound, and MAUI does not re-evaluate a command automatically - so
        /// without this the buttons would stay wherever they were left after the first load.
        /// </summary>
        private void RefreshPagingButtons()
        {
            (PreviousPageCommand as Command)?.ChangeCanExecute();
            (NextPageCommand as Command)?.ChangeCanExecute();
        }

        // Data Loading Methods
        private async Task LoadTransactionLogsAsync()
        {
            try
            {
                var logs = await _auditService.GetTransactionLogsAsync(StartDate, EndDate, CurrentPage, PageSize);
                TransactionLogs.ReplaceAll(logs);

                // A short page is the last page; a full one may still be followed by an empty page.
                _lastPageFull = logs.Count >= PageSize;
                RefreshPagingButtons();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadTransactionLogsFailedFormat, ex.Message));
            }
        }

        private async Task LoadErrorLogsAsync()
        {
            try
            {
                var logs = await _auditService.GetErrorLogsAsync(StartDate, EndDate, CurrentPage, PageSize);
                ErrorLogs.ReplaceAll(logs);

                _lastPageFull = logs.Count >= PageSize;
                RefreshPagingButtons();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadErrorLogsFailedFormat, ex.Message));
            }
        }

        private async Task LoadSystemLogsAsync()
        {
            try
            {
                var logs = await _auditService.GetSystemLogsAsync(StartDate, EndDate, CurrentPage, PageSize);
                SystemLogs.ReplaceAll(logs);

                _lastPageFull = logs.Count >= PageSize;
                RefreshPagingButtons();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadSystemLogsFailedFormat, ex.Message));
            }
        }

        private async Task LoadAccessLogsAsync()
        {
            try
            {
                var logs = await _auditService.GetLoginLogsAsync(StartDate, EndDate, CurrentPage, PageSize);
                AccessLogs.ReplaceAll(logs);

                _lastPageFull = logs.Count >= PageSize;
                RefreshPagingButtons();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(string.Format(AppResources.LoadAccessLogsFailedFormat, ex.Message));
            }
        }

        /// <summary>
        /// Navigation Methods
        /// </summary>
        private async Task PreviousPageAsync()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                OnPropertyChanged(nameof(CurrentPage));
                await RefreshCurrentTabAsync();
            }
        }

        private async Task NextPageAsync()
        {
            // No upper bound is checked here; the command's CanExecute (_lastPageFull) is what
            // keeps Next from running past a short page.
            CurrentPage++;
            OnPropertyChanged(nameof(CurrentPage));

            await RefreshCurrentTabAsync();
        }

        /// <summary>
        /// Reloads the currently visible diagnostics pane - used by pagination so "Previous"/"Next"
        /// pages within whichever pane the operator chose, not just the transaction pane.
        /// </summary>
        private async Task RefreshCurrentTabAsync()
        {
            if (IsTransactionTabVisible)
                await LoadTransactionLogsAsync();
            else if (IsErrorTabVisible)
                await LoadErrorLogsAsync();
            else if (IsSystemTabVisible)
                await LoadSystemLogsAsync();
            else if (IsAccessTabVisible)
                await LoadAccessLogsAsync();
        }

        /// <summary>
        /// Export Methods
        /// </summary>
        private async Task ExportCurrentPeriodAsync()
        {
            try
            {
                await _alertService.ShowLoadingAsync(AppResources.PreparingExportMsg);

                var format = GetSelectedFormat();

                // Export audit logs for current period
                byte[] exportData;
                switch (format)
                {
                    case "CSV":
                        // The "ALL" option is sent as an empty string, and a null selection is
                        // treated the same way.
                        exportData = await _auditService.ExportAuditLogsCsvAsync(StartDate, EndDate, SelectedLogType?.Code == "ALL" ? string.Empty : (SelectedLogType?.Code ?? string.Empty));
                        break;
                    case "JSON":
                        exportData = await _auditService.ExportAuditLogsJsonAsync(StartDate, EndDate, SelectedLogType?.Code == "ALL" ? string.Empty : (SelectedLogType?.Code ?? string.Empty));
                        break;
                    case "PDF":
                        exportData = await _auditService.ExportAuditLogsPdfAsync(StartDate, EndDate, SelectedLogType?.Code == "ALL" ? string.Empty : (SelectedLogType?.Code ?? string.Empty));
                        break;
                    // An unknown format falls back to CSV bytes, but the file name below still
                    // uses the selected format's extension.
                    default:
                        exportData = await _auditService.ExportAuditLogsCsvAsync(StartDate, EndDate, SelectedLogType?.Code == "ALL" ? string.Empty : (SelectedLogType?.Code ?? string.Empty));
                        break;
                }

                // The loading overlay is hidden before the save so it does not cover any dialog
                // the save service shows.
                await _alertService.HideLoadingAsync();

                // Save file & log the export
                var fileName = $"audit_export_{StartDate:yyyyMMdd}_{EndDate:yyyyMMdd}.{format.ToLower()}";
                await SaveExportFileAsync(exportData, fileName);

                await _alertService.ShowSuccessAsync(string.Format(AppResources.AuditExportedFormat, fileName));
            }
            catch (Exception ex)
            {
                await _alertService.HideLoadingAsync();
                await _alertService.ShowErrorAsync(string.Format(AppResources.ExportFailedFormat, ex.Message));
            }
        }

        private async Task ExportAllDataAsync()
        {
            try
            {
                var confirmed = await _alertService.ShowConfirmationAsync(
                    AppResources.ExportAllDataTitle,
                    AppResources.ExportAllDataConfirmMsg,
                    AppResources.YesBtn,
                    AppResources.NoBtn);

                if (!confirmed)
                    return;

                await _alertService.ShowLoadingAsync(AppResources.PreparingFullExportMsg);

                var format = GetSelectedFormat();

                // Export all available data (with loose date range)
                var allLogsStart = new DateTime(2020, 1, 1);
                var allLogsEnd = DateTime.Now;

                byte[] exportData;
                switch (format)
                {
                    case "CSV":
                        exportData = await _auditService.ExportAuditLogsCsvAsync(allLogsStart, allLogsEnd, string.Empty);
                        break;
                    case "JSON":
                        exportData = await _auditService.ExportAuditLogsJsonAsync(allLogsStart, allLogsEnd, string.Empty);
                        break;
                    case "PDF":
                        exportData = await _auditService.ExportAuditLogsPdfAsync(allLogsStart, allLogsEnd, string.Empty);
                        break;
                    default:
                        exportData = await _auditService.ExportAuditLogsCsvAsync(allLogsStart, allLogsEnd, string.Empty);
                        break;
                }

                await _alertService.HideLoadingAsync();

                // Save file & log the export
                var fileName = $"audit_export_full_{DateTime.Now:yyyyMMdd_HHmmss}.{format.ToLower()}";
                await SaveExportFileAsync(exportData, fileName);

                await _alertService.ShowSuccessAsync(string.Format(AppResources.FullAuditExportedFormat, fileName));
            }
            catch (Exception ex)
            {
                await _alertService.HideLoadingAsync();
                await _alertService.ShowErrorAsync(string.Format(AppResources.FullExportFailedFormat, ex.Message));
            }
        }

        /// <summary>
        /// Archive Methods
        /// </summary>
        private async Task LoadAvailableArchivesAsync()
        {
            try
            {
                var archives = await _auditService.GetAvailableArchivesAsync();
                // The archive list is cleared only after the fetch succeeds, so a failure keeps
                // the earlier list.
                AvailableArchives.Clear();
                foreach (var archive in archives)
                {
                    AvailableArchives.Add(archive);
                }
            }
            catch (Exception)
            {
                // Archives are optional
            }
        }

        private async Task ViewArchiveAsync(string archiveName)
        {
            if (string.IsNullOrEmpty(archiveName))
                return;

            await _alertService.ShowAlertAsync(
                AppResources.ArchiveViewerTitle,
                string.Format(AppResources.ArchiveViewerMsgFormat, archiveName),
                AppResources.OkBtn);
        }

        private async Task ExportArchiveAsync(string archiveName)
        {
            if (string.IsNullOrEmpty(archiveName))
                return;

            try
            {
                await _alertService.ShowLoadingAsync(AppResources.ExportingArchiveMsg);

                var format = GetSelectedFormat();
                var archiveData = await _auditService.ExportArchivedLogsAsync(archiveName, format);

                await _alertService.HideLoadingAsync();

                // Save file & log the export
                var fileName = $"{archiveName}_export.{format.ToLower()}";
                await SaveExportFileAsync(archiveData, fileName);

                await _alertService.ShowSuccessAsync(string.Format(AppResources.ArchiveExportedFormat, fileName));
            }
            catch (Exception ex)
            {
                await _alertService.HideLoadingAsync();
                await _alertService.ShowErrorAsync(string.Format(AppResources.ArchiveExportFailedFormat, ex.Message));
            }
        }

        /// <summary>
        /// Ends the Official ATK Inspector form of entry. Wraps the whole operation and surfaces a
        /// failure as a visible error instead of swallowing it.
        /// </summary>
        private async Task EndAtkSessionAsync()
        {
            try
            {
                await EndAtkSessionCoreAsync();
            }
            catch (Exception ex)
            {
                await _alertService.ShowErrorAsync(ex.Message);
            }
        }

        private bool _isEndAtkSessionConfirmVisible;

        private async Task EndAtkSessionCoreAsync()
        {
            // The confirmation closes first, so it is hidden even when no inspector gate is
            // present or ending the session fails.
            IsEndAtkSessionConfirmVisible = false;
            if (_inspectorGate == null) return;

            // Always ends with the clean exit status.
            await _inspectorGate.EndAsync("Completed");
            foreach (var name in new[] { nameof(AccessContext), nameof(IsOfficialAtkSession), nameof(ShowOfficialAtkBanner), nameof(CanRunWritingCommands), nameof(ShowEndAtkSession), nameof(CanCloseChainIncident) })
                OnPropertyChanged(name);
            IsGateOpen = true;
        }

        /// <summary>
        /// Closes an audit-chain incident that is in recovery. After a confirmation the closing administrator
        /// is re-verified by name and password, a reason is asked for, and exactly one close attempt is made.
        /// The integrity check runs again afterwards.
        /// </summary>
        private async Task CloseChainIncidentAsync()
        {
            try
            {
                // The policy check comes first, so in an inspector session no prompt is shown and
                // no credentials are asked for.
                if (!AtkInspectorAccessPolicy.MayRunAuditCommand("CloseChainIncident", AccessContext))
                {
                    await _alertService.ShowErrorAsync(AppResources.AtkOfficialAccessReadOnlyBanner);
                    return;
                }

                if (!await _alertService.ShowConfirmationAsync(
                    AppResources.AuditChainCloseTitle,
                    AppResources.AuditChainCloseExplainMsg,
                    AppResources.YesBtn,
                    AppResources.NoBtn))
                {
                    return;
                }

                // The administrator closing the incident is re-verified by name and current password.
                var adminUser = await _alertService.ShowPromptAsync(
                    AppResources.AuditChainCloseTitle,
                    AppResources.AuditChainCloseAdminUserMsg,
                    AppResources.OkBtn,
                    AppResources.CancelBtn);
                // Each prompt returns early on blank or cancelled input, so a close is attempted
                // only with a user name, a password and a reason all filled in.
                if (string.IsNullOrWhiteSpace(adminUser)) return;

                var adminPassword = await _alertService.ShowPasswordPromptAsync(
                    AppResources.AuditChainCloseTitle,
                    AppResources.AuditChainCloseAdminPasswordMsg,
                    AppResources.OkBtn,
                    AppResources.CancelBtn);
                if (string.IsNullOrWhiteSpace(adminPassword)) return;

                // If the authentication service cannot be resolved, driving stays null and the
                // attempt is rejected exactly as a wrong password would be. Nothing goes ahead
                // without an administrator verified by the service.
                var authService = Handler()?.GetService<IAuthenticationService>();
                var driving = authService == null ? null : await authService.VerifyAdministratorAsync(adminUser.Trim(), adminPassword);
                if (driving == null)
                {
                    await _alertService.ShowErrorAsync(AppResources.CorrectionOverrideAdminRejectedMsg);
                    return;
                }

                var reason = await _alertService.ShowPromptAsync(
                    AppResources.AuditChainCloseTitle,
                    AppResources.AuditChainCloseReasonMsg,
                    AppResources.OkBtn,
                    AppResources.CancelBtn);
                if (string.IsNullOrWhiteSpace(reason)) return;

                var chainService = Handler()?.GetService<AuditChainService>();
                if (chainService == null) return;   // No chain service available - nothing to close.

                // Exactly one close attempt; no retry.
                var result = await chainService.CloseRecoveryAsync(adminUser.Trim(), reason.Trim());

                // Any outcome other than Closed is reported as refused, with the outcome name in
                // the message.
                if (result.Outcome == AuditChainClosureOutcome.Closed)
                {
                    await _alertService.ShowAlertAsync(
                        AppResources.AuditChainCloseTitle,
                        string.Format(AppResources.AuditChainClosedFormat, result.MarkerSeq),
                        AppResources.OkBtn);
                }
                else
                {
                    await _alertService.ShowErrorAsync(string.Format(AppResources.AuditChainCloseRefusedFormat, result.Outcome));
                }

                // Re-running the check refreshes the banner and CanCloseChainIncident, whether the
                // close succeeded or was refused.
                await VerifyIntegrityAsync();
            }
            catch (Exception ex)
            {
                // Exceptions go through the same refused-format message as a refused outcome, with
                // the exception text in place of the outcome.
                await _alertService.ShowErrorAsync(string.Format(AppResources.AuditChainCloseRefusedFormat, ex.Message));
            }
        }

        /// <summary>
        /// The app service provider, resolved only when a service is needed.
        /// </summary>
        private static IServiceProvider? Handler()
            => Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services;

        /// <summary>
        /// Verifies the audit log integrity
        /// </summary>
        private async Task VerifyIntegrityAsync()
        {
            try
            {
                await _alertService.ShowLoadingAsync(AppResources.VerifyingIntegrityMsg);

                var chain = await _auditService.VerifyAuditChainAsync();

                await _alertService.HideLoadingAsync();

                // A null chain result is shown as not activated rather than as an error.
                var chainCase = chain == null
                    ? AuditChainVerdictCase.NotActivated
                    : AuditChainVerdictPresentation.Describe(chain.Activated, chain.State, chain.Verdict.Outcome);

                string? chainMessage;
                switch (chainCase)
                {
                    case AuditChainVerdictCase.Verified:
                        // The null-forgiving operator is safe here, because the Verified case only
                        // comes from a non-null chain; null maps to NotActivated.
                        chainMessage = string.Format(AppResources.AuditChainVerifiedFormat, chain!.Verdict.RecordsChecked);
                        break;
                    case AuditChainVerdictCase.Incident:
                        chainMessage = string.Format(AppResources.AuditChainIncidentFormat, chain!.Verdict.FirstBrokenId?.ToString() ?? "?");
                        break;
                    case AuditChainVerdictCase.Broken:
                        chainMessage = AppResources.AuditChainBrokenMsg;
                        break;
                    case AuditChainVerdictCase.InRecovery:
                        chainMessage = AppResources.AuditChainRecoveryMsg;
                        break;
                    case AuditChainVerdictCase.NotActivated:
                        chainMessage = AppResources.AuditChainNotActivatedMsg;
                        break;
                    default:
                        chainMessage = AppResources.AuditChainNotCheckedMsg;
                        break;
                }

                // Without a chain result the report scope stays unverified.
                ReportScope scope;
                if (chain == null)
                {
                    // With no chain result there is nothing to compare the record count against,
                    // so the scope is Unverified with a count of 0.
                    scope = ReportScope.Unverified(0);
                }
                else
                {
                    // The "ALL" option maps to null here, while the export calls map it to an
                    // empty string. Each matches the parameter of the call it is passed to.
                    var scopedTotal = await _auditService.CountAuditLogsInRangeAsync(
                        StartDate, EndDate, SelectedLogType?.Code == "ALL" ? null : SelectedLogType?.Code);
                    scope = new ReportScope(
                        scopedTotal,
                        chain.Verdict.RecordsChecked,
                        chainCase is AuditChainVerdictCase.Verified or AuditChainVerdictCase.InRecovery);
                }

                var scopeStatement = ScopeText.Describe(scope);

                // ScopeText.Describe may return null, and then only the chain message is shown.
                var message = scopeStatement == null
                    ? chainMessage
                    : chainMessage + Environment.NewLine + scopeStatement;

                // Only the in-recovery state makes the close-incident control available.
                CanCloseChainIncident = chainCase == AuditChainVerdictCase.InRecovery;
                IntegrityStatus = message;
                IntegrityStatusColor = AuditChainVerdictPresentation.IsReassuring(chainCase) ? Res("Tertiary", Colors.Green) : Res("Error", Colors.Red);
                ShowIntegrityStatus = true;
                await _alertService.ShowAlertAsync(AppResources.IntegrityCheckTitle, message, AppResources.OkBtn);
            }
            catch (Exception ex)
            {
                // Hides the loading overlay on failure as well, because the success path hides it
                // only after the verification call returns.
                await _alertService.HideLoadingAsync();
                await _alertService.ShowErrorAsync(string.Format(AppResources.IntegrityVerificationFailedFormat, ex.Message));
            }
        }

        /// <summary>
        /// Gets the currently selected export format.
        /// </summary>
        private string GetSelectedFormat()
        {
            return _selectedExportFormat;
        }

        /// <summary>
        /// Saves exported data via the platform export-save service. The export is refused while the audit
        /// chain reports a refusal; a failed save or an export that cannot be logged throws so the caller's
        /// error path reports it rather than a silent false success.
        /// </summary>
        private async Task SaveExportFileAsync(byte[] data, string fileName)
        {
            // The chain refusal is checked before anything is written, so no file leaves the app
            // while the chain service reports a refusal. The check runs after the export bytes
            // were built, so the export work is done and then discarded.
            var refusal = await _auditService.DescribeAuditChainRefusalAsync();
            if (refusal != null)
                throw new InvalidOperationException(string.Format(AppResources.AuditExportChainRefusedFormat, refusal));

            ExportResult saved;
            try
            {
                saved = await ExportShareService.SaveAsync(data, fileName,
                    ExportCategory.Audit, "TELRADOR Audit Export", true);
            }
            catch (Exception ex)
            {
                // The save error is wrapped so every export caller reports it through its own
                // failure message. The original exception is kept as the inner exception.
                throw new InvalidOperationException("Failed to save export file: " + ex.Message, ex);
            }

            // The save service can return without throwing and still report not saved; this turns
            // that into an exception so the caller shows an error instead of the success message
            // it would otherwise show.
            if (!saved.Saved)
                throw new InvalidOperationException($"Failed to save export file: {saved.Error ?? "save failed"}");

            // Log export action
            try
            {
                // Logging runs only after a confirmed save. A logging failure throws with the
                // saved location included, so the operator learns the file exists but the export
                // was not recorded.
                await _auditService.LogSystemModificationRequiredAsync(
                    "EXPORT",
                    $"Audit logs exported as {fileName}",
                    "AUDITOR",
                    DateTime.Now
                );
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format(AppResources.AuditExportUnrecordedFormat, saved.Location, ex.Message), ex);
            }
        }

        /// <summary>
        /// Property change notification
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
