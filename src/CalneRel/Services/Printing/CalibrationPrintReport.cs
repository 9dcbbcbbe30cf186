namespace CalneRel.Services.Printing;

/// <summary>
/// The outcome of a calibration print.
/// </summary>
public sealed record CalibrationPrintReport(
    bool Printed,
    string PrinterName,
    string DriverName,
    int ReportedWidthMm,
    int NominalWidthMm,
    float Dpi,
    string Message);
