/*
 * Declares two enums without explicit values, so their members number from zero in declaration
 * order.
 */
namespace CalneRel.Services;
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
