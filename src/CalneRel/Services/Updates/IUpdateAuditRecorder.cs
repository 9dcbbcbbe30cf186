using CalneRel.Core.Updates;

namespace CalneRel.Services.Updates;

/// <summary>
/// Order: record, hand off, then reconcile at the next launch, or clear if the handoff never
/// started.
/// </summary>
public interface IUpdateAuditRecorder
{
    /// <summary>Records a handoff that is ABOUT TO START. False when the history table is behind — the caller must not start.</summary>
    Task<bool> RecordHandoffAsync(ReleaseManifestPayload payload, string keyId);

    /// <summary>Removes the pending marker after a handoff that never happened, so it is not reported on the next launch.</summary>
    Task ClearHandoffAsync();

    /// <summary>True once per restart that carried a handoff marker, after resolving it into a terminal row.</summary>
    Task<bool> ReconcileAfterRestartAsync();
}
