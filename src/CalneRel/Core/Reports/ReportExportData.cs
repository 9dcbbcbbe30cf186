#nullable enable
using System;
using System.Collections.Generic;

namespace CalneRel.Core.Reports;

/// <summary>Count + amount + VAT for one scalar result set.</summary>
public sealed record ReportExportSummary(long Count, decimal Amount, decimal Tax)
{
    /// <summary>
    /// Shared zero value: no rows, no amount, no tax. Being a record, it stays read-only once
    /// shared.
    /// </summary>
    public static readonly ReportExportSummary Empty = new(0, 0m, 0m);
}

/// <summary>Daily row. <see cref="Date"/> is the calendar day bucket.</summary>
public sealed record ReportExportDayRow(DateTime Date, long Count, decimal Amount);

/// <summary>Per-item aggregate row.</summary>
public sealed record ReportExportProductRow(string Code, string Name, decimal Quantity, decimal Revenue);

/// <summary>Payment row, one per payment method.</summary>
public sealed record ReportExportPaymentRow(string Method, long Count, decimal Amount);

/// <summary>Hourly row.</summary>
public sealed record ReportExportHourRow(int Hour, long Count, decimal Amount);

/// <summary>Immutable snapshot behind the CSV export. Built off the UI thread from read-only
/// queries only; the writers consume this and touch no database.</summary>
public sealed class ReportExportData
{
    /// <summary>Gross (Shitje) minus returns (Kthime) = NETO (see
    /// <see cref="ReportExportManifest.SemanticsNote"/>).</summary>
    public decimal NetRevenue => Gross.Amount - Returns.Amount;

    /// <summary>
    /// Defaults keep every member non-null, so writers can read a partly set snapshot without null
    /// checks.
    /// </summary>
    public ReportExportManifest Manifest { get; init; } = new ReportExportManifest();

    public ReportExportSummary Gross { get; init; } = ReportExportSummary.Empty;

    public ReportExportSummary Returns { get; init; } = ReportExportSummary.Empty;

    public ReportExportSummary Pending { get; init; } = ReportExportSummary.Empty;

    /// <summary>
    /// Row lists default to empty arrays, never null; an empty range gives zero rows rather than a
    /// missing section.
    /// </summary>
    public IReadOnlyList<ReportExportDayRow> ByDay { get; init; } = Array.Empty<ReportExportDayRow>();

    public IReadOnlyList<ReportExportProductRow> TopProducts { get; init; } = Array.Empty<ReportExportProductRow>();

    public IReadOnlyList<ReportExportPaymentRow> Payments { get; init; } = Array.Empty<ReportExportPaymentRow>();

    public IReadOnlyList<ReportExportHourRow> ByHour { get; init; } = Array.Empty<ReportExportHourRow>();
}
