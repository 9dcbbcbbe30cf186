#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalneRel.Core.Reports;

/// <summary>Pure async orchestration used by the Desktop export path (and unit-tested with a fake
/// source). It issues the read-only aggregate queries in a fixed order, awaited off the UI thread.
/// Immutable once built — safe to hand to a background thread with no <c>Dispatcher</c> use.</summary>
public static class ReportExportBuilder
{
    public const int DefaultTopProductsLimit = 50;

    /// <param name="manifest">Built once by the Desktop VM from the current filter snapshot
    /// (build/env/date/branch/status/SDC labels).</param>
    public static async Task<ReportExportData> BuildAsync(
        IReportAggregateSource source,
        System.DateTime start,
        System.DateTime endExclusive,
        ReportExportManifest manifest,
        int topProductsLimit = DefaultTopProductsLimit,
        IProgress<ReportExportStage>? progress = null,
        CancellationToken ct = default)
    {
        // Both are required; a null source or manifest fails before any progress is reported or
        // any query runs.
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (manifest == null) throw new ArgumentNullException(nameof(manifest));

        // Each stage is reported before its queries start, so a progress listener shows the step
        // in flight, not the one finished.
        progress?.Report(ReportExportStage.Summary);
        var gross = await source.GetGrossSalesAsync(start, endExclusive, ct).ConfigureAwait(false);
        var returns = await source.GetReturnsAsync(start, endExclusive, ct).ConfigureAwait(false);
        var pending = await source.GetPendingAsync(start, endExclusive, ct).ConfigureAwait(false);
        // Cancellation is checked after each stage so no later stage starts once the token is
        // cancelled, even if the source ignored it.
        ct.ThrowIfCancellationRequested();

        progress?.Report(ReportExportStage.ByDay);
        var byDay = await source.GetByDayAsync(start, endExclusive, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        progress?.Report(ReportExportStage.TopProducts);
        // topProductsLimit is passed through unchecked; any bound on it is the source's business.
        var top = await source.GetTopProductsAsync(start, endExclusive, topProductsLimit, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        progress?.Report(ReportExportStage.Payments);
        var payments = await source.GetPaymentsAsync(start, endExclusive, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        progress?.Report(ReportExportStage.ByHour);
        var byHour = await source.GetByHourAsync(start, endExclusive, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // The result is only built after every stage succeeds; a cancel or a failed query leaves
        // no partial snapshot.
        return new ReportExportData
        {
            Manifest = manifest,
            Gross = gross,
            Returns = returns,
            Pending = pending,
            ByDay = byDay,
            TopProducts = top,
            Payments = payments,
            ByHour = byHour
        };
    }
}
