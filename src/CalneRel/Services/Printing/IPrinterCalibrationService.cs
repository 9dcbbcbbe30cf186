namespace CalneRel.Services.Printing;

/// <summary>
/// Prints the "real width" test: a 100&#xA0;mm segment ruled in 5&#xA0;mm marks with
/// numbers, next to a 100&#xA0;pt reference, on the printer's nominal paper width.
/// Measuring the result against the two references is what finds a driver that
/// renders at an effective width other than the width it was configured with.
/// </summary>
public interface IPrinterCalibrationService
{
    /// <summary>
    /// The printed 100 mm ruler shows driver scaling. For example, if it measures 95 mm, the driver
    /// renders at about 95% of the width it was configured with.
    /// </summary>
    Task<CalibrationPrintReport> PrintAsync(string printerName, int nominalWidthMm = 80);
}
