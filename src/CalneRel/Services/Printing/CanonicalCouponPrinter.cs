using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Services.Printing;

/// <summary>
/// The one coupon printer. It loads the persisted canonical document and prints only a document
/// that loaded without problems. It renders ONE image, and puts that same image into the PDF, the
/// ESC/POS print job, and the Windows print job. On Windows the job is also tracked by the spooler
/// until it can be confirmed printed or a spooler error is reported.
/// </summary>
public sealed class CanonicalCouponPrinter : ICanonicalCouponPrinter
{
    private readonly ICouponDocumentLoader _documents;
    private readonly CalneRel.Services.Interfaces.IPreferencesService _preferences;
    private readonly CalneRel.Services.Interfaces.IDatabaseService _database;

    public CanonicalCouponPrinter(
        ICouponDocumentLoader documents,
        CalneRel.Services.Interfaces.IPreferencesService preferences,
        CalneRel.Services.Interfaces.IDatabaseService database)
    {
        _documents = documents;
        _preferences = preferences;
        _database = database;
    }

    /// <summary>The nominal roll width in mm from the settings; 58 is the fallback.</summary>
    private async Task<int> NominalPaperMmAsync()
    {
        try
        {
            // A missing or unparsable setting throws inside ParseMm or the read, and falls back to
            // 58 mm.
            return PaperWidth.ParseMm(await _database.GetSettingAsync("printer.paper_width", null));
        }
        catch
        {
            return 58;
        }
    }

    private static ReceiptLanguage Language() =>
        ReceiptLanguagePolicy.FromUiCulture(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    /// <summary>
    /// The one loader this printer has: the transaction's canonical document, or the problems that
    /// keep it from being printed.
    /// </summary>
    private async Task<(FiscalReceiptDocument? Document, CanonicalPrintOutcome Outcome)> LoadAsync(
        CalneRel.Models.Database.Transaction transaction, bool isReprintCopy)
    {
        var loaded = await _documents.LoadAsync(transaction, isReprintCopy);
        // A document that comes with any problems is treated as not loaded, so its problems are
        // returned instead.
        return loaded.IsLoaded
            ? (loaded.Document, CanonicalPrintOutcome.Ok())
            : (null, CanonicalPrintOutcome.Fail(loaded.Problems));
    }

    /// <summary>
    /// Compose in the fiscal layer and translate nothing: the result is either a sheet plus its exact
    /// geometry, or the reasons it could not be composed.
    /// </summary>
    private static (RasterSheet? Sheet, ReceiptSheetGeometry? Geometry, CanonicalPrintOutcome Outcome) Compose(
        FiscalReceiptDocument document,
        float nominalMm,
        float printableMm,
        float dpi,
        RasterQuality quality = RasterQuality.ThermalOneBit)
    {
        switch (ReceiptSheet.Compose(document, Language(), nominalMm, printableMm, dpi, quality: quality))
        {
            case SheetResult.Ready ready:
                return (ready.Sheet, ready.Geometry, CanonicalPrintOutcome.Ok());
            case SheetResult.Blocked blocked:
                return (null, null, CanonicalPrintOutcome.Fail(blocked.Problems));
            default:
                return (null, null, CanonicalPrintOutcome.Fail(
                    "Sheet", "The coupon sheet could not be composed."));
        }
    }

    /// <summary>The density of a DIGITAL view of the coupon.</summary>
    private static float DigitalArtifactDpi => 600f;

    /// <summary>
    /// The coupon as a digital artifact, built from the SAME image the printers print.
    /// </summary>
    public async Task<(CouponArtifact? Artifact, CanonicalPrintOutcome Outcome)> RenderDigitalArtifactAsync(
        CalneRel.Models.Database.Transaction transaction, bool isReprintCopy)
    {
        var (document, loadOutcome) = await LoadAsync(transaction, isReprintCopy);
        if (document is null)
        {
            return (null, loadOutcome);
        }

        // Uses the same nominal width as printing, so the PDF shows the same layout at 600 dpi.
        var (nominalMm, printableMm, dpi) = CalneRel.Core.Printing.CouponTransportGeometry.ForDigitalArtifact(
            await NominalPaperMmAsync(), DigitalArtifactDpi);
        // High-fidelity quality: the artifact is viewed, not printed through a thermal head.
        var (sheet, geometry, outcome) = Compose(document, nominalMm, printableMm, dpi,
            RasterQuality.HighFidelity);
        // A null artifact always comes with a failing outcome from Compose.
        return (sheet is null || geometry is null ? null : new CouponArtifact(sheet, geometry), outcome);
    }

    /// <summary>
    /// The coupon as a one-page PDF wrapping the digital artifact, or a reason.
    /// </summary>
    public async Task<(byte[]? PdfBytes, CanonicalPrintOutcome Outcome)> RenderPdfAsync(
        CalneRel.Models.Database.Transaction transaction, bool isReprintCopy)
    {
        var (artifact, outcome) = await RenderDigitalArtifactAsync(transaction, isReprintCopy);
        if (artifact is null)
        {
            return (null, outcome);
        }

        try
        {
            // Writing errors become a Pdf outcome, so callers never see an exception.
            return (ReceiptSheetPdf.Wrap(artifact.Sheet, artifact.Geometry), CanonicalPrintOutcome.Ok());
        }
        catch (Exception ex)
        {
            return (null, CanonicalPrintOutcome.Fail(
                "Pdf", $"The coupon PDF could not be written: {ex.Message}"));
        }
    }

    public async Task<(System.Collections.Generic.IReadOnlyList<byte[]>? Band, CanonicalPrintOutcome Outcome)> BuildEscPosAsync(
        CalneRel.Models.Database.Transaction transaction, bool isReprintCopy)
    {
        var (document, loadOutcome) = await LoadAsync(transaction, isReprintCopy);
        if (document is null)
        {
            return (null, loadOutcome);
        }

        // ESC/POS geometry comes from the roll width alone. No driver is asked, unlike the Windows
        // path.
        var (nominalMm, printableMm, dpi) = CalneRel.Core.Printing.CouponTransportGeometry.ForEscPos(await NominalPaperMmAsync());
        var (sheet, _, outcome) = Compose(document, nominalMm, printableMm, dpi,
            RasterQuality.ThermalOneBit);
        if (sheet is null)
        {
            return (null, outcome);
        }

        try
        {
            // The raster is returned as a list of byte chunks, one command block per band.
            return (ReceiptSheetEscPos.CommandSequence(sheet, cut: true,
                bandRows: 24),
                CanonicalPrintOutcome.Ok());
        }
        catch (Exception ex)
        {
            return (null, CanonicalPrintOutcome.Fail(
                "EscPos", $"The coupon raster could not be encoded for the printer: {ex.Message}"));
        }
    }

    /// <summary>
    /// Print through Windows GDI, on the same canonical image, to the selected printer.
    /// </summary>
    // The printer state check gets a bounded wait; a printer that is not reported online is not printed to.
    public async Task<CanonicalPrintOutcome> PrintWindowsAsync(
        CalneRel.Models.Database.Transaction transaction, bool isReprintCopy)
    {
        var printerName = await _preferences.GetAsync("selected_printer", "");
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return CanonicalPrintOutcome.Fail("Printer", "No printer is selected.");
        }

        // A printer that is off, paused or offline would still accept the job, so its state is
        // confirmed first.
        if (!await WindowsPrinterProbe.WithTimeoutAsync(
                WindowsPrinterProbe.IsPrinterOnlineAsync(printerName), TimeSpan.FromSeconds(6), fallback: false))
        {
            // NotAttempted rather than Fail: nothing was sent to the spooler.
            return CanonicalPrintOutcome.NotAttempted(
                "PrinterState",
                $"The printer '{printerName}' is not ready. No fiscal receipt was queued; use the PDF fallback.");
        }

        var (document, loadOutcome) = await LoadAsync(transaction, isReprintCopy);
        if (document is null)
        {
            return loadOutcome;
        }

        // One read, so the sheet and its exact page size can never come from different widths.
        var nominalMm = await NominalPaperMmAsync();

        // Snapshot the spool BEFORE submitting, so the job this print creates can be told apart from
        // one already in the queue.
        var jobIdsBefore = WindowsPrintJobTracker.SnapshotJobIds(printerName);
        var outcome = RunPrintJob(printerName, document, nominalMm);
        // Only a job that Windows accepted is followed in the queue.
        if (outcome.Delivery != CalneRel.Core.Printing.PrintDelivery.CompletedAsFarAsWindowsCanConfirm)
        {
            return outcome;
        }

        var jobId = WindowsPrintJobTracker.FindNewJobId(printerName, jobIdsBefore);
        // An id of 0 means no new job was visible, for example one the spooler finished before the
        // lookup. In that case the result counts as success.
        if (jobId == 0)
        {
            // No visible new spool job: nothing to track.
            return CanonicalPrintOutcome.Ok();
        }

        var watched = await WindowsPrintJobTracker.TrackAsync(printerName, jobId);
        return watched switch
        {
            CalneRel.Core.Printing.PrintDelivery.SpoolerError => CanonicalPrintOutcome.SpoolerError(
                $"Windows reported an error on print job {jobId} for '{printerName}', so the coupon " +
                "was not printed. The electronic coupon is kept instead."),
            CalneRel.Core.Printing.PrintDelivery.CompletedAsFarAsWindowsCanConfirm => CanonicalPrintOutcome.Ok(),
            // Distinct from an ERROR: the job is still waiting in the queue.
            _ => CanonicalPrintOutcome.Queued(
                $"Print job {jobId} is still waiting in the '{printerName}' queue and Windows cannot " +
                "confirm it was printed. The electronic coupon is kept."),
        };
    }

    private static CanonicalPrintOutcome RunPrintJob(
        string printerName, FiscalReceiptDocument document, int nominalMm)
    {
        var problems = new System.Collections.Generic.List<SnapshotProblem>();
        var printed = false;

        try
        {
            using var printDocument = new System.Drawing.Printing.PrintDocument();
            printDocument.PrinterSettings.PrinterName = printerName;
            printDocument.DocumentName = "Fiscal Receipt";

            if (!printDocument.PrinterSettings.IsValid)
            {
                return CanonicalPrintOutcome.Fail(
                    "Printer", $"The printer '{printerName}' is not available.");
            }

            // Zero margins and OriginAtMargins false place the graphics origin at the hard margin
            // of the printable area, which is the frame Capture and the plan work in.
            printDocument.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);

            printDocument.DefaultPageSettings.Landscape = false;
            printDocument.OriginAtMargins = false;

            // Make sure THIS coupon's paper form is the one paging continues on.
            SelectPaperForm(printDocument, nominalMm, problems);

            // The head's true printable window, when the roll offers a form it fits inside.
            var headWindow = TrueHeadWindow(printDocument, nominalMm);

            // Highest resolution the driver offers.
            SelectHighestResolution(printDocument);

            printDocument.PrintPage += (_, e) =>
            {
                // Only one page is ever printed. The coupon has to fit on it, which
                // PaperLengthRefusal checks before Print.
                e.HasMorePages = false;
                var graphics = e.Graphics;
                if (graphics is null)
                {
                    problems.Add(new SnapshotProblem(
                        "Page", "The print job supplied no drawing surface."));
                    return;
                }

                // Pixel units at scale 1 make the plan's destination rectangle map one to one onto
                // device dots. Nearest-neighbour sampling with no smoothing keeps the one-bit
                // raster from turning grey.
                graphics.PageUnit = System.Drawing.GraphicsUnit.Pixel;
                graphics.PageScale = 1f;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

                var geometry = Capture(e, graphics);
                if (headWindow is { } head)
                {
                    // The sheet is laid out in the head's true window rather than the wider
                    // printable area the driver reports.
                    geometry = geometry with
                    {
                        VisibleClipBounds = new CalneRel.Core.Printing.PixelRect(
                            geometry.VisibleClipBounds.Left, geometry.VisibleClipBounds.Top,
                            head.WidthHundredths, geometry.VisibleClipBounds.Height),
                    };
                }

                // Only the horizontal dpi drives composition. Vertical scaling is left to
                // PrintJobPlan.Decide.
                var dpi = geometry.DpiX;
                var printableMm = CalneRel.Core.Fiscal.Document.ReceiptGeometry.PixelsToMillimetres(
                    CalneRel.Core.Printing.PrintJobPlan.RasterWidthForPrintableArea(geometry), dpi);
                var (sheet, _, composeOutcome) = Compose(document, nominalMm, printableMm, dpi,
                    RasterQuality.ThermalOneBit);
                if (sheet is null)
                {
                    foreach (var problem in composeOutcome.Problems)
                    {
                        problems.Add(problem);
                    }

                    return;
                }

                var decision = CalneRel.Core.Printing.PrintJobPlan.Decide(
                    geometry, sheet.WidthPx, sheet.HeightPx);
                if (decision is not CalneRel.Core.Printing.PrintJobDecision.Ready plan)
                {
                    // Any decision that is not Ready is cast to Refused, which assumes those are
                    // the only two cases.
                    foreach (var reason in ((CalneRel.Core.Printing.PrintJobDecision.Refused)decision).Reasons)
                    {
                        problems.Add(new SnapshotProblem("PrintJob", reason));
                    }

                    return;
                }

                // The PNG bytes are decoded again on every page event, and the stream stays open
                // while the image is in use, which GDI+ requires for images read from a stream.
                using var imageStream = new System.IO.MemoryStream(sheet.Png);
                using var image = System.Drawing.Image.FromStream(imageStream);
                graphics.DrawImage(
                    image,
                    new System.Drawing.RectangleF(
                        plan.DestinationPageUnits.Left, plan.DestinationPageUnits.Top,
                        plan.DestinationPageUnits.Width, plan.DestinationPageUnits.Height),
                    new System.Drawing.RectangleF(
                        plan.SourcePixels.Left, plan.SourcePixels.Top,
                        plan.SourcePixels.Width, plan.SourcePixels.Height),
                    System.Drawing.GraphicsUnit.Pixel);
                printed = true;
            };

            // The coupon must fit on one page of the selected form; if it does not, the tallest
            // matching form is tried once before the job is refused.
            var paperChangedProblem = PaperLengthRefusal(printDocument, document, nominalMm);
            // Setting the first form does not change the handler, which reads its page settings
            // only when Print runs. A retry therefore only swaps DefaultPageSettings.PaperSize
            // before Print is called.
            if (paperChangedProblem is not null)
            {
                // The second call can add a PaperForm problem to the list. If it does, the job is
                // refused before Print is called, even when the retry fits.
                SelectPaperForm(printDocument, nominalMm, problems, preferTallest: true);
                paperChangedProblem = PaperLengthRefusal(printDocument, document, nominalMm);
            }

            if (paperChangedProblem is not null)
            {
                return CanonicalPrintOutcome.Fail("PaperLength", paperChangedProblem);
            }

            if (problems.Count > 0)
            {
                return CanonicalPrintOutcome.Fail(problems);
            }

            // Print runs the PrintPage handler synchronously, so problems and printed are set by
            // the time it returns.
            printDocument.Print();
        }
        catch (Exception ex)
        {
            return CanonicalPrintOutcome.Fail("PrintJob", $"The print job failed: {ex.Message}");
        }

        // Problems recorded inside the handler take priority over printed. A page that was drawn
        // after the handler recorded a problem still counts as a failure.
        if (problems.Count > 0)
        {
            return CanonicalPrintOutcome.Fail(problems);
        }

        // Covers a run where the handler never fired, for example a job the driver dropped without
        // raising PrintPage.
        if (!printed)
        {
            return CanonicalPrintOutcome.Fail("PrintJob", "The printer never rendered the page.");
        }

        return CanonicalPrintOutcome.Ok();
    }

    /// <summary>
    /// States the paper-length problem when the coupon would be taller than the form this job is
    /// about to page against, or null when it fits or the check cannot apply.
    /// </summary>
    private static string? PaperLengthRefusal(
        System.Drawing.Printing.PrintDocument printDocument,
        FiscalReceiptDocument document, int nominalMm)
    {
        try
        {
            var current = printDocument.DefaultPageSettings;
            using var measurement = printDocument.PrinterSettings.CreateMeasurementGraphics(current);
            measurement.PageUnit = System.Drawing.GraphicsUnit.Pixel;
            measurement.PageScale = 1f;
            var clipBounds = measurement.VisibleClipBounds;
            if (clipBounds.Width <= 0f || clipBounds.Height <= 0f
                || measurement.DpiX <= 0f || measurement.DpiY <= 0f)
            {
                return null; // no readable geometry => this check cannot apply
            }

            // The sheet is laid out in the head's true window when there is one.
            if (TrueHeadWindow(printDocument, nominalMm) is { } head)
            {
                // Only the width is narrowed to the head window. The height remains the form's,
                // because the roll length does not depend on the head.
                clipBounds = new System.Drawing.RectangleF(
                    clipBounds.X, clipBounds.Y, head.WidthHundredths, clipBounds.Height);
            }

            // VisibleClipBounds is in hundredths of an inch after PageUnit is set to Pixel on a
            // measurement graphics, so it is scaled by dpi: 288 hundredths at 203 dpi gives
            // floor(584.6) = 584 px.
            var pixelWidth = (int)System.Math.Floor(clipBounds.Width / 100f * measurement.DpiX);
            if (pixelWidth <= 0)
            {
                return null;
            }

            var printableMm = CalneRel.Core.Fiscal.Document.ReceiptGeometry.PixelsToMillimetres(
                pixelWidth, measurement.DpiX);
            // Composed with the default ThermalOneBit quality, the same one the PrintPage handler
            // uses, so the measured height matches what would be drawn.
            var sheet = Compose(document, nominalMm, printableMm, measurement.DpiX).Sheet;
            if (sheet is null)
            {
                // Returning null lets Print run, and the handler's own Compose then records the
                // problems.
                return null; // the refusal belongs to the print job's own reporting path
            }

            // Converts the sheet height from device pixels to hundredths of an inch, the unit of
            // VisibleClipBounds here; despite the name it is not a pixel count. At 203 dpi a 2030
            // px sheet gives 1000, which is 10 inches.
            var pageLengthPixels = sheet.HeightPx / measurement.DpiY * 100f;
            // One hundredth of tolerance, so a sheet that matches the form height only up to float
            // rounding is not refused.
            if (pageLengthPixels <= clipBounds.Height + 1f)
            {
                return null;
            }

            // Hundredths of an inch to millimetres: 1000 hundredths × 0.254 = 254 mm. The needed
            // length is rounded up and the available length rounded down, so the message never
            // understates the gap.
            var neededMm = (int)System.Math.Ceiling(pageLengthPixels * 0.254f);
            var availableMm = (int)System.Math.Floor(clipBounds.Height * 0.254f);
            return $"The coupon is about {neededMm} mm long but the printer's tallest {nominalMm} mm " +
                   $"form is {availableMm} mm, so it cannot be printed as one document. No job was sent and " +
                   "no paper was used. Add a longer roll form in the driver (EPSON TM-T88V: Printing " +
                   "Preferences, Paper Size, User Defined).";
        }
        catch (Exception)
        {
            // Any failure while measuring lets the job go ahead instead of blocking it.
            return null;
        }
    }

    /// <summary>
    /// The head's TRUE printable window, worked out from the printable areas of the printer's paper
    /// forms. Null when the roll offers no form that fits or the forms cannot be read.
    /// </summary>
    private static CalneRel.Core.Printing.PrintJobPlan.HeadWindow? TrueHeadWindow(
        System.Drawing.Printing.PrintDocument printDocument, int nominalMm)
    {
        try
        {
            var forms = new System.Collections.Generic.List<CalneRel.Core.Printing.PrintJobPlan.PaperFormMargins>();
            foreach (System.Drawing.Printing.PaperSize size in printDocument.PrinterSettings.PaperSizes)
            {
                // Each form's printable area is read from a fresh PageSettings, so
                // DefaultPageSettings is not changed while probing.
                var copy = new System.Drawing.Printing.PageSettings(printDocument.PrinterSettings)
                {
                    PaperSize = size,
                };
                var area = copy.PrintableArea;
                forms.Add(new CalneRel.Core.Printing.PrintJobPlan.PaperFormMargins(
                    size.Width, area.X, area.Width));
            }

            return CalneRel.Core.Printing.PrintJobPlan.TrueHeadWindow(nominalMm, forms);
        }
        catch (Exception)
        {
            // Returns null so the job prints in the driver's reported printable area without the
            // narrower head window.
            return null; // unreadable driver forms: print as before, unpadded
        }
    }

    /// <summary>
    /// Selects the paper form that matches the configured roll, optionally preferring the tallest
    /// one; records a problem when no form matches or the forms cannot be read.
    /// </summary>
    private static void SelectPaperForm(
        System.Drawing.Printing.PrintDocument printDocument,
        int nominalMm,
        System.Collections.Generic.ICollection<SnapshotProblem> problems,
        bool preferTallest = false)
    {
        try
        {
            var forms = new System.Collections.Generic.List<CalneRel.Core.Printing.PrintJobPlan.PaperFormCandidate>();
            foreach (System.Drawing.Printing.PaperSize size in printDocument.PrinterSettings.PaperSizes)
            {
                forms.Add(new CalneRel.Core.Printing.PrintJobPlan.PaperFormCandidate(
                    size.Width, size.Height));
            }

            var selection = CalneRel.Core.Printing.PrintJobPlan.SelectPaperForm(
                nominalMm, forms, preferTallest);
            // The problem is only recorded and does not stop this method. RunPrintJob refuses the
            // job before Print, because problems is not empty.
            if (selection is null)
            {
                problems.Add(new SnapshotProblem(
                    "PaperForm",
                    $"The printer has no paper form matching the configured {nominalMm} mm roll, " +
                    "so the slip would be printed onto a different form. Add the form in the driver, " +
                    "or set the roll width to one the driver offers."));
                return;
            }

            foreach (System.Drawing.Printing.PaperSize size in printDocument.PrinterSettings.PaperSizes)
            {
                // The first PaperSize whose width and height both match exactly is used. Duplicate
                // forms of the same size are not told apart.
                if (size.Width != selection.Value.WidthHundredths
                    || size.Height != selection.Value.HeightHundredths)
                {
                    continue;
                }

                printDocument.DefaultPageSettings.PaperSize = size;
                return;
            }
        }
        catch (Exception ex)
        {
            problems.Add(new SnapshotProblem(
                "PaperForm", $"The printer's paper forms could not be read: {ex.Message}"));
        }
    }

    /// <summary>
    /// Pick the printer's highest resolution. Best-effort only: the layout stays valid at any
    /// pixel resolution GDI reports.
    /// </summary>
    private static void SelectHighestResolution(
        System.Drawing.Printing.PrintDocument printDocument)
    {
        try
        {
            System.Drawing.Printing.PrinterResolution? best = null;
            foreach (System.Drawing.Printing.PrinterResolution resolution in
                printDocument.PrinterSettings.PrinterResolutions)
            {
                // Driver presets such as draft or high are reported with non-positive values and
                // have no real dpi, so they are skipped.
                if (resolution.X <= 0 || resolution.Y <= 0)
                {
                    continue;
                }

                // Compared by area, X×Y, in long so that large dpi values cannot overflow int.
                if (best is null
                    || (long)resolution.X * resolution.Y > (long)best.X * best.Y)
                {
                    best = resolution;
                }
            }

            if (best is not null)
            {
                printDocument.DefaultPageSettings.PrinterResolution = best;
            }
        }
        catch (Exception)
        {
            // Best effort: the driver's resolution is kept.
        }
    }

    private static CalneRel.Core.Printing.PrintPageGeometry Capture(
        System.Drawing.Printing.PrintPageEventArgs e, System.Drawing.Graphics graphics)
    {
        var clip = graphics.VisibleClipBounds;
        var paper = e.PageSettings.PaperSize;
        return new CalneRel.Core.Printing.PrintPageGeometry
        {
            DpiX = graphics.DpiX,
            DpiY = graphics.DpiY,
            PageBounds = Rect(e.PageBounds),
            MarginBounds = Rect(e.MarginBounds),
            VisibleClipBounds = new CalneRel.Core.Printing.PixelRect(
                clip.Left, clip.Top, clip.Width, clip.Height),
            HardMarginX = e.PageSettings.HardMarginX,
            HardMarginY = e.PageSettings.HardMarginY,
            PaperWidthHundredths = paper.Width,
            PaperHeightHundredths = paper.Height,
            PaperKind = paper.PaperName ?? "",
            PaperRawKind = paper.RawKind,
            Landscape = e.PageSettings.Landscape,
            OriginAtMargins = false,
            PageUnit = graphics.PageUnit.ToString(),
            PageScale = graphics.PageScale,
            // Once per page drawn, never re-requested
            PrintPageCalls = 1,
            RequestedMorePages = false,
        };
    }

    private static CalneRel.Core.Printing.PixelRect Rect(System.Drawing.Rectangle r) =>
        new(r.Left, r.Top, r.Width, r.Height);
}
