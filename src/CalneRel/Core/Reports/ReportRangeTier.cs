namespace CalneRel.Core.Reports;

/// <summary>How heavy a report range is; see <see cref="ReportsRangePolicy"/>.</summary>
public enum ReportRangeTier
{
    Normal,
    Heavy,
    VeryHeavy,
}
