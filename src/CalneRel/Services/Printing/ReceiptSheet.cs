using CalneRel.Core.Fiscal.Document;
using SkiaSharp;

namespace CalneRel.Services.Printing;

/// <summary>The outcome of composing a receipt: either a finished sheet or the reasons it was refused.</summary>
public abstract record SheetResult
{
    /// <summary>
    /// The private constructor keeps Ready and Blocked as the only possible outcomes, so callers
    /// can match on these two cases exhaustively.
    /// </summary>
    private SheetResult()
    {
    }

    /// <summary>The composition finished. <paramref name="Sheet"/> is the composed raster that every
    /// wire format re-encodes.</summary>
    public sealed record Ready(
        RasterSheet Sheet,
        ReceiptSheetGeometry Geometry) : SheetResult;

    /// <summary>The document could not be composed for this device; nothing is printed.</summary>
    public sealed record Blocked(
        IReadOnlyList<SnapshotProblem> Problems) : SheetResult;
}

/// <summary>The paper and print-head dimensions a sheet is composed for.</summary>
public sealed record ReceiptSheetGeometry(
    float NominalWidthMm,
    float PrintableWidthMm,
    float Dpi)
{
    /// <summary>The head's width in dots: the printable width in device pixels, floored so no
    /// element is composed past the head.</summary>
    public int WidthPx => (int)MathF.Floor(PrintableWidthMm / 25.4f * Dpi);

    /// <summary>The height of a sheet <paramref name="heightPx"/> dots tall, in millimetres.</summary>
    public float HeightMmFor(int heightPx) => heightPx / Dpi * 25.4f;
}

/// <summary>Composes the fiscal coupon and refuses, rather than approximates, when it cannot.</summary>
public static class ReceiptSheet
{
    /// <summary>Validates the paper, head and emblem, lays the document out and renders it at the
    /// head's width.</summary>
    /// <param name="document"/>
    /// <param name="language"/>
    /// <param name="nominalWidthMm">What the roll is cut out as — used only to refuse honestly.</param>
    /// <param name="printableWidthMm">What the head actually prints.</param>
    /// <param name="dpi">The resolution the sheet is composed at.</param>
    /// <param name="bannerLines"/>
    /// <param name="quality"/>
    public static SheetResult Compose(
        FiscalReceiptDocument document,
        ReceiptLanguage language,
        float nominalWidthMm,
        float printableWidthMm,
        float dpi,
        IReadOnlyList<string>? bannerLines = null,
        RasterQuality quality = RasterQuality.ThermalOneBit)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Device problems are collected rather than returned one at a time, so a single refusal
        // reports every problem found.
        List<SnapshotProblem> problems = [];

        if (!ReceiptGeometry.SupportsNominalWidth(nominalWidthMm))
            problems.Add(new SnapshotProblem(
                "PaperWidth",
                $"A {nominalWidthMm:0.#} mm roll is outside the supported {58f:0}–{100f:0} mm range."));

        if (printableWidthMm < 40f)
            problems.Add(new SnapshotProblem(
                "PrintableWidth",
                $"The head prints only {printableWidthMm:0.#} mm; a coupon needs at least {40f:0} mm to carry every required element."));

        if (dpi <= 0)
            problems.Add(new SnapshotProblem("Resolution", "The printer reported no resolution."));

        SnapshotProblem? emblemProblem = FiscalEmblemGate.Validate(document.FiscalEmblemPng);
        if (emblemProblem is not null)
            problems.Add(emblemProblem);

        // Layout runs only after the paper, head, resolution and emblem all pass. A zero or
        // negative dpi therefore never reaches the width calculation or the renderer.
        if (problems.Count > 0)
            return new SheetResult.Blocked(problems);

        var layout = ReceiptLayout.Build(document, language);
        if (layout is LayoutResult.Blocked blocked)
            return new SheetResult.Blocked(blocked.Problems);

        var ready = (LayoutResult.Ready)layout;
        // At 72 mm and 203 dpi, WidthPx is floor(72 / 25.4 × 203) = floor(575.4) = 575 dots. The
        // fraction is dropped so nothing is drawn past the head.
        var g = new ReceiptSheetGeometry(nominalWidthMm, printableWidthMm, dpi);
        return new SheetResult.Ready(
            ReceiptRasterRenderer.Render(ready.Blocks, g.WidthPx, dpi, bannerLines, quality),
            g);
    }
}

/// <summary>
/// Turns the composed receipt into a PDF: the sheet's PNG is placed, unmodified in its pixels,
/// on a single page sized from the sheet's dots and the geometry's resolution.
/// </summary>
public static class ReceiptSheetPdf
{
    private const float PointsPerInch = 72f;

    public static byte[] Wrap(RasterSheet sheet, ReceiptSheetGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(geometry);

        // The page is sized from the sheet's dots at the geometry's dpi, so it prints at true
        // size. For example, 575 dots at 203 dpi gives 575 / 203 × 72 ≈ 203.9 pt.
        float widthPt = sheet.WidthPx / geometry.Dpi * PointsPerInch;
        float heightPt = sheet.HeightPx / geometry.Dpi * PointsPerInch;

        using var bytes = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(bytes,
            new SKDocumentPdfMetadata { Title = "Kupon fiskal", RasterDpi = geometry.Dpi, EncodingQuality = 101 }))
        {
            var page = pdf.BeginPage(widthPt, heightPt);
            page.Clear(SKColors.White);

            using (var image = SKImage.FromEncodedData(sheet.Png))
            {
                // If the PNG cannot be decoded, the page is still emitted, but it is blank white.
                if (image is not null)
                    page.DrawImage(image, new SKRect(0, 0, widthPt, heightPt),
                        new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None));

                // The page must be ended and the document closed before the stream is read.
                // Otherwise the PDF bytes are incomplete.
                pdf.EndPage();
                pdf.Close();
            }
        }

        // This runs after the document is disposed, so the returned array holds the finished file.
        return bytes.ToArray();
    }
}
