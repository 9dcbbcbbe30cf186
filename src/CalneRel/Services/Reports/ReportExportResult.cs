namespace CalneRel.Services.Reports;

/// <summary>
/// Outcome of one export invocation. Exactly one of Success / AlreadyRunning /
/// Canceled / Error carries meaning.
/// </summary>
public sealed class ReportExportResult
{
    /// <summary>
    /// Only the flag set by the factory used is true; FilePath is set only by Ok and Error only by
    /// Failed.
    /// </summary>
    public bool Success { get; init; }
    public bool AlreadyRunning { get; init; }
    public bool Canceled { get; init; }
    public string? FilePath { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Returned when an export is already running; no path or error is set.
    /// </summary>
    public static ReportExportResult Busy() => new() { AlreadyRunning = true };
    public static ReportExportResult Ok(string path) => new() { Success = true, FilePath = path };
    public static ReportExportResult WasCanceled() => new() { Canceled = true };
    public static ReportExportResult Failed(string error) => new() { Error = error };
}
