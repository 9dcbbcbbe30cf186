namespace CalneRel.Services.Reports;

/// <summary>
/// One invocation of the export pipeline: an inclusive start and an exclusive end, the
/// suggested file name, the filter summary and the top-products limit.
/// </summary>
public sealed class ReportExportRequest
{
    /// <summary>
    /// The range is half-open: start is included, end is not, so adjacent ranges do not overlap.
    /// </summary>
    public DateTime StartInclusive { get; init; }
    public DateTime EndExclusive { get; init; }
    /// <summary>
    /// No default; callers must set a name or it stays null.
    /// </summary>
    public string SuggestedFileName { get; init; } = null!;
    /// <summary>UI filter summary.</summary>
    public string Filters { get; init; } = "";
    /// <summary>
    /// Defaults to 50 rows for the top-products list.
    /// </summary>
    public int TopProductsLimit { get; init; } = 50;
}
