/*
 * Adapts the database service's report summary and breakdown queries into the report aggregate
 * records, with one method per query. Each method checks the cancellation token once before its
 * query and passes the inclusive start and exclusive end through unchanged. The token itself is
 * not handed to the database calls. Each method then projects the returned rows into export
 * records.
 */
using CalneRel.Core.Reports;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Reports;

/// <summary>
/// Bridge from the existing <see cref="IDatabaseService"/> report SQL to the report aggregate seam.
/// All queries run on <see cref="ReportReadConnection.Export"/>. Day numbers returned by SQL
/// are turned back into a midnight DateTime here.
/// </summary>
public sealed class DatabaseReportAggregateSource : IReportAggregateSource
{
    private const long TicksPerDay = TimeSpan.TicksPerDay;
    /// <summary>
    /// Every query in this class runs on this read connection.
    /// </summary>
    private const ReportReadConnection Conn = ReportReadConnection.Export;
    private readonly IDatabaseService _db;

    public DatabaseReportAggregateSource(IDatabaseService db) => _db = db;

    public async Task<ReportExportSummary> GetGrossSalesAsync(DateTime start, DateTime endExclusive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var s = await _db.GetSalesSummaryAsync(start, endExclusive, Conn).ConfigureAwait(false);
        return new ReportExportSummary(s.Cnt, s.Sales, s.Tax);
    }

    public async Task<ReportExportSummary> GetReturnsAsync(DateTime start, DateTime endExclusive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Returns are reported with negated sales and a zero tax column.
        var s = await _db.GetReturnsSummaryAsync(start, endExclusive, Conn).ConfigureAwait(false);
        // The returned count is kept as the database gave it.
        return new ReportExportSummary(s.Cnt, -s.Sales, 0m);
    }

    public async Task<ReportExportSummary> GetPendingAsync(DateTime start, DateTime endExclusive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var s = await _db.GetPendingSalesSummaryAsync(start, endExclusive, Conn).ConfigureAwait(false);
        // Pending sales keep their positive sales sum, and tax is reported as zero.
        return new ReportExportSummary(s.Cnt, s.Sales, 0m);
    }

    public async Task<IReadOnlyList<ReportExportDayRow>> GetByDayAsync(DateTime start, DateTime endExclusive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var rows = await _db.GetSalesByDayAsync(start, endExclusive, Conn).ConfigureAwait(false);
        // DayNum counts whole days from DateTime.MinValue, so multiplying by ticks per day lands
        // on midnight with an unspecified Kind. For example, DayNum 0 gives 1 January of year 1
        // and DayNum 2 gives 3 January of year 1.
        return rows.Select(d => new ReportExportDayRow(new DateTime(d.DayNum * TicksPerDay), d.Cnt, d.Amount)).ToList();
    }

    public async Task<IReadOnlyList<ReportExportProductRow>> GetTopProductsAsync(DateTime start, DateTime endExclusive, int limit, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The limit goes straight to the query. Row order and any cut-off come from the database.
        var rows = await _db.GetTopProductsAsync(start, endExclusive, limit, Conn).ConfigureAwait(false);
        // A null product code or name becomes an empty string, so export rows never carry null
        // text.
        return rows.Select(p => new ReportExportProductRow(p.Code ?? "", p.Name ?? "", p.Qty, p.Revenue)).ToList();
    }

    public async Task<IReadOnlyList<ReportExportPaymentRow>> GetPaymentsAsync(DateTime start, DateTime endExclusive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var rows = await _db.GetPaymentBreakdownAsync(start, endExclusive, Conn).ConfigureAwait(false);
        // An empty or whitespace payment method gets a dash label, so the row still shows a
        // readable method.
        return rows.Select(p => new ReportExportPaymentRow(string.IsNullOrWhiteSpace(p.Method) ? "—" : p.Method, p.Cnt, p.Amount)).ToList();
    }

    public async Task<IReadOnlyList<ReportExportHourRow>> GetByHourAsync(DateTime start, DateTime endExclusive, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var rows = await _db.GetSalesByHourAsync(start, endExclusive, Conn).ConfigureAwait(false);
        // The hour value passes through as the query returned it. No fill-in is done for hours
        // with no sales.
        return rows.Select(h => new ReportExportHourRow(h.Hour, h.Cnt, h.Amount)).ToList();
    }
}
