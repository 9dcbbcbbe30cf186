namespace CalneRel.Core.Reports;

/// <summary>The steps of a report export, in the order they run.</summary>
public enum ReportExportStage
{
    Summary,
    ByDay,
    TopProducts,
    Payments,
    ByHour,
    Writing,
    Done,
}
