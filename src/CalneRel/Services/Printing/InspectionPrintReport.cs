namespace CalneRel.Services.Printing;

/// <summary>
/// The outcome of an inspection print.
/// </summary>
public sealed record InspectionPrintReport(
    bool Printed,
    string PrinterName,
    string DriverName,
    int PrintableWidthMm,
    int PaperProfileMm,
    string Message);
