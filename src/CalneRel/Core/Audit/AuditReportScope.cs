namespace CalneRel.Core.Audit;

/// <summary>
/// Row-scope disclosure for the human-readable audit report. The
/// report's filter is a presentation concern (a log type, a user), not
/// a slice of the tamper-evident chain, so the report always carries
/// the SAME chain verdict and the scope line tells the operator how
/// much of what it shows was actually covered by that verdict.
///
/// <para>
/// <paramref name="VerdictReached"/> distinguishes "
/// <paramref name="RowsVerified"/> == 0 because no chain evidence is
/// available" from "verified nothing of this view because the filter
/// matched no rows" — the second is a clean verdict copied onto an
/// empty view and must not read as an unverifiable one.
/// </para>
/// </summary>
public sealed record AuditReportScope(
    int RowsShown,
    int RowsVerified,
    bool VerdictReached)
{
    /// Scope for a verdict that could not be discharged at all: no rows
    /// were verified, which is true regardless of how many rows are on
    /// display.
    public static AuditReportScope Unverified(int rowsShown)
        => new(rowsShown, 0, VerdictReached: false);

    /// The view and the verified set are different sizes whenever the
    /// filter held any verified row back or moved the rows that were
    /// walked — exactly the case the line exists to explain.
    public bool CountsDiffer
        => VerdictReached && RowsShown != RowsVerified;

    /// Rows the verdict covers that this view is NOT showing — the
    /// concrete pointer at the integrity tab / full export.
    public int VerifiedRowsOutsideFilter
        => VerdictReached ? Math.Max(0, RowsVerified - RowsShown) : 0;
}
