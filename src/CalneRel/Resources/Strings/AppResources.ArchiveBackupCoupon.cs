/*
 * Exposes a long list of read-only static string properties on the partial static class
 * AppResources. Each getter passes one string literal to G and returns G's result. The literal is
 * always identical to the property's own name. No property stores a value, so every read makes a
 * fresh call to G. Callers therefore get named, compile-checked members in place of raw key
 * strings, while the key text itself stays an unchecked literal inside each getter.
 */
namespace CalneRel.Resources.Strings {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public static partial class AppResources {
    /// <summary>
    /// Every getter here has the same shape: a block body that hands one literal to G and returns
    /// what comes back. There is no setter and no backing field, so the property cannot be
    /// assigned, and reading AtkExportNoCoupons twice calls G("AtkExportNoCoupons") twice.
    /// </summary>
    public static string AtkExportNoCoupons {
        get{ return G("AtkExportNoCoupons"); }
    }
    /// <summary>
    /// The literal is the only thing G receives. A rename tool changes the property name
    /// AtkExportTax at its declaration and its call sites, but leaves the literal "AtkExportTax" as
    /// written. Property and key would then drift apart without any compile error.
    /// </summary>
    public static string AtkExportTax {
        get{ return G("AtkExportTax"); }
    }
    public static string AtkExportState {
        get{ return G("AtkExportState"); }
    }
    public static string AtkExportSync {
        get{ return G("AtkExportSync"); }
    }
    public static string AtkExportRetries {
        get{ return G("AtkExportRetries"); }
    }
    public static string AtkExportLastSent {
        get{ return G("AtkExportLastSent"); }
    }
    public static string AtkExportCustomer {
        get{ return G("AtkExportCustomer"); }
    }
    /// <summary>
    /// The closing braces sit differently from the entries above, but the getter behaves the same
    /// as the others and still returns G("AtkExportPayment") unchanged.
    /// </summary>
    public static string AtkExportPayment {
        get{ return G("AtkExportPayment");
} }
public static string AtkExportError {
   get { return G("AtkExportError");
} }
public static string AtkExportItems {
   get { return G("AtkExportItems");
} }
public static string AtkExportIssuedWith {
   get { return G("AtkExportIssuedWith");
} }
public static string AtkExportBranch {
   get { return G("AtkExportBranch");
} }
public static string AtkExportCert {
   get { return G("AtkExportCert");
} }
public static string AtkExportCertSubject {
   get { return G("AtkExportCertSubject");
} }
/// <summary>
/// The entries are plain static members. Their order in this file, and the shared prefixes that
/// group neighbours such as FiscalIdSectionTitle and FiscalIdNuiLabel, have no effect at run time;
/// each getter is independent of the ones around it.
/// </summary>
public static string FiscalIdSectionTitle {
   get { return G("FiscalIdSectionTitle");
} }
public static string FiscalIdNuiLabel {
   get { return G("FiscalIdNuiLabel");
} }
public static string FiscalIdConfigLabel {
   get { return G("FiscalIdConfigLabel");
} }
public static string FiscalIdEnvLabel {
   get { return G("FiscalIdEnvLabel");
} }
public static string FiscalIdCertLabel {
   get { return G("FiscalIdCertLabel");
} }
public static string FiscalIdSubjectLabel {
   get { return G("FiscalIdSubjectLabel");
} }
public static string FiscalIdCapturedLabel {
   get { return G("FiscalIdCapturedLabel");
} }
public static string FiscalIdLegacyMsg {
   get { return G("FiscalIdLegacyMsg");
} }
/// <summary>
/// The getter adds no null check or fallback. Whatever G returns for "FiscalIdCopyFingerprint",
/// including null, reaches the caller as is.
/// </summary>
public static string FiscalIdCopyFingerprint {
   get { return G("FiscalIdCopyFingerprint");
} }
public static string FiscalIdFingerprintCopied {
   get { return G("FiscalIdFingerprintCopied");
} }
public static string FiscalIdBranch {
   get { return G("FiscalIdBranch");
} }
/// <summary>
/// Because AppResources is declared partial, members from every partial declaration of this class
/// in the same namespace and assembly merge into one type. Adding a property here whose name is
/// already used by another declaration of the class fails to compile.
/// </summary>
public static string BackupSectionTitle {
   get { return G("BackupSectionTitle");
} }
public static string DataLocationSectionTitle {
   get { return G("DataLocationSectionTitle");
} }
public static string DataLocationDescription {
   get { return G("DataLocationDescription");
} }
public static string DataLocationCurrentPath {
   get { return G("DataLocationCurrentPath");
} }
public static string DataLocationDatabaseFormat {
   get { return G("DataLocationDatabaseFormat");
} }
public static string DataLocationCopyPath {
   get { return G("DataLocationCopyPath");
} }
public static string DataLocationOpenFolder {
   get { return G("DataLocationOpenFolder");
} }
public static string DataLocationCopied {
   get { return G("DataLocationCopied");
} }
/// <summary>
/// The getter returns G's string without formatting it. Any placeholders the returned text contains
/// are left for the caller to fill, for example by passing the result to string.Format with its own
/// arguments.
/// </summary>
public static string DataLocationCopyFailedFormat {
   get { return G("DataLocationCopyFailedFormat");
} }
public static string DataLocationOpenFailedFormat {
   get { return G("DataLocationOpenFailedFormat");
} }
public static string DataLocationNote {
   get { return G("DataLocationNote");
} }
/// <summary>
/// Several neighbouring properties, BackupNoteEncrypted through BackupNoteReactivation, differ only
/// in their key. Adding one more means writing the property name and an identical literal by hand,
/// as the existing entries do.
/// </summary>
public static string BackupCardSubtitle {
   get { return G("BackupCardSubtitle");
} }
public static string BackupNoteEncrypted {
   get { return G("BackupNoteEncrypted");
} }
public static string BackupNoteLostPass {
   get { return G("BackupNoteLostPass");
} }
public static string BackupNoteNoPrivateKey {
   get { return G("BackupNoteNoPrivateKey");
} }
public static string BackupNoteNoBindingToken {
   get { return G("BackupNoteNoBindingToken");
} }
public static string BackupNoteReactivation {
   get { return G("BackupNoteReactivation");
} }
public static string BackupExportButton {
   get { return G("BackupExportButton");
} }
public static string BackupInspectButton {
   get { return G("BackupInspectButton");
} }
public static string BackupRestoreButton {
   get { return G("BackupRestoreButton");
} }
public static string BackupRestoreDisabledNote {
   get { return G("BackupRestoreDisabledNote");
} }
/// <summary>
/// C# identifiers and string literals are case-sensitive as written. The getter passes
/// "BackupPassphraseTitle" with exactly this casing, whatever G then does with it.
/// </summary>
public static string BackupPassphraseTitle {
   get { return G("BackupPassphraseTitle");
} }
public static string BackupPassphrasePrompt {
   get { return G("BackupPassphrasePrompt");
} }
public static string BackupPassphraseConfirmPrompt {
   get { return G("BackupPassphraseConfirmPrompt");
} }
public static string BackupPassphraseTooShort {
   get { return G("BackupPassphraseTooShort");
} }
public static string BackupPassphraseMismatch {
   get { return G("BackupPassphraseMismatch");
} }
public static string BackupCreatedTitle {
   get { return G("BackupCreatedTitle");
} }
/// <summary>
/// Like the other getters, this one computes nothing itself. Any caching or choice of text happens
/// inside G, not here.
/// </summary>
public static string BackupCreatedMsgFormat {
   get { return G("BackupCreatedMsgFormat");
} }
public static string BackupInspectPassphrasePrompt {
   get { return G("BackupInspectPassphrasePrompt");
} }
public static string BackupNotAFile {
   get { return G("BackupNotAFile");
} }
public static string BackupInspectTitle {
   get { return G("BackupInspectTitle");
} }
public static string BackupInspectWrongPass {
   get { return G("BackupInspectWrongPass");
} }
/// <summary>
/// The three outcome properties are separate members with no shared code besides G. Changing what
/// one returns means changing its literal or G; the other two are unaffected.
/// </summary>
public static string BackupOutcomeSameDevice {
   get { return G("BackupOutcomeSameDevice");
} }
public static string BackupOutcomeNewDevice {
   get { return G("BackupOutcomeNewDevice");
} }
public static string BackupOutcomeIncompatible {
   get { return G("BackupOutcomeIncompatible");
} }
public static string BackupInspectBusiness {
   get { return G("BackupInspectBusiness");
} }
public static string BackupInspectCreated {
   get { return G("BackupInspectCreated");
} }
public static string BackupInspectDevice {
   get { return G("BackupInspectDevice");
} }
public static string BackupInspectPrivateKeyAbsent {
   get { return G("BackupInspectPrivateKeyAbsent");
} }
public static string BackupInspectPrivateKeyPresent {
   get { return G("BackupInspectPrivateKeyPresent");
} }
public static string BackupInspectBindingAbsent {
   get { return G("BackupInspectBindingAbsent");
} }
public static string BackupInspectBindingPresent {
   get { return G("BackupInspectBindingPresent");
} }
public static string BackupInspectIntegrityOk {
   get { return G("BackupInspectIntegrityOk");
} }
public static string BackupInspectIntegrityBad {
   get { return G("BackupInspectIntegrityBad");
} }
/// <summary>
/// Static properties need no instance, so callers write AppResources.BackupRestoreConfirmTitle
/// directly. There is no initialisation order to respect inside this class, because no static field
/// or constructor appears here.
/// </summary>
public static string BackupRestoreConfirmTitle {
   get { return G("BackupRestoreConfirmTitle");
} }
public static string BackupRestoreConfirmMsg {
   get { return G("BackupRestoreConfirmMsg");
} }
public static string BackupRestoreContinue {
   get { return G("BackupRestoreContinue");
} }
public static string BackupRestoreStagedTitle {
   get { return G("BackupRestoreStagedTitle");
} }
public static string BackupRestoreStagedMsg {
   get { return G("BackupRestoreStagedMsg");
} }
public static string BackupRestoreRestartNow {
   get { return G("BackupRestoreRestartNow");
} }
public static string BackupRestoreRestartLater {
   get { return G("BackupRestoreRestartLater");
} }
public static string BackupRestoreIncompatible {
   get { return G("BackupRestoreIncompatible");
} }
/// <summary>
/// Nothing in the getter checks that "AutoStartSectionTitle" matches anything G knows. The caller
/// receives whatever G yields for that literal, so a misspelt key cannot be caught by the compiler.
/// </summary>
public static string AutoStartSectionTitle {
   get { return G("AutoStartSectionTitle");
} }
public static string AutoStartCardSubtitle {
   get { return G("AutoStartCardSubtitle");
} }
public static string AutoStartNote {
   get { return G("AutoStartNote");
} }
public static string AutoStartEnabled {
   get { return G("AutoStartEnabled");
} }
public static string AutoStartDisabled {
   get { return G("AutoStartDisabled");
} }
public static string AutoStartStale {
   get { return G("AutoStartStale");
} }
public static string AutoStartUnsupported {
   get { return G("AutoStartUnsupported");
} }
/// <summary>
/// The getter returns G's result unchanged. Values such as this one are combined with arguments
/// only by callers, after the text has been read.
/// </summary>
public static string AutoStartStaleDetailFormat {
   get { return G("AutoStartStaleDetailFormat");
} }
public static string AutoStartExeDetailFormat {
   get { return G("AutoStartExeDetailFormat");
} }
public static string AutoStartErrorTitle {
   get { return G("AutoStartErrorTitle");
} }
/// <summary>
/// Reading DbUnavailableTitle involves only the call to G shown here. The getter opens nothing else
/// itself, so any failure on a read comes from G.
/// </summary>
public static string DbUnavailableTitle {
   get { return G("DbUnavailableTitle");
} }
public static string DbUnavailableMsg {
   get { return G("DbUnavailableMsg");
} }
/// <summary>
/// The same getter pattern continues through the long run of CouponEmail properties. Each returns
/// G(name) for its own name, and none depends on another property's value.
/// </summary>
public static string CouponEmailSubjectFormat {
   get { return G("CouponEmailSubjectFormat");
} }
public static string CouponEmailSendTitle {
   get { return G("CouponEmailSendTitle");
} }
public static string CouponEmailRecipientLabel {
   get { return G("CouponEmailRecipientLabel");
} }
public static string CouponEmailSendBtn {
   get { return G("CouponEmailSendBtn");
} }
public static string CouponEmailQueuedMsg {
   get { return G("CouponEmailQueuedMsg");
} }
public static string CouponEmailAddressUnusableMsg {
   get { return G("CouponEmailAddressUnusableMsg");
} }
public static string CouponEmailNotIssuedMsg {
   get { return G("CouponEmailNotIssuedMsg");
} }
public static string CouponEmailLimitMsg {
   get { return G("CouponEmailLimitMsg");
} }
public static string CouponEmailTooSoonMsg {
   get { return G("CouponEmailTooSoonMsg");
} }
public static string CouponEmailNotConfiguredMsg {
   get { return G("CouponEmailNotConfiguredMsg");
} }
/// <summary>
/// Properties in this run are read one at a time by whoever builds the text. Since none caches, a
/// caller that reads CouponEmailSettingsTitle in a loop calls G on each pass unless it keeps the
/// result in a local.
/// </summary>
public static string CouponEmailSettingsTitle {
   get { return G("CouponEmailSettingsTitle");
} }
public static string CouponEmailSettingsIntro {
   get { return G("CouponEmailSettingsIntro");
} }
public static string CouponEmailHostLabel {
   get { return G("CouponEmailHostLabel");
} }
public static string CouponEmailPortLabel {
   get { return G("CouponEmailPortLabel");
} }
public static string CouponEmailUsernameLabel {
   get { return G("CouponEmailUsernameLabel");
} }
public static string CouponEmailPasswordLabel {
   get { return G("CouponEmailPasswordLabel");
} }
public static string CouponEmailFromLabel {
   get { return G("CouponEmailFromLabel");
} }
public static string CouponEmailFromNameLabel {
   get { return G("CouponEmailFromNameLabel");
} }
public static string CouponEmailAllowUnencryptedLabel {
   get { return G("CouponEmailAllowUnencryptedLabel");
} }
public static string CouponEmailAppPasswordHint {
   get { return G("CouponEmailAppPasswordHint");
} }
public static string CouponEmailTestSendBtn {
   get { return G("CouponEmailTestSendBtn");
} }
public static string CouponEmailTestOkMsg {
   get { return G("CouponEmailTestOkMsg");
} }
public static string CouponEmailTestFailedFormat {
   get { return G("CouponEmailTestFailedFormat");
} }
public static string CouponEmailImplicitTlsMsg {
   get { return G("CouponEmailImplicitTlsMsg");
} }
public static string CouponEmailUnencryptedMsg {
   get { return G("CouponEmailUnencryptedMsg");
} }
/// <summary>
/// The Method entries pair a base property with a Hint property, such as CouponEmailMethodOff and
/// CouponEmailMethodOffHint. They are still two unrelated getters, each with its own literal.
/// </summary>
public static string CouponEmailMethodTitle {
   get { return G("CouponEmailMethodTitle");
} }
public static string CouponEmailMethodOff {
   get { return G("CouponEmailMethodOff");
} }
public static string CouponEmailMethodOffHint {
   get { return G("CouponEmailMethodOffHint");
} }
public static string CouponEmailMethodSmtp {
   get { return G("CouponEmailMethodSmtp");
} }
public static string CouponEmailMethodSmtpHint {
   get { return G("CouponEmailMethodSmtpHint");
} }
public static string CouponEmailMethodDevice {
   get { return G("CouponEmailMethodDevice");
} }
public static string CouponEmailMethodDeviceHint {
   get { return G("CouponEmailMethodDeviceHint");
} }
public static string CouponEmailProviderLabel {
   get { return G("CouponEmailProviderLabel");
} }
public static string CouponEmailProviderOther {
   get { return G("CouponEmailProviderOther");
} }
public static string CouponEmailNormalPasswordHint {
   get { return G("CouponEmailNormalPasswordHint");
} }
public static string CouponEmailServerSectionTitle {
   get { return G("CouponEmailServerSectionTitle");
} }
public static string CouponEmailNotSetYet {
   get { return G("CouponEmailNotSetYet");
} }
public static string CouponEmailHandedOverMsg {
   get { return G("CouponEmailHandedOverMsg");
} }
public static string CouponEmailHandOverFailedMsg {
   get { return G("CouponEmailHandOverFailedMsg");
} }
/// <summary>
/// The Placeholder properties return G's result like the rest; the getter applies no default when
/// that result is empty.
/// </summary>
public static string CouponEmailHostPlaceholder {
   get { return G("CouponEmailHostPlaceholder");
} }
public static string CouponEmailFromPlaceholder {
   get { return G("CouponEmailFromPlaceholder");
} }
public static string CouponEmailProviderNeedsEncryptionMsg {
   get { return G("CouponEmailProviderNeedsEncryptionMsg");
} }
public static string CouponEmailPortPlaceholder {
   get { return G("CouponEmailPortPlaceholder");
} }
public static string CouponEmailUsernamePlaceholder {
   get { return G("CouponEmailUsernamePlaceholder");
} }
public static string CouponEmailFromNamePlaceholder {
   get { return G("CouponEmailFromNamePlaceholder");
} }
public static string CouponEmailPasswordPlaceholder {
   get { return G("CouponEmailPasswordPlaceholder");
} }
public static string CouponEmailSaveBtn {
   get { return G("CouponEmailSaveBtn");
} }
public static string CouponEmailUnsavedMsg {
   get { return G("CouponEmailUnsavedMsg");
} }
public static string CouponEmailTestOnlyHint {
   get { return G("CouponEmailTestOnlyHint");
} }
/// <summary>
/// Properties from here to CouponEmailCopyNote are read independently; any order the caller reads
/// them in makes no difference to what each one returns.
/// </summary>
public static string CouponEmailGreeting {
   get { return G("CouponEmailGreeting");
} }
public static string CouponEmailIntro {
   get { return G("CouponEmailIntro");
} }
public static string CouponEmailFactNumber {
   get { return G("CouponEmailFactNumber");
} }
public static string CouponEmailFactDate {
   get { return G("CouponEmailFactDate");
} }
public static string CouponEmailFactTotal {
   get { return G("CouponEmailFactTotal");
} }
public static string CouponEmailFactNuikf {
   get { return G("CouponEmailFactNuikf");
} }
public static string CouponEmailVerifyNote {
   get { return G("CouponEmailVerifyNote");
} }
public static string CouponEmailCopyNote {
   get { return G("CouponEmailCopyNote");
} }
/// <summary>
/// The literal "StartupRecoveryStagedManualMsg" is spelled out in full, with no prefix shared with
/// the StartupRecovery block further down; the property name and key still match exactly.
/// </summary>
public static string StartupRecoveryStagedManualMsg {
   get { return G("StartupRecoveryStagedManualMsg");
} }
public static string SyncNoConnectivityMsg {
   get { return G("SyncNoConnectivityMsg");
} }
/// <summary>
/// The DbBusy entries follow the same name-equals-key rule; renaming any of them needs the matching
/// literal edited by hand.
/// </summary>
public static string DbBusyTitle {
   get { return G("DbBusyTitle");
} }
public static string DbBusyMsg {
   get { return G("DbBusyMsg");
} }
public static string DbBusyDuringInitializationMsg {
   get { return G("DbBusyDuringInitializationMsg");
} }
public static string DbBusyRetry {
   get { return G("DbBusyRetry");
} }
public static string DbBusyRestartFailed {
   get { return G("DbBusyRestartFailed");
} }
public static string DbUnavailableDiagnostic {
   get { return G("DbUnavailableDiagnostic");
} }
public static string DbUnavailableDiagnosticWorking {
   get { return G("DbUnavailableDiagnosticWorking");
} }
public static string DbUnavailableDiagnosticReady {
   get { return G("DbUnavailableDiagnosticReady");
} }
public static string DbUnavailableDiagnosticSavedFormat {
   get { return G("DbUnavailableDiagnosticSavedFormat");
} }
public static string DbUnavailableDiagnosticFailedFormat {
   get { return G("DbUnavailableDiagnosticFailedFormat");
} }
/// <summary>
/// The StartupRecovery block returns raw results from G. StartupRecoveryRestartCountdown, like
/// every other getter, adds no count or time of its own to the text.
/// </summary>
public static string StartupRecoveryTitle {
   get { return G("StartupRecoveryTitle");
} }
public static string StartupRecoverySubtitle {
   get { return G("StartupRecoverySubtitle");
} }
public static string StartupRecoveryOpen {
   get { return G("StartupRecoveryOpen");
} }
public static string StartupRecoveryChooseFile {
   get { return G("StartupRecoveryChooseFile");
} }
public static string StartupRecoveryNoFile {
   get { return G("StartupRecoveryNoFile");
} }
public static string StartupRecoverySelectedBackup {
   get { return G("StartupRecoverySelectedBackup");
} }
public static string StartupRecoveryRestoreUnavailable {
   get { return G("StartupRecoveryRestoreUnavailable");
} }
public static string StartupRecoverySecurityNote {
   get { return G("StartupRecoverySecurityNote");
} }
public static string StartupRecoveryConfirmMsg {
   get { return G("StartupRecoveryConfirmMsg");
} }
public static string StartupRecoveryStagedMsg {
   get { return G("StartupRecoveryStagedMsg");
} }
public static string StartupRecoveryRestartCountdown {
   get { return G("StartupRecoveryRestartCountdown");
} }
public static string StartupRecoveryRestartFailed {
   get { return G("StartupRecoveryRestartFailed");
} }
/// <summary>
/// The Welcome properties are ordinary members of the same class and share nothing with their
/// neighbours except the call to G.
/// </summary>
public static string WelcomeRestoreTitle {
   get { return G("WelcomeRestoreTitle");
} }
public static string WelcomeRestoreHint {
   get { return G("WelcomeRestoreHint");
} }
/// <summary>
/// The FiscalArchives and Archive entries follow the same shape. The literal passed to G is the
/// property name verbatim, for example "FiscalArchivesTitle" for FiscalArchivesTitle.
/// </summary>
public static string FiscalArchivesTitle {
   get { return G("FiscalArchivesTitle");
} }
public static string FiscalArchivesSubtitle {
   get { return G("FiscalArchivesSubtitle");
} }
public static string FiscalArchivesPolicyNote {
   get { return G("FiscalArchivesPolicyNote");
} }
public static string FiscalArchivesEligibleHeader {
   get { return G("FiscalArchivesEligibleHeader");
} }
public static string FiscalArchivesExistingHeader {
   get { return G("FiscalArchivesExistingHeader");
} }
public static string ArchiveStatusAllowed {
   get { return G("ArchiveStatusAllowed");
} }
public static string ArchiveStatusBlocked {
   get { return G("ArchiveStatusBlocked");
} }
public static string ArchiveCreateButton {
   get { return G("ArchiveCreateButton");
} }
public static string ArchiveVerifyButton {
   get { return G("ArchiveVerifyButton");
} }
public static string ArchiveExportCsvButton {
   get { return G("ArchiveExportCsvButton");
} }
public static string ArchiveExportManifestButton {
   get { return G("ArchiveExportManifestButton");
} }
public static string ArchiveNoEligibleYears {
   get { return G("ArchiveNoEligibleYears");
} }
public static string ArchiveNoArchives {
   get { return G("ArchiveNoArchives");
} }
public static string ArchiveCountsFormat {
   get { return G("ArchiveCountsFormat");
} }
public static string ArchiveRejectedInfoFormat {
   get { return G("ArchiveRejectedInfoFormat");
} }
public static string ArchiveCreatedFormat {
   get { return G("ArchiveCreatedFormat");
} }
public static string ArchiveFileInfoFormat {
   get { return G("ArchiveFileInfoFormat");
} }
public static string ArchiveStateSealed {
   get { return G("ArchiveStateSealed");
} }
public static string ArchiveVerifyOk {
   get { return G("ArchiveVerifyOk");
} }
public static string ArchiveVerifyFailedFormat {
   get { return G("ArchiveVerifyFailedFormat");
} }
public static string ArchiveCreatedToastFormat {
   get { return G("ArchiveCreatedToastFormat");
} }
public static string ArchiveCreateBlockedTitle {
   get { return G("ArchiveCreateBlockedTitle");
} }
/// <summary>
/// The ArchiveBlocker getters are independent members. Choosing which one to show is left entirely
/// to callers, since this class contains no branching.
/// </summary>
public static string ArchiveBlockerYearNotEligible {
   get { return G("ArchiveBlockerYearNotEligible");
} }
public static string ArchiveBlockerNotSent {
   get { return G("ArchiveBlockerNotSent");
} }
public static string ArchiveBlockerSentUnconfirmed {
   get { return G("ArchiveBlockerSentUnconfirmed");
} }
public static string ArchiveBlockerPendingCorrections {
   get { return G("ArchiveBlockerPendingCorrections");
} }
public static string ArchiveBlockerUnverifiedChain {
   get { return G("ArchiveBlockerUnverifiedChain");
} }
public static string ArchiveBlockerMissingPath {
   get { return G("ArchiveBlockerMissingPath");
} }
public static string ArchiveBlockerMissingKey {
   get { return G("ArchiveBlockerMissingKey");
} }
public static string ArchiveBlockerAlreadyExists {
   get { return G("ArchiveBlockerAlreadyExists");
} }
public static string ArchiveBlockerConnectorBacklog {
   get { return G("ArchiveBlockerConnectorBacklog");
} }
public static string ArchiveBlockerUnknown {
   get { return G("ArchiveBlockerUnknown");
} }
public static string ArchiveExportPdfButton {
   get { return G("ArchiveExportPdfButton");
} }
/// <summary>
/// The ArchiveCert properties only return text. Any values that appear next to these labels come
/// from the caller, not from these getters.
/// </summary>
public static string ArchiveCertTitle {
   get { return G("ArchiveCertTitle");
} }
public static string ArchiveCertNote {
   get { return G("ArchiveCertNote");
} }
public static string ArchiveCertSectionIdentity {
   get { return G("ArchiveCertSectionIdentity");
} }
public static string ArchiveCertSectionFile {
   get { return G("ArchiveCertSectionFile");
} }
public static string ArchiveCertSectionCounts {
   get { return G("ArchiveCertSectionCounts");
} }
public static string ArchiveCertSectionSettlement {
   get { return G("ArchiveCertSectionSettlement");
} }
public static string ArchiveCertSectionVerification {
   get { return G("ArchiveCertSectionVerification");
} }
public static string ArchiveCertFiscalYear {
   get { return G("ArchiveCertFiscalYear");
} }
public static string ArchiveCertState {
   get { return G("ArchiveCertState");
} }
public static string ArchiveCertBusinessNui {
   get { return G("ArchiveCertBusinessNui");
} }
public static string ArchiveCertPos {
   get { return G("ArchiveCertPos");
} }
public static string ArchiveCertBranch {
   get { return G("ArchiveCertBranch");
} }
public static string ArchiveCertCreated {
   get { return G("ArchiveCertCreated");
} }
public static string ArchiveCertAppVersion {
   get { return G("ArchiveCertAppVersion");
} }
public static string ArchiveCertFileName {
   get { return G("ArchiveCertFileName");
} }
public static string ArchiveCertFileSize {
   get { return G("ArchiveCertFileSize");
} }
public static string ArchiveCertEncrypted {
   get { return G("ArchiveCertEncrypted");
} }
public static string ArchiveCertSha {
   get { return G("ArchiveCertSha");
} }
public static string ArchiveCertAuditBlockHash {
   get { return G("ArchiveCertAuditBlockHash");
} }
public static string ArchiveCertManifest {
   get { return G("ArchiveCertManifest");
} }
public static string ArchiveCertTransactions {
   get { return G("ArchiveCertTransactions");
} }
public static string ArchiveCertItems {
   get { return G("ArchiveCertItems");
} }
public static string ArchiveCertAuditLogs {
   get { return G("ArchiveCertAuditLogs");
} }
public static string ArchiveCertAuditTrail {
   get { return G("ArchiveCertAuditTrail");
} }
public static string ArchiveCertAccessLogs {
   get { return G("ArchiveCertAccessLogs");
} }
public static string ArchiveCertErrorLogs {
   get { return G("ArchiveCertErrorLogs");
} }
public static string ArchiveCertLedgerRows {
   get { return G("ArchiveCertLedgerRows");
} }
public static string ArchiveCertConfirmed {
   get { return G("ArchiveCertConfirmed");
} }
public static string ArchiveCertRejected {
   get { return G("ArchiveCertRejected");
} }
public static string ArchiveCertNotSent {
   get { return G("ArchiveCertNotSent");
} }
public static string ArchiveCertSentUnconfirmed {
   get { return G("ArchiveCertSentUnconfirmed");
} }
public static string ArchiveCertVerifyStatus {
   get { return G("ArchiveCertVerifyStatus");
} }
public static string ArchiveCertVerifyTime {
   get { return G("ArchiveCertVerifyTime");
} }
public static string ArchiveCertVerifyIssues {
   get { return G("ArchiveCertVerifyIssues");
} }
public static string ArchiveCertYes {
   get { return G("ArchiveCertYes");
} }
public static string ArchiveCertNo {
   get { return G("ArchiveCertNo");
} }
public static string ArchiveCertResultOk {
   get { return G("ArchiveCertResultOk");
} }
public static string ArchiveCertResultFailed {
   get { return G("ArchiveCertResultFailed");
} }
/// <summary>
/// ArchiveStatePurged and the ArchivePurge entries behave like every getter above: one literal is
/// passed to G, and the result comes back with no checks.
/// </summary>
public static string ArchiveStatePurged {
   get { return G("ArchiveStatePurged");
} }
public static string ArchivePurgeButton {
   get { return G("ArchivePurgeButton");
} }
public static string ArchivePurgeConfirmTitle {
   get { return G("ArchivePurgeConfirmTitle");
} }
public static string ArchivePurgeConfirmFormat {
   get { return G("ArchivePurgeConfirmFormat");
} }
public static string ArchivePurgeConfirmAccept {
   get { return G("ArchivePurgeConfirmAccept");
} }
public static string ArchivePurgeMismatch {
   get { return G("ArchivePurgeMismatch");
} }
public static string ArchivePurgeBlockedTitle {
   get { return G("ArchivePurgeBlockedTitle");
} }
public static string ArchivePurgedToastFormat {
   get { return G("ArchivePurgedToastFormat");
} }
public static string ArchivePurgeBlockerNotSealed {
   get { return G("ArchivePurgeBlockerNotSealed");
} }
public static string ArchivePurgeBlockerVerifyFailed {
   get { return G("ArchivePurgeBlockerVerifyFailed");
} }
/// <summary>
/// The Correction entries keep the same rule. A property name and its literal must stay identical
/// if the pattern used throughout this class is to hold.
/// </summary>
public static string ArchivedYearCorrectionBlocked {
   get { return G("ArchivedYearCorrectionBlocked");
} }
public static string CorrectionSourceUnverifiableMsg {
   get { return G("CorrectionSourceUnverifiableMsg");
} }
public static string CorrectionOwnershipBlockedMsg {
   get { return G("CorrectionOwnershipBlockedMsg");
} }
public static string CorrectionIssuedOfflineMsg {
   get { return G("CorrectionIssuedOfflineMsg");
} }
public static string CorrectionOverrideTitle {
   get { return G("CorrectionOverrideTitle");
} }
public static string CorrectionOverrideExplainFormat {
   get { return G("CorrectionOverrideExplainFormat");
} }
public static string CorrectionOverrideAdminUserMsg {
   get { return G("CorrectionOverrideAdminUserMsg");
} }
public static string CorrectionOverrideAdminUserPlaceholder {
   get { return G("CorrectionOverrideAdminUserPlaceholder");
} }
public static string CorrectionOverrideAdminPasswordMsg {
   get { return G("CorrectionOverrideAdminPasswordMsg");
} }
public static string CorrectionOverrideAdminPasswordPlaceholder {
   get { return G("CorrectionOverrideAdminPasswordPlaceholder");
} }
public static string CorrectionOverrideAdminRejectedMsg {
   get { return G("CorrectionOverrideAdminRejectedMsg");
} }
public static string CorrectionOverrideReasonMsg {
   get { return G("CorrectionOverrideReasonMsg");
} }
public static string CorrectionOverrideReasonPlaceholder {
   get { return G("CorrectionOverrideReasonPlaceholder");
} }
public static string CorrectionOverrideEvidenceMsg {
   get { return G("CorrectionOverrideEvidenceMsg");
} }
public static string CorrectionOverrideEvidencePlaceholder {
   get { return G("CorrectionOverrideEvidencePlaceholder");
} }
public static string CorrectionOverrideEvidenceMismatchMsg {
   get { return G("CorrectionOverrideEvidenceMismatchMsg");
} }
public static string CorrectionOverrideNotAuditedMsg {
   get { return G("CorrectionOverrideNotAuditedMsg");
} }
public static string ReconcileNotAuditedMsg {
   get { return G("ReconcileNotAuditedMsg");
} }
public static string CorrectionIssuedNeedsReviewMsg {
   get { return G("CorrectionIssuedNeedsReviewMsg");
} }
public static string CorrectionOwnershipUnavailable {
   get { return G("CorrectionOwnershipUnavailable");
} }
/// <summary>
/// TelradorCodeInvalidMsg is kept exactly as named; its literal "TelradorCodeInvalidMsg" is passed
/// unchanged.
/// </summary>
public static string TelradorCodeInvalidMsg {
   get { return G("TelradorCodeInvalidMsg");
} }
public static string VatNumberRequiredMsg {
   get { return G("VatNumberRequiredMsg");
} }
public static string SnapshotLinkageMismatchMsg {
   get { return G("SnapshotLinkageMismatchMsg");
} }
/// <summary>
/// The PrintDelivery getters close the list. Like all entries above, each read makes one call to G
/// with the property's own name and returns that result directly.
/// </summary>
public static string PrintDeliveryQueued {
   get { return G("PrintDeliveryQueued");
} }
public static string PrintDeliverySpoolerError {
   get { return G("PrintDeliverySpoolerError");
} }
public static string PrintDeliveryFailed {
   get { return G("PrintDeliveryFailed");
} }
public static string PrintDeliveryNotAttempted {
   get { return G("PrintDeliveryNotAttempted");
} }
}
}
