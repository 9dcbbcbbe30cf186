using System.Drawing;
using System.Drawing.Printing;
using Microsoft.Maui.Storage;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;

namespace CalneRel.Services.Printing;

/// <summary>
/// Prints a clearly marked, non-fiscal coupon layout built from a fixture
/// sale. It never reads a stored sale and never advances the numbering
/// register, and the sheet carries a banner so the page cannot be mistaken
/// for an issuable coupon.
/// </summary>
public sealed class InspectionPrintService : IInspectionPrintService
{
    public const bool PhysicalCalibrationVerified = true;

    /// <summary>
    /// Prints the inspection sheet on <paramref name="printerName"/>.
    ///
    /// Like the calibration sheet this goes through
    /// <see cref="PrinterCalibrationService"/> rather than guessing a page size,
    /// so the paper form is the one the driver itself offers.
    /// </summary>
    public async Task<InspectionPrintReport> PrintAsync(string printerName, int paperProfileMm = 80)
    {
        // The report echoes an empty name, not null, for a blank selection.
        if (string.IsNullOrWhiteSpace(printerName))
            return Refused(string.Empty, null, 0, paperProfileMm, "No printer was selected.");

        // The preflight decides against the driver's real printable width for the chosen profile.
        // Its refusal reason is passed through unchanged.
        var report = await WindowsPrinterPreflight.InspectAsync(printerName, paperProfileMm);

        if (!report.Decision.CanPrintFiscalCoupon)
            return Refused(printerName, report.DriverName, report.PrintableWidthMm, paperProfileMm, report.Decision.Reason);

        // Online status is polled with a 6 s limit. A timeout counts as offline, so a hung query
        // does not block printing forever.
        if (!await WindowsPrinterProbe.WithTimeoutAsync(WindowsPrinterProbe.IsPrinterOnlineAsync(printerName), TimeSpan.FromSeconds(6), false))
            return Refused(printerName, report.DriverName, report.PrintableWidthMm, paperProfileMm, "Windows reports that the printer is not ready; no inspection sheet was queued.");

        // Only after both refusals have had their say: the sheet is built
        // from a fixture sale, never from stored data.
        var sale = InspectionFixture.Sale();
        // The fixture is built with no logo, as an original issue and not offline. A missing
        // emblem is passed as null instead of failing the sheet.
        var rendered = FiscalReceiptDocumentBuilder.Build(sale, null, await InspectionEmblemAsync(), false, false);
        if (rendered is not RenderResult.Ready ready)
        {
            // Any non-Ready result is treated as Blocked here. Its problem reasons are joined into
            // one message.
            var problems = ((RenderResult.Blocked)rendered).Problems;
            return Refused(printerName, report.DriverName, report.PrintableWidthMm, paperProfileMm, string.Join("; ", problems.Select(p => p.Reason)));
        }

        // The layout language is fixed regardless of the machine's culture.
        var layout = ReceiptLayout.Build(ready.Document, ReceiptLanguage.Albanian);
        if (layout is not LayoutResult.Ready laid)
            return Refused(printerName, report.DriverName, report.PrintableWidthMm, paperProfileMm, "The inspection layout could not be produced.");

        try
        {
            // Set inside the print thread and read after it finishes. A non-null value means the
            // job was stopped with this reason.
            string runRefusal = null;

            // Printing is synchronous GDI work, so it runs off the caller's thread.
            await Task.Run(() =>
            {
                using var document = new PrintDocument();
                document.PrinterSettings.PrinterName = printerName;

                // Only a form the driver itself offers for the profile is used. The job is
                // abandoned when none exists.
                var format = PrinterCalibrationService.SelectForm(document.PrinterSettings, paperProfileMm);
                if (format is null)
                {
                    runRefusal = $"The driver offers no {paperProfileMm} mm paper form.";
                    return;
                }

                PrinterCalibrationService.ConfigurePage(document.DefaultPageSettings, format);

                System.Drawing.Image page = null;
                document.PrintPage += (_, e) =>
                {
                    // The whole sheet is one page. An early return below ends the job with an
                    // empty page rather than more pages.
                    e.HasMorePages = false;

                    var g = e.Graphics;
                    // Display units with scale 1 are what Capture and the destination rectangle
                    // are computed against.
                    g.PageUnit = GraphicsUnit.Display;
                    g.PageScale = 1f;

                    // Page geometry is measured from the live print event, so the raster width
                    // follows the actual printable area.
                    var geometry = PrinterCalibrationService.Capture(e, g, 1);
                    var widthPx = PrintJobPlan.RasterWidthForPrintableArea(geometry);
                    if (widthPx <= 0)
                    {
                        runRefusal = "The printer reports no printable area.";
                        return;
                    }

                    var sheet = InspectionSheet.Paint(laid.Blocks, widthPx, geometry.DpiX, InspectionFixture.BannerLines);

                    var decision = PrintJobPlan.Decide(geometry, sheet.WidthPx, sheet.HeightPx);
                    if (decision is PrintJobDecision.Refused refused)
                    {
                        runRefusal = string.Join(" ", refused.Reasons);
                        return;
                    }

                    var ok = (PrintJobDecision.Ready)decision;

                    // The decoded image is kept outside the handler so it is disposed after Print
                    // returns, not while GDI may still draw it.
                    page = System.Drawing.Image.FromStream(new MemoryStream(sheet.Png));
                    g.DrawImage(page, new RectangleF(
                        ok.DestinationPageUnits.Left, ok.DestinationPageUnits.Top,
                        ok.DestinationPageUnits.Width, ok.DestinationPageUnits.Height),
                        new RectangleF(
                        ok.SourcePixels.Left, ok.SourcePixels.Top,
                        ok.SourcePixels.Width, ok.SourcePixels.Height), GraphicsUnit.Pixel);
                };

                try
                {
                    document.Print();
                }
                finally
                {
                    page?.Dispose();
                }
            });

            if (runRefusal is not null)
                return Refused(printerName, report.DriverName, report.PrintableWidthMm, paperProfileMm, runRefusal);
        }
        catch (Exception ex)
        {
            // Driver or spooler exceptions become a refusal carrying the exception message.
            return Refused(printerName, report.DriverName, report.PrintableWidthMm, paperProfileMm, "The printer rejected the sheet: " + ex.Message);
        }

        return new InspectionPrintReport(
            true,
            printerName,
            report.DriverName,
            report.PrintableWidthMm,
            paperProfileMm,
            "Inspection sheet queued in Windows. This is not a fiscal coupon.");
    }

    /// <summary>The page width in points for a paper profile.</summary>
    internal static float PageWidthFor(int paperProfileMm) =>
        PrinterCapabilityPolicy.RequiredPrintableWidthMm(paperProfileMm) * 72f / 25.4f;

    /// <summary>
    /// Unlike the coupon loader, this is read fresh on every call and never cached.
    /// </summary>
    private static async Task<byte[]> InspectionEmblemAsync()
    {
        // An inspection sheet is diagnostic, so a missing emblem is tolerated
        // rather than blocking the print.
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("mf-emblem.png");
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static InspectionPrintReport Refused(string printer, string driver, int widthMm, int profileMm, string message) =>
        new(false, printer, driver, widthMm, profileMm, message);
}
