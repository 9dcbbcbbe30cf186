using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Services.Printing;

/// <summary>
/// Owns the immutability boundary and never mutates it afterwards: saved boundary
/// snapshots are immutable, so reconfiguring the seller — new VAT ID, renamed shop —
/// must NEVER rewrite <c>FiscalSnapshotBoundary</c>, because a committed receipt compares its
/// seller to that value and every later print would stop proving. Real reconfiguration is a
/// new boundary via re-baseline. The episode rule already excludes episode &lt;= 2, so a
/// boundary persists intact through any pre-first-accepted-print edit.
/// </summary>
public interface ISnapshotBoundaryService
{
    /// <summary>
    /// Reads the stored boundary and never writes it.
    /// </summary>
    Task<SnapshotBoundary> GetAsync();

    /// <summary>First call records now(); later calls return the stored row unchanged, edits included.</summary>
    Task<SnapshotBoundary> EnsureRecordedAsync(string recordedBy);
}
