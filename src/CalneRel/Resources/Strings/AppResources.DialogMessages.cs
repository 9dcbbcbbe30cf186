/*
 * Exposes read-only static string properties whose names read as dialog titles, messages, button
 * captions and toast texts. Each one is an expression-bodied getter that passes a fixed key
 * literal to G and returns whatever G returns. The getters have no backing fields, so every read
 * calls G again and reflects what G yields at that moment, not a value captured when the type
 * loads. Callers use the property name while G sees only the key literal, so the two can change
 * independently. Almost every key spells the same text as its property name; three getters here
 * pass a differing key.
 */
using CalneRel.Resources.Strings;

namespace CalneRel.Resources.Strings;

public static partial class AppResources
{
    /// <summary>
    /// Every member of this class follows the same shape. It takes no arguments, stores nothing,
    /// and forwards one constant key to G on each access. Nothing in this class checks the result,
    /// so whatever G returns for an unknown or empty entry reaches the caller unchanged.
    /// </summary>
    public static string AuditorLoginRequiredMsg => G("AuditorLoginRequiredMsg");
    public static string AccessDeniedTitle => G("AccessDeniedTitle");
    public static string AuditorAccessDeniedMsg => G("AuditorAccessDeniedMsg");
    public static string AuditorAccessWarningMsg => G("AuditorAccessWarningMsg");
    /// <summary>
    /// YesContinueBtn and YesBtn pass different keys, so they resolve to separate entries. Editing
    /// the text behind one leaves the other untouched, even where both feed the same kind of
    /// confirmation button.
    /// </summary>
    public static string YesContinueBtn => G("YesContinueBtn");

    /// <summary>
    /// For getters named with a Format suffix, the getter does no formatting itself. If a caller
    /// hands the returned text to string.Format, the arguments must cover every numbered
    /// placeholder the stored text contains, or string.Format throws FormatException at that call
    /// site.
    /// </summary>
    public static string AuditorAccessFailedFormat => G("AuditorAccessFailedFormat");
    public static string LogoutConfirmMsg => G("LogoutConfirmMsg");

    /// <summary>
    /// YesBtn passes a key identical to its own name, unlike its partner on the next line.
    /// </summary>
    public static string YesBtn => G("YesBtn");
    /// <summary>
    /// NoBtn is one of the three getters whose key differs from the property name. G receives
    /// "Common_Confirm_No", so a search for the text "NoBtn" among keys will not find this entry.
    /// Renaming the property changes nothing about which entry is read. Only editing the literal
    /// does.
    /// </summary>
    public static string NoBtn => G("Common_Confirm_No");
    public static string LogoutFailedFormat => G("LogoutFailedFormat");
    public static string AuditorAccessDeniedPageMsg => G("AuditorAccessDeniedPageMsg");
    public static string LoadDashboardFailedFormat => G("LoadDashboardFailedFormat");
    /// <summary>
    /// The title and message for the same situation are two independent keys, for example
    /// SyncInProgressTitle here and SyncInProgressMsg next. Each must exist on G's side on its own,
    /// and a caller showing both performs two separate G calls.
    /// </summary>
    public static string SyncInProgressTitle => G("SyncInProgressTitle");
    public static string SyncInProgressMsg => G("SyncInProgressMsg");
    public static string LargeSyncTitle => G("LargeSyncTitle");
    /// <summary>
    /// LargeSyncMsgFormat sits beside a plain title getter. Only the message carries the Format
    /// suffix, so any values a caller supplies go into the message text, never into the title.
    /// </summary>
    public static string LargeSyncMsgFormat => G("LargeSyncMsgFormat");
    public static string SyncSuccessfulTitle => G("SyncSuccessfulTitle");
    public static string SyncSuccessfulMsgFormat => G("SyncSuccessfulMsgFormat");
    public static string SyncCompletedIssuesTitle => G("SyncCompletedIssuesTitle");
    public static string SyncCompletedIssuesMsgFormat => G("SyncCompletedIssuesMsgFormat");
    /// <summary>
    /// SyncFirstErrorsFormat is a distinct key from SyncCompletedIssuesMsgFormat. A caller that
    /// joins the two texts makes two G calls and any formatting is applied to each separately.
    /// </summary>
    public static string SyncFirstErrorsFormat => G("SyncFirstErrorsFormat");
    public static string SyncErrorTitle => G("SyncErrorTitle");
    public static string SyncOperationFailedFormat => G("SyncOperationFailedFormat");
    public static string NoFailedSyncsTitle => G("NoFailedSyncsTitle");
    public static string NoFailedSyncsMsg => G("NoFailedSyncsMsg");
    public static string RetrySuccessfulTitle => G("RetrySuccessfulTitle");
    public static string RetrySuccessfulMsgFormat => G("RetrySuccessfulMsgFormat");
    public static string RetryCompletedTitle => G("RetryCompletedTitle");
    public static string RetryCompletedMsgFormat => G("RetryCompletedMsgFormat");
    public static string RetryErrorTitle => G("RetryErrorTitle");
    public static string RetryOperationFailedFormat => G("RetryOperationFailedFormat");

    public static string SyncDetailsTitle => G("SyncDetailsTitle");
    public static string SyncStatsMsgFormat => G("SyncStatsMsgFormat");
    /// <summary>
    /// StatusSuccessShort and StatusIssuesShort are two separate keys. Switching wording for one
    /// status does not affect the other.
    /// </summary>
    public static string StatusSuccessShort => G("StatusSuccessShort");
    public static string StatusIssuesShort => G("StatusIssuesShort");
    /// <summary>
    /// NoMessageWord is a bare word with no Format suffix. A caller substituting it for absent text
    /// gets exactly what G returns for this key, with no trimming or fallback applied here.
    /// </summary>
    public static string NoMessageWord => G("NoMessageWord");
    public static string LoadSyncDetailsFailedFormat => G("LoadSyncDetailsFailedFormat");
    public static string TransactionDetailsTitle => G("TransactionDetailsTitle");
    public static string TxnDetailsBodyFormat => G("TxnDetailsBodyFormat");
    public static string TxnDetailsLastErrorFormat => G("TxnDetailsLastErrorFormat");
    public static string TxnDetailsLastAttemptFormat => G("TxnDetailsLastAttemptFormat");
    public static string TxnDetailsFiscalReceiptFormat => G("TxnDetailsFiscalReceiptFormat");
    /// <summary>
    /// NotSetWord is read fresh on each access, so a caller placing it into a formatted body such
    /// as TxnDetailsBodyFormat triggers its own G call in addition to the call for the body
    /// template.
    /// </summary>
    public static string NotSetWord => G("NotSetWord");
    public static string SyncNowBtn => G("SyncNowBtn");
    public static string ViewFullDetailsBtn => G("ViewFullDetailsBtn");
    public static string ViewTxnDetailsFailedFormat => G("ViewTxnDetailsFailedFormat");
    public static string SyncingTransactionFormat => G("SyncingTransactionFormat");
    public static string SyncSingleSuccessMsgFormat => G("SyncSingleSuccessMsgFormat");
    /// <summary>
    /// UnknownErrorOccurred takes no arguments. Callers that append an exception message must do
    /// the joining themselves, since this getter returns only G's text for its key.
    /// </summary>
    public static string UnknownErrorOccurred => G("UnknownErrorOccurred");
    public static string SyncFailedTitle => G("SyncFailedTitle");
    public static string SyncSingleFailedMsgFormat => G("SyncSingleFailedMsgFormat");
    public static string SyncTransactionErrorFormat => G("SyncTransactionErrorFormat");
    public static string NoTransactionsTitle => G("NoTransactionsTitle");
    public static string NoTransactionsToSyncMsg => G("NoTransactionsToSyncMsg");
    public static string SyncAllVisibleTitle => G("SyncAllVisibleTitle");
    public static string SyncAllVisibleMsgFormat => G("SyncAllVisibleMsgFormat");
    public static string SyncingNTransactionsFormat => G("SyncingNTransactionsFormat");
    public static string SyncCompleteTitle => G("SyncCompleteTitle");
    public static string SyncAllSuccessMsgFormat => G("SyncAllSuccessMsgFormat");
    public static string SyncAllPartialMsgFormat => G("SyncAllPartialMsgFormat");
    public static string BulkSyncErrorFormat => G("BulkSyncErrorFormat");

    public static string LoadProductsFailedFormat => G("LoadProductsFailedFormat");
    public static string BarcodeScannerTitle => G("BarcodeScannerTitle");
    public static string BarcodeScannerMsg => G("BarcodeScannerMsg");
    public static string BarcodeScanFailedFormat => G("BarcodeScanFailedFormat");
    public static string AddToCartFailedFormat => G("AddToCartFailedFormat");
    /// <summary>
    /// PosUnsupportedTaxRateMsgFormat returns a template only. Any tax rate shown to the user is
    /// supplied by the caller at formatting time, not by this getter.
    /// </summary>
    public static string PosUnsupportedTaxRateMsgFormat => G("PosUnsupportedTaxRateMsgFormat");
    public static string ClearCartTitle => G("ClearCartTitle");
    public static string ClearCartConfirmMsg => G("ClearCartConfirmMsg");
    public static string CannotProcessPaymentMsg => G("CannotProcessPaymentMsg");
    public static string SelectPaymentEachLineMsg => G("SelectPaymentEachLineMsg");
    public static string SelectPaymentBeforeMsg => G("SelectPaymentBeforeMsg");
    public static string PaymentCompleteTitle => G("PaymentCompleteTitle");
    public static string PaymentProcessedMsgFormat => G("PaymentProcessedMsgFormat");
    public static string CreateTransactionFailedMsg => G("CreateTransactionFailedMsg");
    public static string PaymentProcessingFailedFormat => G("PaymentProcessingFailedFormat");
    public static string CartEmptyNothingToSaveMsg => G("CartEmptyNothingToSaveMsg");
    /// <summary>
    /// DraftSavedMsg here and DraftSavedMsgFormat further down pass different keys. Changing the
    /// wording of one does not change the other, and only the Format-suffixed one is named for
    /// argument substitution.
    /// </summary>
    public static string DraftSavedMsg => G("DraftSavedMsg");
    public static string SaveDraftFailedMsg => G("SaveDraftFailedMsg");
    /// <summary>
    /// SaveDraftFailedMsg and SaveDraftFailedFormat are likewise separate keys, so the plain and
    /// the formatted failure texts are maintained independently.
    /// </summary>
    public static string SaveDraftFailedFormat => G("SaveDraftFailedFormat");
    public static string NoRecentTransactionsMsg => G("NoRecentTransactionsMsg");
    public static string PrintReceiptFailedFormat => G("PrintReceiptFailedFormat");
    public static string PosPrinterOfflineTitle => G("PosPrinterOfflineTitle");
    public static string PosPrinterOfflinePdfMsg => G("PosPrinterOfflinePdfMsg");
    /// <summary>
    /// PosPrinterOfflinePdfMsg and PosPrinterOfflinePdfMsgFormat differ only by the suffix, but G
    /// receives two distinct literals. Each must be present on G's side for its getter to resolve.
    /// </summary>
    public static string PosPrinterOfflinePdfMsgFormat => G("PosPrinterOfflinePdfMsgFormat");

    /// <summary>
    /// DownloadsFolderLabel is a separate key from the export messages beside it. A caller that
    /// splices the label into ExportSaveFailedFormat makes two G calls per message.
    /// </summary>
    public static string DownloadsFolderLabel => G("DownloadsFolderLabel");
    public static string ExportSaveFailedFormat => G("ExportSaveFailedFormat");

    // AuxiliaryPages
    public static string SettingsPrinterSavedToast => G("SettingsPrinterSavedToast");
    /// <summary>
    /// Toast texts such as RolePermsSavedToast go through the same G call as dialog texts. Nothing
    /// in the getter distinguishes how the string is later displayed.
    /// </summary>
    public static string RolePermsSavedToast => G("RolePermsSavedToast");

    // Cashier POS
    public static string TxnCompletedPrintedMsg => G("TxnCompletedPrintedMsg");
    /// <summary>
    /// TxnFiscalizedNotPrintedMsg and TxnPrintedNotFiscalizedMsg are two keys whose names differ
    /// only by word order. Swapping the literals would silently swap the texts callers show,
    /// because nothing checks the key against the property name.
    /// </summary>
    public static string TxnFiscalizedNotPrintedMsg => G("TxnFiscalizedNotPrintedMsg");
    public static string TxnPrintedNotFiscalizedMsg => G("TxnPrintedNotFiscalizedMsg");
    public static string TxnFailedMsg => G("TxnFailedMsg");
    public static string InitTransactionFailedFormat => G("InitTransactionFailedFormat");
    public static string SelectProductFirstMsg => G("SelectProductFirstMsg");
    public static string EnterValidQuantityMsg => G("EnterValidQuantityMsg");
    /// <summary>
    /// AddItemErrorFormat and SaveTransactionErrorFormat, like the other Error/Failed Format
    /// getters, return templates only. The caller decides what detail fills them.
    /// </summary>
    public static string AddItemErrorFormat => G("AddItemErrorFormat");
    public static string TransactionEmptyMsg => G("TransactionEmptyMsg");
    public static string ClearTransactionTitle => G("ClearTransactionTitle");
    public static string ClearTransactionConfirmMsg => G("ClearTransactionConfirmMsg");
    public static string ClearTransactionErrorFormat => G("ClearTransactionErrorFormat");
    public static string CannotSaveTransactionMsg => G("CannotSaveTransactionMsg");
    public static string TransactionSavedMsgFormat => G("TransactionSavedMsgFormat");
    public static string SaveTransactionFailedMsg => G("SaveTransactionFailedMsg");
    public static string SaveTransactionErrorFormat => G("SaveTransactionErrorFormat");
    public static string CannotSaveDraftAddItemsMsg => G("CannotSaveDraftAddItemsMsg");
    /// <summary>
    /// DraftSavedMsgFormat resolves separately from DraftSavedMsg above.
    /// </summary>
    public static string DraftSavedMsgFormat => G("DraftSavedMsgFormat");
    public static string SaveDraftErrorFormat => G("SaveDraftErrorFormat");
    public static string CustomerNameRequiredMsg => G("CustomerNameRequiredMsg");
    public static string AddAtLeastOneItemMsg => G("AddAtLeastOneItemMsg");
    public static string ProductNotFoundFormat => G("ProductNotFoundFormat");
    public static string TransactionTotalPositiveMsg => G("TransactionTotalPositiveMsg");

    // MainPageAmbientNav
    public static string UnsavedChangesTitle => G("UnsavedChangesTitle");
    /// <summary>
    /// UnsavedChangesConfirmMsg carries no Format suffix. Any confirmation wording is fixed by G's
    /// entry for this key, with nothing inserted by this getter.
    /// </summary>
    public static string UnsavedChangesConfirmMsg => G("UnsavedChangesConfirmMsg");
    public static string CancelTransactionErrorFormat => G("CancelTransactionErrorFormat");

    public static string CorrectValidationErrorsMsg => G("CorrectValidationErrorsMsg");
    public static string ProductUpdatedMsg => G("ProductUpdatedMsg");
    public static string UpdateProductFailedMsg => G("UpdateProductFailedMsg");
    /// <summary>
    /// ProductModifiedElsewhereMsg is a plain message. It holds no detail about the competing
    /// change unless G's stored text itself does.
    /// </summary>
    public static string ProductModifiedElsewhereMsg => G("ProductModifiedElsewhereMsg");
    public static string ProductLoadMoreRetry => G("ProductLoadMoreRetry");
    /// <summary>
    /// ProductLoadCapReached and TxnLoadCapReached have no Format suffix. Any limit value shown to
    /// the user must already be part of the text G returns, since these getters accept no
    /// arguments.
    /// </summary>
    public static string ProductLoadCapReached => G("ProductLoadCapReached");
    public static string TxnLoadCapReached => G("TxnLoadCapReached");
    public static string ProductCreatedMsg => G("ProductCreatedMsg");
    public static string CreateProductFailedMsg => G("CreateProductFailedMsg");
    public static string SaveProductErrorFormat => G("SaveProductErrorFormat");
    public static string OpenEditModalErrorFormat => G("OpenEditModalErrorFormat");
    public static string DeleteProductTitle => G("DeleteProductTitle");
    public static string DeleteProductConfirmFormat => G("DeleteProductConfirmFormat");
    /// <summary>
    /// DeleteBtn is a bare caption key shared by name with no particular dialog. Every caller
    /// reading it gets the same text, so changing it affects each place it is used.
    /// </summary>
    public static string DeleteBtn => G("DeleteBtn");
    public static string ProductDeletedMsg => G("ProductDeletedMsg");
    public static string DeleteProductFailedMsg => G("DeleteProductFailedMsg");
    public static string DeleteProductErrorFormat => G("DeleteProductErrorFormat");

    public static string RefreshProductsErrorFormat => G("RefreshProductsErrorFormat");
    public static string LoadTransactionsFailedFormat => G("LoadTransactionsFailedFormat");
    public static string NavServiceNotAvailableMsg => G("NavServiceNotAvailableMsg");
    public static string OpenPosFailedFormat => G("OpenPosFailedFormat");

    // Shell.TransactionLogs
    public static string DateFilterTitle => G("DateFilterTitle");
    /// <summary>
    /// DateFilterNotImplementedMsg is returned like any other entry. The getter performs no check
    /// of whether a date filter exists.
    /// </summary>
    public static string DateFilterNotImplementedMsg => G("DateFilterNotImplementedMsg");
    public static string DateFilterErrorFormat => G("DateFilterErrorFormat");
    public static string TxnViewBodyFormat => G("TxnViewBodyFormat");
    public static string ViewTransactionFailedFormat => G("ViewTransactionFailedFormat");
    public static string ReceiptTitle => G("ReceiptTitle");
    public static string ReceiptContentFormat => G("ReceiptContentFormat");
    public static string PrintReceiptErrorFormat => G("PrintReceiptErrorFormat");
    public static string PreviewFailedFormat => G("PreviewFailedFormat");
    public static string PreviewUnavailableMsg => G("PreviewUnavailableMsg");

    // Shell.Analytics
    public static string LoadInitialDataFailedFormat => G("LoadInitialDataFailedFormat");

    // Shell.AuditLogs
    public static string ApplyingFiltersMsg => G("ApplyingFiltersMsg");
    public static string ApplyFilterFailedFormat => G("ApplyFilterFailedFormat");
    public static string LoadTransactionLogsFailedFormat => G("LoadTransactionLogsFailedFormat");
    public static string LoadErrorLogsFailedFormat => G("LoadErrorLogsFailedFormat");
    public static string LoadSystemLogsFailedFormat => G("LoadSystemLogsFailedFormat");
    public static string LoadAccessLogsFailedFormat => G("LoadAccessLogsFailedFormat");
    public static string PreparingExportMsg => G("PreparingExportMsg");
    public static string AuditExportedFormat => G("AuditExportedFormat");
    public static string ExportFailedFormat => G("ExportFailedFormat");

    // Shell.FullExportEntry
    public static string ExportAllDataTitle => G("ExportAllDataTitle");
    public static string ExportAllDataConfirmMsg => G("ExportAllDataConfirmMsg");
    public static string PreparingFullExportMsg => G("PreparingFullExportMsg");
    public static string FullAuditExportedFormat => G("FullAuditExportedFormat");
    public static string FullExportFailedFormat => G("FullExportFailedFormat");

    // Shell.ArchiveViewer
    public static string ArchiveViewerTitle => G("ArchiveViewerTitle");
    public static string ArchiveViewerMsgFormat => G("ArchiveViewerMsgFormat");
    public static string ExportingArchiveMsg => G("ExportingArchiveMsg");
    public static string ArchiveExportedFormat => G("ArchiveExportedFormat");
    public static string ArchiveExportFailedFormat => G("ArchiveExportFailedFormat");
    public static string VerifyingIntegrityMsg => G("VerifyingIntegrityMsg");
    public static string IntegrityCheckTitle => G("IntegrityCheckTitle");
    public static string IntegrityPassedMsg => G("IntegrityPassedMsg");
    /// <summary>
    /// IntegrityPassedCountFormat and IntegrityFailedAtRecordFormat are templates. The count or
    /// record position is supplied by the caller when formatting, and IntegrityPassedMsg above is a
    /// separate unformatted key.
    /// </summary>
    public static string IntegrityPassedCountFormat => G("IntegrityPassedCountFormat");
    public static string IntegrityFailedAtRecordFormat => G("IntegrityFailedAtRecordFormat");
    public static string IntegrityNotCheckedMsg => G("IntegrityNotCheckedMsg");
    public static string IntegrityFailedMsg => G("IntegrityFailedMsg");

    // Shell.AuditExportPage
    public static string AuditHeaderTitle => G("AuditHeaderTitle");
    public static string AuditHeaderSubtitle => G("AuditHeaderSubtitle");
    /// <summary>
    /// AuditExportNotice1 and AuditExportNotice2 are two independent keys. A caller showing both in
    /// sequence reads each one separately, and the numbering lives only in the key names.
    /// </summary>
    public static string AuditExportNotice1 => G("AuditExportNotice1");
    public static string AuditExportNotice2 => G("AuditExportNotice2");
    public static string AuditDongleMissingMsg => G("AuditDongleMissingMsg");
    public static string AuditSessionFailedMsg => G("AuditSessionFailedMsg");

    // Shell.Reports
    public static string InvalidFormMsg => G("InvalidFormMsg");
    public static string LedgerFilteredByFormat => G("LedgerFilteredByFormat");
    public static string IntegrityVerificationFailedFormat => G("IntegrityVerificationFailedFormat");
    public static string LoadReportDataFailedFormat => G("LoadReportDataFailedFormat");
    public static string ExportReportTitle => G("ExportReportTitle");
    /// <summary>
    /// GeneratingPdfMsg is the second getter whose key differs from its name. G receives
    /// "Shell_GeneratingPdfMsg", so the entry must exist under that prefixed key.
    /// </summary>
    public static string GeneratingPdfMsg => G("Shell_GeneratingPdfMsg");
    public static string PdfSavedFormat => G("PdfSavedFormat");
    public static string PdfExportFailedFormat => G("PdfExportFailedFormat");
    /// <summary>
    /// GeneratingCsvMsg also uses a prefixed key, "Shell_GeneratingCsvMsg". Renaming the property
    /// keeps this key, and editing the literal must keep it matched to an entry on G's side.
    /// </summary>
    public static string GeneratingCsvMsg => G("Shell_GeneratingCsvMsg");
    public static string CsvSavedFormat => G("CsvSavedFormat");
    public static string CsvExportFailedFormat => G("CsvExportFailedFormat");
    /// <summary>
    /// GeneratingJsonMsg passes a key equal to its own name with no "Shell_" prefix. The three
    /// Generating getters therefore do not share one key pattern, and a key for a new format cannot
    /// be derived from its neighbours.
    /// </summary>
    public static string GeneratingJsonMsg => G("GeneratingJsonMsg");
    public static string JsonSavedFormat => G("JsonSavedFormat");
    public static string JsonExportFailedFormat => G("JsonExportFailedFormat");

    // Cashier.FiscalCaptureAndSubmit
    public static string TxnValidationFailedMsg => G("TxnValidationFailedMsg");
    public static string FiscalNotConfiguredMsg => G("FiscalNotConfiguredMsg");
    public static string FiscalizationFailedFormat => G("FiscalizationFailedFormat");

    public static string PreSendAbortFormat => G("PreSendAbortFormat");
    public static string PreSendAbortUnsavedFormat => G("PreSendAbortUnsavedFormat");
    /// <summary>
    /// Each PreSendCause getter is an independent key with no arguments. A caller that combines a
    /// cause with PreSendAbortFormat or PreSendAbortUnsavedFormat makes one G call for the cause
    /// and one for the template.
    /// </summary>
    public static string PreSendCauseNoRecord => G("PreSendCauseNoRecord");
    public static string PreSendCauseContentChanged => G("PreSendCauseContentChanged");
    public static string PreSendCauseUnstableAmounts => G("PreSendCauseUnstableAmounts");
    public static string PreSendCauseSnapshotNotStored => G("PreSendCauseSnapshotNotStored");
    public static string PreSendCauseSnapshotMismatch => G("PreSendCauseSnapshotMismatch");
    public static string PreSendCauseCouponNotPrepared => G("PreSendCauseCouponNotPrepared");
    public static string PreSendCausePayloadMismatch => G("PreSendCausePayloadMismatch");
    /// <summary>
    /// IssuanceClockDriftMsg and IssuanceTimezoneUnavailableMsg sit among the PreSendCause getters
    /// but carry no such prefix. A search by prefix over these names will not list them.
    /// </summary>
    public static string IssuanceClockDriftMsg => G("IssuanceClockDriftMsg");
    public static string IssuanceTimezoneUnavailableMsg => G("IssuanceTimezoneUnavailableMsg");
    public static string PreSendCauseStateNotRecorded => G("PreSendCauseStateNotRecorded");
    /// <summary>
    /// PreSendCauseUnknown is a fixed text. It receives no detail about which cause was not
    /// recognised.
    /// </summary>
    public static string PreSendCauseUnknown => G("PreSendCauseUnknown");
    public static string FiscalizationErrorFormat => G("FiscalizationErrorFormat");

    // Shell.EditProfile
    public static string LoadUserDataFailedFormat => G("LoadUserDataFailedFormat");

    // Shell.PrinterSettings
    public static string RefreshedTitle => G("RefreshedTitle");
    public static string PrinterListUpdatedMsg => G("PrinterListUpdatedMsg");
    public static string RefreshPrintersFailedFormat => G("RefreshPrintersFailedFormat");
    /// <summary>
    /// SelectPrinterFirstMsg and SelectPrinterMsg pass different keys, so the two prompts are
    /// separate entries that can diverge in wording.
    /// </summary>
    public static string SelectPrinterFirstMsg => G("SelectPrinterFirstMsg");
    public static string ConnectionSuccessfulTitle => G("ConnectionSuccessfulTitle");
    public static string PrinterConnectedFormat => G("PrinterConnectedFormat");
    public static string ConnectionFailedTitle => G("ConnectionFailedTitle");
    public static string PrinterConnectFailedFormat => G("PrinterConnectFailedFormat");
    public static string TestFailedTitle => G("TestFailedTitle");
    public static string ConnectionTestFailedFormat => G("ConnectionTestFailedFormat");
    public static string SelectPrinterMsg => G("SelectPrinterMsg");
    public static string SuccessTitle => G("SuccessTitle");
    public static string PrinterSettingsSavedFormat => G("PrinterSettingsSavedFormat");
    public static string SavePrinterSettingsFailedFormat => G("SavePrinterSettingsFailedFormat");
    public static string RefreshBluetoothFailedFormat => G("RefreshBluetoothFailedFormat");
    public static string BluetoothPrinterSavedFormat => G("BluetoothPrinterSavedFormat");
    public static string SaveBluetoothFailedFormat => G("SaveBluetoothFailedFormat");
    public static string TestPrintTitle => G("TestPrintTitle");
    public static string TestSlipSentFormat => G("TestSlipSentFormat");
    public static string TestPrintFailedTitle => G("TestPrintFailedTitle");
    public static string TestPrintFailedMsg => G("TestPrintFailedMsg");
    public static string TestPrintErrorFormat => G("TestPrintErrorFormat");
    public static string InvalidWidthTitle => G("InvalidWidthTitle");
    /// <summary>
    /// CustomPaperWidthMsgFormat returns a template only. Any width bounds shown to the user come
    /// either from G's stored text or from the caller's arguments, never from this getter.
    /// </summary>
    public static string CustomPaperWidthMsgFormat => G("CustomPaperWidthMsgFormat");
    public static string SelectPaperWidthFirstMsg => G("SelectPaperWidthFirstMsg");
    public static string PaperWidthSavedFormat => G("PaperWidthSavedFormat");
    public static string SavePaperWidthFailedFormat => G("SavePaperWidthFailedFormat");

    public static string NoUserDataMsg => G("NoUserDataMsg");
    public static string ValidationErrorTitle => G("ValidationErrorTitle");
    public static string UsernameRequiredMsg => G("UsernameRequiredMsg");
    /// <summary>
    /// UsernameRequiredMsg on the line above and LoginUsernameRequired here are distinct keys.
    /// Editing one leaves the other unchanged even though both names refer to a missing username.
    /// </summary>
    public static string LoginUsernameRequired => G("LoginUsernameRequired");
    public static string LoginPasswordRequired => G("LoginPasswordRequired");
    public static string LoginInvalidCredentials => G("LoginInvalidCredentials");
    public static string LoginTryAgain => G("LoginTryAgain");
    public static string FullNameRequiredMsg => G("FullNameRequiredMsg");
    /// <summary>
    /// UsernameTakenMsg here and UsernameExistsMsg further down are also separate keys, so the two
    /// username texts are maintained independently.
    /// </summary>
    public static string UsernameTakenMsg => G("UsernameTakenMsg");
    public static string ProfileUpdatedMsg => G("ProfileUpdatedMsg");
    public static string UpdateProfileFailedMsg => G("UpdateProfileFailedMsg");
    /// <summary>
    /// ErrorOccurredFormat is a general template. Whatever detail it shows is decided by the
    /// caller's formatting arguments.
    /// </summary>
    public static string ErrorOccurredFormat => G("ErrorOccurredFormat");

    public static string FiscalBusinessNuiRequiredMsg => G("FiscalBusinessNuiRequiredMsg");
    public static string FiscalConfigSavedMsg => G("FiscalConfigSavedMsg");
    public static string SaveFiscalConfigFailedFormat => G("SaveFiscalConfigFailedFormat");

    public static string UsernameExistsMsg => G("UsernameExistsMsg");
    public static string UserCreatedFormat => G("UserCreatedFormat");
    public static string CreateUserFailedMsg => G("CreateUserFailedMsg");
    public static string CreateUserErrorFormat => G("CreateUserErrorFormat");
    public static string ConfirmDeletionTitle => G("ConfirmDeletionTitle");
    public static string DeleteUserConfirmFormat => G("DeleteUserConfirmFormat");
    public static string UserDeletedFormat => G("UserDeletedFormat");
    public static string DeleteUserFailedMsg => G("DeleteUserFailedMsg");
    public static string DeleteUserErrorFormat => G("DeleteUserErrorFormat");
    public static string RefreshUsersFailedFormat => G("RefreshUsersFailedFormat");
    public static string NewPasswordsNotMatchMsg => G("NewPasswordsNotMatchMsg");
    public static string NewPasswordDifferentMsg => G("NewPasswordDifferentMsg");
    public static string CurrentPasswordIncorrectMsg => G("CurrentPasswordIncorrectMsg");
    public static string PasswordChangedMsg => G("PasswordChangedMsg");
    public static string ChangePasswordFailedMsg => G("ChangePasswordFailedMsg");
    public static string ReceiptPathSetFormat => G("ReceiptPathSetFormat");
    /// <summary>
    /// WarningTitle, StoppedTitle, StartedTitle and the other short titles in this block are
    /// separate keys from their messages. Each title and message pair costs two G calls when both
    /// are shown.
    /// </summary>
    public static string WarningTitle => G("WarningTitle");
    public static string ReceiptPathNoMonitorFormat => G("ReceiptPathNoMonitorFormat");
    public static string SelectFolderFailedFormat => G("SelectFolderFailedFormat");
    public static string StoppedTitle => G("StoppedTitle");
    public static string FileMonitoringStoppedMsg => G("FileMonitoringStoppedMsg");
    public static string NoPathTitle => G("NoPathTitle");
    public static string SelectReceiptPathFirstMsg => G("SelectReceiptPathFirstMsg");
    public static string StartedTitle => G("StartedTitle");
    public static string FileMonitoringStartedMsg => G("FileMonitoringStartedMsg");
    public static string StartFileMonitoringFailedMsg => G("StartFileMonitoringFailedMsg");
    public static string ToggleFileWatcherFailedFormat => G("ToggleFileWatcherFailedFormat");
    public static string NoReceiptPathSelectedMsg => G("NoReceiptPathSelectedMsg");
    public static string FolderNotFoundTitle => G("FolderNotFoundTitle");
    public static string FolderNoLongerExistsMsg => G("FolderNoLongerExistsMsg");
    public static string FolderPathTitle => G("FolderPathTitle");
    public static string OpenFolderFailedFormat => G("OpenFolderFailedFormat");
    public static string TestCreatedTitle => G("TestCreatedTitle");
    /// <summary>
    /// TestFileCreatedFormat, like every getter here, reads through G on each access and stores
    /// nothing, so a changed entry is picked up on the next read.
    /// </summary>
    public static string TestFileCreatedFormat => G("TestFileCreatedFormat");
}
