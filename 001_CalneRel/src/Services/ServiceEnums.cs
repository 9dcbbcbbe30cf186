namespace CalneRel.Services;

public enum BackgroundDbOpenStatus
{
    Ready,
    KeyUnavailable,
    DatabaseMissing,
    OpenFailed,
    /// <summary>
    /// Busy is kept apart from OpenFailed, so a caller can retry later instead of treating the
    /// database as broken.
    /// </summary>
    Busy
}

public enum ReportReadConnection
{
    Default,
    Reports,
    Export
}

public enum ToastSeverity
{
    Success,
    Error,
    Warning,
    Info
}
