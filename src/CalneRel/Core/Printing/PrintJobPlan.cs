using System.Globalization;

namespace CalneRel.Core.Printing;

/// <summary>
/// The single decision behind whether a paper job goes out and how.
///
/// Refusing is the point: a job that would run landscape, at a page scale
/// other than 1, from the margins, or come off cut short or onto a second
/// page does not reach the device. The decision reads only the page's
/// reported geometry and the raster's size, so it can be checked without a
/// printer.
/// </summary>
public static class PrintJobPlan
{
    /// <summary>
    /// Every failed check is collected before returning, so a refusal lists all the reasons at
    /// once. Page units are hundredths of an inch: a 576 px raster at 203 dpi needs 576 / 203 * 100
    /// ≈ 284 units.
    /// </summary>
    public static PrintJobDecision Decide(
        PrintPageGeometry geometry, int rasterWidthPx, int rasterHeightPx)
    {
        if (geometry is null) throw new ArgumentNullException(nameof(geometry));

        var reasons = new List<string>();
        if (rasterWidthPx <= 0 || rasterHeightPx <= 0)
            reasons.Add("The raster has no size.");
        // A zero resolution would divide by zero below, so it is refused here and the needed size
        // falls back to 0.
        if (geometry.DpiX <= 0 || geometry.DpiY <= 0)
            reasons.Add("The page reports no resolution, so the raster cannot be mapped to paper.");
        // The tolerance absorbs float noise in a reported scale of 1; anything further off is
        // refused.
        if (Math.Abs(geometry.PageScale - 1f) > 0.0001f)
            reasons.Add("The page scale is " + geometry.PageScale.ToString("0.###", CultureInfo.InvariantCulture) + "; it must be 1.");
        if (geometry.Landscape)
            reasons.Add("The page is set to landscape; a receipt roll must print portrait.");
        if (geometry.OriginAtMargins)
            reasons.Add("The origin is at the margins; the raster must be placed from the printable origin.");
        if (geometry.VisibleClipBounds.Width <= 0 || geometry.VisibleClipBounds.Height <= 0)
            reasons.Add("The page reports no printable area.");

        // Computed even when refusing, so the size messages can still quote both figures.
        float neededWidth = geometry.DpiX > 0 ? rasterWidthPx / geometry.DpiX * 100f : 0f;
        float neededHeight = geometry.DpiY > 0 ? rasterHeightPx / geometry.DpiY * 100f : 0f;
        // One page unit of slack lets a raster rendered at the floored printable width pass
        // despite rounding.
        if (geometry.VisibleClipBounds.Width > 0 &&
            neededWidth > geometry.VisibleClipBounds.Width + 1f)
            reasons.Add(
                $"The raster needs {Unit(neededWidth)} page units but the printable area is {Unit(geometry.VisibleClipBounds.Width)}, so it would be cut off. " +
                "Render it at the printable width instead.");
        // Height is checked the same way; a taller raster would run onto a second page.
        if (geometry.VisibleClipBounds.Height > 0 &&
            neededHeight > geometry.VisibleClipBounds.Height + 1f)
            reasons.Add(
                $"The raster needs {Unit(neededHeight)} page units but the printable height is {Unit(geometry.VisibleClipBounds.Height)}, so it would spill onto another page.");

        if (reasons.Count > 0)
            return new PrintJobDecision.Refused(reasons);

        // The source is the whole raster; the destination starts at the printable origin, and its
        // width is clamped to the printable area, which can trim up to the one unit of slack.
        return new PrintJobDecision.Ready(
            new PixelRect(0, 0, rasterWidthPx, rasterHeightPx),
            new PixelRect(
                geometry.VisibleClipBounds.Left,
                geometry.VisibleClipBounds.Top,
                Math.Min(neededWidth, geometry.VisibleClipBounds.Width),
                neededHeight));
    }

    /// <summary>
    /// The width, in pixels, a raster must be rendered at so it maps 1:1 onto
    /// the printable area. Zero when there is no geometry.
    /// </summary>
    public static int RasterWidthForPrintableArea(PrintPageGeometry geometry) =>
        geometry is null
            ? 0
            : (int)Math.Floor(geometry.VisibleClipBounds.Width / 100f * geometry.DpiX);

    /// <summary>
    /// The form for a roll of the given nominal width, from the widths the
    /// printer reports. Matching is inside two hundredths of an inch, which
    /// covers exact conversions (80 mm = 3.15 in) and the round figures a
    /// driver reports for odd ones. A miss is null, never a guess.
    /// </summary>
    public static int? SelectPaperFormWidthHundredths(
        int nominalWidthMm, IReadOnlyList<int> availableWidths)
    {
        if (availableWidths is null || availableWidths.Count == 0) return null;
        // Example: 80 mm gives 80 / 25.4 * 100 = 314.96, rounded to 315 hundredths.
        int nominal = (int)Math.Round(nominalWidthMm / 25.4f * 100f);
        foreach (int width in availableWidths)
            if (Math.Abs(width - nominal) <= 2) return width;
        return null;
    }

    /// <summary>
    /// A form's width AND length, in hundredths of an inch.
    /// </summary>
    public readonly record struct PaperFormCandidate(int WidthHundredths, int HeightHundredths);

    /// <summary>
    /// The form to bind among those within two hundredths of an inch of the
    /// nominal width: the shortest one, or the tallest when
    /// <paramref name="preferTallest"/> is set. Null when none matches.
    /// </summary>
    public static PaperFormCandidate? SelectPaperForm(
        int nominalWidthMm, IReadOnlyList<PaperFormCandidate> forms,
        bool preferTallest = false)
    {
        if (forms is null || forms.Count == 0) return null;
        int nominal = (int)Math.Round(nominalWidthMm / 25.4f * 100f);

        PaperFormCandidate? best = null;
        foreach (var form in forms)
        {
            // Uses the same two-hundredths window as SelectPaperFormWidthHundredths.
            if (Math.Abs(form.WidthHundredths - nominal) > 2) continue;
            if (best is PaperFormCandidate current)
            {
                bool taller = form.HeightHundredths > current.HeightHundredths;
                bool shorter = form.HeightHundredths < current.HeightHundredths;
                // Only a strictly taller or shorter form replaces the current pick, so among equal
                // heights the earliest form is kept.
                if (!(preferTallest ? taller : shorter)) continue;
            }
            best = form;
        }
        return best;
    }

    /// <summary>
    /// The head's own window — the printable area every form of the nominal
    /// width shares, in hundredths of an inch: the narrowest printable width
    /// and the largest printable offset among the matching forms. Null when
    /// no matching form prints narrower than its paper.
    /// </summary>
    public static HeadWindow? TrueHeadWindow(
        int nominalWidthMm, IReadOnlyList<PaperFormMargins> forms)
    {
        if (forms is null || forms.Count == 0) return null;
        int nominal = (int)Math.Round(nominalWidthMm / 25.4f * 100f);
        float? width = null;
        float offset = 0f;
        bool narrower = false;
        foreach (var form in forms)
        {
            if (Math.Abs(form.PaperWidthHundredths - nominal) > 2) continue;
            // Forms that report no printable width are skipped so they cannot pull the width to
            // zero.
            if (form.PrintableWidthHundredths <= 0) continue;
            // A form counts as narrower only when it loses more than one hundredth, so rounding in
            // a driver's report does not create a head margin.
            if (form.PrintableWidthHundredths < form.PaperWidthHundredths - 1f)
                narrower = true;
            // The narrowest width and the largest offset are taken independently and may come from
            // different forms.
            if (width is null || form.PrintableWidthHundredths < width)
                width = form.PrintableWidthHundredths;
            if (form.PrintableXHundredths > offset)
                offset = form.PrintableXHundredths;
        }
        // When every form prints its whole width there is no head margin to
        // enforce.
        if (!narrower || width is null) return null;
        return new HeadWindow(offset, width.Value);
    }

    /// <summary>
    /// Offset and width of the shared printable window, in hundredths of an inch.
    /// </summary>
    public readonly record struct HeadWindow(
        float OffsetHundredths, float WidthHundredths);

    /// <summary>
    /// A form's dimensions and printable area, in hundredths of an inch.
    /// </summary>
    public readonly record struct PaperFormMargins(
        int PaperWidthHundredths,
        float PrintableXHundredths,
        float PrintableWidthHundredths);

    private static string Unit(float value) =>
        value.ToString("0", CultureInfo.InvariantCulture);
}
