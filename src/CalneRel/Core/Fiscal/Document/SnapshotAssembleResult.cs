/*
 * Pairs an optional snapshot with its problems; success needs a snapshot and zero problems.
 */
namespace CalneRel.Core.Fiscal.Document;

public sealed record SnapshotAssembleResult(
    FiscalReceiptSnapshot? Snapshot,
    IReadOnlyList<SnapshotProblem> Problems)
{
    public bool IsAssembled => Snapshot is not null && Problems.Count == 0;
}
