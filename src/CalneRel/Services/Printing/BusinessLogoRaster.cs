using CalneRel.Core.Fiscal.Document;

using SkiaSharp;

namespace CalneRel.Services.Printing;

/// <summary>
/// A business logo reduced to its ink and carrying the judgement about
/// it. Built once, when Setup saves the logo, and read back by every
/// fiscal print: the picker's file is the business's own and is never
/// modified. The dimensions are kept alongside the bytes so the one
/// place that sizes the printed mark works from this value instead of
/// re-decoding the PNG on every coupon.
/// </summary>
public sealed record PreparedBusinessLogo(
    byte[] Png,
    int SourceWidth,
    int SourceHeight,
    int TrimmedWidth,
    int TrimmedHeight,
    long InkPixels,
    bool IsHeavy)
{
    /// <summary>
    /// A blank or fully transparent source trims to one white pixel and
    /// no ink. The flag exists so the print path, and the inspection
    /// sheet, can say distinctly that no logo was printed rather than
    /// printing a sliver.
    /// </summary>
    public bool HasInk => InkPixels > 0;

    /// <summary>
    /// The mark as it will be painted, fitted to the same width as the
    /// fiscal header text, height following the picture's own ratio so
    /// nothing is stretched. Computed against the printable content
    /// width of the profile rather than the head width: the head is the
    /// wider of the two and the coupon is not centred across it, so the
    /// head width would put the mark's right edge past the paper.
    ///
    /// The gate reads this measurement, not the pixel size of the file
    /// picked: a picture that is large in pixels but trims to a short,
    /// wide strip takes only its ink dimensions here.
    /// </summary>
    public float PrintedWidthMm(float printableWidthMm, float dpi)
    {
        var (width, _) = Fit(printableWidthMm, dpi);
        // The width is rounded to a whole pixel first, so the millimetres reported match what is
        // actually painted.
        return ReceiptGeometry.PixelsToMillimetres(MathF.Round(width), dpi);
    }

    /// <summary>
    /// As <see cref="PrintedWidthMm"/>, for the height bound.
    /// </summary>
    public float PrintedHeightMm(float printableWidthMm, float dpi)
    {
        var (_, height) = Fit(printableWidthMm, dpi);
        return ReceiptGeometry.PixelsToMillimetres(MathF.Round(height), dpi);
    }

    private (float Width, float Height) Fit(float printableWidthMm, float dpi)
    {
        // The printable width is converted to whole dots before the content width is taken. For
        // example, 72 mm at 203 dpi is 575.4, which floors to 575 dots.
        float content = ReceiptGeometry.ContentWidthPixels(
            MathF.Floor(printableWidthMm / 25.4f * dpi), dpi);
        return BusinessLogoLayout.Fit(TrimmedWidth, TrimmedHeight, content, dpi);
    }
}

/// <summary>
/// Reduces a picked logo to what can appear on a coupon: transparency
/// resolved, the transparent surround cut away, the ink redrawn crisp
/// black. The emblem and the QR code are painted beside one another with
/// one pen, so the two carry the same ink; a business logo left with
/// faint anti-aliased edges beside them reads as a different weight.
/// </summary>
public static class BusinessLogoRaster
{
    public static PreparedBusinessLogo? Prepare(byte[]? source)
    {
        if (source is null || source.Length == 0)
        {
            return null;
        }

        SKBitmap? decoded;
        try
        {
            decoded = SKBitmap.Decode(source);
        }
        catch (Exception)
        {
            return null;
        }

        // The using block also disposes a bitmap that fails the size check.
        using (decoded)
        {
            if (decoded is null || decoded.Width <= 0 || decoded.Height <= 0)
            {
                return null;
            }

            return Prepare(decoded);
        }
    }

    private static PreparedBusinessLogo Prepare(SKBitmap decoded)
    {
        // Pixels are stored row-major, so the pixel at (x, y) is at index y*w + x.
        SKColor[] pixels = decoded.Pixels;
        int w = decoded.Width;
        int h = decoded.Height;

        // The min values start past the far edge and the max values at -1. If no pixel is ink,
        // maxX and maxY stay at -1.
        int minX = w;
        int maxX = -1;
        int minY = h;
        int maxY = -1;
        long ink = 0;

        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                SKColor c = pixels[(y * w) + x];
                if (!BusinessLogoInk.IsInk(c.Red, c.Green, c.Blue, c.Alpha))
                {
                    continue;
                }

                ink++;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        // With no ink, the result is a single white pixel. The source size is reported as the
        // trimmed size, the ink count is 0 so HasInk is false, and the logo is never heavy.
        if (maxX < 0 || maxY < 0)
        {
            return new PreparedBusinessLogo(
                Blank(), w, h, w, h, 0L, false);
        }

        // The bounds are inclusive. Ink spanning x = 10 to 59 gives a trimmed width of 50.
        int tw = (maxX - minX) + 1;
        int th = (maxY - minY) + 1;

        // The bitmap is opaque because every pixel is resolved to pure black or white, so no alpha
        // is kept.
        using var trimmed = new SKBitmap(tw, th, SKColorType.Rgba8888, SKAlphaType.Opaque);
        var paint = new SKColor[tw * th];

        for (int y = 0; y < th; y++)
        {
            for (int x = 0; x < tw; x++)
            {
                SKColor c = pixels[((y + minY) * w) + (x + minX)];
                // This uses the same IsInk test as the counting pass, so the black pixels here
                // match the ink count exactly.
                paint[(y * tw) + x] = BusinessLogoInk.IsInk(c.Red, c.Green, c.Blue, c.Alpha)
                    ? SKColors.Black
                    : SKColors.White;
            }
        }

        trimmed.Pixels = paint;
        using SKData encoded = trimmed.Encode(SKEncodedImageFormat.Png, 100);

        return new PreparedBusinessLogo(
            encoded.ToArray(), w, h, tw, th, ink,
            BusinessLogoInk.IsHeavy(ink, (long)tw * th));
    }

    private static byte[] Blank()
    {
        using var bitmap = new SKBitmap(
            1, 1, SKColorType.Rgba8888, SKAlphaType.Opaque);
        bitmap.SetPixel(0, 0, SKColors.White);
        using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }
}
