using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Ordinary update installation, preserving every guarantee a forced one has:
///
///   Every fiscal operation already outstanding runs to its own outcome, and nothing writes the
///   audit log while this works — so no record is left open and the next restart's reconciliation
///   has nothing of this device's to contradict. Intake stops the moment this runs and only a
///   declined preparation resumes it.
///
///   A user-named cashier session whose counter is zero is closed by the software, inside that same
///   drain, rather than blocking preparation — §30 ZKI, Vodic kroz aplikaciju TELRADOR §2.8. A non-zero
///   session is never closed; it survives the update and its z-report is waiting at the next start.
///
///   Work that cannot reach its outcome is not finished with while it is unresolved. Every such
///   operation is enumerated and named (UpdatePreparedBlocker) so the UI states the consequence
///   BEFORE it is taken; declining backs out the intake pause and leaves the running software
///   unchanged. Preparation completes only once nothing outstanding remains.
///
/// Nothing here executes a package or touches the install directory. The installer handoff and the
/// restart, and the reconciliation that decides whether the new binary actually started and which
/// version it is, are separate steps, after preparation.
/// </summary>
public interface IUpdatePreparationService
{
    /// <summary>
    /// Re-verifies everything Check established and then drains the guarded fiscal operations.
    /// Surfaces every unresolved operation and cashier session by name rather than completing over
    /// them. Idempotent: a second call over an already-Prepared update finds nothing left to do.
    /// </summary>
    Task<UpdatePreparation> PrepareAsync(
        IProgress<UpdatePreparationStage>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Backs out everything <see cref="Core.Updates.UpdatePreparationIntake"/> stopped, so the EXISTING
    /// running application is unchanged. Every other stop reason is left standing. A no-op for an
    /// update that never paused intake.
    /// </summary>
    Task<UpdateRollback> RollbackAsync(
        UpdatePreparation preparation, CancellationToken ct = default);
}
