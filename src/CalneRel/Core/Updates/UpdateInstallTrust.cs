namespace CalneRel.Core.Updates;

/// <summary>
/// What the running build is allowed to accept as proof that an update artifact is the
/// one the channel published, and the only place that decision may be made.
/// <para>
/// This is <i>client</i> identity: the application never asks whether the signatory of
/// the artifact built Planet, only whether its bytes are the ones this build was told
/// to expect. A stranger holding their own valid Authenticode certificate must not get
/// what that acceptance buys – a silent start, or a handoff.
/// </para>
/// <para>
/// The four modes are four different claims, and none of them subsumes another.
/// </para>
/// </summary>
public enum UpdateInstallTrust
{
    /// <summary>
    /// No install is offered at all. This is the answer to <i>every</i> artifact, so an
    /// unstamped, unverified or unrecognised build fails closed rather than open.
    /// </summary>
    Disabled,

    /// <summary>
    /// Windows packaging. The signed manifest pins the installer's SHA-256 and size; the
    /// operating system then pins who may have signed it (see
    /// <c>WindowsAuthenticode</c> and <c>BootstrapWindowsUpdater</c>). Three independent
    /// checks, each of which the others would not reintroduce.
    /// </summary>
    AuthenticodePinned,

    /// <summary>
    /// The embedded release-origin registry verified the envelope, the payload names
    /// this platform, this channel, this exact artifact, a version newer than the one
    /// running, and the artifact still matches that manifest. A hostile toolchain
    /// cannot satisfy this claim by substituting its own certificate, because there is
    /// no certificate in it.
    /// </summary>
    ManifestSignedUserConfirmed,

    /// <summary>
    /// The manifest verified, but the artifact was not actually held for installation.
    /// Android has no <c>PackageInstaller</c> route here at all: the framework's own
    /// updater cannot install from disk and reads that as pending user permission, and
    /// its secure-location path binds to APK signatures the manifest deliberately does
    /// not carry. It returns a verified answer and leaves authority with the person.
    /// </summary>
    AndroidSignedUserConfirmed,
}
