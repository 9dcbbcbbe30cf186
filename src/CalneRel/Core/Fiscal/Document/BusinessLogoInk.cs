using System;

namespace CalneRel.Core.Fiscal.Document;

/// <summary>
/// What counts as printed ink in a Business logo when it is put on the thermal coupon.
///
/// Only the parts a person recognises as the logo should print, so "ink" has to be defined
/// strictly enough that paper and a flat white background do not count.
///
/// Pure, so the behaviour can be unit-tested.
/// </summary>
public static class BusinessLogoInk
{
    /// <summary>
    /// Below this alpha a pixel is transparent padding and may not vote. A soft anti-aliased edge is
    /// included on purpose: dropping the half-coverage pixels would erode the strokes.
    /// </summary>
    public const byte OpaqueFloor = 128;

    /// <summary>
    /// A pixel at least this bright on every channel is paper unless it is coloured. This is well below
    /// pure white rather than equal to it, so a slightly grey background does not count as ink.
    /// </summary>
    public const byte PaperFloor = 215;

    /// <summary>
    /// How far the channels of a light pixel may differ and it still count as paper. A light pixel whose
    /// channels differ by more than this is coloured, and is treated as ink.
    /// </summary>
    public const byte PaperChroma = 24;

    /// <summary>
    /// Coverage at or above which a logo is treated as a block to dither rather than as artwork to outline.
    /// Below it the ink is sparse strokes, which dithering would punch with one-pixel holes where
    /// there should be a solid line.
    /// </summary>
    public const double HeavyCoverageFraction = 0.7;

    /// <summary>True when the pixel is printed ink rather than paper or a faintly tinted wash.</summary>
    public static bool IsInk(byte red, byte green, byte blue, byte alpha)
    {
        // Alpha exactly 128 counts as opaque, so a half-covered edge pixel still gets a vote.
        if (alpha < OpaqueFloor) return false;
        var min = Math.Min(red, Math.Min(green, blue));
        var max = Math.Max(red, Math.Max(green, blue));
        // The rule has two parts. Any channel below 215 is ink, for example (200,230,230). A light
        // pixel with more than 24 between its channels is also ink, for example (255,220,255),
        // which differs by 35. A pixel such as (230,230,230) is paper.
        return min < PaperFloor || max - min > PaperChroma;
    }

    /// <summary>True when <paramref name="inkPixels"/> make up enough of <paramref name="totalPixels"/> to be a block.</summary>
    public static bool IsHeavy(long inkPixels, long totalPixels)
        => totalPixels > 0 && (double)inkPixels / totalPixels >= HeavyCoverageFraction;
}
