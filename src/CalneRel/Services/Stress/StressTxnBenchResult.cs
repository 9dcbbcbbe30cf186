/*
 * Holds one set of benchmark figures as an immutable positional record: per-query medians and a
 * maximum, sample counts, issued-sale figures, an offset flag, and plan text for five queries.
 */
namespace CalneRel.Services.Stress;

/// <summary>
/// Record equality compares every parameter by value, plan strings included, so results with
/// identical timings but different plan text are unequal.
/// </summary>
public sealed record StressTxnBenchResult(
    int TransactionCount,
    double InitialLoadMsMedian,
    double CountMsMedian,
    double LoadMoreMsMedian,
    double LoadMoreMsMax,
    int LoadMorePagesSampled,
    double StatusFilterMsMedian,
    double DateRangeMsMedian,
    double SearchSpecificDefaultRangeMsMedian,
    double SearchSpecificFullHistoryMsMedian,
    double SearchBroadMsMedian,
    double DetailsOpenMsMedian,
    double DashboardMsMedian,
    double ReportsSummaryMsMedian,
    double ReportsTopProductsMsMedian,
    double ReportsByDayMsMedian,
    int IssuedSaleCount,
    decimal IssuedSaleTotal,
    double IssuedSalePct,
    bool UsesOffset,
    string PlanPageInitial,
    string PlanPageCursor,
    string PlanStatusFilter,
    string PlanSearchBroad,
    string PlanReportsSummary);
