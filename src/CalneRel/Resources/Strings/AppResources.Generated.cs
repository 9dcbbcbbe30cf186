/*
 * Exposes a fixed set of read-only static string properties, each of which passes one string key
 * to G and returns whatever G returns. The properties are expression-bodied, so no value is
 * computed or stored when the class loads: each read is a fresh call to G. Because the class is
 * static and partial, G and these properties belong to one type, and G is called with no instance.
 * The only link between a property and its text is the string literal it passes, so that literal
 * is the contract to keep intact.
 */
using System.Resources;

namespace CalneRel.Resources.Strings;

public static partial class AppResources
{
    /// <summary>
    /// Every getter in this class has this shape. Two reads of the same property make two calls to
    /// G with the same key, and nothing here caches the first answer. The key is a string literal,
    /// not nameof, so renaming the property alone leaves the lookup unchanged: renaming
    /// PosCartDiscountBlockedMsg would still pass "PosCartDiscountBlockedMsg" to G.
    /// </summary>
    public static string PosCartDiscountBlockedMsg => G("PosCartDiscountBlockedMsg");
    /// <summary>
    /// In each property shown, the literal matches the property name character for character;
    /// DiagAtkTesting passes "DiagAtkTesting". Keeping that match lets a search for the property
    /// name also find its key. Seven keys share this DiagAtk prefix down to DiagAtkError, and each
    /// is read on its own.
    /// </summary>
    public static string DiagAtkTesting => G("DiagAtkTesting");
    public static string DiagAtkReachable => G("DiagAtkReachable");
    public static string DiagAtkDnsFail => G("DiagAtkDnsFail");
    public static string DiagAtkTlsFail => G("DiagAtkTlsFail");
    public static string DiagAtkTimeout => G("DiagAtkTimeout");
    public static string DiagAtkConnectFail => G("DiagAtkConnectFail");
    public static string DiagAtkError => G("DiagAtkError");
    public static string SupportBundleConsentTitle => G("SupportBundleConsentTitle");
    public static string SupportBundleConsentMsg => G("SupportBundleConsentMsg");
    /// <summary>
    /// Nothing in this class formats strings, even where a name ends in Format.
    /// SupportBundleSavedFormat returns G's result untouched, and any filling-in of values happens
    /// wherever the caller uses it.
    /// </summary>
    public static string SupportBundleSavedFormat => G("SupportBundleSavedFormat");
    public static string ActivityWelcomeTitle => G("ActivityWelcomeTitle");
    public static string ActivityNoneDesc => G("ActivityNoneDesc");
    public static string ActivityNowTime => G("ActivityNowTime");
    public static string ActivityTxnTitleFormat => G("ActivityTxnTitleFormat");
    public static string ActivityDataSyncTitle => G("ActivityDataSyncTitle");
    public static string ActivitySyncCompleted => G("ActivitySyncCompleted");
    public static string ActivityMinAgoFormat => G("ActivityMinAgoFormat");
    public static string NoPermissionMsg => G("NoPermissionMsg");
    public static string DeviceBindingBlockedMsg => G("DeviceBindingBlockedMsg");
    public static string MultiPaymentCorrectionBlockedMsg => G("MultiPaymentCorrectionBlockedMsg");
    public static string RefundPaymentsInvalidMsg => G("RefundPaymentsInvalidMsg");
    public static string RefundPaymentTitle => G("RefundPaymentTitle");
    public static string RefundAddPayment => G("RefundAddPayment");
    /// <summary>
    /// RefundRemainingLabel and PosRemainingLbl further down pass different keys. Changing the text
    /// behind one therefore leaves the other as it was. RefundOverpaidLabel and PosOverpaidLbl are
    /// a second such pair.
    /// </summary>
    public static string RefundRemainingLabel => G("RefundRemainingLabel");
    public static string RefundOverpaidLabel => G("RefundOverpaidLabel");
    public static string PosSubtotalLbl => G("PosSubtotalLbl");
    public static string PosTaxLbl => G("PosTaxLbl");
    public static string PosTotalLbl => G("PosTotalLbl");
    public static string PosRemainingLbl => G("PosRemainingLbl");
    public static string PosPaidLbl => G("PosPaidLbl");
    public static string PosOverpaidLbl => G("PosOverpaidLbl");
    public static string PosAddPaymentMethod => G("PosAddPaymentMethod");
    public static string PosSubmitToTelrador => G("PosSubmitToTelrador");
    public static string ChannelModeTitle => G("ChannelModeTitle");
    public static string ChannelModeInternal => G("ChannelModeInternal");
    public static string ChannelModeExternal => G("ChannelModeExternal");
    public static string ChannelModeEmergency => G("ChannelModeEmergency");
    /// <summary>
    /// ChannelModeUndecided and ChannelModeUndecidedPrompt on the next line are distinct keys.
    /// Reading one never reads the other, because each getter passes exactly one literal.
    /// </summary>
    public static string ChannelModeUndecided => G("ChannelModeUndecided");
    public static string ChannelModeUndecidedPrompt => G("ChannelModeUndecidedPrompt");
    public static string ChannelLastHandshake => G("ChannelLastHandshake");
    public static string ChannelEmergencyReason => G("ChannelEmergencyReason");
    public static string ChannelRevalidateNote => G("ChannelRevalidateNote");
    public static string ChannelActivateBtn => G("ChannelActivateBtn");
    public static string ChannelSelectInternalBtn => G("ChannelSelectInternalBtn");
    public static string ChannelDeactivateBtn => G("ChannelDeactivateBtn");
    public static string ChannelEmergencyBtn => G("ChannelEmergencyBtn");
    public static string ChannelResolveEmergencyBtn => G("ChannelResolveEmergencyBtn");
    public static string ChannelRevalidateBtn => G("ChannelRevalidateBtn");
    public static string ChannelPromptSourceSystem => G("ChannelPromptSourceSystem");
    public static string ChannelPromptInstanceId => G("ChannelPromptInstanceId");
    public static string ChannelPromptTransport => G("ChannelPromptTransport");
    public static string ChannelCapabilityQuestion => G("ChannelCapabilityQuestion");
    public static string ChannelCapabilityRequired => G("ChannelCapabilityRequired");
    public static string ChannelConsentTitle => G("ChannelConsentTitle");
    public static string ChannelConsentBody => G("ChannelConsentBody");
    public static string ChannelConsentAccept => G("ChannelConsentAccept");
    public static string ChannelActivationFailedTitle => G("ChannelActivationFailedTitle");
    public static string ChannelActivated => G("ChannelActivated");
    public static string ChannelSelectInternalConfirm => G("ChannelSelectInternalConfirm");
    public static string ChannelDeactivateConfirm => G("ChannelDeactivateConfirm");
    public static string ChannelReasonPrompt => G("ChannelReasonPrompt");
    public static string ChannelEmergencyReasonPrompt => G("ChannelEmergencyReasonPrompt");
    public static string ChannelResolveToExternal => G("ChannelResolveToExternal");
    public static string ChannelResolveToInternal => G("ChannelResolveToInternal");
    public static string ChannelOverrideQuestion => G("ChannelOverrideQuestion");
    public static string ChannelOverrideAccept => G("ChannelOverrideAccept");
    public static string ChannelBranch => G("ChannelBranch");
    public static string PosChannelBlockedTitle => G("PosChannelBlockedTitle");
    public static string PosChannelBlockedBody => G("PosChannelBlockedBody");
    public static string SalesChannelCheckUnavailable => G("SalesChannelCheckUnavailable");
    public static string PosLicenseCheckoutTitle => G("PosLicenseCheckoutTitle");
    public static string PosLicenseCheckoutBody => G("PosLicenseCheckoutBody");
    public static string PosActivateLicenseBtn => G("PosActivateLicenseBtn");
    public static string PosNewSaleBtn => G("PosNewSaleBtn");
    public static string PosNoSearchResults => G("PosNoSearchResults");
    public static string PosSearchResultsCount => G("PosSearchResultsCount");
    /// <summary>
    /// Copied and SavedWord carry no group prefix, yet they follow the same shape. Each is one
    /// literal passed to G and returned as is.
    /// </summary>
    public static string Copied => G("Copied");
    public static string SavedWord => G("SavedWord");
    public static string ConnectorNavLabel => G("ConnectorNavLabel");
    public static string ConnectorSectionTitle => G("ConnectorSectionTitle");
    public static string ConnectorFolderStatus => G("ConnectorFolderStatus");
    public static string ConnectorChangeFolder => G("ConnectorChangeFolder");
    public static string ConnectorFolderCompleted => G("ConnectorFolderCompleted");
    public static string ConnectorFolderFailed => G("ConnectorFolderFailed");
    public static string ConnectorFolderQuarantine => G("ConnectorFolderQuarantine");
    public static string ConnectorFolderArtifacts => G("ConnectorFolderArtifacts");
    public static string ConnectorHttpStatus => G("ConnectorHttpStatus");
    public static string ConnectorLanExpose => G("ConnectorLanExpose");
    public static string ConnectorLanRiskNote => G("ConnectorLanRiskNote");
    public static string ConnectorGenerateToken => G("ConnectorGenerateToken");
    public static string ConnectorUrl => G("ConnectorUrl");
    /// <summary>
    /// ConnectorCopy, ConnectorCopyError and ConnectorCopySource are three separate keys despite
    /// the shared stem. A change to one key's literal affects only that property.
    /// </summary>
    public static string ConnectorCopy => G("ConnectorCopy");
    public static string ConnectorLegacyUsage => G("ConnectorLegacyUsage");
    public static string ConnectorLegacyWarning => G("ConnectorLegacyWarning");
    public static string ConnectorHealthTitle => G("ConnectorHealthTitle");
    public static string ConnectorNoRows => G("ConnectorNoRows");
    public static string ConnectorRetry => G("ConnectorRetry");
    public static string ConnectorCopyError => G("ConnectorCopyError");
    public static string ConnectorCopySource => G("ConnectorCopySource");
    public static string ConnectorFolderNotSet => G("ConnectorFolderNotSet");
    public static string ConnectorFolderOk => G("ConnectorFolderOk");
    public static string ConnectorFolderMissing => G("ConnectorFolderMissing");
    public static string ConnectorBindLan => G("ConnectorBindLan");
    public static string ConnectorBindLoopback => G("ConnectorBindLoopback");
    public static string ConnectorRunning => G("ConnectorRunning");
    public static string ConnectorStopped => G("ConnectorStopped");
    /// <summary>
    /// ConnectorLanNeedsToken and DiagHintLanNoToken further down are separate keys. Keeping their
    /// wording in step is not done by this class, since each getter reads only its own key.
    /// </summary>
    public static string ConnectorLanNeedsToken => G("ConnectorLanNeedsToken");
    public static string ConnectorFolderPickUnsupported => G("ConnectorFolderPickUnsupported");
    public static string ConnectorFolderChangedRestart => G("ConnectorFolderChangedRestart");
    public static string ConnectorSameFolderWarning => G("ConnectorSameFolderWarning");
    public static string ConnectorFolderUpdated => G("ConnectorFolderUpdated");
    public static string ProdEnvConfirmTitle => G("ProdEnvConfirmTitle");
    public static string ProdEnvConfirmBody => G("ProdEnvConfirmBody");
    public static string ProdEnvConfirmYes => G("ProdEnvConfirmYes");
    public static string ConnectorFolderOpenWindowsOnly => G("ConnectorFolderOpenWindowsOnly");
    public static string ConnectorFolderOpenFailed => G("ConnectorFolderOpenFailed");
    public static string ConnectorRetryNotSafe => G("ConnectorRetryNotSafe");
    public static string ConnectorRetryDone => G("ConnectorRetryDone");
    public static string ConnectorRetryFailed => G("ConnectorRetryFailed");
    public static string ConnectorSubtitle => G("ConnectorSubtitle");
    public static string ConnectorRefreshService => G("ConnectorRefreshService");
    public static string ConnectorStatRejected => G("ConnectorStatRejected");
    public static string ConnectorStatReview => G("ConnectorStatReview");
    public static string ConnectorStatOffline => G("ConnectorStatOffline");
    public static string ConnectorActive => G("ConnectorActive");
    public static string ConnectorLoadMore => G("ConnectorLoadMore");
    public static string ConnectorStateAccepted => G("ConnectorStateAccepted");
    public static string ConnectorStateProcessing => G("ConnectorStateProcessing");
    public static string ConnectorStateCompleted => G("ConnectorStateCompleted");
    public static string ConnectorStateRejected => G("ConnectorStateRejected");
    public static string ConnectorStateFailed => G("ConnectorStateFailed");
    public static string ConnectorStateConflict => G("ConnectorStateConflict");
    public static string ConnectorRunDiagnostics => G("ConnectorRunDiagnostics");
    public static string ConnectorSampleTitle => G("ConnectorSampleTitle");
    public static string ConnectorSaveJson => G("ConnectorSaveJson");
    public static string ConnectorProducerTitle => G("ConnectorProducerTitle");
    /// <summary>
    /// The order of properties has no effect on lookups, because each one passes its own key.
    /// Moving these Diag entries, or any others, changes nothing at run time.
    /// </summary>
    public static string DiagTitleAtomic => G("DiagTitleAtomic");
    public static string DiagTitleDisk => G("DiagTitleDisk");
    public static string DiagTitleDb => G("DiagTitleDb");
    public static string DiagTitleToken => G("DiagTitleToken");
    public static string DiagWarn => G("DiagWarn");
    public static string DiagFail => G("DiagFail");
    public static string DiagHintNetworkShare => G("DiagHintNetworkShare");
    public static string DiagHintTokenNotSet => G("DiagHintTokenNotSet");
    public static string DiagHintLanNoToken => G("DiagHintLanNoToken");
    public static string DiagHintHttpNotRunning => G("DiagHintHttpNotRunning");
    public static string ConnectorDiscountNote => G("ConnectorDiscountNote");
    public static string ConnectorCatalogPolicyTitle => G("ConnectorCatalogPolicyTitle");
    public static string ConnectorCatalogPolicyExplain => G("ConnectorCatalogPolicyExplain");
    public static string ConnectorCatalogPolicyNone => G("ConnectorCatalogPolicyNone");
    public static string ConnectorCatalogPolicyCreate => G("ConnectorCatalogPolicyCreate");
    public static string ConnectorCatalogPolicySync => G("ConnectorCatalogPolicySync");
    public static string LegacyReceiptImportTitle => G("LegacyReceiptImportTitle");
    public static string LegacyReceiptImportDeprecatedWarning => G("LegacyReceiptImportDeprecatedWarning");
    public static string LegacyReceiptImportEnableLabel => G("LegacyReceiptImportEnableLabel");
    public static string ConnectorRootNotConfigured => G("ConnectorRootNotConfigured");
    public static string SalesAgentTitle => G("SalesAgentTitle");
    public static string SalesAgentExplain => G("SalesAgentExplain");
    public static string SalesAgentStatusEnabled => G("SalesAgentStatusEnabled");
    public static string SalesAgentStatusDisabled => G("SalesAgentStatusDisabled");
    public static string SalesAgentStatusReauthRequired => G("SalesAgentStatusReauthRequired");
    public static string SalesAgentReauthConfirmMsg => G("SalesAgentReauthConfirmMsg");
    public static string SalesAgentApprovedApp => G("SalesAgentApprovedApp");
    public static string SalesAgentApprovedAt => G("SalesAgentApprovedAt");
    public static string SalesAgentEnableBtn => G("SalesAgentEnableBtn");
    public static string SalesAgentRevokeBtn => G("SalesAgentRevokeBtn");
    public static string SalesAgentEnableConfirmTitle => G("SalesAgentEnableConfirmTitle");
    public static string SalesAgentEnableConfirmMsg => G("SalesAgentEnableConfirmMsg");
    public static string SalesAgentRevokeConfirmTitle => G("SalesAgentRevokeConfirmTitle");
    public static string SalesAgentRevokeConfirmMsg => G("SalesAgentRevokeConfirmMsg");
    public static string SalesAgentEnabledToast => G("SalesAgentEnabledToast");
    public static string SalesAgentRevokedToast => G("SalesAgentRevokedToast");
    public static string FastPathChannelName => G("FastPathChannelName");
    public static string FastPathProcessingTitle => G("FastPathProcessingTitle");
    public static string FastPathProcessingBody => G("FastPathProcessingBody");
    public static string LicCardTitle => G("LicCardTitle");
    public static string LicCardDesc => G("LicCardDesc");
    public static string LicPageTitle => G("LicPageTitle");
    public static string LicPageSubtitle => G("LicPageSubtitle");
    public static string LicWarnOnlyNote => G("LicWarnOnlyNote");
    public static string LicStatusActive => G("LicStatusActive");
    public static string LicStatusExpiringSoon => G("LicStatusExpiringSoon");
    public static string LicStatusExpired => G("LicStatusExpired");
    public static string LicStatusGrace => G("LicStatusGrace");
    public static string LicStatusNotYetValid => G("LicStatusNotYetValid");
    public static string LicStatusMissing => G("LicStatusMissing");
    public static string LicStatusInvalid => G("LicStatusInvalid");
    public static string LicSecStatus => G("LicSecStatus");
    public static string LicSecScope => G("LicSecScope");
    public static string LicSecModules => G("LicSecModules");
    public static string LicSecDevicePolicy => G("LicSecDevicePolicy");
    public static string LicSecDeviceBinding => G("LicSecDeviceBinding");
    public static string LicSecImport => G("LicSecImport");
    public static string LicFieldValidFrom => G("LicFieldValidFrom");
    public static string LicFieldValidUntil => G("LicFieldValidUntil");
    public static string LicFieldCustomer => G("LicFieldCustomer");
    public static string LicFieldNui => G("LicFieldNui");
    public static string LicFieldUnit => G("LicFieldUnit");
    public static string LicFieldBranch => G("LicFieldBranch");
    public static string LicFieldPos => G("LicFieldPos");
    public static string LicFieldLicenseId => G("LicFieldLicenseId");
    public static string LicFieldIssuer => G("LicFieldIssuer");
    public static string LicFieldMode => G("LicFieldMode");
    public static string LicFieldMaxDevices => G("LicFieldMaxDevices");
    public static string LicFieldRequiresBinding => G("LicFieldRequiresBinding");
    public static string LicFieldNotes => G("LicFieldNotes");
    public static string LicNoModules => G("LicNoModules");
    public static string LicDevBindNotApplicable => G("LicDevBindNotApplicable");
    public static string LicDevBindTestEnv => G("LicDevBindTestEnv");
    public static string LicDevBindBoundThis => G("LicDevBindBoundThis");
    public static string LicDevBindFirstUse => G("LicDevBindFirstUse");
    public static string LicDevBindOtherDevice => G("LicDevBindOtherDevice");
    public static string LicDevBindBoundDevice => G("LicDevBindBoundDevice");
    public static string LicDevBindThisDevice => G("LicDevBindThisDevice");
    public static string LicDevBindEstablished => G("LicDevBindEstablished");
    public static string LicYes => G("LicYes");
    public static string LicNo => G("LicNo");
    public static string LicImportHint => G("LicImportHint");
    public static string LicImportPlaceholder => G("LicImportPlaceholder");
    public static string LicImportPickFile => G("LicImportPickFile");
    public static string LicImportApply => G("LicImportApply");
    public static string LicImportScanQr => G("LicImportScanQr");
    public static string LicQrScanTitle => G("LicQrScanTitle");
    public static string LicQrInstruction => G("LicQrInstruction");
    public static string LicQrOnlineV2 => G("LicQrOnlineV2");
    public static string LicQrNotLicense => G("LicQrNotLicense");
    public static string LicQrMalformed => G("LicQrMalformed");
    public static string LicQrCameraDenied => G("LicQrCameraDenied");
    public static string LicImportRemove => G("LicImportRemove");
    public static string LicMsgImported => G("LicMsgImported");
    public static string LicMsgImportFailed => G("LicMsgImportFailed");
    public static string LicMsgRemoved => G("LicMsgRemoved");
    public static string LicMsgEmpty => G("LicMsgEmpty");
    public static string LicMsgScopeWarn => G("LicMsgScopeWarn");
    /// <summary>
    /// LicBannerMissing is a key of its own, separate from LicBannerMissingTitle and
    /// LicBannerMissingBody on the next two lines. Removing the title or body keys would leave this
    /// one readable.
    /// </summary>
    public static string LicBannerMissing => G("LicBannerMissing");
    public static string LicBannerMissingTitle => G("LicBannerMissingTitle");
    public static string LicBannerMissingBody => G("LicBannerMissingBody");
    public static string LicBannerExpiredTitle => G("LicBannerExpiredTitle");
    public static string LicBannerExpiredBody => G("LicBannerExpiredBody");
    public static string LicBannerGraceTitle => G("LicBannerGraceTitle");
    public static string LicBannerGraceBodyFormat => G("LicBannerGraceBodyFormat");
    public static string LicBannerInvalidTitle => G("LicBannerInvalidTitle");
    public static string LicBannerInvalidBody => G("LicBannerInvalidBody");
    /// <summary>
    /// LicBannerInvalid likewise stands apart from LicBannerInvalidTitle and LicBannerInvalidBody
    /// just above. These are three independent lookups.
    /// </summary>
    public static string LicBannerInvalid => G("LicBannerInvalid");
    public static string LicBannerExpiringFormat => G("LicBannerExpiringFormat");
    public static string LicBannerNotYetValid => G("LicBannerNotYetValid");
    public static string LicBannerScopeMismatch => G("LicBannerScopeMismatch");
    public static string LicenseBlockedIssuanceMsg => G("LicenseBlockedIssuanceMsg");
    /// <summary>
    /// Two parallel groups follow, LicScopeMismatch and LicScopeMissing. Each covers the same five
    /// suffixes in the same order: Pos, Branch, Nui, Env and AppId, for ten keys in all.
    /// </summary>
    public static string LicScopeMismatchPos => G("LicScopeMismatchPos");
    public static string LicScopeMismatchBranch => G("LicScopeMismatchBranch");
    public static string LicScopeMismatchNui => G("LicScopeMismatchNui");
    public static string LicScopeMismatchEnv => G("LicScopeMismatchEnv");
    public static string LicScopeMismatchAppId => G("LicScopeMismatchAppId");
    public static string LicScopeMissingPos => G("LicScopeMissingPos");
    public static string LicScopeMissingBranch => G("LicScopeMissingBranch");
    public static string LicScopeMissingNui => G("LicScopeMissingNui");
    public static string LicScopeMissingEnv => G("LicScopeMissingEnv");
    public static string LicScopeMissingAppId => G("LicScopeMissingAppId");
    /// <summary>
    /// The generic mismatch and incomplete keys are further separate lookups. They do not combine
    /// with the per-suffix keys above, because each getter returns one key's result only.
    /// </summary>
    public static string LicScopeGenericMismatch => G("LicScopeGenericMismatch");
    public static string LicScopeGenericIncomplete => G("LicScopeGenericIncomplete");
    public static string LicScopeActionNeeded => G("LicScopeActionNeeded");
    public static string LicBannerScopeBlockedTitle => G("LicBannerScopeBlockedTitle");
    public static string LicMsgClockUntrusted => G("LicMsgClockUntrusted");
    public static string LicMsgNoProductionKey => G("LicMsgNoProductionKey");
    public static string WelcomeScreenTitle => G("WelcomeScreenTitle");
    public static string WelcomeScreenSubtitle => G("WelcomeScreenSubtitle");
    public static string WelcomePointFiscal => G("WelcomePointFiscal");
    public static string WelcomePointReports => G("WelcomePointReports");
    public static string WelcomePointIntegration => G("WelcomePointIntegration");
    public static string WelcomeStartSetupBtn => G("WelcomeStartSetupBtn");
    public static string WelcomeSetupHint => G("WelcomeSetupHint");
    public static string InitialSetupTitle => G("InitialSetupTitle");
    public static string OnboardFiscalizationNoHelp => G("OnboardFiscalizationNoHelp");
    public static string OnboardPosIdHelp => G("OnboardPosIdHelp");
    public static string OnboardBranchIdHelp => G("OnboardBranchIdHelp");
    public static string OnboardAppIdHelp => G("OnboardAppIdHelp");
    public static string BusinessNotConfigured => G("BusinessNotConfigured");
    public static string OneBusinessPerInstallNote => G("OneBusinessPerInstallNote");
    public static string ConnectorLoopbackActive => G("ConnectorLoopbackActive");
    public static string ConnectorLoopbackNote => G("ConnectorLoopbackNote");
    public static string ConnectorFileDropAndroidInfo => G("ConnectorFileDropAndroidInfo");
    public static string ConnectorShowSamples => G("ConnectorShowSamples");
    public static string AtkExportTitle => G("AtkExportTitle");
    public static string AtkExportIntro => G("AtkExportIntro");
    public static string AtkExportCsvButton => G("AtkExportCsvButton");
    public static string AtkExportPdfButton => G("AtkExportPdfButton");
    public static string AtkExportAdminOnly => G("AtkExportAdminOnly");
    /// <summary>
    /// LedgerFullExportConfirmMsg sits among the AtkExport keys but has its own prefix. A search by
    /// the AtkExport prefix will not find it.
    /// </summary>
    public static string LedgerFullExportConfirmMsg => G("LedgerFullExportConfirmMsg");
    public static string AtkExportDoneFormat => G("AtkExportDoneFormat");
    public static string AtkExportRangeAll => G("AtkExportRangeAll");
    public static string AtkExportLegalBasis => G("AtkExportLegalBasis");
    public static string AtkExportBusiness => G("AtkExportBusiness");
    public static string AtkExportEnvironment => G("AtkExportEnvironment");
    public static string AtkExportRange => G("AtkExportRange");
    public static string AtkExportGenerated => G("AtkExportGenerated");
    public static string AtkExportSummary => G("AtkExportSummary");
    /// <summary>
    /// AtkExportNotTransmitted, AtkExportSentUnconfirmed and AtkExportRejected each have a matching
    /// Section variant in the next three lines. That makes six distinct keys, and editing a plain
    /// one leaves its Section twin unchanged.
    /// </summary>
    public static string AtkExportNotTransmitted => G("AtkExportNotTransmitted");
    public static string AtkExportSentUnconfirmed => G("AtkExportSentUnconfirmed");
    public static string AtkExportRejected => G("AtkExportRejected");
    public static string AtkExportSectionNotTransmitted => G("AtkExportSectionNotTransmitted");
    public static string AtkExportSectionSentUnconfirmed => G("AtkExportSectionSentUnconfirmed");
    public static string AtkExportSectionRejected => G("AtkExportSectionRejected");
    /// <summary>
    /// AtkExportRejectedNote is a third Rejected key next to AtkExportRejected and
    /// AtkExportSectionRejected. It is also the last property. A new string takes one more line of
    /// the same shape, with the property name and its literal kept identical.
    /// </summary>
    public static string AtkExportRejectedNote => G("AtkExportRejectedNote");
}
