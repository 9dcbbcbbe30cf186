namespace CalneRel.Services.Connector;

/// <summary>
/// Placement of the integration-settings config cards. This is pure arithmetic. Two cards
/// share a band as two columns only while each keeps the minimum width. Below that they stack
/// in one column.
/// </summary>
public static class ConnectorConfigLayout
{
    /// <summary>The width floor of one card.</summary>
    public const double MinCardWidth = 340;

    /// <summary>Gap between two side-by-side columns.</summary>
    public const double CardGap = 12;

    /// <summary>
    /// Columns for the two-card band. The two-column trigger reserves the gap as well, so two
    /// columns each keep &gt;=340pt. Below that the cards stack.
    /// </summary>
    public static int Columns(double contentWidth)
        => contentWidth >= 2 * MinCardWidth + CardGap ? 2 : 1;

    /// <summary>One column's real width for the band. In a single column it is the content
    /// width, or the floor when there is no positive width. Under the two-column layout it is
    /// the true half.</summary>
    public static double CardBasis(double contentWidth)
        => Columns(contentWidth) == 2
            ? (contentWidth - CardGap) / 2
            : (contentWidth > 0 ? contentWidth : MinCardWidth);
}
