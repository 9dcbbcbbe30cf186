using System.Drawing;
using System.Drawing.Printing;
using CalneRel.Core.Printing;

namespace CalneRel.Services.Printing;

/// <summary>
/// Prints and verifies the ruler without gambling the printer roll.
///
/// <para>Before any ink is laid, the driver must have a form of the nominal
/// width, chosen by measurement. The page the driver reports is then judged
/// in <c>Display</c> units at a scale of one.</para>
///
/// <para>The verdict is returned, not logged. The caller shows it.</para>
/// </summary>
public sealed class PrinterCalibrationService : IPrinterCalibrationService
{
    /// <summary>
    /// The page geometry of the print job has not been verified. While this is
    /// <c>false</c>, <see cref="PrintAsync"/> refuses before anything is sent to
    /// the printer.
    /// </summary>
    public const bool JobGeometryVerified = false;


    /// <summary>
    /// Renders and prints the ruler, returning the verdict.
    /// </summary>
    public async Task<CalibrationPrintReport> PrintAsync(string printerName, int nominalWidthMm = 80)
    {
        // JobGeometryVerified is a const false, so every call returns here and nothing below is
        // reached; the null-coalesce keeps the report's printer name non-null even on this early
        // path.
        if (!JobGeometryVerified)
        {
            return Refused(printerName ?? "", null, 0, nominalWidthMm, 0f,
                "Gjeometria e print job-it nuk është verifikuar — mos printo. Rasteri po shkallëzohet nga driveri.");
        }

        // --- 1. Preflight.
        var preflight = await WindowsPrinterPreflight.InspectAsync(printerName, nominalWidthMm);
        // The driver check comes before the capability check so that a text-only driver gets the
        // specific advice to install a graphics driver rather than the generic reachability
        // message.
        if (PrinterCapabilityPolicy.IsTextOnlyDriver(preflight.DriverName))
        {
            return Refused(printerName, preflight.DriverName, preflight.PrintableWidthMm, nominalWidthMm, 0f,
                "A text-only driver cannot print the ruler, so it cannot calibrate anything. "
              + "Install the manufacturer's graphics driver first.");
        }

        if (!preflight.CapsRead)
        {
            return Refused(printerName, preflight.DriverName, preflight.PrintableWidthMm, nominalWidthMm, 0f,
                "The printer's capabilities could not be read; check that it is installed and reachable.");
        }

        // --- 2. Render the exact artwork that will be printed.
        var dpi     = ResolveDpi(printerName);
        // The sheet is rendered once, before the job starts; the same PNG bytes are what PrintPage
        // draws, so the report describes exactly what was sent.
        var sheet   = PrinterCalibrationSheet.Render(printerName, preflight.DriverName, nominalWidthMm, preflight.PrintableWidthMm, dpi);

        // Written from inside Task.Run and the PrintPage handler and read after the await; a
        // non-null value turns the outcome into a refusal even though no exception was thrown.
        string? refusal = null;

        try
        {
            await Task.Run(() =>
            {
                // Disposed when the Task.Run lambda returns, which happens after document.Print()
                // has finished raising PrintPage, so the handler never sees a disposed bitmap.
                using var bitmap = System.Drawing.Image.FromStream(new MemoryStream(sheet.Png));

                var document = new PrintDocument();
                document.PrinterSettings.PrinterName = printerName;

                // --- 3. Select the exact form. No print until it is proved.
                var form = SelectForm(document.PrinterSettings, nominalWidthMm);
                // Without a form of the nominal width the driver would fall back to its default
                // paper, and the ruler would be clipped at that width instead of at the head's
                // real limit.
                if (form is null)
                {
                    refusal = $"The driver offers no {nominalWidthMm} mm paper form, so the sheet would "
                            + "print on a narrower one and measure nothing. Add the form in the driver.";
                    return;
                }

                // The form has to be applied before Print(), because the page bounds Capture reads
                // inside PrintPage come from these settings.
                ConfigurePage(document.DefaultPageSettings, form);

                document.PrintPage += (_, e) =>
                {
                    // One page only.
                    e.HasMorePages = false;

                    // Graphics is non-null inside a PrintPage raised by the document, so the
                    // null-forgiving operator only silences the analyser.
                    var g = e.Graphics!;

                    // Display units at scale one, so the page is judged as the driver reports it.
                    g.PageUnit  = GraphicsUnit.Display;
                    // Capture reads PageUnit and PageScale back from the graphics, so they must be
                    // set before it runs or the plan judges a different coordinate system.
                    g.PageScale = 1f;

                    // pageCalls is fixed at 1 because HasMorePages is false and the handler is
                    // expected to run only once.
                    var job = PrintJobPlan.Decide(Capture(e, g, pageCalls: 1), sheet.WidthPx, sheet.HeightPx);

                    if (job is PrintJobDecision.Refused refused)
                    {
                        // Returning without drawing leaves a blank page in the spool; the refusal
                        // text is what tells the caller nothing was measured.
                        refusal = string.Join(" ", refused.Reasons);
                        return;
                    }

                    // The cast relies on Ready and Refused being the only PrintJobDecision
                    // outcomes; any other outcome would throw here and be reported as a printer
                    // rejection.
                    var ready = (PrintJobDecision.Ready)job;

                    g.DrawImage(
                        bitmap,
                        new RectangleF(ready.DestinationPageUnits.Left,
                                       ready.DestinationPageUnits.Top,
                                       ready.DestinationPageUnits.Width,
                                       ready.DestinationPageUnits.Height),
                        new RectangleF(ready.SourcePixels.Left,
                                       ready.SourcePixels.Top,
                                       ready.SourcePixels.Width,
                                       ready.SourcePixels.Height),
                        GraphicsUnit.Pixel);
                };

                // Print runs synchronously and raises PrintPage on this thread-pool thread, which
                // is why the whole job is wrapped in Task.Run.
                document.Print();
            });

            if (refusal is not null)
            {
                return Refused(printerName, preflight.DriverName, preflight.PrintableWidthMm, nominalWidthMm, dpi, refusal);
            }
        }
        catch (Exception ex)
        {
            // This also catches failures from loading the PNG and from the cast above, so not
            // every message here comes from the printer itself.
            return Refused(printerName, preflight.DriverName, preflight.PrintableWidthMm, nominalWidthMm, dpi,
                $"The printer rejected the sheet: {ex.Message}");
        }

        return new CalibrationPrintReport(
            Printed: true,
            PrinterName: printerName,
            DriverName: preflight.DriverName,
            ReportedWidthMm: preflight.PrintableWidthMm,
            NominalWidthMm: nominalWidthMm,
            Dpi: dpi,
            Message: "Calibration ruler sent. Read where the ink stops.");
    }


    /// <summary>
    /// The paper form of the width the plan selects, the tallest of them.
    /// Chosen by measurement, not by the form's name.
    /// </summary>
    internal static PaperSize? SelectForm(PrinterSettings settings, int nominalWidthMm)
    {
        var widths = new List<int>();
        foreach (PaperSize ps in settings.PaperSizes)
        {
            widths.Add(ps.Width);
        }

        // PaperSize.Width is in hundredths of an inch; the plan decides which reported width
        // counts as the nominal millimetres, and the loop below only matches that exact value.
        var widthHundredths = PrintJobPlan.SelectPaperFormWidthHundredths(nominalWidthMm, widths);
        if (!widthHundredths.HasValue)
        {
            return null;
        }
        PaperSize? best = null;
        // When several forms share the chosen width, the tallest one wins so the ruler's height is
        // not clipped; on equal heights the first form listed is kept.
        foreach (PaperSize ps in settings.PaperSizes)
        {
            if (ps.Width != widthHundredths.Value)
            {
                continue;
            }
            if (best is null || ps.Height > best.Height)
            {
                best = ps;
            }
        }

        return best;
    }


    /// <summary>
    /// Portrait and squared off, with no margins.
    /// </summary>
    internal static void ConfigurePage(PageSettings page, PaperSize form)
    {
        page.PaperSize   = form;
        page.Landscape   = false;
        // Zero margins so that MarginBounds matches PageBounds and the artwork can start at the
        // paper edge.
        page.Margins     = new Margins(0, 0, 0, 0);
    }


    /// <summary>
    /// Everything the verdict needs, measured from what the driver reports –
    /// not copied from the request.
    /// </summary>
    internal static PrintPageGeometry Capture(PrintPageEventArgs e, Graphics graphics, int pageCalls)
    {
        var visible = graphics.VisibleClipBounds;
        var paper   = e.PageSettings.PaperSize;

        return new PrintPageGeometry
        {
            PageBounds         = new PixelRect(e.PageBounds.X,   e.PageBounds.Y,   e.PageBounds.Width,   e.PageBounds.Height),
            MarginBounds       = new PixelRect(e.MarginBounds.X, e.MarginBounds.Y, e.MarginBounds.Width, e.MarginBounds.Height),
            VisibleClipBounds  = new PixelRect(visible.X,        visible.Y,        visible.Width,        visible.Height),
            DpiX               = graphics.DpiX,
            DpiY               = graphics.DpiY,
            HardMarginX        = e.PageSettings.HardMarginX,
            HardMarginY        = e.PageSettings.HardMarginY,
            PaperWidthHundredths  = paper.Width,
            PaperHeightHundredths = paper.Height,
            PaperKind          = paper.PaperName ?? "",
            PaperRawKind       = paper.RawKind,
            Landscape          = e.PageSettings.Landscape,
            OriginAtMargins    = false,
            PageUnit           = graphics.PageUnit.ToString(),
            PageScale          = graphics.PageScale,
            PrintPageCalls     = pageCalls,
            RequestedMorePages = e.HasMorePages
        };
    }


    /// <summary>
    /// Reads the device resolution from the printer's own measurement context,
    /// falling back to 203 dpi when it cannot be read.
    /// </summary>
    private static float ResolveDpi(string printerName)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printerName };
            using var graphics = settings.CreateMeasurementGraphics();
            // A zero or negative DpiX falls back to 203 as well, so Render's dpi > 0 check never
            // fires on this path.
            return graphics.DpiX > 0f ? graphics.DpiX : 203f;
        }
        catch
        {
            return 203f;
        }
    }


    private static CalibrationPrintReport Refused(string printer, string driver, int reportedMm, int nominalMm, float dpi, string message)
    {
        return new CalibrationPrintReport(false, printer, driver, reportedMm, nominalMm, dpi, message);
    }
}
