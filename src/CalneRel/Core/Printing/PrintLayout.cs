namespace CalneRel.Core.Printing;

public readonly record struct PixelRect(
    float Left,
    float Top,
    float Width,
    float Height)
{
    /// <summary>
    /// Derived rather than stored, so a with-expression on Left or Width stays consistent: Left
    /// 12.5 and Width 200 give Right 212.5. A negative width is not rejected.
    /// </summary>
    public float Right => Left + Width;
    public float Bottom => Top + Height;
}

/// <summary>
/// A Windows platform-event snapshot. Construct one at PrintPage entry; keep
/// using it for the entire page event. Do not expose or retain a live Graphics.
/// </summary>
public sealed record PrintPageGeometry
{
    public required float DpiX { get; init; }
    public required float DpiY { get; init; }

    /// <summary>Driver-measured physical surface, including hard margins.</summary>
    public required PixelRect PageBounds { get; init; }

    /// <summary>Printer margin rectangle in the same coordinate space.</summary>
    public required PixelRect MarginBounds { get; init; }

    /// <summary>Visible clip bounds of the page's graphics surface.</summary>
    public required PixelRect VisibleClipBounds { get; init; }

    public required float HardMarginX { get; init; }
    public required float HardMarginY { get; init; }
    public required int PaperWidthHundredths { get; init; }
    public required int PaperHeightHundredths { get; init; }
    public required string PaperKind { get; init; }
    public required int PaperRawKind { get; init; }
    public required bool Landscape { get; init; }
    public required bool OriginAtMargins { get; init; }
    public required string PageUnit { get; init; }
    public required float PageScale { get; init; }

    /// <summary>
    /// Not required, so an omitted value reads as zero calls.
    /// </summary>
    public int PrintPageCalls { get; init; }
    public bool RequestedMorePages { get; init; }
}

/// <summary>The order-dependent branch value. Ready carries exactly one draw plan.</summary>
public abstract record PrintJobDecision
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Ready and Refused are the
    /// only cases a caller must handle.
    /// </summary>
    private PrintJobDecision() { }

    public sealed record Ready(
        PixelRect SourcePixels,
        PixelRect DestinationPageUnits) : PrintJobDecision;

    public sealed record Refused(IReadOnlyList<string> Reasons) : PrintJobDecision;
}
