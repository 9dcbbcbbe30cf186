/*
 * Maps fixed string keys to text from the embedded AppResources resource set, resolved against the
 * current UI culture at the moment each property is read. One lazily created ResourceManager
 * serves every lookup. The private helper G and the public Get both query it and return the key
 * text itself when no culture has an entry. The named properties are one-line wrappers, grouped by
 * screen: a mistyped property name fails to compile, while a mistyped key passed to Get only shows
 * up on screen. Nothing but the manager is cached, so a culture switch takes effect on the next
 * read.
 */
using System.Resources;

namespace CalneRel.Resources.Strings
{
    /// <summary>
    /// Exposes localized strings from the app's resource files.
    /// Falls back to the key itself when no translation exists.
    /// </summary>
    public static partial class AppResources
    {
        /// <summary>
        /// Shared body of every named property below. GetString(key) with no culture argument uses
        /// CultureInfo.CurrentUICulture and walks the culture chain: for UI culture sq-AL it tries
        /// sq-AL, then sq, then the neutral resources. Only when all three lack the key does it
        /// return null, and the ?? turns that into the key text. G has no empty-key guard, unlike
        /// Get. GetString throws ArgumentNullException on a null key, so G is only fed the
        /// non-empty literals written below.
        /// </summary>
        private static string G(string key) => _rm.GetString(key) ?? key;

        /// <summary>
        /// Backing field for the ResourceManager property. It stays null until the first string is
        /// read, then holds the single manager reused by every later lookup for the life of the
        /// process.
        /// </summary>
        private static ResourceManager? resourceMan;
        /// <summary>
        /// Left null, so every lookup follows the current UI culture that LocalizationService sets.
        /// </summary>
        private static global::System.Globalization.CultureInfo? resourceCulture;
        /// <summary>
        /// The ??= builds the manager on first access and stores it, so later reads return the same
        /// instance and its per-culture resource-set cache. The base name must equal the manifest
        /// name of the embedded .resources file: root namespace, folder path, then file name
        /// without culture suffix. If they drift apart, GetString throws
        /// MissingManifestResourceException on the first lookup. The key-as-fallback path is never
        /// reached in that case. The property shares its name with its type, which C# resolves from
        /// context.
        /// </summary>
        public static ResourceManager ResourceManager =>
            resourceMan ??= new ResourceManager("CalneRel.Resources.Strings.AppResources", typeof(AppResources).Assembly);
        /// <summary>
        /// Private alias that routes G and Get through the public property. Whichever lookup runs
        /// first therefore triggers the lazy creation above, and no code path can reach the null
        /// field directly.
        /// </summary>
        private static ResourceManager _rm => ResourceManager;
        /// <summary>
        /// Entry point for keys known only at runtime, such as values built from enum names or
        /// data. Null or empty input returns string.Empty without touching the manager, which
        /// avoids the ArgumentNullException GetString raises on null. Traces: Get(null) and Get("")
        /// give ""; Get("Save") gives the Save translation for the current UI culture;
        /// Get("NoSuchKey") gives "NoSuchKey". Only the ?? fallback is shared with G, since G skips
        /// the empty check.
        /// </summary>
        public static string Get(string key) => string.IsNullOrEmpty(key) ? string.Empty : (_rm.GetString(key) ?? key);

        // App / toolbar / nav titles
        public static string AppTitle => G("AppTitle");
        /// <summary>
        /// In every property shown here the property name and the quoted key are identical.
        /// Renaming a property without its literal keeps the old key working. Changing a literal
        /// without adding a matching resource entry makes the UI display the raw key instead of
        /// failing.
        /// </summary>
        public static string FiscalOperations => G("FiscalOperations");
        public static string Logout => G("Logout");
        public static string Refresh => G("Refresh");
        public static string Cancel => G("Cancel");
        public static string Save => G("Save");
        public static string Today => G("Today");
        public static string Total => G("Total");
        public static string Errors => G("Errors");
        public static string Status => G("Status");
        public static string Apply => G("Apply");
        public static string View => G("View");
        public static string Export => G("Export");
        public static string Previous => G("Previous");
        public static string Next => G("Next");
        public static string Search => G("Search");
        public static string Revenue => G("Revenue");
        public static string Successful => G("Successful");
        public static string Actions => G("Actions");
        public static string NavDashboard => G("NavDashboard");
        public static string NavProducts => G("NavProducts");
        public static string NavPOS => G("NavPOS");
        public static string NavTransactions => G("NavTransactions");
        public static string NavReports => G("NavReports");
        public static string NavSettings => G("NavSettings");
        public static string NavAuditDashboard => G("NavAuditDashboard");

        // Login + Sign-up + Forgot password
        public static string AppSubtitle => G("AppSubtitle");
        /// <summary>
        /// Each read performs a fresh GetString call rather than returning a stored string. A value
        /// copied into a field or label at startup keeps the old language after a culture change,
        /// unless the property is read again.
        /// </summary>
        public static string WelcomeBack => G("WelcomeBack");
        public static string Username => G("Username");
        public static string UsernamePlaceholder => G("UsernamePlaceholder");
        public static string Password => G("Password");
        public static string PasswordPlaceholder => G("PasswordPlaceholder");
        public static string RememberMe => G("RememberMe");
        public static string SignIn => G("SignIn");
        public static string FirstLoginHint => G("FirstLoginHint");
        public static string SignUpTitle => G("SignUpTitle");
        public static string SignUpIntro => G("SignUpIntro");
        public static string SignUpFullName => G("SignUpFullName");
        public static string SignUpConfirm => G("SignUpConfirm");
        public static string SignUpButton => G("SignUpButton");
        public static string SignUpValidationMsg => G("SignUpValidationMsg");
        public static string SignUpPasswordMismatch => G("SignUpPasswordMismatch");
        public static string PasswordPolicyHint => G("PasswordPolicyHint");
        public static string ForgotTitle => G("ForgotTitle");
        public static string ForgotNewPassword => G("ForgotNewPassword");
        public static string ForgotButton => G("ForgotButton");
        public static string ForgotLink => G("ForgotLink");
        public static string ForgotSuccessTitle => G("ForgotSuccessTitle");
        public static string BackToLogin => G("BackToLogin");

        // Identity verification
        public static string SignUpEmail => G("SignUpEmail");
        public static string SignUpEmailIntro => G("SignUpEmailIntro");
        public static string SignUpSendCode => G("SignUpSendCode");
        public static string SignUpOtpLabel => G("SignUpOtpLabel");
        public static string SignUpVerifyCreate => G("SignUpVerifyCreate");
        public static string SignUpResendCode => G("SignUpResendCode");
        public static string SignUpCloudOffline => G("SignUpCloudOffline");
        public static string IdentityInstallationRebindRequired => G("IdentityInstallationRebindRequired");
        public static string IdentityInstallationBusy => G("IdentityInstallationBusy");
        public static string IdentityTooManyAttempts => G("IdentityTooManyAttempts");
        public static string IdentityWrongCode => G("IdentityWrongCode");
        public static string IdentityCodeExpired => G("IdentityCodeExpired");
        public static string IdentityCodeSuperseded => G("IdentityCodeSuperseded");
        public static string IdentityAttemptsExhausted => G("IdentityAttemptsExhausted");
        public static string IdentityStartAgain => G("IdentityStartAgain");
        public static string IdentitySupportReference => G("IdentitySupportReference");
        /// <summary>
        /// The key name alone does not fix whether the translation is plain text or a format
        /// string. Callers should treat the stored text as it stands and not assume placeholders
        /// exist.
        /// </summary>
        public static string IdentityRetryAfterSeconds => G("IdentityRetryAfterSeconds");
        public static string IdentityEnterPassword => G("IdentityEnterPassword");
        public static string ForgotEmail => G("ForgotEmail");
        public static string ForgotCloudIntro => G("ForgotCloudIntro");
        public static string ForgotSendCode => G("ForgotSendCode");
        public static string ForgotOtpLabel => G("ForgotOtpLabel");
        public static string ForgotNeutralSent => G("ForgotNeutralSent");
        public static string ForgotCloudSuccess => G("ForgotCloudSuccess");
        public static string ForgotEnterCodeIntro => G("ForgotEnterCodeIntro");
        public static string ForgotVerifyCode => G("ForgotVerifyCode");
        public static string ForgotSetPasswordIntro => G("ForgotSetPasswordIntro");
        public static string AdminResetTitle => G("AdminResetTitle");
        /// <summary>
        /// The two AdminReset keys and the other *Format keys below return composite format strings
        /// for string.Format. If an entry is missing, the fallback is the bare key, for example
        /// "AdminResetPromptFormat". That text has no braces, so Format returns it unchanged and
        /// silently drops the arguments.
        /// </summary>
        public static string AdminResetPromptFormat => G("AdminResetPromptFormat");
        /// <summary>
        /// Every culture's translation of a format key must use the same placeholder indices the
        /// caller supplies. A translation containing {1} when only one argument is passed makes
        /// string.Format throw FormatException, but only while that culture is active.
        /// </summary>
        public static string AdminResetDoneFormat => G("AdminResetDoneFormat");

        // First-launch onboarding
        public static string OnboardTitle => G("OnboardTitle");
        public static string OnboardIntro => G("OnboardIntro");
        public static string OnboardNui => G("OnboardNui");
        public static string OnboardNuiPlaceholder => G("OnboardNuiPlaceholder");
        public static string OnboardFiscalizationNo => G("OnboardFiscalizationNo");
        public static string OnboardFiscalizationNoPlaceholder => G("OnboardFiscalizationNoPlaceholder");
        public static string OnboardPosId => G("OnboardPosId");
        public static string OnboardBranchId => G("OnboardBranchId");
        public static string OnboardAppId => G("OnboardAppId");
        public static string OnboardEnvironment => G("OnboardEnvironment");
        public static string OnboardButton => G("OnboardButton");
        public static string OnboardLater => G("OnboardLater");
        public static string OnboardValidationMsg => G("OnboardValidationMsg");
        public static string OnboardSuccessTitle => G("OnboardSuccessTitle");
        /// <summary>
        /// Same format-string contract as the AdminReset keys. Because lookup falls back culture by
        /// culture, a key missing only in a regional file silently uses the neutral text. A
        /// placeholder mismatch can therefore surface in one language and not another.
        /// </summary>
        public static string OnboardSuccessMsgFormat => G("OnboardSuccessMsgFormat");
        public static string OnboardFailedTitle => G("OnboardFailedTitle");
        public static string OnboardAppIdMissingMsg => G("OnboardAppIdMissingMsg");

        // Company profile
        public static string CompanyProfileTitle => G("CompanyProfileTitle");
        public static string CompanyProfileIntro => G("CompanyProfileIntro");
        public static string CompanyNameLabel => G("CompanyNameLabel");
        public static string CompanyTaxIdLabel => G("CompanyTaxIdLabel");
        public static string CompanyAddressLabel => G("CompanyAddressLabel");
        public static string CompanyCityLabel => G("CompanyCityLabel");
        public static string CompanyPhoneLabel => G("CompanyPhoneLabel");
        public static string CompanyProfileSaveButton => G("CompanyProfileSaveButton");
        public static string CompanyProfileSaved => G("CompanyProfileSaved");

        // Dashboard
        public static string ToolbarSyncDetails => G("ToolbarSyncDetails");
        /// <summary>
        /// Like every key here, this resolves against the neutral resources when the active culture
        /// lacks it. A key added only to one language's file still shows neutral text elsewhere,
        /// and shows the key itself only when the neutral file lacks it too.
        /// </summary>
        public static string WelcomeToTELRADOR => G("WelcomeToTELRADOR");
        /// <summary>
        /// Another composite format key. The placeholder count in each translation must match the
        /// arguments the dashboard passes, as described for the AdminReset keys.
        /// </summary>
        public static string ReturnsCancelSummaryFormat => G("ReturnsCancelSummaryFormat");
        public static string EFSManagementSystem => G("EFSManagementSystem");
        public static string TodaysSales => G("TodaysSales");
        public static string SyncStatus => G("SyncStatus");
        /// <summary>
        /// Inside AppResources this property hides the System namespace. Any fully qualified type
        /// reference written in this class must therefore start with global::System, as the
        /// resourceCulture declaration does. A plain System.X inside the class resolves to this
        /// string property and fails to compile.
        /// </summary>
        public static string System => G("System");
        public static string DataSynchronization => G("DataSynchronization");
        public static string RetryFailed => G("RetryFailed");
        public static string SearchTransactionsPlaceholder => G("SearchTransactionsPlaceholder");
        public static string ClearBtn => G("ClearBtn");
        public static string ShowLabel => G("ShowLabel");
        public static string SyncAllVisible => G("SyncAllVisible");
        public static string AllTransactionsSynced => G("AllTransactionsSynced");
        public static string SyncingAllTransactions => G("SyncingAllTransactions");
        public static string SystemInformation => G("SystemInformation");
        public static string AppVersionLabel => G("AppVersionLabel");
        public static string PlatformLabel => G("PlatformLabel");
        public static string ConnectionLabel => G("ConnectionLabel");
        public static string ServerURLLabel => G("ServerURLLabel");
        public static string UserLabel => G("UserLabel");
        public static string QuickActions => G("QuickActions");
        public static string NewTransaction => G("NewTransaction");
        public static string ViewReports => G("ViewReports");
        public static string SettingsAction => G("SettingsAction");
        public static string TransactionsAction => G("TransactionsAction");
        public static string RecentActivity => G("RecentActivity");
        public static string NoRecentActivity => G("NoRecentActivity");

        // Settings (incl. user management dialog)
        public static string SettingsTitle => G("SettingsTitle");
        public static string SettingsSubtitle => G("SettingsSubtitle");
        public static string UserInformation => G("UserInformation");
        public static string FullName => G("FullName");
        public static string FullNamePlaceholder => G("FullNamePlaceholder");
        /// <summary>
        /// Resource keys are matched exactly, so UsernamePlaceholder2 is an entry separate from
        /// UsernamePlaceholder. Each can hold different text, and each falls back to its own key
        /// name if missing.
        /// </summary>
        public static string UsernamePlaceholder2 => G("UsernamePlaceholder2");
        public static string RoleLabel => G("RoleLabel");
        public static string LastLogin => G("LastLogin");
        public static string UpdateProfile => G("UpdateProfile");
        public static string UserManagement => G("UserManagement");
        public static string AddNewUser => G("AddNewUser");
        public static string UsernameRequired => G("UsernameRequired");
        public static string FullNameRequired => G("FullNameRequired");
        public static string PasswordRequired => G("PasswordRequired");
        public static string ConfirmPasswordRequired => G("ConfirmPasswordRequired");
        public static string RoleRequired => G("RoleRequired");
        public static string SelectRole => G("SelectRole");
        public static string RoleUser => G("RoleUser");
        public static string PasswordMinLength => G("PasswordMinLength");
        public static string AddUser => G("AddUser");
        public static string ExistingUsers => G("ExistingUsers");
        public static string RefreshUsers => G("RefreshUsers");
        public static string FiscalConfiguration => G("FiscalConfiguration");
        public static string BusinessID => G("BusinessID");
        public static string BusinessIDPlaceholder => G("BusinessIDPlaceholder");
        public static string ApplicationID => G("ApplicationID");
        public static string SaveFiscalConfig => G("SaveFiscalConfig");
        public static string ChangePassword => G("ChangePassword");
        public static string CurrentPassword => G("CurrentPassword");
        public static string CurrentPasswordPlaceholder => G("CurrentPasswordPlaceholder");
        public static string NewPassword => G("NewPassword");
        public static string NewPasswordPlaceholder => G("NewPasswordPlaceholder");
        public static string ConfirmNewPassword => G("ConfirmNewPassword");
        public static string ConfirmNewPasswordPlaceholder => G("ConfirmNewPasswordPlaceholder");
        public static string PasswordStrength => G("PasswordStrength");
        public static string Weak => G("Weak");
        public static string PasswordsDoNotMatch => G("PasswordsDoNotMatch");
        public static string ApplicationSettings => G("ApplicationSettings");
        public static string Theme => G("Theme");
        public static string SelectTheme => G("SelectTheme");
        public static string ThemeLight => G("ThemeLight");
        public static string ThemeDark => G("ThemeDark");
        public static string ThemeSystem => G("ThemeSystem");
        public static string Language => G("Language");
        public static string SelectLanguage => G("SelectLanguage");
        /// <summary>
        /// These language labels are looked up in the current UI culture like any other key. The
        /// name shown for a language follows whichever culture is active when the list is built.
        /// </summary>
        public static string LangAlbanian => G("LangAlbanian");
        public static string LangSerbian => G("LangSerbian");
        public static string LangEnglish => G("LangEnglish");
        public static string Notifications => G("Notifications");
        public static string PreferencesDataTitle => G("PreferencesDataTitle");
        public static string PreferencesDataSubtitle => G("PreferencesDataSubtitle");
        public static string AppearanceLanguageTitle => G("AppearanceLanguageTitle");
        public static string NotificationsDescription => G("NotificationsDescription");
        public static string ExportSanitizedDataTitle => G("ExportSanitizedDataTitle");
        public static string ExportSanitizedDataDescription => G("ExportSanitizedDataDescription");
        public static string SaveChanges => G("SaveChanges");
        /// <summary>
        /// Format key for a time stamp. Any date or number format specifier inside the translated
        /// placeholder is applied by string.Format using the current culture unless the caller
        /// passes a provider.
        /// </summary>
        public static string SavedAtTimeFormat => G("SavedAtTimeFormat");
        public static string SecurityVerificationTitle => G("SecurityVerificationTitle");
        public static string ExportPasswordPrompt => G("ExportPasswordPrompt");
        public static string ContinueAction => G("ContinueAction");
        public static string AdminOnlyMessage => G("AdminOnlyMessage");
        public static string DesktopOnlyMessage => G("DesktopOnlyMessage");
        public static string FolderNotSelected => G("FolderNotSelected");
        public static string ThermalPrinterSettings => G("ThermalPrinterSettings");
        public static string SelectPrinter => G("SelectPrinter");
        public static string ChoosePrinter => G("ChoosePrinter");
        public static string TestConnectionBtn => G("TestConnectionBtn");
        /// <summary>
        /// RefreshBtn and Refresh are independent entries. Changing the text of one in the resource
        /// file does not affect the other.
        /// </summary>
        public static string RefreshBtn => G("RefreshBtn");
        public static string SavePrinterSettings => G("SavePrinterSettings");
        public static string NoPrinterSelected => G("NoPrinterSelected");
        public static string ReceiptFileProcessing => G("ReceiptFileProcessing");
        public static string ReceiptFilesPath => G("ReceiptFilesPath");
        public static string Browse => G("Browse");
        public static string SelectFolderHint => G("SelectFolderHint");
        public static string ProcessingStatus => G("ProcessingStatus");
        public static string StartMonitoring => G("StartMonitoring");
        public static string OpenFolder => G("OpenFolder");
        public static string TestProcessing => G("TestProcessing");
        public static string RecentActivityLabel => G("RecentActivityLabel");
        public static string ExportData => G("ExportData");
        public static string LogoutBtn => G("LogoutBtn");

        // Sales / POS
        public static string NewSale => G("NewSale");
        public static string PrintLast => G("PrintLast");
        public static string ProductSearch => G("ProductSearch");
        /// <summary>
        /// One of two product-search placeholder keys. SearchProductsPlaceholder2 is a separate
        /// entry with its own fallback.
        /// </summary>
        public static string SearchProductsPlaceholder => G("SearchProductsPlaceholder");
        public static string Scan => G("Scan");
        public static string ShoppingCart => G("ShoppingCart");
        public static string ClearAll => G("ClearAll");
        public static string CartEmpty => G("CartEmpty");
        public static string TransactionTotal => G("TransactionTotal");
        public static string Subtotal => G("Subtotal");
        public static string TotalLabel => G("TotalLabel");
        public static string CustomerInfo => G("CustomerInfo");
        public static string CustomerNameOptional => G("CustomerNameOptional");
        public static string PhoneOptional => G("PhoneOptional");
        public static string EmailOptional => G("EmailOptional");
        public static string PaymentMethod => G("PaymentMethod");
        public static string SelectPaymentMethod => G("SelectPaymentMethod");
        public static string CashReceived => G("CashReceived");
        public static string Change => G("Change");
        public static string ProcessPayment => G("ProcessPayment");
        public static string SaveAsDraft => G("SaveAsDraft");
        public static string NewTransactionBtn => G("NewTransactionBtn");
        public static string RecentSales => G("RecentSales");
        public static string PointOfSale => G("PointOfSale");

        // Transactions
        public static string StatusFilter => G("StatusFilter");
        /// <summary>
        /// Transaction list labels. As with all properties here, the returned text is re-resolved
        /// on each read, so bindings refresh only when the property is read again.
        /// </summary>
        public static string NoTransactionsFound => G("NoTransactionsFound");
        public static string CustomerLabel => G("CustomerLabel");
        public static string DateLabel => G("DateLabel");
        public static string PaymentLabel => G("PaymentLabel");

        // Reports
        public static string ReportPeriod => G("ReportPeriod");
        public static string ThisWeek => G("ThisWeek");
        public static string ThisMonth => G("ThisMonth");
        public static string ThisYear => G("ThisYear");
        public static string TotalSales => G("TotalSales");
        public static string TransactionsLabel => G("TransactionsLabel");
        public static string AvgSale => G("AvgSale");
        public static string TaxCollected => G("TaxCollected");
        public static string SalesTrend => G("SalesTrend");
        public static string SalesChart => G("SalesChart");
        public static string TopSellingProducts => G("TopSellingProducts");
        public static string PaymentMethodsLabel => G("PaymentMethodsLabel");
        public static string SalesByHour => G("SalesByHour");
        public static string NoSalesDataPeriod => G("NoSalesDataPeriod");
        public static string NoProductsSoldPeriod => G("NoProductsSoldPeriod");
        public static string RecentTransactions => G("RecentTransactions");
        public static string ViewAll => G("ViewAll");
        public static string ExportReports => G("ExportReports");
        public static string ExportPDF => G("ExportPDF");
        public static string ExportExcel => G("ExportExcel");
        public static string EmailReport => G("EmailReport");

        // Products
        public static string NoProductsFound => G("NoProductsFound");
        /// <summary>
        /// Distinct from SearchProductsPlaceholder in the POS section. A missing entry here shows
        /// the text "SearchProductsPlaceholder2" rather than borrowing the other key's translation.
        /// </summary>
        public static string SearchProductsPlaceholder2 => G("SearchProductsPlaceholder2");
        public static string ProdColName => G("ProdColName");
        public static string ProdColCode => G("ProdColCode");
        public static string ProdColCategory => G("ProdColCategory");
        public static string ProdColPrice => G("ProdColPrice");
        public static string ProdColStatus => G("ProdColStatus");
        public static string ProdColActions => G("ProdColActions");
        public static string ProdColUnit => G("ProdColUnit");
        public static string CategoryAutoCreated => G("CategoryAutoCreated");
        public static string CategoryTelradorProduct => G("CategoryTelradorProduct");
        public static string FilterAll => G("FilterAll");
        public static string FilterActive => G("FilterActive");
        public static string FilterInactive => G("FilterInactive");
        public static string FilterCategoryTitle => G("FilterCategoryTitle");
        /// <summary>
        /// Both result-count keys are format strings. The caller supplies the numbers and picks
        /// which key to read. Each translation must accept the arguments that key's caller passes,
        /// or string.Format throws FormatException.
        /// </summary>
        public static string ProductsResultCountFormat => G("ProductsResultCountFormat");
        public static string ProductsResultCountMoreFormat => G("ProductsResultCountMoreFormat");
        public static string ProdEditAction => G("ProdEditAction");
        public static string ProdDeactivateAction => G("ProdDeactivateAction");
        /// <summary>
        /// These transaction column keys sit in the Products section. Grouping is only visual:
        /// lookup depends solely on the key string, so the section a property sits under has no
        /// effect on its value.
        /// </summary>
        public static string TxnColNumber => G("TxnColNumber");
        public static string TxnColDateTime => G("TxnColDateTime");
        public static string TxnColCustomer => G("TxnColCustomer");
        public static string TxnColStatus => G("TxnColStatus");
        public static string TxnColPayment => G("TxnColPayment");
        public static string TxnColAmount => G("TxnColAmount");
        public static string TxnColActions => G("TxnColActions");
        public static string TxnFilterAllStatuses => G("TxnFilterAllStatuses");
        public static string TxnFilterAllPayments => G("TxnFilterAllPayments");
        public static string TxnDateFrom => G("TxnDateFrom");
        public static string TxnDateTo => G("TxnDateTo");
        public static string TxnNumberCopied => G("TxnNumberCopied");
        public static string TxnDetailTitle => G("TxnDetailTitle");
        public static string TxnSecCustomer => G("TxnSecCustomer");
        public static string TxnSecItems => G("TxnSecItems");
        public static string TxnLoadingItems => G("TxnLoadingItems");
        public static string RepTitle => G("RepTitle");
        public static string RepPeriod => G("RepPeriod");
        public static string RepApply => G("RepApply");
        public static string RepRangeToday => G("RepRangeToday");
        public static string RepRangeWeek => G("RepRangeWeek");
        public static string RepRangeMonth => G("RepRangeMonth");
        public static string RepRangeYear => G("RepRangeYear");
        public static string RepKpiTotalSales => G("RepKpiTotalSales");
        public static string RepKpiTransactions => G("RepKpiTransactions");
        public static string RepKpiAvgSale => G("RepKpiAvgSale");
        public static string RepKpiVat => G("RepKpiVat");
        public static string RepGross => G("RepGross");
        public static string RepReturnsCancels => G("RepReturnsCancels");
        public static string RepNetRevenue => G("RepNetRevenue");
        public static string RepVsPrev => G("RepVsPrev");
        public static string RepTrend => G("RepTrend");
        public static string RepTopProducts => G("RepTopProducts");
        public static string RepPaymentMethods => G("RepPaymentMethods");
        public static string RepSold => G("RepSold");
        public static string RepTransactionsWord => G("RepTransactionsWord");
        public static string RepNoData => G("RepNoData");
        public static string RepCalculating => G("RepCalculating");
        public static string RepActivePeriod => G("RepActivePeriod");
        public static string RepDaysWord => G("RepDaysWord");
        /// <summary>
        /// Reports keys follow the same per-read lookup. Text shown in a long-running dialog or
        /// export keeps the language that was active when it was read.
        /// </summary>
        public static string RepHeavyRangeTitle => G("RepHeavyRangeTitle");
        public static string RepHeavyRangeMsg => G("RepHeavyRangeMsg");
        public static string RepBusyExportMsg => G("RepBusyExportMsg");
        public static string RepExportGeneratingMsg => G("RepExportGeneratingMsg");
        public static string RepExportAlreadyRunningMsg => G("RepExportAlreadyRunningMsg");
        public static string RepExportCanceledMsg => G("RepExportCanceledMsg");
        /// <summary>
        /// Export stage labels are separate keys. A missing one shows its own key name, such as
        /// "RepExportStageSummary", in progress text instead of a translation.
        /// </summary>
        public static string RepExportStageSummary => G("RepExportStageSummary");
        public static string RepExportStageByDay => G("RepExportStageByDay");
        public static string RepExportStageTopProducts => G("RepExportStageTopProducts");
        public static string RepExportStagePayments => G("RepExportStagePayments");
        public static string RepExportStageByHour => G("RepExportStageByHour");
        public static string RepExportStageWriting => G("RepExportStageWriting");
        public static string RepHeavyRangeSheetTitle => G("RepHeavyRangeSheetTitle");
        public static string RepHeavyContinueInteractive => G("RepHeavyContinueInteractive");
        public static string RepHeavyGenerateCsv => G("RepHeavyGenerateCsv");
        public static string RepHourly => G("RepHourly");
        public static string RepRecent => G("RepRecent");
        public static string RepViewAll => G("RepViewAll");
        public static string RepExportTitle => G("RepExportTitle");
        public static string RepExportPdf => G("RepExportPdf");
        public static string RepExportExcel => G("RepExportExcel");
        public static string RepEmailReport => G("RepEmailReport");

        // Transaction detail
        public static string TxnFieldName => G("TxnFieldName");
        /// <summary>
        /// Transaction detail field labels. Each property triggers one GetString call per read,
        /// which draws on the manager's per-culture cache after the first load.
        /// </summary>
        public static string TxnFieldNipt => G("TxnFieldNipt");
        public static string TxnFieldAddress => G("TxnFieldAddress");
        public static string TxnItemCol => G("TxnItemCol");
        public static string TxnQtyCol => G("TxnQtyCol");
        public static string TxnPriceCol => G("TxnPriceCol");
        public static string TxnSubtotalExclVat => G("TxnSubtotalExclVat");
        /// <summary>
        /// Last key in the list. A new key needs both a property here and an entry in the neutral
        /// resource file, or it always shows its own name.
        /// </summary>
        public static string TxnVatLabelShort => G("TxnVatLabelShort");
    }
}
