using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Starts an installer and restarts into it — the last act of Prepare, once the prepared state exists.
/// Execution is the ONLY package use in the product: nothing ever installs a .msix package or an
/// .apk.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// False where this platform cannot run an installer; the UI should offer no handoff then.
    /// </summary>
    bool CanInstall { get; }

    /// <summary>
    /// Launches the installer and then restarts the application into it. The prepared archive and the stock
    /// the throughput backlog produced during preparation are carried across as file bits, then verified at
    /// restart. Ordinary updates keep <see cref="UpdateInstallApproval.NotApproved"/>; a higher-severity
    /// release may carry proven approval.
    /// </summary>
    Task<UpdateHandoffResult> HandOffAsync(
        ReleaseManifestPayload payload,
        UpdateInstallApproval approval,
        Func<CancellationToken, Task<bool>>? releaseResources = null,
        CancellationToken ct = default);
}
