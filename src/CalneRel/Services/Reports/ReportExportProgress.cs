using CalneRel.Core.Reports;

namespace CalneRel.Services.Reports;

/// <summary>One completed pipeline stage.</summary>
public sealed class ReportExportProgress
{
    /// <summary>
    /// The stage just finished when this progress is reported.
    /// </summary>
    public ReportExportStage Stage { get; init; }
    /// <summary>Line for the progress notice.</summary>
    public string Message { get; init; } = "";
}
