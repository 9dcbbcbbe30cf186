namespace CalneRel.Services.Printing;

/// <summary>
/// The deliberately minimal print capability that is allowed to survive past the mobile
/// transport retirement (handoff-mobile-elimination). Mobile no longer reaches the ATK, so
/// <see cref="CalneRel.Services.Interfaces.IThermalPrinterService.ReprintReceiptAsync"/> retires there — but a store owner
/// still has to walk our own last output to an inspector when TELRADOR is down. This is therefore
/// not a print feature with a future; it is the permanent, durable remainder of the seam, and
/// it takes its only source from <see cref="CalneRel.Core.Inspection.InspectionAsset.ReE"/>, so the
/// WREFITOLJ anomaly is unreachable from it by construction rather than by review.
/// </summary>
public interface IInspectionPrintService
{
    /// <summary>
    /// Prints to the named printer at the given width, 80 mm by default.
    /// </summary>
    Task<InspectionPrintReport> PrintAsync(string printerName, int paperProfileMm = 80);
}
