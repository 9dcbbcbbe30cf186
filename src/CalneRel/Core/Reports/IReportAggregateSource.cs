/*
 * The data-access contract a report export reads from: three totals and four row lists for one
 * period, each query taking the same start, exclusive end and cancellation token.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Core.Reports;

/// <summary>The read-only aggregate queries behind a report export; see <see cref="ReportExportBuilder"/>.</summary>
public interface IReportAggregateSource
{
    /// <summary>
    /// The end instant itself is excluded, so one whole day runs from midnight to the next
    /// midnight.
    /// </summary>
    Task<ReportExportSummary> GetGrossSalesAsync(DateTime start, DateTime endExclusive, CancellationToken ct);
    Task<ReportExportSummary> GetReturnsAsync(DateTime start, DateTime endExclusive, CancellationToken ct);
    Task<ReportExportSummary> GetPendingAsync(DateTime start, DateTime endExclusive, CancellationToken ct);
    Task<IReadOnlyList<ReportExportDayRow>> GetByDayAsync(DateTime start, DateTime endExclusive, CancellationToken ct);
    /// <summary>
    /// limit caps how many product rows come back.
    /// </summary>
    Task<IReadOnlyList<ReportExportProductRow>> GetTopProductsAsync(DateTime start, DateTime endExclusive, int limit, CancellationToken ct);
    Task<IReadOnlyList<ReportExportPaymentRow>> GetPaymentsAsync(DateTime start, DateTime endExclusive, CancellationToken ct);
    Task<IReadOnlyList<ReportExportHourRow>> GetByHourAsync(DateTime start, DateTime endExclusive, CancellationToken ct);
}
