/*
 * Turns an ordered list of receipt blocks into one PNG image of a fixed pixel width. Render
 * creates every font and line metric once and plans the shared item-table columns with PlanTable.
 * It then runs Compose twice with the same arguments. The first run has a null canvas, so every
 * draw call (written as canvas?.) is skipped while the running top still advances; that gives the
 * sheet height. The second run paints onto a white surface of exactly that height. Text helpers
 * return row counts that Compose multiplies by a line height, image helpers return pixel heights,
 * and every helper appends hit rectangles to a shared bounds list that is emptied between the two
 * runs.
 */
using QRCoder;
using SkiaSharp;
using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Services.Printing;

/// <summary>
/// Rasterises a fiscal receipt when the printer takes an image instead of
/// text. The whole receipt becomes one bitmap of the requested width: a
/// measuring pass sizes the sheet, a drawing pass paints it, and for
/// thermal output every pixel is forced to pure black or pure white
/// before the sheet is encoded as PNG.
/// </summary>
public static class ReceiptRasterRenderer
{
    /// <summary>
    /// The body line length this path is committed to.
    /// </summary>
    public const int TargetCharsPerLine = 48;

    /// <summary>
    /// The largest number of lines <see cref="Wrap"/> produces for one text.
    /// Bounded because <see cref="Wrap"/> allocates its lines eagerly.
    /// </summary>
    internal const int SafetyLineCeiling = 400;

    /// <summary>The geometry set in millimetres, expressed in pixels.</summary>
    public static int PixelsFor(float millimetres, float dpi)
        => (int)System.Math.Round(millimetres / 25.4f * dpi);

    /// <summary>
    /// Renders <paramref name="blocks"/> as one sheet. <paramref name="bannerLines"/>
    /// are drawn above the block content as a red band with white reversed text.
    /// </summary>
    public static RasterSheet Render(
        IReadOnlyList<ReceiptBlock> blocks,
        int widthPx,
        float dpi,
        IReadOnlyList<string>? bannerLines = null,
        RasterQuality quality = RasterQuality.ThermalOneBit)
    {
        // A null block list throws, and a zero or negative width is rejected before any font or
        // surface is created.
        ArgumentNullException.ThrowIfNull(blocks);
        if (widthPx <= 0) throw new ArgumentOutOfRangeException(nameof(widthPx));

        // Compose treats margin as the left edge of the content column and margin + content as its
        // right edge.
        var margin = ReceiptGeometry.SideMarginPixels(widthPx, dpi);
        var content = ReceiptGeometry.ContentWidthPixels(widthPx, dpi);

        var regular = ReceiptFonts.Regular;
        var bold = ReceiptFonts.Bold;

        // Point sizes become pixel sizes at the given dpi. Bold body text is computed from the
        // same BodyPt as regular body text, so both share one size and one line height.
        var bodySize = ReceiptTypography.PixelsFor(ReceiptTypography.BodyPt, dpi);
        var boldBodySize = ReceiptTypography.PixelsFor(ReceiptTypography.BodyPt, dpi);
        var titleSize = ReceiptTypography.PixelsFor(ReceiptTypography.TitlePt, dpi);
        var grandSize = ReceiptTypography.PixelsFor(ReceiptTypography.GrandTotalPt, dpi);

        // Each font lives until Render returns, so the measuring run and the drawing run use
        // identical metrics. If they differed, the drawn content would not match the height the
        // surface was given.
        using var body = Font(quality, regular, bodySize);
        using var boldBody = Font(quality, bold, boldBodySize, embolden: true);
        using var italicFont = Font(quality, regular, bodySize, skew: true);
        using var operatorFont = Font(quality, regular,
            ReceiptTypography.PixelsFor(ReceiptTypography.OperatorPt, dpi));
        using var footerIdentifierFont = Font(quality, bold,
            ReceiptTypography.PixelsFor(ReceiptTypography.FooterIdentifierPt, dpi));
        using var title = Font(quality, bold, titleSize, embolden: true);
        using var grand = Font(quality, bold, grandSize);
        using var grandLabel = Font(quality, bold, ReceiptTypography.PixelsFor(ReceiptTypography.GrandTotalLabelPt, dpi));
        // The banner face is 95% of the body size; for example, a 24 px body gives a 22.8 px
        // banner font.
        using var bannerFont = Font(quality, bold, bodySize * 0.95f, embolden: true);
        using var qtyFont = Font(quality, regular,
            ReceiptTypography.PixelsFor(ReceiptTypography.QtyPricePt, dpi));
        using var itemFont = Font(quality, regular, bodySize, embolden: true);
        using var sectionFont = Font(quality, bold,
            ReceiptTypography.PixelsFor(ReceiptTypography.SectionHeaderPt, dpi), embolden: true);
        using var stampFont = Font(quality, bold,
            ReceiptTypography.PixelsFor(ReceiptTypography.StampPt, dpi), embolden: true);

        // Line heights are 1.32 times the font size, so a 24 px body font gives 31.68 px rows. The
        // title spacing is set in millimetres and converted to pixels here.
        var metrics = new Metrics(
            LineHeight: bodySize * 1.32f,
            TitleLineHeight: titleSize * 1.32f,
            GrandLineHeight: grandSize * ReceiptTypography.GrandTotalLineHeightMultiplier,
            DailyFiscalNumberLineHeight: bodySize * ReceiptTypography.DailyFiscalNumberLineHeightMultiplier,
            GrandTotalSpaceBelow: ReceiptTypography.PixelsForMillimetres(0.8f, dpi),
            TitleSpaceAbove: ReceiptTypography.PixelsForMillimetres(3.2f, dpi),
            TitleSpaceBelow: ReceiptTypography.PixelsForMillimetres(1.4f, dpi),
            Dpi: dpi);
        // The columns every row shares are measured first so a name wraps
        // against the width it will actually print in.
        var table = PlanTable(blocks,
            item: itemFont, bold: boldBody, qty: qtyFont,
            margin: margin, content: content, dpi: dpi);

        // Helpers always append to this list, so the measuring run needs it as well; its entries
        // are discarded before drawing.
        var bounds = new List<DrawnBlockBounds>();
        // Measuring run: with a null canvas nothing is painted, but every helper still returns the
        // space it would use.
        var measuredHeight = Compose(null, blocks, bannerLines, margin, content, metrics, table,
                body, boldBody, operatorFont, footerIdentifierFont, title, grandLabel, grand,
                bannerFont, italicFont, qtyFont, itemFont, sectionFont, stampFont,
                quality, bounds);

        // The fractional height is rounded up to whole pixel rows, so 1203.4 px becomes a 1204-row
        // surface.
        var info = new SKImageInfo(widthPx, (int)MathF.Ceiling(measuredHeight));
        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        // A white background matters because Binarise maps light pixels to white and dark pixels
        // to black, and every helper paints only ink.
        canvas.Clear(SKColors.White);

        // Clearing the list keeps the measuring run's rectangles out of the result, so each drawn
        // part appears once.
        bounds.Clear();
        Compose(canvas, blocks, bannerLines, margin, content, metrics, table,
                body, boldBody, operatorFont, footerIdentifierFont, title, grandLabel, grand,
                bannerFont, italicFont, qtyFont, itemFont, sectionFont, stampFont,
                quality, bounds);

        // The surface is snapshotted and copied into a bitmap so Binarise can rewrite individual
        // pixels.
        using var image = surface.Snapshot();
        using var bitmap = SKBitmap.FromImage(image);
        // Only ThermalOneBit output is thresholded. HighFidelity keeps anti-aliased greys and the
        // banner colour.
        if (quality == RasterQuality.ThermalOneBit)
        {
            Binarise(bitmap);
        }

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        // The reported height is the rounded-up surface height, not the fractional measured one.
        return new RasterSheet(data.ToArray(), widthPx, info.Height, bounds);
    }

    /// <summary>
    /// Only HighFidelity gets smooth fonts. Any other quality value gets aliased ones.
    /// </summary>
    private static SKFont Font(RasterQuality quality, SKTypeface typeface,
        float size, bool embolden = false, bool skew = false)
        => quality == RasterQuality.HighFidelity
            ? ReceiptFonts.Smooth(typeface, size, embolden, skew)
            : ReceiptFonts.Aliased(typeface, size, embolden, skew);

    /// <summary>
    /// The largest size that puts <paramref name="text"/> on one row of
    /// <paramref name="maxWidth"/>, decreasing half a point down to
    /// <paramref name="floorPt"/>, or null when even the floor does not fit.
    /// </summary>
    private static SKFont? FitOneLine(SKTypeface typeface, float startPt, float floorPt, float dpi,
        float maxWidth, string text, bool embolden = false, RasterQuality quality = RasterQuality.ThermalOneBit)
    {
        // The 0.001 tolerance keeps the floor size from being skipped through float drift. From 12
        // pt down to a 9 pt floor, seven sizes are tried. A returned font belongs to the caller,
        // and every caller in Compose disposes it with using.
        for (var pt = startPt; pt >= floorPt - 0.001f; pt -= 0.5f)
        {
            var candidate = Font(quality, typeface,
                ReceiptTypography.PixelsFor(pt, dpi), embolden);
            if (candidate.MeasureText(text) <= maxWidth)
                return candidate;
            // A candidate that is too wide is released before the next half point is tried.
            candidate.Dispose();
        }
        return null;
    }

    /// <summary>
    /// The grand-total label and value fonts for one line: the value size
    /// decreases half a point from 14 pt to 8.5 pt, the label follows it at
    /// the same size and then at three quarters of it (never below 7 pt),
    /// or null when no pair fits.
    /// </summary>
    private static (SKFont Label, SKFont Value)? FitGrandTotal(SKTypeface typeface,
        float dpi, float content, string left, string right,
        RasterQuality quality = RasterQuality.ThermalOneBit)
    {
        // Every size is tried with the label equal to the value before any reduced label ratio is
        // tried. A same-size pair at a small size therefore beats a reduced label at a larger one.
        foreach (var ratio in new[] { 1f, ReceiptTypography.ReducedLabelRatio })
        {
            // The 8.499 bound makes sure 8.5 pt is still tried despite float drift. The label size
            // is pt × ratio, raised to MinimumLegiblePt when smaller.
            for (var pt = ReceiptTypography.GrandTotalPt; pt >= 8.499f; pt -= 0.5f)
            {
                var labelPt = MathF.Max(ReceiptTypography.MinimumLegiblePt, pt * ratio);
                var label = Font(quality, typeface,
                    ReceiptTypography.PixelsFor(labelPt, dpi));
                var value = Font(quality, typeface,
                    ReceiptTypography.PixelsFor(pt, dpi));
                // The test is the same one Compose uses before calling this method, and it matches
                // the two-space gap TwoColumn draws for two-column rows.
                if (FitsTwoColumn(left, right, label, value, content))
                    return (label, value);
                // On a miss, both fonts are released. On success, the caller owns both and
                // disposes them after drawing.
                label.Dispose();
                value.Dispose();
            }
        }
        return null;
    }

    /// <summary>
    /// The table the receipt carries ahead of its rows: the quantity column
    /// measured against its widest quantity, the amount column against its
    /// widest amount, the name left and flowing.
    /// </summary>
    private static ItemRowPlan PlanTable(IReadOnlyList<ReceiptBlock> blocks, SKFont item, SKFont bold, SKFont qty,
        float margin, float content, float dpi)
    {
        // Each running maximum stays at zero when no block of that kind contributes a width.
        var widestName = 0f;
        var widestAmount = 0f;
        var widestQtyPrice = 0f;
        var widestRowAmount = 0f;
        var widestQuantity = 0f;
        var widestTaxCode = 0f;
        foreach (var block in blocks)
        {
            switch (block)
            {
                // Header texts are measured in the bold font, which Three draws column headers
                // with.
                case ReceiptBlock.ColumnHeader header:
                    widestName = MathF.Max(widestName, bold.MeasureText(header.Item ?? ""));
                    widestAmount = MathF.Max(widestAmount, bold.MeasureText(header.Amount ?? ""));
                    widestQtyPrice = MathF.Max(widestQtyPrice, bold.MeasureText(header.QtyPrice ?? ""));
                    break;
                // Row amounts and tax codes are measured in the item font and quantities in the
                // quantity font, which are the fonts Three uses for those cells.
                case ReceiptBlock.ItemRow row:
                    widestRowAmount = MathF.Max(widestRowAmount, item.MeasureText(row.Amount ?? ""));
                    widestQuantity = MathF.Max(widestQuantity, qty.MeasureText(row.QtyPrice ?? ""));
                    // Blank tax codes are skipped, just as Three draws and bounds a tax code only
                    // when it is not whitespace.
                    if (!string.IsNullOrWhiteSpace(row.TaxCode))
                        widestTaxCode = MathF.Max(widestTaxCode, item.MeasureText(row.TaxCode));
                    break;
            }
        }

        // An empty or whitespace tax code reserves no slot.
        var taxReserve = widestTaxCode <= 0
            ? 0f
            : ReceiptTypography.PixelsForMillimetres(ReceiptTypography.TaxCodeGapMm, dpi) + widestTaxCode;

        // Both values are derived from dpi, so they keep the same physical size at any resolution.
        var gutter = ReceiptGeometry.ColumnGutterPixels(dpi);
        var minimumName = ReceiptGeometry.MinimumNameColumnPixels(dpi);

        // The rows' own widths are tried first; when the header does not fit
        // them, the columns are widened to hold the header as well.
        var first = ReceiptTableFit.Plan(margin, content,
            widestRowAmount + taxReserve, taxReserve, widestQuantity,
            gutter, minimumName);
        // The row-width plan is kept only if the header texts also fit it. Right-aligned at
        // QtyPriceRight, the header quantity text must start at least one gutter after the header
        // name ends. Right-aligned at TaxCodeRight, the header amount must start at least one
        // gutter after QtyPriceRight. For example, with NameLeft 10, widest header name 80 and
        // gutter 8, QtyPriceRight minus the header quantity width must be at least 98.
        if (first.QtyPriceRight - widestQtyPrice >= first.NameLeft + widestName + gutter &&
            first.TaxCodeRight - widestAmount >= first.QtyPriceRight + gutter)
            return first;

        // Fallback plan: each numeric column takes the larger of its header width and its row
        // width. The amount column keeps the tax-code reserve on top of the row amounts.
        return ReceiptTableFit.Plan(margin, content,
            MathF.Max(widestAmount, widestRowAmount + taxReserve), taxReserve,
            MathF.Max(widestQtyPrice, widestQuantity), gutter, minimumName);
    }

    /// <summary>
    /// Writes every pixel darker than <paramref name="threshold"/> as pure
    /// black and the rest as pure white, so no grey from anti-aliasing or
    /// alpha blending survives.
    /// </summary>
    internal static void Binarise(SKBitmap bitmap, byte threshold = 160)
    {
        // A null bitmap is ignored rather than thrown on.
        if (bitmap is null) return;

        // The loop edits a local array. The result reaches the bitmap only through the assignment
        // after the loop.
        var pixels = bitmap.Pixels;
        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = pixels[i];
            // Luminance uses the 0.299/0.587/0.114 weighting, and alpha is not considered. The
            // banner colour (198, 40, 40) gives 59.2 + 23.48 + 4.56 = 87.24, which is below 160,
            // so on thermal output the band becomes solid black and its white text stays white.
            var luminance = 0.299f * pixel.Red + 0.587f * pixel.Green + 0.114f * pixel.Blue;
            // Every output pixel is opaque pure black or pure white. A grey of 128 turns black,
            // and a grey of 200 turns white.
            pixels[i] = luminance < threshold ? SKColors.Black : SKColors.White;
        }

        bitmap.Pixels = pixels;
    }

    /// <summary>
    /// Draws (or measures, when <paramref name="canvas"/> is null) the whole
    /// sheet top-down and returns its height.
    /// </summary>
    private static float Compose(SKCanvas? canvas,
        IReadOnlyList<ReceiptBlock> blocks,
        IReadOnlyList<string>? bannerLines,
        float margin, float content, Metrics metrics, ItemRowPlan table,
        SKFont body, SKFont boldBody, SKFont operatorFont, SKFont footerIdentifierFont,
        SKFont title, SKFont grandLabel, SKFont grand, SKFont bannerFont,
        SKFont italicFont, SKFont qtyFont, SKFont itemFont, SKFont sectionFont,
        SKFont stampFont,
        RasterQuality quality,
        List<DrawnBlockBounds> bounds)
    {
        // Anti-aliasing is off on every paint, so glyph edges stay hard before any thresholding.
        using var ink = new SKPaint { Color = SKColors.Black, IsAntialias = false };
        using var reversed = new SKPaint { Color = SKColors.White, IsAntialias = false };
        using var banner = new SKPaint { Color = new SKColor(0xC6, 0x28, 0x28), IsAntialias = false };
        // Top is the running vertical cursor in pixels. Every block adds the space it consumed to
        // it.
        var top = ReceiptGeometry.TopMarginPixels(metrics.Dpi);

        // The banner: a coloured field with white reversed text, followed by
        // one blank line.
        if (bannerLines is not null && bannerLines.Count > 0)
        {
            var bannerTop = top;
            // This first estimate is replaced once the lines are wrapped, because a long banner
            // line can take several rows.
            var bannerHeight = (bannerLines.Count + 1) * metrics.LineHeight;
            var wrapped = new List<string>();
            foreach (var line in bannerLines)
                wrapped.AddRange(Wrap(line, bannerFont, content, SafetyLineCeiling));
            // The band is one row taller than the wrapped text. Text starts one row down, so the
            // extra row sits above the text. Two wrapped lines at 31.68 px give a 95.04 px band.
            bannerHeight = (wrapped.Count + 1) * metrics.LineHeight;
            // The band spans the full sheet width from x = 0, not only the content column.
            canvas?.DrawRect(new SKRect(0, bannerTop,
                margin * 2 + content, bannerTop + bannerHeight), banner);
            var y = bannerTop + metrics.LineHeight;
            foreach (var line in wrapped)
            {
                // Each wrapped line is centred in the content column and painted in white over the
                // band.
                canvas?.DrawText(line, margin + content / 2f, Baseline(y, bannerFont),
                    SKTextAlign.Center, bannerFont, reversed);
                y += metrics.LineHeight;
            }

            bounds.Add(new DrawnBlockBounds("Banner", bannerTop, bannerTop + bannerHeight,
                0, margin * 2 + content));
            // One empty row separates the band from the first block.
            top = bannerTop + bannerHeight + metrics.LineHeight;
        }

        // Before records where each block starts, so the generic bounds entry after the switch can
        // span the whole block.
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var before = top;

            switch (block)
            {
                case ReceiptBlock.BusinessLogo logo:
                    // Image helpers return pixel heights that are added directly, unlike text
                    // helpers, whose row counts are multiplied by a line height.
                    top += DrawBusinessLogo(
                        canvas, logo.Png, metrics.Dpi, margin, content, top, bounds);
                    break;

                case ReceiptBlock.FiscalEmblem emblem:
                    top += DrawFiscalEmblem(
                        canvas, emblem.Png, metrics.Dpi, margin, content, top, bounds);
                    break;

                case ReceiptBlock.Qr qr:
                    top += DrawQr(canvas, qr.Payload, margin, content, metrics.Dpi, top, bounds);
                    break;

                case ReceiptBlock.Rule rule:
                    // A rule takes 0.6 of a body row. DrawRule places the bar 0.3 of a row below
                    // top, inside that space.
                    DrawRule(canvas, rule, margin, content, top, metrics.LineHeight, metrics.Dpi);
                    top += metrics.LineHeight * 0.6f;
                    break;

                case ReceiptBlock.Stamp stamp:
                    // The stamp row height is rounded to whole pixels; for example, a 30 px stamp
                    // font gives 39.6, rounded to 40.
                    var stampLine = MathF.Round(stampFont.Size * 1.32f);
                    top += stampLine * Centre(canvas, stamp.Text, stampFont, ink,
                        margin, content, top, stampLine);
                    break;

                case ReceiptBlock.Title heading:
                    top += metrics.TitleSpaceAbove;
                    // A title wider than the line is shrunk onto one line
                    // rather than wrapped; the leading follows the fitted size.
                    using (var fitted = title.MeasureText(heading.Text ?? "") <= content ? null
                        : FitOneLine(title.Typeface, ReceiptTypography.TitlePt, ReceiptTypography.MinimumTitlePt, metrics.Dpi, content, heading.Text ?? "",
                            embolden: true, quality))
                    {
                        // Fitted is null either when the title fits at its nominal size or when no
                        // size down to MinimumTitlePt fits. In the second case, the nominal title
                        // font is used and Centre wraps the text over several rows.
                        var face = fitted ?? title;
                        var line = fitted is null ? metrics.TitleLineHeight
                            : MathF.Round(fitted.Size * 1.32f);
                        top += line * Centre(canvas, heading.Text, face, ink,
                            margin, content, top, line);
                        // The title looks one block ahead. Before a Stamp, only a fraction of the
                        // usual space below the title is kept.
                        var next = blocks.Count > i + 1 ? blocks[i + 1] : null;
                        top += next is ReceiptBlock.Stamp
                            ? metrics.TitleSpaceBelow * ReceiptTypography.StampTitleGapFraction
                            : metrics.TitleSpaceBelow;
                        // Leaving the using block releases the fitted font after its last use.
                        break;
                    }

                case ReceiptBlock.OriginalReference original:
                    // Trim removes the separating space when a label or value is empty, so an
                    // empty part adds no stray padding.
                    var referenceLine = (original.NumberLabel + " " + original.NumberText).Trim();
                    var dateLine = (original.DateLabel + " " + original.DateText).Trim();
                    // The first attempt measures reference and date with a space between them as
                    // one string, at sizes down to MinimumLegiblePt.
                    using (var joined = FitOneLine(body.Typeface, ReceiptTypography.OriginalReferencePt, ReceiptTypography.MinimumLegiblePt, metrics.Dpi,
                              content, referenceLine + " " + dateLine, quality: quality))
                    using (var stacked = joined is null ? FitOneLine(body.Typeface, ReceiptTypography.OriginalReferencePt, ReceiptTypography.MinimumLegiblePt, metrics.Dpi,
                              content, referenceLine + dateLine, quality: quality) : null)
                    {
                        // When neither attempt fits, the default bold label and body value are
                        // used. TwoColumn then stacks the date under the reference.
                        var fit = joined ?? stacked;
                        // The gap passed to TwoColumn matches what was measured: a space for the
                        // joined fit, and no space for the second attempt. With no gap, TwoColumn
                        // can still keep both parts on one row, pushed to the left and right
                        // edges. When nothing fits, the bold body font is used for the reference
                        // and the body font for the date.
                        top += metrics.LineHeight * TwoColumn(canvas, referenceLine, dateLine,
                            fit ?? boldBody, fit ?? body, ink, margin, content, top, metrics.LineHeight,
                            bounds, kind: "OriginalReference", gapText: joined is null ? "" : " ");
                        break;
                    }

                // Only non-section centred text reaches this case. Sections fall through to the
                // next case, which depends on this guarded case coming first.
                case ReceiptBlock.Centered centered when !centered.Section:
                    top += metrics.LineHeight * Centre(canvas, centered.Text,
                        centered.Emphasis ? boldBody : body, ink, margin, content, top, metrics.LineHeight);
                    break;

                // Reached only for Centered blocks whose Section flag is set, because the guarded
                // case above takes the others.
                case ReceiptBlock.Centered sectionHeading:
                    // A section heading is drawn in its own larger face with
                    // a leading that follows that size.
                    var headingSize = MathF.Round(sectionFont.Size * 1.32f);
                    top += headingSize * Centre(canvas, sectionHeading.Text,
                        sectionFont, ink, margin, content, top, headingSize);
                    break;

                case ReceiptBlock.LeftAligned left:
                    var weightFont = left.Emphasis ? boldBody : body;
                    top += metrics.LineHeight * Align(canvas, left.Text,
                        weightFont, ink, margin, content, top, metrics.LineHeight, SKTextAlign.Left);
                    break;

                case ReceiptBlock.LabelledLeft pair:
                    // LeftPair keeps the label on the first row and either places the value beside
                    // it or wraps the value onto the rows below.
                    top += metrics.LineHeight * LeftPair(canvas, pair.Label, pair.Value,
                        pair.LabelEmphasis ? boldBody : body, body, ink, margin, content, top,
                        metrics.LineHeight, bounds, kind: "Nuikf");
                    break;

                case ReceiptBlock.Operator operatorLine:
                    // Operator text is right-aligned at the content edge in its own font.
                    top += metrics.LineHeight * Align(canvas, operatorLine.Text, operatorFont, ink,
                        margin, content, top, metrics.LineHeight, SKTextAlign.Right);
                    break;

                case ReceiptBlock.Spacer spacer:
                    // A negative spacer is treated as zero, so the cursor never moves upward.
                    top += ReceiptTypography.PixelsForMillimetres(
                        Math.Max(0, spacer.Millimetres), metrics.Dpi);
                    break;

                case ReceiptBlock.DailyFiscalNumber dailyFiscalNumber:
                    // Shrunk onto one line when it does not fit at the body
                    // size; the leading follows whatever size was measured.
                    using (var fittedNumber = body.MeasureText(dailyFiscalNumber.Text ?? "") <= content ? null
                        : FitOneLine(body.Typeface, ReceiptTypography.BodyPt, ReceiptTypography.MinimumLegiblePt, metrics.Dpi, content,
                            dailyFiscalNumber.Text ?? "", quality: quality))
                    {
                        // As with titles, a null fittedNumber means the text either fits at body
                        // size or no size fits, in which case the body font wraps it. The row
                        // height scales with the size actually used.
                        var numberFace = fittedNumber ?? body;
                        var numberLine = fittedNumber is null
                            ? metrics.DailyFiscalNumberLineHeight
                            : fittedNumber.Size * ReceiptTypography.DailyFiscalNumberLineHeightMultiplier;
                        top += numberLine * Centre(canvas, dailyFiscalNumber.Text,
                            numberFace, ink, margin, content, top, numberLine);
                        break;
                    }

                case ReceiptBlock.FooterIdentifier footerIdentifier:
                    // Label and value share one font, so only their positions differ.
                    top += metrics.LineHeight * TwoColumn(canvas, footerIdentifier.Label, footerIdentifier.Value,
                        footerIdentifierFont, footerIdentifierFont, ink, margin, content, top,
                        metrics.LineHeight, bounds, kind: "FooterIdentifier");
                    break;

                case ReceiptBlock.LabelledCentered pair:
                    // Label and value become one centred string joined by a colon, so a long pair
                    // wraps as ordinary text.
                    top += metrics.LineHeight * Centre(canvas, pair.Label + ": " + pair.Value,
                        pair.Emphasis ? boldBody : body, ink, margin, content, top, metrics.LineHeight);
                    break;

                case ReceiptBlock.RightAligned right:
                    top += metrics.LineHeight * Align(canvas, right.Text, body, ink,
                        margin, content, top, metrics.LineHeight, SKTextAlign.Right);
                    break;

                case ReceiptBlock.ColumnHeader header:
                    // Header amounts are right-aligned at TaxCodeRight, while row amounts end at
                    // NumericAmountRight. The header caption therefore spans both the amount
                    // column and the tax-code slot.
                    top += metrics.LineHeight * Three(canvas,
                        header.Item, header.QtyPrice, header.Amount, boldBody, ink, table,
                        margin, content, top, metrics.LineHeight, bounds, kind: "ColumnHeader",
                        rightAnchor: table.TaxCodeRight);
                    break;

                case ReceiptBlock.ItemRow row:
                    var rowLine = metrics.LineHeight;
                    // Item rows draw the quantity cell in the quantity font and everything else in
                    // the item font.
                    top += rowLine * Three(canvas, row.Name, row.QtyPrice, row.Amount,
                        itemFont, ink, table, margin, content, top, rowLine, bounds,
                        kind: "ItemRow", taxCode: row.TaxCode, middleFont: qtyFont);
                    break;

                // Narrowing the width to NumericAmountRight - margin makes the discount value end
                // at the amount column instead of the content edge. Indented discounts get two
                // leading spaces.
                case ReceiptBlock.DiscountRow discount:
                    // The reduction is an ordinary line, indented under its
                    // item, ending at the amount column.
                    top += metrics.LineHeight * TwoColumn(canvas,
                        (discount.Indented ? "  " : "") + discount.Label, discount.Amount,
                        italicFont, italicFont, ink, margin, table.NumericAmountRight - margin,
                        top, metrics.LineHeight, bounds,
                        kind: discount.Indented ? "DiscountRow.Item" : "DiscountRow.Invoice",
                        gapText: "  ");
                    break;

                case ReceiptBlock.CorrectionReasonLine reason:
                    // The label and text are joined with a colon into one italic string, centred
                    // and wrapped as free text.
                    top += metrics.LineHeight * Centre(canvas,
                        reason.Label + ": " + reason.Text,
                        italicFont, ink, margin, content, top, metrics.LineHeight);
                    break;

                case ReceiptBlock.TwoColumn two:
                    // A grand total that does not fit its line at the nominal
                    // sizes is drawn with a fitted label/value pair.
                    var grandTotal = two.Weight == ReceiptRowWeight.GrandTotal;
                    // A fitted pair is searched for only when a grand total does not fit at the
                    // nominal sizes. If none fits, splitTotal stays null and the nominal fonts
                    // wrap in TwoColumn.
                    var splitTotal = grandTotal && !FitsTwoColumn(two.Label, two.Value, grandLabel, grand, content)
                        ? FitGrandTotal(grand.Typeface, metrics.Dpi, content, two.Label, two.Value, quality) : null;
                    // For rows that are not grand totals, the label is drawn in the same font as
                    // the value.
                    var valueFont = splitTotal?.Value
                        ?? (two.Weight == ReceiptRowWeight.Emphasis ? boldBody
                            : two.Weight == ReceiptRowWeight.GrandTotal ? grand : body);
                    var labelFont = splitTotal?.Label
                        ?? (grandTotal ? grandLabel : valueFont);
                    // A fitted grand total gets a row height that scales with its fitted value
                    // size rather than the nominal grand-total line height.
                    var rowLineHeight = grandTotal
                        ? (splitTotal is null ? metrics.GrandLineHeight : splitTotal.Value.Value.Size * ReceiptTypography.GrandTotalLineHeightMultiplier)
                        : metrics.LineHeight;
                    // Rows aligned to the amount column use a width ending at NumericAmountRight,
                    // so their values line up with item amounts.
                    top += rowLineHeight * TwoColumn(canvas, two.Label, two.Value,
                        labelFont, valueFont, ink, margin,
                        two.AlignToAmountColumn ? table.NumericAmountRight - margin : content, top, rowLineHeight, bounds,
                        kind: grandTotal ? "GrandTotal" : two.AlignToAmountColumn ? "Subtotal" : "TwoColumn", gapText: "  ");
                    if (grandTotal) top += metrics.GrandTotalSpaceBelow;
                    // The fitted fonts belong to this block and are released here. The nominal
                    // fonts belong to Render.
                    splitTotal?.Label.Dispose();
                    splitTotal?.Value.Dispose();
                    break;

                case ReceiptBlock.FreeText free:
                    top += metrics.LineHeight * Centre(canvas, free.Text, body, ink,
                        margin, content, top, metrics.LineHeight);
                    break;
            }

            // The excluded kinds record their own finer rectangles inside their helpers. Every
            // other block, LabelledLeft and FooterIdentifier included, also gets one rectangle
            // from before to top across the content column.
            if (block is not ReceiptBlock.ColumnHeader and not ReceiptBlock.ItemRow
                and not ReceiptBlock.Qr and not ReceiptBlock.FiscalEmblem
                and not ReceiptBlock.BusinessLogo and not ReceiptBlock.TwoColumn
                and not ReceiptBlock.DiscountRow
                and not ReceiptBlock.OriginalReference)
                bounds.Add(new DrawnBlockBounds(block.GetType().Name, before, top, margin, margin + content));
        }

        // The bottom margin is added here, so the value returned by the measuring run is the full
        // sheet height.
        return top + ReceiptGeometry.BottomMarginPixels(metrics.Dpi);
    }

    /// <summary>The edge length of the drawn QR code in pixels.</summary>
    private static float QrWidth(float content, float dpi)
        => ReceiptGeometry.QrEdgePixels(content, dpi);

    /// <summary>
    /// Greedy word wrap. A word longer than the line is broken inside, so
    /// nothing is ever silently dropped off the right edge.
    /// <paramref name="maxLines"/> caps how many lines are produced.
    /// </summary>
    internal static IReadOnlyList<string> Wrap(string? text, SKFont font, float maxWidth,
        int maxLines = SafetyLineCeiling)
    {
        // Null becomes empty and trailing whitespace is dropped before anything is measured.
        text = (text ?? "").TrimEnd();
        // Empty text, a non-positive width or a non-positive cap each give a single line. Callers
        // therefore always get at least one line.
        if (text.Length == 0 || maxWidth <= 0 || maxLines <= 0) return new[] { text };
        // Text that already fits is returned unchanged as one line, without the prefix search.
        if (font.MeasureText(text) <= maxWidth) return new[] { text };

        var lines = new List<string>();
        var rest = text;
        // Text still left once maxLines lines exist is not returned.
        while (rest.Length > 0 && lines.Count < maxLines)
        {
            if (font.MeasureText(rest) <= maxWidth)
            {
                lines.Add(rest);
                rest = "";
                break;
            }

            // Find the longest prefix that still fits.
            var cut = 1;
            // Prefixes are tried from the longest down, and the first one that fits sets cut. If
            // not even one character fits, cut stays 1, so each pass still consumes at least one
            // character.
            for (var i = rest.Length - 1; i > 0; i--)
            {
                if (font.MeasureText(rest[..i]) <= maxWidth) { cut = i; break; }
            }

            // The search for a space starts at cut, so a space sitting exactly where the width ran
            // out is also used. For "Coffee beans 250g" with 14 characters fitting, cut is 14, the
            // last space is at index 12, and the lines are "Coffee beans" and "250g".
            var breakAt = rest.LastIndexOf(' ', Math.Min(cut, rest.Length - 1));
            // With no space after the first character, the word is cut at the fitting prefix and
            // continues on the next line.
            var end = breakAt > 0 ? breakAt : cut;
            lines.Add(rest[..end].TrimEnd());
            // Leading spaces of the remainder are dropped so the next line does not start
            // indented.
            rest = rest[end..].TrimStart();
        }

        return lines;
    }

    /// <summary>
    /// The baseline for a line whose top is <paramref name="y"/>: the top
    /// moved down by the font's ascent.
    /// </summary>
    private static float Baseline(float y, SKFont font)
        => y - font.Metrics.Ascent;

    private static int Centre(SKCanvas? canvas, string text, SKFont font, SKPaint? ink,
        float margin, float content, float y, float lineHeight)
        => Align(canvas, text, font, ink, margin, content, y, lineHeight, SKTextAlign.Center);

    /// <summary>
    /// Align returns the number of rows used, at least one, and the caller multiplies that by the
    /// row height it passed.
    /// </summary>
    private static int Align(SKCanvas? canvas, string text, SKFont font, SKPaint? ink,
        float margin, float content, float y, float lineHeight, SKTextAlign align)
    {
        // Wrapping uses the full content width and the default line ceiling.
        var lines = Wrap(text ?? "", font, content);
        // The x anchor depends on the alignment: the left margin, the right content edge, or the
        // column centre.
        var left = align switch
        {
            SKTextAlign.Left => margin,
            SKTextAlign.Right => margin + content,
            _ => margin + content / 2f,
        };
        var y2 = y;
        foreach (var line in lines)
        {
            canvas?.DrawText(line, left, Baseline(y2, font), align, font, ink);
            y2 += lineHeight;
        }
        return Math.Max(1, lines.Count);
    }

    /// <summary>
    /// The label always takes the first row unwrapped. The value follows after a space measured in
    /// the value font when it fits; otherwise it wraps from the left margin on the rows below.
    /// </summary>
    private static int LeftPair(SKCanvas? canvas, string label, string value,
        SKFont labelFont, SKFont valueFont, SKPaint? ink, float margin, float content,
        float y, float lineHeight, List<DrawnBlockBounds> bounds, string kind)
    {
        label ??= "";
        value ??= "";

        var labelWidth = labelFont.MeasureText(label);
        var gap = valueFont.MeasureText(" ");
        var valueWidth = content - labelWidth - gap;
        canvas?.DrawText(label, margin, Baseline(y, labelFont), SKTextAlign.Left, labelFont, ink);
        bounds.Add(new DrawnBlockBounds(kind + ".Label", y, y + lineHeight, margin, margin + labelWidth));

        // A label as wide as the content leaves no positive width for the value, which sends the
        // value to the rows below.
        if (valueWidth > 0 && valueFont.MeasureText(value) <= valueWidth)
        {
            var valueLeft = margin + labelWidth + gap;
            canvas?.DrawText(value, valueLeft, Baseline(y, valueFont), SKTextAlign.Left, valueFont, ink);
            bounds.Add(new DrawnBlockBounds(kind + ".Value", y, y + lineHeight, valueLeft,
                valueLeft + valueFont.MeasureText(value)));
            return 1;
        }

        var valueLines = Wrap(value, valueFont, content);
        var valueY = y + lineHeight;
        var widest = 0f;
        foreach (var line in valueLines)
        {
            canvas?.DrawText(line, margin, Baseline(valueY, valueFont), SKTextAlign.Left, valueFont, ink);
            widest = MathF.Max(widest, valueFont.MeasureText(line));
            valueY += lineHeight;
        }
        bounds.Add(new DrawnBlockBounds(kind + ".Value", y + lineHeight, valueY, margin, margin + widest));
        // The count is one label row plus the value rows; a value wrapped onto two rows gives 3.
        return 1 + Math.Max(1, valueLines.Count);
    }

    private static int TwoColumn(SKCanvas? canvas, string left, string right,
        SKFont leftFont, SKFont rightFont, SKPaint? ink, float margin, float content,
        float y, float lineHeight, List<DrawnBlockBounds> bounds, string kind,
        string gapText = "  ")
    {
        left ??= "";
        right ??= "";

        // The gap is measured in the label font, the same way FitsTwoColumn measures it.
        var gap = leftFont.MeasureText(gapText);
        var leftWidth = leftFont.MeasureText(left);
        var rightWidth = rightFont.MeasureText(right);
        // When everything fits, the label is left-aligned and the value right-aligned on the same
        // row.
        if (leftWidth + gap + rightWidth <= content)
        {
            canvas?.DrawText(left, margin, Baseline(y, leftFont), SKTextAlign.Left, leftFont, ink);
            canvas?.DrawText(right, margin + content, Baseline(y, rightFont), SKTextAlign.Right, rightFont, ink);
            bounds.Add(new DrawnBlockBounds(kind + ".Label", y, y + lineHeight, margin, margin + leftWidth));
            bounds.Add(new DrawnBlockBounds(kind + ".Value", y, y + lineHeight,
                margin + content - rightWidth, margin + content));
            return 1;
        }

        // When both parts do not fit one line, gap included, each part
        // wraps on its own and the value follows below the label.
        var leftLines = Wrap(left, leftFont, content);
        var after = y;
        var widestLeft = 0f;
        foreach (var line in leftLines)
        {
            canvas?.DrawText(line, margin, Baseline(after, leftFont), SKTextAlign.Left, leftFont, ink);
            widestLeft = MathF.Max(widestLeft, leftFont.MeasureText(line));
            after += lineHeight;
        }
        bounds.Add(new DrawnBlockBounds(kind + ".Label", y, after, margin, margin + widestLeft));

        var rightLines = Wrap(right, rightFont, content);
        // Value rows start below the last label row and stay right-aligned at the content edge.
        var rightTop = after;
        var widestRight = 0f;
        foreach (var line in rightLines)
        {
            canvas?.DrawText(line, margin + content, Baseline(after, rightFont), SKTextAlign.Right, rightFont, ink);
            widestRight = MathF.Max(widestRight, rightFont.MeasureText(line));
            after += lineHeight;
        }
        bounds.Add(new DrawnBlockBounds(kind + ".Value", rightTop, after,
            margin + content - widestRight, margin + content));
        // The row count is derived from the vertical advance and rounded against float drift; two
        // label rows plus one value row give 3.
        return (int)MathF.Round((after - y) / lineHeight);
    }

    private static int Three(SKCanvas? canvas, string left, string middle, string right, SKFont font,
        SKPaint? ink, ItemRowPlan table, float margin, float content, float y, float lineHeight,
        List<DrawnBlockBounds> bounds, string kind, string? taxCode = null, float? rightAnchor = null, SKFont? middleFont = null)
    {
        left ??= "";
        middle ??= "";
        right ??= "";
        // Column headers pass TaxCodeRight here; item rows leave it null and end at
        // NumericAmountRight.
        var amountRight = rightAnchor ?? table.NumericAmountRight;
        var middleWidth = (middleFont ?? font).MeasureText(middle);
        var rightWidth = font.MeasureText(right);

        // When table.Stacked is set, the name wraps across the whole content width and the numbers
        // move below it. Otherwise the name wraps inside the name column.
        var nameLines = Wrap(left ?? "", font, table.Stacked ? content : table.NameWidth);
        var first = table.Stacked ? y + nameLines.Count * lineHeight : y;
        // In StackedOperatorBelow mode, the amount and tax code sit one row below the quantity.
        var amountLine = table.Mode == ItemRowMode.StackedOperatorBelow ? first + lineHeight : first;

        // The quantity is right-aligned at QtyPriceRight in the middle font when one is given.
        canvas?.DrawText(middle, table.QtyPriceRight, Baseline(first, middleFont ?? font),
            SKTextAlign.Right, middleFont ?? font, ink);
        canvas?.DrawText(right, amountRight, Baseline(amountLine, font), SKTextAlign.Right, font, ink);
        if (!string.IsNullOrWhiteSpace(taxCode))
            canvas?.DrawText(taxCode, table.TaxCodeRight, Baseline(amountLine, font),
                SKTextAlign.Right, font, ink);

        var after = y;
        var widest = 0f;
        foreach (var line in nameLines)
        {
            canvas?.DrawText(line, table.NameLeft, Baseline(after, font), SKTextAlign.Left, font, ink);
            widest = MathF.Max(widest, font.MeasureText(line));
            after += lineHeight;
        }
        bounds.Add(new DrawnBlockBounds(kind + ".Name", y, y + nameLines.Count * lineHeight,
            table.NameLeft, table.NameLeft + widest));
        bounds.Add(new DrawnBlockBounds(kind + ".QtyPrice", first, first + lineHeight,
            table.QtyPriceRight - middleWidth, table.QtyPriceRight));
        bounds.Add(new DrawnBlockBounds(kind + ".Amount", amountLine, amountLine + lineHeight,
            amountRight - rightWidth, amountRight));
        if (!string.IsNullOrWhiteSpace(taxCode))
            bounds.Add(new DrawnBlockBounds(kind + ".TaxCode", amountLine, amountLine + lineHeight,
                table.TaxCodeRight - font.MeasureText(taxCode), table.TaxCodeRight));
        // The returned rows are the name rows plus the rows the plan adds: none for SingleLine,
        // one for Stacked, two for any other mode. A two-row name in Stacked mode returns 3.
        return nameLines.Count
            + (table.Mode switch
            {
                ItemRowMode.SingleLine => 0,
                ItemRowMode.Stacked => 1,
                _ => 2,
            });
    }

    /// <summary>
    /// Draws a horizontal rule across the content width: one solid bar for
    /// solid and heavy rules, a row of dashes otherwise.
    /// </summary>
    private static void DrawRule(SKCanvas? canvas, ReceiptBlock.Rule rule, float margin, float content,
        float y, float lineHeight, float dpi)
    {
        // Nothing happens while measuring; Compose itself advances the cursor for a rule.
        if (canvas is null) return;

        var thickness = ReceiptRuleMetrics.ThicknessPixels(rule.Style, dpi);
        // The bar is placed 0.3 of a row below the cursor and rounded to whole pixels, so aliased
        // edges stay crisp.
        var top = MathF.Round(y + lineHeight * 0.3f);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = false, IsStroke = false };

        if (rule.Style is ReceiptRuleStyle.Solid or ReceiptRuleStyle.Heavy)
        {
            canvas.DrawRect(SKRect.Create(MathF.Round(margin), top, MathF.Round(content), thickness), paint);
            return;
        }

        var dash = ReceiptRuleMetrics.BandDashPixels(dpi);
        var gap = ReceiptRuleMetrics.BandGapPixels(dpi);
        var end = MathF.Round(margin + content);
        // Dashes repeat every dash + gap pixels, and the last one is clipped at the right edge.
        // With margin 20, content 100, dash 6 and gap 4, dashes start at 20, 30 and so on up to
        // 110, and each is 6 px wide.
        for (var x = MathF.Round(margin); x < end; x += dash + gap)
        {
            canvas.DrawRect(SKRect.Create(x, top, MathF.Min(dash, end - x), thickness), paint);
        }
    }

    /// <summary>
    /// Draws the business logo centred in the content column. Returns the
    /// vertical space consumed; zero when there is no logo or it has no ink.
    /// </summary>
    private static float DrawBusinessLogo(SKCanvas? canvas, byte[]? png,
        float dpi, float margin, float content, float y,
        List<DrawnBlockBounds> bounds)
    {
        // Missing data, logo data with no ink, or an undecodable result consume no space.
        if (png is null || png.Length == 0) return 0;
        var prepared = BusinessLogoRaster.Prepare(png);
        if (prepared is null || !prepared.HasInk) return 0;

        using var bitmap = SKBitmap.Decode(prepared.Png);
        if (bitmap is null) return 0;

        var (fittedWidth, fittedHeight) = BusinessLogoLayout.Fit(bitmap.Width, bitmap.Height,
            content, dpi);
        if (fittedWidth <= 0 || fittedHeight <= 0) return 0;

        // Fitted sizes are rounded to whole pixels, with a minimum of 1 px in each direction.
        var width = MathF.Max(1f, MathF.Round(fittedWidth));
        var height = MathF.Max(1f, MathF.Round(fittedHeight));
        // The logo is centred in the content column and snapped to whole pixels.
        var left = MathF.Round(margin + (content - width) / 2f);
        var top = MathF.Round(y);
        // Bounds are added in both runs, but the measuring run's entries are cleared before
        // drawing.
        bounds.Add(new DrawnBlockBounds("BusinessLogo", top, top + height, left, left + width));

        if (canvas is not null)
        {
            using var image = SKImage.FromBitmap(bitmap);
            canvas.DrawImage(image, new SKRect(left, top, left + width, top + height),
                Nearest, null);
        }

        // Four pixels of space follow the image. Top - y absorbs the rounding of y: with y = 100.4
        // and a 60 px height, the result is 63.6, so the next block starts exactly at 164.
        return top - y + height + 4f;
    }

    /// <summary>
    /// Draws a PNG centred in the content column at <paramref name="targetWidth"/>
    /// (at most the column width), keeping its aspect ratio. Returns the
    /// vertical space consumed.
    /// </summary>
    private static float DrawImage(SKCanvas? canvas, byte[]? png, float targetWidth,
        float margin, float content, float y,
        List<DrawnBlockBounds>? bounds = null, string kind = "Image")
    {
        if (png is null || png.Length == 0) return 0;
        using var bitmap = SKBitmap.Decode(png);
        if (bitmap is null) return 0;

        // The target width is capped at the column width and rounded to at least 1 px.
        var width = MathF.Max(1f, MathF.Round(MathF.Min(targetWidth, content)));
        // The height comes from ReceiptEmblemLayout, given the drawn width and the bitmap's own
        // dimensions.
        var height = MathF.Max(1f, MathF.Round(
            ReceiptEmblemLayout.HeightFor(width, bitmap.Width, bitmap.Height)));
        var left = MathF.Round(margin + (content - width) / 2f);
        var top = MathF.Round(y);
        bounds?.Add(new DrawnBlockBounds(kind, top, top + height, left, left + width));

        if (canvas is not null)
        {
            using var image = SKImage.FromBitmap(bitmap);
            canvas.DrawImage(image, new SKRect(left, top, left + width, top + height),
                Nearest, null);
        }

        return top - y + height + 4f;
    }

    /// <summary>
    /// Whether label, a two-space gap and value fit one line of
    /// <paramref name="content"/>.
    /// </summary>
    private static bool FitsTwoColumn(string left, string right, SKFont leftFont, SKFont rightFont,
        float content)
        => leftFont.MeasureText(left ?? "") + leftFont.MeasureText("  ")
            + rightFont.MeasureText(right ?? "") <= content;

    /// <summary>
    /// Draws the fiscal emblem at the width its layout assigns. Returns the
    /// vertical space consumed; zero when the caller supplied no emblem.
    /// </summary>
    private static float DrawFiscalEmblem(SKCanvas? canvas, byte[]? png, float dpi,
        float margin, float content, float y, List<DrawnBlockBounds>? bounds)
    {
        // The PNG is decoded here only to read its dimensions; DrawImage decodes it again to draw
        // it.
        if (png is null || png.Length == 0) return 0;
        using var bitmap = SKBitmap.Decode(png);
        if (bitmap is null) return 0;

        var width = ReceiptEmblemLayout.WidthPixels(bitmap.Width, bitmap.Height, dpi);
        // A non-positive width from the layout means the emblem takes no space.
        return width <= 0 ? 0 : DrawImage(canvas, png, width, margin, content, y, bounds, "FiscalEmblem");
    }

    /// <summary>
    /// Draws the QR code, quiet zone included, centred in the content column.
    /// Returns the vertical space consumed.
    /// </summary>
    private static float DrawQr(SKCanvas? canvas, string payload,
        float margin, float content, float dpi, float y,
        List<DrawnBlockBounds>? bounds = null)
    {
        // An empty payload consumes no space and draws nothing.
        if (string.IsNullOrEmpty(payload)) return 0;

        // The square edge comes from ReceiptGeometry and is rounded to at least 1 px; the
        // measuring run needs only this size.
        var size = MathF.Max(1, MathF.Round(QrWidth(content, dpi)));
        var left = MathF.Round(margin + (content - size) / 2f);
        var top = MathF.Round(y);
        bounds?.Add(new DrawnBlockBounds("Qr", top, top + size, left, left + size));

        if (canvas is not null)
        {
            // The code is generated only when there is a canvas to draw on. It uses
            // error-correction level M at 8 px per module with the quiet zone included, and is
            // then scaled into the square.
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            using var bitmap = SKBitmap.Decode(new PngByteQRCode(data).GetGraphic(8, true));
            if (bitmap is not null)
            {
                using var image = SKImage.FromBitmap(bitmap);
                canvas.DrawImage(image, new SKRect(left, top, left + size, top + size), Nearest, null);
            }
        }

        // Six pixels of space follow the code.
        return top - y + size + 6f;
    }

    /// <summary>
    /// Nearest-neighbour sampling keeps scaled QR modules and image pixels hard-edged, with no
    /// interpolated grey at their borders.
    /// </summary>
    private static readonly SKSamplingOptions Nearest = new(SKFilterMode.Nearest, SKMipmapMode.None);
}
