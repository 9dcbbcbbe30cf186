using System.Globalization;
using SkiaSharp;

namespace CalneRel.Services.Printing;

/// <summary>
/// One millimetre mark: where it falls, and whether it carries a number.
/// </summary>
public sealed record CalibrationMark(
    float Millimetres,
    float XPx,
    bool Emphasised);


/// <summary>
/// The rendered calibration artwork and the geometry it claims.
///
/// <para>The artwork is the <b>same object</b> that is submitted. Nothing is
/// re-rendered at print time.</para>
/// </summary>
public sealed record CalibrationSheet(
    byte[] Png,
    int WidthPx,
    int HeightPx,
    float Dpi,
    IReadOnlyList<CalibrationMark> Marks);


/// <summary>
/// Renders the millimetre-ruler calibration sheet.
///
/// <para>This artwork is a bitmap the driver places and <b>scales</b>. The
/// ruler marks are therefore spaced in <b>millimetres</b>, and the set of
/// millimetres is identical on every printer.</para>
/// </summary>
public static class PrinterCalibrationSheet
{
    /// <summary>
    /// Millimetres that carry an emphasised, <b>extended</b> mark: the edge,
    /// 72, 76 and 80.
    /// </summary>
    public static readonly float[] EmphasisedMillimetres = [0f, 72f, 76f, 80f];


    /// <summary>
    /// The bitmap width that represents <paramref name="millimetres"/> at
    /// <paramref name="dpi"/>. Rounded up, so the image is never a hair short
    /// of its millimetres.
    /// </summary>
    public static int PixelsFor(float millimetres, float dpi)
    {
        // Example: 80 mm at 203 dpi is 80 / 25.4 × 203 ≈ 639.37, so 640 px.
        return (int)Math.Ceiling(millimetres / 25.4f * dpi);
    }


    /// <summary>
    /// Renders the sheet for a job of <paramref name="nominalWidthMm"/> at
    /// <paramref name="dpi"/>, encoded as PNG.
    /// </summary>
    public static CalibrationSheet Render(string printerName, string? driverName, int nominalWidthMm, int reportedWidthMm, float dpi)
    {
        if (nominalWidthMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nominalWidthMm));
        }
        if (dpi <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dpi));
        }

        var widthPx   = PixelsFor(nominalWidthMm, dpi);
        var pxPerMm   = dpi / 25.4f;
        // The 10 px floor keeps labels legible at low resolutions; at 203 dpi, 7.99 px/mm × 2.6 ≈
        // 20.8 px.
        var labelSize = MathF.Max(10f, pxPerMm * 2.6f);
        var rowHeight = MathF.Round(labelSize * 1.45f);

        // Ruler band under the label panel: a short tick per millimetre, a
        // long one at every 5, and an extended labelled tick at each of the
        // four checkpoints.
        float rulerTop     = rowHeight * 8f;
        float tickLong     = pxPerMm * 12f;
        float heightMargin = rowHeight * 4f;
        // The label panel uses six rows starting at rowHeight, ending near 7 × rowHeight, so
        // rulerTop at 8 rows leaves one clear row before the ticks.
        int   heightPx     = (int)MathF.Ceiling(rulerTop + tickLong + heightMargin);

        var marks = BuildMarks(nominalWidthMm, pxPerMm);

        using var surface = SKSurface.Create(new SKImageInfo(widthPx, heightPx));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.White);

        using var typeface = SKTypeface.FromFamilyName("Courier New");
        using var bold     = SKTypeface.FromFamilyName("Courier New", SKFontStyle.Bold);
        using var mono     = new SKFont(typeface, labelSize);
        // Bold for the title and the checkpoint numbers.
        using var monoBold = new SKFont(bold, labelSize);
        using var numbers  = new SKFont(typeface, labelSize * 0.8f);
        using var ink      = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        // Antialiasing is off on the stroke paints so tick lines land as solid pixels instead of
        // grey edges the thermal head may drop.
        using var hair     = new SKPaint { Color = SKColors.Black, IsStroke = true, StrokeWidth = MathF.Max(1f, pxPerMm * 0.15f), IsAntialias = false };
        using var bold80   = new SKPaint { Color = SKColors.Black, IsStroke = true, StrokeWidth = MathF.Max(2f, pxPerMm * 0.35f), IsAntialias = false };

        // --- Label panel: all requested parameters in one place, so the
        // printed slip describes itself.
        var lines = new[]
        {
            "KALIBRIM I GJERËSISË",
            $"Printeri : {Trim(printerName, 28)}",
            $"Driveri  : {Trim(driverName ?? "—", 28)}",
            $"Nominale : {nominalWidthMm} mm",
            $"Driveri  : {reportedWidthMm} mm e printueshme",
            $"DPI      : {dpi.ToString("0", CultureInfo.InvariantCulture)}"
        };

        float y = rowHeight;
        foreach (var line in lines)
        {
            // Subtracting the ascent, which Skia reports as negative, moves the baseline down so
            // each line's top sits at y.
            canvas.DrawText(line, 2f, y - mono.Metrics.Ascent, SKTextAlign.Left, line.StartsWith("KALIBRIM") ? monoBold : mono, ink);
            y += rowHeight;
        }

        // --- Full-bleed border, then the ruler. ------------------------
        canvas.DrawRect(new SKRect(0.5f, 0.5f, widthPx - 0.5f, heightPx - 0.5f), hair);

        int extendedMarkIndex = 0;
        foreach (var mark in marks)
        {
            // The tolerance allows for float rounding, although marks are always whole millimetres
            // from BuildMarks.
            bool onFive = MathF.Abs(mark.Millimetres % 5f) < 0.01f;
            float tick  = mark.Emphasised ? tickLong : onFive ? tickLong * 0.55f : tickLong * 0.3f;
            // The last mark falls at nominal × pxPerMm, which can equal widthPx; clamping keeps
            // the line on the final column instead of just past the bitmap.
            var x   = MathF.Min(mark.XPx, widthPx - 1f);

            canvas.DrawLine(x, rulerTop, x, rulerTop + tick, mark.Emphasised ? bold80 : hair);

            float numberY = rulerTop + tickLong + rowHeight * 0.9f;

            if (mark.Emphasised)
            {
                // The checkpoint runs the full height of the sheet, and its
                // number is staggered below the extended tick so neighbouring
                // checkpoint numbers do not collide.
                canvas.DrawLine(x, 0f, x, heightPx, bold80);

                // Checkpoints 72, 76 and 80 are only 4 mm apart, so every second one is lowered a
                // row to keep their numbers from overlapping.
                var labelY  = numberY + (extendedMarkIndex % 2 == 1 ? rowHeight * 0.95f : 0f);

                // Anchor: start of the ink when there is room for the digits,
                // the end of them when the ink is within a few label heights
                // of the right edge. Both write *towards* the printable area.
                bool rightEnd = x > widthPx - labelSize * 2.5f;
                canvas.DrawText(
                    $"{mark.Millimetres:0}",
                    rightEnd ? x - 3f : x + 3f,
                    labelY,
                    rightEnd ? SKTextAlign.Right : SKTextAlign.Left,
                    monoBold,
                    ink);
                extendedMarkIndex++;
            }
            else if (onFive && !CollidesWithCheckpoint(mark.Millimetres))
            {
                // Five-millimetre numbers within 4 mm of a checkpoint are dropped; with
                // checkpoints at 0, 72, 76 and 80, that drops 75 and leaves 70.
                canvas.DrawText($"{mark.Millimetres:0}", x + 2f, numberY, SKTextAlign.Left, numbers, ink);
            }
        }
        canvas.DrawText(
            "Lexo ku ndalon boja.",
            2f, heightPx - rowHeight * 0.4f, SKTextAlign.Left, mono, ink);

        // One rasterised copy, encoded as PNG.
        using var image = surface.Snapshot();
        using var data  = image.Encode(SKEncodedImageFormat.Png, 100);

        // The marks list is returned with the sheet so callers can compare where each millimetre
        // was meant to fall.
        return new CalibrationSheet(data.ToArray(), widthPx, heightPx, dpi, marks);
    }


    /// <summary>
    /// <c>true</c> when a five-millimetre number is within 4 mm of one of the
    /// checkpoints printed on the sheet, so that both would occupy the same ink.
    /// </summary>
    private static bool CollidesWithCheckpoint(float millimetres)
    {
        foreach (var checkpoint in EmphasisedMillimetres)
        {
            // The comparison is strict, so a number exactly 4 mm from a checkpoint is still
            // printed.
            if (MathF.Abs(millimetres - checkpoint) < 4f)
            {
                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Every millimetre from 0 to the nominal width, with the position it
    /// claims recorded alongside it.
    /// </summary>
    private static IReadOnlyList<CalibrationMark> BuildMarks(int nominalWidthMm, float pxPerMm)
    {
        var marks = new List<CalibrationMark>();

        // The loop is inclusive, so 80 mm gives 81 marks, 0 through 80.
        for (var mm = 0; mm <= nominalWidthMm; mm++)
        {
            // Checkpoints beyond the nominal width are simply never reached, so a 58 mm sheet
            // carries only the 0 checkpoint.
            bool emphasised = Array.IndexOf(EmphasisedMillimetres, mm) >= 0;
            marks.Add(new CalibrationMark(mm, mm * pxPerMm, emphasised));
        }

        return marks;
    }


    private static string Trim(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "—";
        }

        // The cut is by UTF-16 code units, not by printed columns.
        return value.Length <= max ? value : value[..max];
    }
}
