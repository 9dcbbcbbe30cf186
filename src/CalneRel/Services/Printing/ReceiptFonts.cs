/*
 * Lazily loads two embedded TrueType typefaces and builds SkiaSharp fonts from them, either
 * hard-edged or subpixel-smoothed. Both Regular and Bold go through one double-checked lock, so
 * whichever property is read first loads both resources together. A missing or unparsable resource
 * throws rather than falling back to a system font. CanRender tests text against both typefaces.
 */
using System;
using System.IO;
using System.Reflection;
using SkiaSharp;

namespace CalneRel.Services.Printing;

/// <summary>
/// Deterministic SkiaSharp typefaces for coupon composition.
/// </summary>
public static class ReceiptFonts
{
    public const string ResourceName = "CalneRel.Resources.Fonts.JetBrainsMono-Regular.ttf";
    public const string EmphasisResourceName = "CalneRel.Resources.Fonts.JetBrainsMono-Medium.ttf";
    /// <summary>
    /// Used as SkewX when skew is requested; a negative horizontal shear leans glyph tops to the
    /// right, giving a faux italic.
    /// </summary>
    public const float ItalicSkew = -0.25f;

    static readonly object Gate = new();
    static SKTypeface? _regular;
    static SKTypeface? _bold;

    public static SKTypeface Regular
    {
        get
        {
            EnsureLoaded();
            // EnsureLoaded either assigns both fields or throws, so the null-forgiving access
            // cannot see null here.
            return _regular!;
        }
    }

    public static SKTypeface Bold
    {
        get
        {
            EnsureLoaded();
            return _bold!;
        }
    }

    /// <summary>
    /// Matches the sharp black receipt rasters. No antialiasing and no subpixel placement.
    /// </summary>
    public static SKFont Aliased(SKTypeface typeface, float sizePx, bool embolden = false,
        bool skew = false) =>
        new(typeface, sizePx, scaleX: 1, skewX: 0)
        {
            Edging = SKFontEdging.Alias,
            Subpixel = false,
            Embolden = embolden,
            SkewX = skew ? ItalicSkew : 0f,
        };

    /// <summary>Subpixel-antialiased smoothing.</summary>
    public static SKFont Smooth(SKTypeface typeface, float sizePx, bool embolden = false,
        bool skew = false) =>
        new(typeface, sizePx, scaleX: 1, skewX: 0)
        {
            Edging = SKFontEdging.SubpixelAntialias,
            Subpixel = true,
            Embolden = embolden,
            SkewX = skew ? ItalicSkew : 0f,
        };

    public static bool CanRender(string text)
    {
        // Null or empty text counts as renderable.
        if (string.IsNullOrEmpty(text)) return true;
        foreach (var rune in text.EnumerateRunes())
        {
            // A glyph id of 0 means the face lacks that code point; both faces must have it so the
            // text renders in either weight. Runes treat a surrogate pair as one code point.
            if (Regular.GetGlyph(rune.Value) == 0 || Bold.GetGlyph(rune.Value) == 0) return false;
        }
        return true;
    }

    static void EnsureLoaded()
    {
        // _regular is assigned after _bold, so a non-null _regular means both are loaded.
        if (_regular is not null) return;
        lock (Gate)
        {
            if (_regular is not null) return;
            // Both faces load before either field is set, so if one load throws, nothing is cached
            // and the next call retries.
            var emphasis = LoadEmbedded(EmphasisResourceName);
            var body = LoadEmbedded(ResourceName);
            _bold = emphasis;
            _regular = body;
        }
    }

    static SKTypeface LoadEmbedded(string resourceName)
    {
        var assembly = typeof(ReceiptFonts).Assembly;
        using var resource = assembly.GetManifestResourceStream(resourceName)
            ?? throw new ReceiptFontUnavailableException(
                $"The coupon typeface '{resourceName}' is not embedded in {assembly.GetName().Name}. " +
                "A coupon must not be composed in a substituted system font.");

        using var buffered = new MemoryStream();
        resource.CopyTo(buffered);
        // CopyTo leaves the position at the end; rewinding lets SkiaSharp read from the start.
        buffered.Position = 0;
        // FromStream returns null for data it cannot parse; that becomes an exception.
        return SKTypeface.FromStream(buffered)
            ?? throw new ReceiptFontUnavailableException(
                $"The coupon typeface '{resourceName}' is embedded but could not be parsed by SkiaSharp.");
    }
}
