using Microsoft.Maui.ApplicationModel;

using CalneRel.Core;
using CalneRel.Core.Reports;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Reports;

/// <summary>
/// Orchestrates the detailed-report export for the UI: a single-flight
/// guard, a linked cancellation token, progress relay, the manifest,
/// the deterministic path, and the atomic writer.
///
/// Boundaries kept:
///  - The query loop and CSV formatting never run on the UI thread.
///  - Exports write into the profile's `Exports/` directory; nothing
///    is shared until the owner picks a directory through the OS
///    document picker (separate concern).
///  - The manifest is stamped once at the beginning; the same value
///    is the leading row of the CSV, so a partial / corrupt file
///    cannot be mistaken for a complete one.
/// </summary>
public sealed class ReportExportService : CalneRel.Services.Interfaces.IReportExportService
{
    private readonly IDatabaseService _db;
    private readonly IPreferencesService _prefs;
    private CancellationTokenSource? _cts;
    private readonly SingleFlightGate _gate = new();

    public ReportExportService(IDatabaseService db, IPreferencesService prefs)
    {
        _db = db;
        _prefs = prefs;
    }

    public bool IsExporting => _gate.IsBusy;

    public event EventHandler<ReportExportProgress>? ProgressChanged;

    public void Cancel()
    {
        try { _cts?.Cancel(); } catch { /* ignore */ }
    }

    public async Task<ReportExportResult> ExportAsync(
        ReportExportRequest request, CancellationToken externalCt = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Only one export runs at a time. A second call returns Busy at once rather than queueing,
        // and the gate is released only in the finally block below.
        if (!_gate.TryBegin())
        {
            return ReportExportResult.Busy();
        }

        // Linking lets either Cancel() or the caller's token stop the export. The source is
        // disposed when the method exits, after the finally block has already cleared _cts.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _cts = linked;
        var ct = linked.Token;

        try
        {
            // Manifest stamp: ties every CSV exactly to a known
            // profile / version / range / filter tuple, so a copy of
            // the file is never a guess about its provenance.
            string env = FiscalArtifactChannel.Current;
            // The request's end is exclusive, but the manifest stores the last day covered. An end
            // at midnight of day N+1 is recorded as day N.
            var manifest = new ReportExportManifest
            {
                StartDateInclusive = request.StartInclusive.Date,
                EndDateInclusive = request.EndExclusive.Date.AddDays(-1),
                GeneratedAtUtc = DateTime.UtcNow,
                AppVersion = SafeVersion(),
                Environment = env,
                Filters = request.Filters ?? ""
            };

            string path = BuildPath(request, manifest);

            // Passing ct to Task.Run means a cancel that arrives before the work starts skips it
            // entirely.
            await Task.Run(async () =>
            {
                var aggregateSource = new DatabaseReportAggregateSource(_db);
                // This Progress is created on a pool thread, so it captures no UI context. Raise,
                // and every ProgressChanged handler, can run off the UI thread and must marshal
                // before touching controls.
                var progress = new Progress<ReportExportStage>(st =>
                    Raise(st));

                ReportExportData data = await ReportExportBuilder.BuildAsync(
                    aggregateSource,
                    request.StartInclusive,
                    request.EndExclusive,
                    manifest,
                    request.TopProductsLimit,
                    progress,
                    ct).ConfigureAwait(false);

                // Writing is raised only after the builder has returned, so it follows every stage
                // the builder reports.
                Raise(ReportExportStage.Writing);
                string csv = ReportCsvWriter.Write(data);
                await AtomicFileWriter.WriteAsync(path, async (stream, c) =>
                {
                    // The BOM must come before the body bytes, or spreadsheet apps will not see it
                    // as the file's first bytes.
                    await stream.WriteAsync(Utf8Bom, c).ConfigureAwait(false);
                    await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(csv), c).ConfigureAwait(false);
                }, ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);

            Raise(ReportExportStage.Done);
            return ReportExportResult.Ok(path);
        }
        catch (OperationCanceledException)
        {
            // A cancel is reported as its own result, never as a failure with a message.
            return ReportExportResult.WasCanceled();
        }
        catch (Exception ex)
        {
            return ReportExportResult.Failed(ex.Message);
        }
        finally
        {
            // _cts is cleared before the gate reopens, so a new export never finds a stale source
            // here.
            _cts = null;
            _gate.End();
        }
    }

    private void Raise(ReportExportStage stage)
    {
        ProgressChanged?.Invoke(this, new ReportExportProgress
        {
            Stage = stage,
            Message = stage.ToString()
        });
    }

    private static string SafeVersion()
    {
        try
        {
            return AppInfo.Current.VersionString;
        }
        catch
        {
            // A version that cannot be read becomes empty in the manifest instead of aborting the
            // export.
            return "";
        }
    }

    private static string BuildPath(ReportExportRequest req, ReportExportManifest m)
    {
        // Persistent settings profile, not AppDataDirectory: Debug and
        // Release must not strand each other's exported report.
        string dir = Path.Combine(ProfilePaths.DataDirectory, "Exports");
        // With no suggested name, the file takes the form Raporti_<first day>_<last day>_<UTC
        // stamp to the second>.csv. Exports of the same range therefore differ only by their
        // generation second.
        string name = string.IsNullOrWhiteSpace(req.SuggestedFileName)
            ? $"Raporti_{m.StartDateInclusive:yyyyMMdd}_{m.EndDateInclusive:yyyyMMdd}_{m.GeneratedAtUtc:yyyyMMddHHmmss}.csv"
            : req.SuggestedFileName.Trim();
        // "report" becomes "report.csv", while "x.CSV" is kept as it is, because the comparison
        // ignores case.
        if (!name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            name += ".csv";
        }

        return Path.Combine(dir, name);
    }

    /// <summary>
    /// UTF-8 BOM. Required so common spreadsheet apps (Microsoft Excel)
    /// detect the file's encoding when the user double-clicks it.
    /// </summary>
    private static readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };
}
