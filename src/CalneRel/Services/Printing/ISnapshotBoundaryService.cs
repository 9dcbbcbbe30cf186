using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Services.Printing;

/// <summary>
/// Contract for the device-local snapshot boundary: read it, or stamp it once and keep the first
/// stamp.
/// </summary>
public interface ISnapshotBoundaryService
{
    /// <summary>Current boundary if the store was already stamped (or the sentinel).</summary>
    Task<SnapshotBoundary> GetAsync();

    /// <summary>Gap 10: stamp the boundary at enablement if absent, attributed to the
    /// enabling operator; unattributed after a migration. Idempotent.</summary>
    Task<SnapshotBoundary> EnsureRecordedAsync(string recordedBy);
}
