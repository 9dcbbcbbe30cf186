using CalneRel.Services.Reports;

namespace CalneRel.Services.Interfaces
{
    /// <summary>
    /// Async, cancellable report export service.
    /// </summary>
    public interface IReportExportService
    {
        /// <summary>Runs the export; raises <see cref="ProgressChanged"/>.</summary>
        Task<ReportExportResult> ExportAsync(ReportExportRequest request, CancellationToken externalCt = default);

        /// <summary>
        /// Progress reports raised while ExportAsync runs.
        /// </summary>
        event EventHandler<ReportExportProgress>? ProgressChanged;

        /// <summary>
        /// True while an export is in progress.
        /// </summary>
        bool IsExporting { get; }

        /// <summary>
        /// Cancels the running export, separately from externalCt.
        /// </summary>
        void Cancel();
    }
}
