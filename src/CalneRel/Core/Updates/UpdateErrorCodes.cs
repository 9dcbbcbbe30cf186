namespace CalneRel.Core.Updates;

/// <summary>
/// Stable diagnostics codes for the signed update read path.
/// <para>
/// These are not user-facing copy and not a refusal vocabulary of their own: every
/// refusal in the trust chain is one ordinary <see cref="UpdateState.FailedSafe"/>
/// state, and those already carry a <c>code</c>. They live here so that the
/// verifier, its fuzz corpus and the acceptance tests speak of the same refusal by
/// one name instead of by four spellings that have to be kept in agreement by hand.
/// </para>
/// </summary>
public static class UpdateErrorCodes
{
    // ----- request side: who may be asked, and how much they may send -----

    /// <summary>The build carries no release origin, so there is nowhere to ask.</summary>
    public const string NoOrigin = "update.no_origin";

    /// <summary>The build trusts no key id, so nothing fetched could be verified.</summary>
    public const string NoTrustedKey = "update.no_trusted_key";

    /// <summary>No network at all. Only user intent may retry this.</summary>
    public const string Offline = "update.offline";

    /// <summary>Connect or read timed out.</summary>
    public const string Timeout = "update.timeout";

    /// <summary>DNS, TLS or connection failure without an http response.</summary>
    public const string ServerOutage = "update.server_outage";

    /// <summary>The attempted request never reached the wire.</summary>
    public const string NotReached = "update.not_reached";

    /// <summary>A response exceeded the body cap.</summary>
    public const string TooLarge = "update.too_large";

    /// <summary>A redirect left the first-party host before the policy ran.</summary>
    public const string UntrustedRedirect = "update.untrusted_redirect";

    // ----- detached envelope: the shape marker, then the shape itself -----

    /// <summary>Not valid JSON, or a duplicate member.</summary>
    public const string MalformedEnvelope = "update.malformed_envelope";

    /// <summary>A signature or key id that is not canonical base64url-unpadded.</summary>
    public const string MalformedBase64 = "update.malformed_base64";

    // ----- payload: the schema is what makes the rest of it bite -----

    /// <summary>Not valid JSON, or a duplicate member.</summary>
    public const string MalformedPayload = "update.malformed_payload";

    /// <summary>A member with the wrong type, value, length or illegal character.</summary>
    public const string InvalidPayloadField = "update.invalid_payload_field";

    /// <summary>A schema version this client was not built to read.</summary>
    public const string UnsupportedSchema = "update.unsupported_schema";

    // ----- trust: the only place a manifest can turn healthy -----

    /// <summary>No embedded key carries the manifest's id.</summary>
    public const string UnknownKeyId = "update.unknown_key_id";

    /// <summary>Over the envelope exactly as received.</summary>
    public const string BadSignature = "update.bad_signature";

    /// <summary>A signed url the client would refuse to fetch.</summary>
    public const string UntrustedArtifactUrl = "update.untrusted_artifact_url";

    // ----- applicability: what is on offer is not what is running -----

    public const string WrongApplication = "update.wrong_application";
    /// <summary>
    /// These applicability codes have no comment of their own. Their names are the whole of what
    /// this file states about them.
    /// </summary>
    public const string WrongPlatform = "update.wrong_platform";
    public const string WrongChannel = "update.wrong_channel";
    /// <summary>
    /// These are compared with the running build, not with the manifest alone, so the same manifest
    /// can be applicable on one install and refused on another.
    /// </summary>
    public const string UncomparableBuild = "update.uncomparable_build";
    public const string VersionBuildMismatch = "update.version_build_mismatch";

    /// <summary>What the build itself reports as healthy.</summary>
    public const string UpToDate = "update.up_to_date";

    /// <summary>What the build reports when the manifest turned a newer version up.</summary>
    public const string UpdateAvailable = "update.available";

    /// <summary>The declared artifact size is outside the verified payload's range.</summary>
    public const string ArtifactSizeRefused = "update.artifact_size_refused";

    /// <summary>The stream is longer than the declared artifact - a different body.</summary>
    public const string ArtifactTooLong = "update.artifact_too_long";

    /// <summary>The stream is shorter than the declared artifact.</summary>
    public const string ArtifactTruncated = "update.artifact_truncated";

    /// <summary>Exactly the declared size, but not the declared bytes.</summary>
    public const string ArtifactDigestMismatch = "update.artifact_digest_mismatch";

    /// <summary>This release carries no installable artifact for this operating system.</summary>
    public const string UnsupportedArtifactPlatform = "update.unsupported_artifact_platform";

    /// <summary>The private work folder or a fresh file name could not be used.</summary>
    public const string ArtifactUnwritable = "update.artifact_unwritable";

    // ----- download: how a transfer may be cut short and why it will not resume -----

    /// <summary>
    /// The transfer ended because the person asked it to. Not a fault, deliberately,
    /// so it does not blame the network, the server or the artifact – and so the
    /// adapter can say plainly that nothing was installed and nothing needs repair.
    /// </summary>
    public const string DownloadCancelled = "update.download_cancelled";

    // ----- restart: the verified stage handed to the installer only after quiescence -----

    /// <summary>
    /// Verified, and quiet already, but the person has not asked to install.
    /// Deliberately neither pending nor ready: this is the one place on the
    /// durable surface where restart is permitted and nothing has been promised.
    /// </summary>
    public const string ReadyToInstall = "update.ready_to_install";

    /// <summary>Unsent issuances the ledger still holds. Restart cannot withstand them.</summary>
    public const string CouponsAwaitingTransmission = "update.coupons_awaiting_transmission";

    /// <summary>
    /// The law conflict the ledger encodes when an issuance was accepted before
    /// its record committed. Refused, and never auto-repaired: the most useful
    /// artefact of confident new software around a strict old ledger.
    /// </summary>
    public const string CouponsAwaitingReconciliation = "update.coupons_awaiting_reconciliation";

    /// <summary>
    /// Chained issuance history that does not verify. Refused because repairing it
    /// would manufacture and preserve a coherent false fiscal history.
    /// </summary>
    public const string LedgerChainBroken = "update.ledger_chain_broken";

    /// <summary>Payment processing or day close holds the till exclusively.</summary>
    public const string TillBusy = "update.till_busy";

    /// <summary>
    /// A real state, not a third failure. Restart is off until a valid backup
    /// exists; turning it on anyway would leave a torn settlement chain with
    /// nothing intact to restore. Named on its own so a client can say
    /// "make a backup" and mean it, not "something else failed".
    /// </summary>
    public const string BackupRequired = "update.backup_required";

    /// <summary>The install could not proceed because there is not enough free space on the target volume.</summary>
    public const string InsufficientDiskSpace = "update.insufficient_disk_space";

    /// <summary>
    /// The verified answer could not be carried to a running process and restarted
    /// within the operating system's own rules: the bundle is absent, the platform
    /// has no update path, or that path is off. A capability the build provides,
    /// not a promise it might keep on a better day.
    /// </summary>
    public const string PlatformCannotInstall = "update.platform_cannot_install";

    /// <summary>
    /// The artifact no longer matches what was verified. Asked again rather than
    /// reused: a file the operating system may replace under us is never execution
    /// authority (and, on Android, never came with an installer path at all).
    /// </summary>
    public const string ArtifactChangedBeforeHandoff = "update.artifact_changed_before_handoff";

    /// <summary>Windows reported the installer carries no valid Authenticode signature.</summary>
    public const string InstallerUnsigned = "update.installer_unsigned";

    /// <summary>
    /// The build carries no pinned publisher thumbprint. The only calm result then
    /// is refusing to start anything at all - there is no identity to compare against.
    /// </summary>
    public const string InstallerPublisherNotConfigured = "update.installer_publisher_not_configured";

    /// <summary>The build stamped no install authority, so no artifact may be started.</summary>
    public const string InstallTrustNotConfigured = "update.install_trust_not_configured";

    /// <summary>
    /// The build stamped a trust mode whose proof it does not carry. Refused rather
    /// than defaulted: silently falling back to another mode would change precisely
    /// which artifact the build agrees to run.
    /// </summary>
    public const string InstallTrustIncomplete = "update.install_trust_incomplete";

    /// <summary>
    /// The signed manifest is for a channel this build is not on. A beta artifact
    /// never inherits stable trust, however validly it is signed.
    /// </summary>
    public const string InstallTrustChannelNotAllowed = "update.install_trust_channel_not_allowed";

    /// <summary>
    /// The offered version is not newer than the build that is running. Refusing
    /// here is not paranoia: offering it would install nothing while telling the
    /// operator an update had succeeded.
    /// </summary>
    public const string InstallTrustNotNewer = "update.install_trust_not_newer";

    /// <summary>
    /// The installed build's version could not be read, so the helper could not
    /// decide the offered version is newer. Unknown is never newer.
    /// </summary>
    public const string InstallTrustInstalledVersionUnknown =
        "update.install_trust_installed_version_unknown";

    /// <summary>
    /// The artifact is not newer than the installed build, so no updater trust
    /// mode may authorise it.
    /// </summary>
    public const string InstallTrustNotConfirmed = "update.install_trust_not_confirmed";

    /// <summary>
    /// The build vouches for a manifest-signed artifact, but the offered manifest
    /// did not verify. Ambient release-origin knowledge never stands in for it.
    /// </summary>
    public const string InstallTrustManifestUnverified = "update.install_trust_manifest_unverified";

    /// <summary>
    /// The artifact no longer matches what the manifest authorised (size, digest or
    /// version differ), so the manifest must not be read as authorising it.
    /// </summary>
    public const string InstallTrustArtifactUnverified = "update.install_trust_artifact_unverified";

    /// <summary>Authenticode verified, but signed by someone other than this build's publisher.</summary>
    public const string InstallerUntrustedPublisher = "update.installer_untrusted_publisher";

    /// <summary>The named local updater helper could not be verified. Calm refusal, not a crash.</summary>
    public const string BootstrapperUntrusted = "update.bootstrapper_untrusted";

    /// <summary>
    /// The installer refused to start: a file in the component folder was locked
    /// by a process the handoff helper could not make exit.
    /// </summary>
    public const string ResourcesNotReleased = "update.resources_not_released";

    /// <summary>The installer or its bootstrapper could not be started or later identified.</summary>
    public const string HandoffFailed = "update.handoff_failed";

    /// <summary>Android package installs are denied for this app.</summary>
    public const string InstallPermissionMissing = "update.install_permission_missing";

    // ----- installation preparation: dependency quiescence, not file preparation -----

    /// <summary>A second preparation was requested while one was already running.</summary>
    public const string PreparationAlreadyRunning = "update.preparation_already_running";

    /// <summary>Quiescence preparation could not complete and left nothing prepared.</summary>
    public const string PreparationFailed = "update.preparation_failed";

    /// <summary>Quiescence preparation was cancelled before anything was handed off.</summary>
    public const string PreparationCancelled = "update.preparation_cancelled";

    /// <summary>The listener still accepted at least one dependent connection at quiesce-before-backup.</summary>
    public const string IntakeNotStopped = "update.intake_not_stopped";

    /// <summary>The helper was verified but could not be launched with the exact zero-argument contract.</summary>
    public const string BootstrapperNotStarted = "update.bootstrapper_not_started";

    /// <summary>
    /// The helper confirmed containment, but its immutable evidence could not be
    /// stored in the parent. Never an "interrupted" hazard: the child remains armed.
    /// </summary>
    public const string HandoffEvidenceNotStored = "update.handoff_evidence_not_stored";

    /// <summary>
    /// The preparation's own recorded promise was refused as an unrecoverable
    /// state – the application did not start and left its data alone.
    /// </summary>
    public const string ServicesNotRestored = "update.services_not_restored";
}
