/*
 * Immutable result records for raster composition: PNG bytes with pixel dimensions and per-block
 * drawn bounds, plus internal line-height, spacing and DPI metrics.
 */
using System.Collections.Generic;

namespace CalneRel.Services.Printing;

public sealed record DrawnBlockBounds(string Kind, float Top, float Bottom, float Left, float Right);

public sealed record RasterSheet(
    byte[] Png,
    int WidthPx,
    int HeightPx,
    IReadOnlyList<DrawnBlockBounds> Bounds);

internal sealed record Metrics(float LineHeight, float TitleLineHeight, float GrandLineHeight,
    float DailyFiscalNumberLineHeight,
    float TitleSpaceAbove, float TitleSpaceBelow, float GrandTotalSpaceBelow, float Dpi);
