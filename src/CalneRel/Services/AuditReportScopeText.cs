using CalneRel.Core.Audit;
using CalneRel.Resources.Strings;

namespace CalneRel.Services;

/// <summary>
/// The sentence that tells a reader how much of an audit report the chain
/// verdict actually covers.
///
/// A report covers a date range — the operator's span, not a count to be sure
/// of — so its rows and the rows verified can differ.
/// </summary>
public static class AuditReportScopeText
{
    /// <summary>The wording for <paramref name="scope"/>, or null when there is no verdict.</summary>
    public static string? Describe(AuditReportScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // Without a reached verdict no sentence is produced, so the footer omits the scope line
        // instead of claiming any coverage.
        if (!scope.VerdictReached)
        {
            return null;
        }

        string line = string.Format(
            AppResources.AuditReportScopeFormat,
            scope.RowsShown,
            scope.RowsVerified);
        // The extra warning is appended only when shown and verified counts differ, as a date
        // range may show more rows than were checked.
        return scope.CountsDiffer ? $"{line} — {AppResources.AuditReportScopeDifferMsg}" : line;
    }
}
