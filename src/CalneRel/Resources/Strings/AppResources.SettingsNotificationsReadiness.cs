/*
 * Exposes over three hundred read-only static string properties, each of whose getters passes a
 * string literal, spelled the same as the property's own name, to G and returns whatever G gives
 * back. Nothing is stored here: every property is expression-bodied, so G runs again on each read,
 * and reading AppResources.RdyStepVat twice means two calls of G("RdyStepVat") with no result kept
 * between them. Keys are plain literals rather than nameof expressions, so renaming a property
 * leaves its key as it was, and a typo in a literal changes the key G receives without any compile
 * error. Blank lines split the properties into blocks, and several blocks share one key prefix
 * such as Legal, Users, Fiscal, Rdy or Imp.
 */
namespace CalneRel.Resources.Strings;

public static partial class AppResources
{
    /// <summary>
    /// This block's keys mix several prefixes (Forgot, ChannelMode, ConnectorScope, Landing,
    /// CertStatus, CertWarn, Devices), so the blank-line grouping here does not follow a single
    /// prefix. To add an entry, write one more getter whose name and literal match. The class is
    /// static and none of the properties has a setter, so callers can only read them as
    /// AppResources.Name and cannot assign a value.
    /// </summary>
    public static string ForgotAdminCloudNote => G("ForgotAdminCloudNote");
    public static string ForgotLocalUserNote => G("ForgotLocalUserNote");
    public static string ChannelModeUnknown => G("ChannelModeUnknown");
    public static string ConnectorScopeLimitsTitle => G("ConnectorScopeLimitsTitle");
    public static string ConnectorScopeLimitsBody => G("ConnectorScopeLimitsBody");
    /// <summary>
    /// LandingRoleSuperAdmin and LandingRoleUser are two separate keys. Nothing in this class
    /// chooses between them: each getter returns only the result for its own literal, so any choice
    /// by role is made wherever these properties are read.
    /// </summary>
    public static string LandingRoleSuperAdmin => G("LandingRoleSuperAdmin");
    public static string LandingRoleUser => G("LandingRoleUser");
    public static string LandingStatusNotConfigured => G("LandingStatusNotConfigured");
    public static string LandingStatusFiscalActive => G("LandingStatusFiscalActive");
    public static string LandingStatusConfigured => G("LandingStatusConfigured");
    public static string LandingMainUnit => G("LandingMainUnit");
    public static string LandingStatusOnline => G("LandingStatusOnline");
    public static string LandingStatusOffline => G("LandingStatusOffline");
    /// <summary>
    /// The CertStatus keys here (None, ActivationRequired, ExpiredShort, Valid,
    /// ExpiresInDaysFormat) are distinct from CertStatusExpiredMsg and CertStatusExpiringWord
    /// further down. Reading CertStatusExpiredShort sends G only "CertStatusExpiredShort", never
    /// "CertStatusExpiredMsg", so editing either literal leaves the other key untouched.
    /// </summary>
    public static string CertStatusNone => G("CertStatusNone");
    public static string CertStatusActivationRequired => G("CertStatusActivationRequired");
    public static string CertStatusExpiredShort => G("CertStatusExpiredShort");
    public static string CertStatusValid => G("CertStatusValid");
    public static string CertStatusExpiresInDaysFormat => G("CertStatusExpiresInDaysFormat");
    /// <summary>
    /// CertWarn entries come in Title and Body pairs for four cases: None, Activation, Expired and
    /// Expiring. In the Expiring pair only the body key carries the Format suffix, and that suffix
    /// is part of the literal, so G receives "CertWarnExpiringBodyFormat" and not
    /// "CertWarnExpiringBody".
    /// </summary>
    public static string CertWarnNoneTitle => G("CertWarnNoneTitle");
    public static string CertWarnNoneBody => G("CertWarnNoneBody");
    public static string CertWarnActivationTitle => G("CertWarnActivationTitle");
    public static string CertWarnActivationBody => G("CertWarnActivationBody");
    public static string CertWarnExpiredTitle => G("CertWarnExpiredTitle");
    public static string CertWarnExpiredBody => G("CertWarnExpiredBody");
    public static string CertWarnExpiringTitle => G("CertWarnExpiringTitle");
    public static string CertWarnExpiringBodyFormat => G("CertWarnExpiringBodyFormat");
    /// <summary>
    /// The Devices keys run from here to the end of the block. Each literal repeats the full
    /// property name, so reading DevicesWidthRangeErrorFormat calls
    /// G("DevicesWidthRangeErrorFormat"), suffix and all. Moving a getter within the class changes
    /// nothing about the key it sends.
    /// </summary>
    public static string DevicesPageTitle => G("DevicesPageTitle");
    public static string DevicesPageSubtitle => G("DevicesPageSubtitle");
    public static string DevicesWindowsPrinterTitle => G("DevicesWindowsPrinterTitle");
    public static string DevicesWindowsPrinterDesc => G("DevicesWindowsPrinterDesc");
    public static string DevicesBluetoothPrinterTitle => G("DevicesBluetoothPrinterTitle");
    public static string DevicesBluetoothPrinterDesc => G("DevicesBluetoothPrinterDesc");
    public static string DevicesBluetoothDeviceLabel => G("DevicesBluetoothDeviceLabel");
    public static string DevicesPaperFormatTitle => G("DevicesPaperFormatTitle");
    /// <summary>
    /// DevicesPaperStandardPos, DevicesPaperInvoiceWide and DevicesPaperCustomTitle with
    /// DevicesPaperCustomDesc are independent getters. No getter here refers to another, so the
    /// choice among them is made by whoever reads them.
    /// </summary>
    public static string DevicesPaperStandardPos => G("DevicesPaperStandardPos");
    public static string DevicesPaperInvoiceWide => G("DevicesPaperInvoiceWide");
    public static string DevicesPaperCustomTitle => G("DevicesPaperCustomTitle");
    public static string DevicesPaperCustomDesc => G("DevicesPaperCustomDesc");
    public static string DevicesPaperWidthRangeLabel => G("DevicesPaperWidthRangeLabel");
    public static string DevicesTestPrintBtn => G("DevicesTestPrintBtn");
    public static string DevicesSavedPrinterFormat => G("DevicesSavedPrinterFormat");
    public static string DevicesNoSavedPrinter => G("DevicesNoSavedPrinter");
    public static string DevicesNoSavedBluetooth => G("DevicesNoSavedBluetooth");
    public static string DevicesSavedMacFormat => G("DevicesSavedMacFormat");
    public static string DevicesCurrentWidthFormat => G("DevicesCurrentWidthFormat");
    public static string DevicesSearchingPrinters => G("DevicesSearchingPrinters");
    public static string DevicesNoWindowsPrinterFound => G("DevicesNoWindowsPrinterFound");
    public static string DevicesPrintersFoundFormat => G("DevicesPrintersFoundFormat");
    public static string DevicesBluetoothOff => G("DevicesBluetoothOff");
    public static string DevicesSearchingPairedDevices => G("DevicesSearchingPairedDevices");
    public static string DevicesNoPairedDeviceFound => G("DevicesNoPairedDeviceFound");
    public static string DevicesPairedDevicesFoundFormat => G("DevicesPairedDevicesFoundFormat");
    public static string DevicesSelectedWidthFormat => G("DevicesSelectedWidthFormat");
    public static string DevicesWidthRangeErrorFormat => G("DevicesWidthRangeErrorFormat");
    public static string DevicesTestPrintOkMsg => G("DevicesTestPrintOkMsg");

    /// <summary>
    /// Every key in this block starts with Legal. However, LegalAcceptTerms and LegalAcceptPrivacy
    /// also share the LegalAccept prefix of the next block, so the prefix alone does not show which
    /// block a key sits in; only its literal decides what G receives.
    /// </summary>
    public static string LegalTermsTitle => G("LegalTermsTitle");
    public static string LegalPrivacyTitle => G("LegalPrivacyTitle");
    public static string LegalReadBtn => G("LegalReadBtn");
    public static string LegalAcceptTerms => G("LegalAcceptTerms");
    public static string LegalAcceptPrivacy => G("LegalAcceptPrivacy");
    public static string LegalVersionFormat => G("LegalVersionFormat");
    public static string LegalPageSubtitle => G("LegalPageSubtitle");
    public static string LegalReadTermsBtn => G("LegalReadTermsBtn");
    public static string LegalReadPrivacyBtn => G("LegalReadPrivacyBtn");
    public static string LegalAcceptanceStateTitle => G("LegalAcceptanceStateTitle");
    public static string LegalPolicyBundle => G("LegalPolicyBundle");
    public static string LegalAcceptedByFormat => G("LegalAcceptedByFormat");
    public static string LegalAcceptedOnFormat => G("LegalAcceptedOnFormat");
    public static string LegalPendingNewBundle => G("LegalPendingNewBundle");
    public static string LegalPendingAcceptance => G("LegalPendingAcceptance");
    /// <summary>
    /// The LegalSummary keys here and the LegalAcceptSummary keys in the next block use different
    /// literals. G receives "LegalSummaryBackups" from one getter and "LegalAcceptSummaryBackups"
    /// from the other, so these are separate lookups, and changing one literal has no effect on its
    /// counterpart.
    /// </summary>
    public static string LegalSummaryDataLocal => G("LegalSummaryDataLocal");
    public static string LegalSummaryBackups => G("LegalSummaryBackups");
    public static string LegalSummaryLicense => G("LegalSummaryLicense");
    public static string LegalSummaryConfirmation => G("LegalSummaryConfirmation");
    public static string LegalSummaryUninstall => G("LegalSummaryUninstall");

    /// <summary>
    /// Every key in this block starts with LegalAccept. Each of its five LegalAcceptSummary keys
    /// (DataLocal, Backups, License, Confirmation, Uninstall) mirrors a LegalSummary key above by
    /// name only: the two share no code path.
    /// </summary>
    public static string LegalAcceptPageTitle => G("LegalAcceptPageTitle");
    public static string LegalAcceptHeading => G("LegalAcceptHeading");
    public static string LegalAcceptIntro => G("LegalAcceptIntro");
    public static string LegalAcceptSummaryDataLocal => G("LegalAcceptSummaryDataLocal");
    public static string LegalAcceptSummaryBackups => G("LegalAcceptSummaryBackups");
    public static string LegalAcceptSummaryLicense => G("LegalAcceptSummaryLicense");
    public static string LegalAcceptSummaryConfirmation => G("LegalAcceptSummaryConfirmation");
    public static string LegalAcceptSummaryUninstall => G("LegalAcceptSummaryUninstall");
    public static string LegalAcceptContinueBtn => G("LegalAcceptContinueBtn");
    /// <summary>
    /// LegalAcceptRequiredMsg and LegalAcceptRequiredSignUpMsg are two keys. The second is not
    /// built from the first; each getter calls G with its own literal.
    /// </summary>
    public static string LegalAcceptRequiredMsg => G("LegalAcceptRequiredMsg");
    public static string LegalAcceptRequiredSignUpMsg => G("LegalAcceptRequiredSignUpMsg");

    /// <summary>
    /// Every key in this block starts with Monitoring, but MonitoringStopBtn is declared much later
    /// in the class beside unrelated keys. Where a property is declared has no effect on the key G
    /// receives; only its literal matters.
    /// </summary>
    public static string MonitoringPageSubtitle => G("MonitoringPageSubtitle");
    public static string MonitoringRefreshStatsBtn => G("MonitoringRefreshStatsBtn");
    public static string MonitoringWatchedFolderTitle => G("MonitoringWatchedFolderTitle");
    public static string MonitoringChooseFolderBtn => G("MonitoringChooseFolderBtn");
    public static string MonitoringStartBtn => G("MonitoringStartBtn");
    public static string MonitoringCreateTestFileBtn => G("MonitoringCreateTestFileBtn");
    /// <summary>
    /// The Processed, Succeeded and Failed label keys are plain lookups. They carry no counts
    /// themselves, since each getter returns only what G returns for its literal.
    /// </summary>
    public static string MonitoringProcessedLabel => G("MonitoringProcessedLabel");
    public static string MonitoringSucceededLabel => G("MonitoringSucceededLabel");
    public static string MonitoringFailedLabel => G("MonitoringFailedLabel");
    public static string MonitoringRecentActivityTitle => G("MonitoringRecentActivityTitle");
    public static string MonitoringNoActivityYet => G("MonitoringNoActivityYet");
    public static string MonitoringFolderPickUnsupported => G("MonitoringFolderPickUnsupported");
    public static string MonitoringChooseExistingFolderFirst => G("MonitoringChooseExistingFolderFirst");

    /// <summary>
    /// Every key in this block starts with Users. It holds both UsersResetPasswordTitle and
    /// UsersResetConfirmTitle, and UsersDeleteUserTooltip alongside UsersDeleteConfirmTitle and
    /// UsersDeleteConfirmBody. These are distinct literals, so near-identical names still reach
    /// different keys.
    /// </summary>
    public static string UsersNewUserTitle => G("UsersNewUserTitle");
    public static string UsersCountFormat => G("UsersCountFormat");
    public static string UsersCreateBtn => G("UsersCreateBtn");
    public static string UsersResetPasswordTooltip => G("UsersResetPasswordTooltip");
    public static string UsersDeleteUserTooltip => G("UsersDeleteUserTooltip");
    public static string UsersRequiredFieldsMsg => G("UsersRequiredFieldsMsg");
    public static string UsersPasswordsDoNotMatch => G("UsersPasswordsDoNotMatch");
    public static string UsersFormReadyMsg => G("UsersFormReadyMsg");
    public static string UsersResetPasswordTitle => G("UsersResetPasswordTitle");
    /// <summary>
    /// UsersNewPasswordForFormat, like UsersCountFormat above, keeps the Format suffix inside its
    /// literal. Leaving it out of the literal would send G a different key from the one the
    /// property name suggests.
    /// </summary>
    public static string UsersNewPasswordForFormat => G("UsersNewPasswordForFormat");
    public static string UsersPasswordNotResetMsg => G("UsersPasswordNotResetMsg");
    public static string UsersNeverSignedIn => G("UsersNeverSignedIn");
    public static string UsersDeleteConfirmTitle => G("UsersDeleteConfirmTitle");
    public static string UsersDeleteConfirmBody => G("UsersDeleteConfirmBody");
    public static string UsersResetBtn => G("UsersResetBtn");
    public static string UsersResetConfirmTitle => G("UsersResetConfirmTitle");
    public static string UsersResetConfirmBody => G("UsersResetConfirmBody");
    public static string UsersResetSentTitle => G("UsersResetSentTitle");
    public static string UsersResetSentBody => G("UsersResetSentBody");

    /// <summary>
    /// This short block mixes the Account and Settings prefixes. SettingsUnsavedChangesBody and
    /// SettingsDiscardChanges sit with the Account keys rather than in a block of their own.
    /// </summary>
    public static string AccountNeverLabel => G("AccountNeverLabel");
    public static string AccountUsernameRequired => G("AccountUsernameRequired");
    public static string AccountFullNameRequired => G("AccountFullNameRequired");
    public static string AccountPasswordMustDiffer => G("AccountPasswordMustDiffer");
    public static string AccountPasswordReadyMsg => G("AccountPasswordReadyMsg");
    public static string SettingsUnsavedChangesBody => G("SettingsUnsavedChangesBody");
    public static string SettingsDiscardChanges => G("SettingsDiscardChanges");

    /// <summary>
    /// Every key in this block starts with Fiscal. Further Fiscal keys (FiscalEnvProduction,
    /// FiscalEnvTest, FiscalEnvLineFormat, FiscalThisDeviceFormat) sit in the mixed block below, so
    /// a search by prefix has to cover both places.
    /// </summary>
    public static string FiscalCertNotInstalledMsg => G("FiscalCertNotInstalledMsg");
    public static string FiscalCertExpiringSoonMsg => G("FiscalCertExpiringSoonMsg");
    public static string FiscalCertActiveMsg => G("FiscalCertActiveMsg");
    public static string FiscalCertExpiryDetailFormat => G("FiscalCertExpiryDetailFormat");
    /// <summary>
    /// The FiscalBinding keys cover several separate texts: BoundHere, OnFirstUse, BoundElsewhere,
    /// the two pill words and three Source/Unbound messages. Each is a lone getter with no link to
    /// the others inside this class.
    /// </summary>
    public static string FiscalBindingBoundHere => G("FiscalBindingBoundHere");
    public static string FiscalBindingOnFirstUse => G("FiscalBindingOnFirstUse");
    public static string FiscalBindingBoundElsewhere => G("FiscalBindingBoundElsewhere");
    public static string FiscalBindingBoundDeviceFormat => G("FiscalBindingBoundDeviceFormat");
    public static string FiscalBindingNoneYet => G("FiscalBindingNoneYet");
    public static string FiscalBindingEstablishedFormat => G("FiscalBindingEstablishedFormat");
    public static string FiscalBindingPillActive => G("FiscalBindingPillActive");
    public static string FiscalBindingPillUnbound => G("FiscalBindingPillUnbound");
    public static string FiscalBindingSourceMatchMsg => G("FiscalBindingSourceMatchMsg");
    public static string FiscalBindingSourceMismatchMsg => G("FiscalBindingSourceMismatchMsg");
    public static string FiscalBindingUnboundMsg => G("FiscalBindingUnboundMsg");
    public static string FiscalBusinessIdInvalidMsg => G("FiscalBusinessIdInvalidMsg");
    /// <summary>
    /// FiscalIdentityMismatch has an Intro and an Outro key as well as a Title. They are three
    /// separate calls to G, so a caller that needs all three reads three properties.
    /// </summary>
    public static string FiscalIdentityMismatchTitle => G("FiscalIdentityMismatchTitle");
    public static string FiscalIdentityMismatchIntro => G("FiscalIdentityMismatchIntro");
    public static string FiscalIdentityMismatchOutro => G("FiscalIdentityMismatchOutro");
    public static string FiscalDeviceRegisteredTitle => G("FiscalDeviceRegisteredTitle");
    public static string FiscalDeviceRegisteredBody => G("FiscalDeviceRegisteredBody");
    public static string FiscalSettingValueNotAudited => G("FiscalSettingValueNotAudited");
    public static string FiscalNonFiscalTestsNote => G("FiscalNonFiscalTestsNote");
    public static string FiscalProductionBindingNote => G("FiscalProductionBindingNote");

    /// <summary>
    /// This block mixes many prefixes, and some of them match other blocks: Legal
    /// (LegalAcceptedStatus, LegalLastAcceptanceFormat), CertStatus, Fiscal, Monitoring
    /// (MonitoringStopBtn) and Notifications. Grouping by blank lines here says nothing about where
    /// related keys live.
    /// </summary>
    public static string BusinessCompanyNameRequired => G("BusinessCompanyNameRequired");
    public static string BusinessUnitPreviewFormat => G("BusinessUnitPreviewFormat");
    public static string BusinessVatPreviewFormat => G("BusinessVatPreviewFormat");
    public static string BusinessNoLogoSet => G("BusinessNoLogoSet");
    public static string BusinessLogoSaved => G("BusinessLogoSaved");
    public static string BusinessLogoUnreadable => G("BusinessLogoUnreadable");
    public static string BusinessLogoBlank => G("BusinessLogoBlank");
    public static string BusinessLogoPrintedSizeFormat => G("BusinessLogoPrintedSizeFormat");
    /// <summary>
    /// BusinessLogoMostlyFilled, BusinessLogoTooLarge and BusinessLogoBlank are separate keys. Any
    /// test that picks one of them is made outside this class, since these getters only forward
    /// their literals.
    /// </summary>
    public static string BusinessLogoMostlyFilled => G("BusinessLogoMostlyFilled");
    public static string BusinessLogoTooLarge => G("BusinessLogoTooLarge");
    public static string BusinessLogoWillBeRemoved => G("BusinessLogoWillBeRemoved");
    public static string BusinessProfileNotSaved => G("BusinessProfileNotSaved");
    public static string BusinessFreeTextTitle => G("BusinessFreeTextTitle");
    public static string BusinessVatPlaceholderExample => G("BusinessVatPlaceholderExample");
    public static string PasswordPlaceholderWord => G("PasswordPlaceholderWord");
    public static string DataExportShareTitle => G("DataExportShareTitle");
    public static string HelpCalibrationUnverified => G("HelpCalibrationUnverified");
    public static string LegalAcceptedStatus => G("LegalAcceptedStatus");
    public static string LegalLastAcceptanceFormat => G("LegalLastAcceptanceFormat");
    public static string StatusActiveWord => G("StatusActiveWord");
    public static string StatusInactiveWord => G("StatusInactiveWord");
    public static string TransactionsCountFormat => G("TransactionsCountFormat");
    /// <summary>
    /// CertStatusExpiredMsg and CertStatusExpiringWord belong with the CertStatus keys near the top
    /// by prefix, yet they are declared here. They are separate from CertStatusExpiredShort.
    /// </summary>
    public static string CertStatusExpiredMsg => G("CertStatusExpiredMsg");
    public static string CertStatusExpiringWord => G("CertStatusExpiringWord");
    public static string FiscalEnvProduction => G("FiscalEnvProduction");
    public static string FiscalEnvTest => G("FiscalEnvTest");
    public static string FiscalEnvLineFormat => G("FiscalEnvLineFormat");
    public static string FiscalThisDeviceFormat => G("FiscalThisDeviceFormat");
    public static string MonitoringStopBtn => G("MonitoringStopBtn");
    public static string BusinessPickLogoTitle => G("BusinessPickLogoTitle");
    public static string AuditPdfTableFiscalNumber => G("AuditPdfTableFiscalNumber");
    public static string LoadingOverlayMsg => G("LoadingOverlayMsg");
    public static string ExportSavedToFormat => G("ExportSavedToFormat");
    public static string SaveAnywayBtn => G("SaveAnywayBtn");
    /// <summary>
    /// The Notifications keys start here and continue into the Notif block below
    /// (NotificationsViewAll through NotificationsYesterday). The two prefixes, Notifications and
    /// Notif, are both in use, and the literal must carry the right one.
    /// </summary>
    public static string NotificationsTitle => G("NotificationsTitle");
    public static string NotificationsActiveProblems => G("NotificationsActiveProblems");
    public static string NotificationsSectionEvents => G("NotificationsSectionEvents");
    public static string NotificationsMarkAllRead => G("NotificationsMarkAllRead");
    public static string NotificationsEmpty => G("NotificationsEmpty");
    public static string NotificationsNoActiveProblems => G("NotificationsNoActiveProblems");
    public static string NotificationsVerificationIncomplete => G("NotificationsVerificationIncomplete");
    public static string NotificationsSinceFormat => G("NotificationsSinceFormat");
    public static string NotificationsBellAccessibilityFormat => G("NotificationsBellAccessibilityFormat");

    /// <summary>
    /// Notif keys mostly come in Title and Body pairs, for example NotifBackupFailedTitle with
    /// NotifBackupFailedBody. The block also holds Notifications keys, six NotifAction keys,
    /// IdentityNotReached and PrintCausePaperTooShort.
    /// </summary>
    public static string NotifCouponsAwaitingReconciliationTitle => G("NotifCouponsAwaitingReconciliationTitle");
    public static string NotifCouponsAwaitingReconciliationBody => G("NotifCouponsAwaitingReconciliationBody");
    public static string NotifCouponUnconfirmedAtAtkTitle => G("NotifCouponUnconfirmedAtAtkTitle");
    public static string NotifCouponUnconfirmedAtAtkBody => G("NotifCouponUnconfirmedAtAtkBody");
    public static string NotifCouponRejectedByAtkTitle => G("NotifCouponRejectedByAtkTitle");
    public static string NotifCouponRejectedByAtkBody => G("NotifCouponRejectedByAtkBody");
    public static string NotifOfflineQueuePendingTitle => G("NotifOfflineQueuePendingTitle");
    public static string NotifOfflineQueuePendingBody => G("NotifOfflineQueuePendingBody");
    public static string NotifCorrectionBlockedByParentTitle => G("NotifCorrectionBlockedByParentTitle");
    public static string NotifCorrectionBlockedByParentBody => G("NotifCorrectionBlockedByParentBody");
    public static string NotifTransmissionRepeatedlyFailedTitle => G("NotifTransmissionRepeatedlyFailedTitle");
    public static string NotifTransmissionRepeatedlyFailedBody => G("NotifTransmissionRepeatedlyFailedBody");
    public static string NotifCouponNotPrintedTitle => G("NotifCouponNotPrintedTitle");
    public static string NotifCouponNotPrintedBody => G("NotifCouponNotPrintedBody");
    public static string NotifPrinterOfflineTitle => G("NotifPrinterOfflineTitle");
    public static string NotifPrinterOfflineBody => G("NotifPrinterOfflineBody");
    public static string NotifErpFileRejectedTitle => G("NotifErpFileRejectedTitle");
    public static string NotifErpFileRejectedBody => G("NotifErpFileRejectedBody");
    public static string NotifErpCouponFailedTitle => G("NotifErpCouponFailedTitle");
    public static string NotifErpCouponFailedBody => G("NotifErpCouponFailedBody");
    public static string NotifLedgerChainBrokenTitle => G("NotifLedgerChainBrokenTitle");
    public static string NotifLedgerChainBrokenBody => G("NotifLedgerChainBrokenBody");
    public static string NotifBackupCompletedTitle => G("NotifBackupCompletedTitle");
    public static string NotifBackupCompletedBody => G("NotifBackupCompletedBody");
    public static string NotifBackupFailedTitle => G("NotifBackupFailedTitle");
    public static string NotifBackupFailedBody => G("NotifBackupFailedBody");
    public static string NotifFiscalYearSealedTitle => G("NotifFiscalYearSealedTitle");
    public static string NotifFiscalYearSealedBody => G("NotifFiscalYearSealedBody");
    public static string NotifSyncRecoveredTitle => G("NotifSyncRecoveredTitle");
    public static string NotifSyncRecoveredBody => G("NotifSyncRecoveredBody");
    /// <summary>
    /// NotifUnknownTitle is a lone Title key: no property in the class passes "NotifUnknownBody" to
    /// G.
    /// </summary>
    public static string NotifUnknownTitle => G("NotifUnknownTitle");
    public static string NotificationsViewAll => G("NotificationsViewAll");
    public static string NotificationsRecentSection => G("NotificationsRecentSection");
    public static string NotificationsSubtitle => G("NotificationsSubtitle");
    public static string NotificationsUnreadPillFormat => G("NotificationsUnreadPillFormat");
    public static string NotificationsActiveChip => G("NotificationsActiveChip");
    public static string NotificationsToday => G("NotificationsToday");
    public static string NotificationsYesterday => G("NotificationsYesterday");
    /// <summary>
    /// The six NotifAction keys (FiscalConfirmation, Transactions, ConnectorProblems,
    /// BackupSettings, FiscalYearArchives, PrinterSettings) each forward only their own literal. No
    /// mapping from a notification to an action is kept here.
    /// </summary>
    public static string NotifActionFiscalConfirmation => G("NotifActionFiscalConfirmation");
    public static string NotifActionTransactions => G("NotifActionTransactions");
    public static string NotifActionConnectorProblems => G("NotifActionConnectorProblems");
    public static string NotifActionBackupSettings => G("NotifActionBackupSettings");
    public static string NotifActionFiscalYearArchives => G("NotifActionFiscalYearArchives");
    public static string NotifActionPrinterSettings => G("NotifActionPrinterSettings");
    public static string IdentityNotReached => G("IdentityNotReached");
    public static string PrintCausePaperTooShort => G("PrintCausePaperTooShort");
    /// <summary>
    /// NotifPaperFormTooShortTitle and NotifPaperFormTooShortBody are a Title and Body pair
    /// declared apart from the other pairs. PrintCausePaperTooShort, just above, is a different key
    /// and is not shared with them.
    /// </summary>
    public static string NotifPaperFormTooShortTitle => G("NotifPaperFormTooShortTitle");
    public static string NotifPaperFormTooShortBody => G("NotifPaperFormTooShortBody");

    /// <summary>
    /// Every key in this block starts with Rdy. The block runs from general entries (title,
    /// progress, pill, specimen print texts) to one key per step, then the outcome keys per step,
    /// then three group keys.
    /// </summary>
    public static string RdyTitle => G("RdyTitle");
    public static string RdyNavGuide => G("RdyNavGuide");
    public static string RdyProgressFormat => G("RdyProgressFormat");
    public static string RdyCheckedFormat => G("RdyCheckedFormat");
    public static string RdyTillReady => G("RdyTillReady");
    public static string RdyFix => G("RdyFix");
    public static string RdyPillFormat => G("RdyPillFormat");
    public static string RdyVatConfirmNotRegistered => G("RdyVatConfirmNotRegistered");
    public static string RdySpecimenButton => G("RdySpecimenButton");
    public static string RdySpecimenPrint => G("RdySpecimenPrint");
    public static string RdySpecimenPreviewTitle => G("RdySpecimenPreviewTitle");
    public static string RdySpecimenPreviewBody => G("RdySpecimenPreviewBody");
    public static string RdySpecimenPrinted => G("RdySpecimenPrinted");
    public static string RdySpecimenPrintFailed => G("RdySpecimenPrintFailed");
    /// <summary>
    /// There are eleven RdyStep keys, one per step name from RdyStepBusiness to RdyStepSpecimen.
    /// Nothing in this class ties a step key to its outcome keys; the link exists only in the
    /// shared name part.
    /// </summary>
    public static string RdyStepBusiness => G("RdyStepBusiness");
    public static string RdyStepTelrador => G("RdyStepTelrador");
    public static string RdyStepVat => G("RdyStepVat");
    public static string RdyStepCertificate => G("RdyStepCertificate");
    public static string RdyStepLicense => G("RdyStepLicense");
    public static string RdyStepProducts => G("RdyStepProducts");
    public static string RdyStepPrinter => G("RdyStepPrinter");
    public static string RdyStepUsers => G("RdyStepUsers");
    public static string RdyStepBranding => G("RdyStepBranding");
    public static string RdyStepBackup => G("RdyStepBackup");
    public static string RdyStepSpecimen => G("RdyStepSpecimen");
    /// <summary>
    /// The number of outcome keys differs from step to step. Business has Ok and Incomplete,
    /// Telrador only Ok, and Vat only RdyVatUnanswered here, with RdyVatConfirmNotRegistered
    /// declared above.
    /// </summary>
    public static string RdyBusinessOk => G("RdyBusinessOk");
    public static string RdyBusinessIncomplete => G("RdyBusinessIncomplete");
    public static string RdyTelradorOk => G("RdyTelradorOk");
    public static string RdyVatUnanswered => G("RdyVatUnanswered");
    /// <summary>
    /// Certificate has seven outcome keys: Ok, Expiring, Missing, Expired, Activation, Binding and
    /// Identity. Each is read by its own getter, so adding an eighth outcome means adding one more
    /// line with a matching literal.
    /// </summary>
    public static string RdyCertificateOk => G("RdyCertificateOk");
    public static string RdyCertificateExpiring => G("RdyCertificateExpiring");
    public static string RdyCertificateMissing => G("RdyCertificateMissing");
    public static string RdyCertificateExpired => G("RdyCertificateExpired");
    public static string RdyCertificateActivation => G("RdyCertificateActivation");
    public static string RdyCertificateBinding => G("RdyCertificateBinding");
    public static string RdyCertificateIdentity => G("RdyCertificateIdentity");
    /// <summary>
    /// License has eight outcome keys: Ok, Expiring, Grace, Missing, Invalid, Expired, Scope and
    /// Clock. That is the largest set of any step in this block.
    /// </summary>
    public static string RdyLicenseOk => G("RdyLicenseOk");
    public static string RdyLicenseExpiring => G("RdyLicenseExpiring");
    public static string RdyLicenseGrace => G("RdyLicenseGrace");
    public static string RdyLicenseMissing => G("RdyLicenseMissing");
    public static string RdyLicenseInvalid => G("RdyLicenseInvalid");
    public static string RdyLicenseExpired => G("RdyLicenseExpired");
    public static string RdyLicenseScope => G("RdyLicenseScope");
    public static string RdyLicenseClock => G("RdyLicenseClock");
    /// <summary>
    /// The steps from Products to Specimen have fewer outcome keys. Products, Users, Branding and
    /// Backup each have Ok and Missing, Printer adds Untested, and Specimen has only
    /// RdySpecimenReady.
    /// </summary>
    public static string RdyProductsOk => G("RdyProductsOk");
    public static string RdyProductsMissing => G("RdyProductsMissing");
    public static string RdyPrinterOk => G("RdyPrinterOk");
    public static string RdyPrinterMissing => G("RdyPrinterMissing");
    public static string RdyPrinterUntested => G("RdyPrinterUntested");
    public static string RdyUsersOk => G("RdyUsersOk");
    public static string RdyUsersMissing => G("RdyUsersMissing");
    public static string RdyBrandingOk => G("RdyBrandingOk");
    public static string RdyBrandingMissing => G("RdyBrandingMissing");
    public static string RdyBackupOk => G("RdyBackupOk");
    public static string RdyBackupMissing => G("RdyBackupMissing");
    public static string RdySpecimenReady => G("RdySpecimenReady");
    /// <summary>
    /// The three group keys (Required, Operate, Specimen) are plain lookups like the rest. This
    /// class records no assignment of steps to groups.
    /// </summary>
    public static string RdyGroupRequired => G("RdyGroupRequired");
    public static string RdyGroupOperate => G("RdyGroupOperate");
    public static string RdyGroupSpecimen => G("RdyGroupSpecimen");

    /// <summary>
    /// Every key in this block starts with Imp. ImpTitle is declared last, after ImpUndoDone, but
    /// position has no effect, because each getter is independent and sends only its own literal.
    /// </summary>
    public static string ImpActionInsert => G("ImpActionInsert");
    public static string ImpActionReject => G("ImpActionReject");
    public static string ImpActionUpdate => G("ImpActionUpdate");
    public static string ImpAllUpToDate => G("ImpAllUpToDate");
    public static string ImpAppliedFormat => G("ImpAppliedFormat");
    /// <summary>
    /// The ImpChip keys (New, Reject, Update) and the ImpAction keys above (Insert, Reject, Update)
    /// are separate literals. ImpChipReject and ImpActionReject therefore reach different keys even
    /// though both names end in Reject.
    /// </summary>
    public static string ImpChipNew => G("ImpChipNew");
    public static string ImpChipReject => G("ImpChipReject");
    public static string ImpChipUpdate => G("ImpChipUpdate");
    public static string ImpConfirmApply => G("ImpConfirmApply");
    public static string ImpConfirmUndo => G("ImpConfirmUndo");
    public static string ImpExportCatalog => G("ImpExportCatalog");
    public static string ImpExportRejected => G("ImpExportRejected");
    public static string ImpMapUnmapped => G("ImpMapUnmapped");
    public static string ImpMappingSummaryFormat => G("ImpMappingSummaryFormat");
    public static string ImpNameSanitized => G("ImpNameSanitized");
    public static string ImpNoFile => G("ImpNoFile");
    public static string ImpPageFormat => G("ImpPageFormat");
    public static string ImpPickTitle => G("ImpPickTitle");
    public static string ImpPreviewEmpty => G("ImpPreviewEmpty");
    /// <summary>
    /// ImpPriceColGross and ImpPriceColNet, and ImpPriceWordGross and ImpPriceWordNet, form two
    /// Gross and Net pairs. A caller switching between gross and net has to read the matching
    /// property from the right pair.
    /// </summary>
    public static string ImpPriceColGross => G("ImpPriceColGross");
    public static string ImpPriceColNet => G("ImpPriceColNet");
    public static string ImpPriceWordGross => G("ImpPriceWordGross");
    public static string ImpPriceWordNet => G("ImpPriceWordNet");
    /// <summary>
    /// The ImpProfile keys (Name, None, Prompt, Saved) sit beside ImpSaveProfile and ImpSaved.
    /// ImpSaveProfile and ImpProfileSaved reverse the same words, so their literals differ in word
    /// order, and G receives two different keys.
    /// </summary>
    public static string ImpProfileName => G("ImpProfileName");
    public static string ImpProfileNone => G("ImpProfileNone");
    public static string ImpProfilePrompt => G("ImpProfilePrompt");
    public static string ImpProfileSaved => G("ImpProfileSaved");
    public static string ImpRejectedSaved => G("ImpRejectedSaved");
    public static string ImpSaveProfile => G("ImpSaveProfile");
    public static string ImpSaved => G("ImpSaved");
    public static string ImpSheet => G("ImpSheet");
    public static string ImpSummaryFormat => G("ImpSummaryFormat");
    public static string ImpUndoDone => G("ImpUndoDone");
    public static string ImpTitle => G("ImpTitle");
}
