using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Core.Printing;

/// <summary>
/// Whether a driver may print a fiscal coupon, and the reason shown to the user when it may not.
/// </summary>
public sealed record PrinterCapabilityDecision(PrinterVerdict Verdict, string Reason)
{
    /// <summary>False for every verdict except <see cref="PrinterVerdict.Allowed"/>.</summary>
    public bool CanPrintFiscalCoupon => Verdict == PrinterVerdict.Allowed;
}

/// <summary>
/// Decides from a driver's name, its raster capabilities and its measured printable width whether it
/// can print a fiscal coupon with its QR code, logos and layout.
/// </summary>
public static class PrinterCapabilityPolicy
{
    /// <summary>wingdi.h RASTERCAPS: "Device is capable of BitBlt" — the driver honours raster jobs.</summary>
    public const int RC_BITBLT = 0x0001;

    /// <summary>The width the transport could actually lay out across, as a whole number of millimetres.</summary>
    public static int RequiredPrintableWidthMm(int nominalPaperWidthMm)
        => (int)MathF.Round(ReceiptGeometry.ExpectedPrintableWidthMm(nominalPaperWidthMm));

    /// <summary>
    /// The narrowest printable area a coupon may be laid out across, in millimetres.
    /// </summary>
    public static int MinimumPrintableWidthMm => 40;

    /// <summary>
    /// Decide from a driver's advertised raster capability plus its <b>measured</b> printable width.
    ///
    /// <para>
    /// A printable width of zero or less means it was not measured and is not checked.
    /// </para>
    /// </summary>
    public static PrinterCapabilityDecision Decide(
        string driverName, int rasterCaps, bool capsRead,
        int printableWidthMm, int nominalPaperWidthMm)
    {
        // Checked before capabilities, because such a driver is refused even when it reports
        // BitBlt support.
        if (IsTextOnlyDriver(driverName))
        {
            return new(PrinterVerdict.BlockedIncapable,
                $"The printer uses the text-only driver '{driverName?.Trim()}', which cannot print the " +
                "QR code, the logos or the column layout a fiscal coupon requires. Install the " +
                "manufacturer's graphics driver, or save the coupon as PDF.");
        }

        // Unreadable capabilities block the printer instead of assuming raster support, so an
        // unreachable printer never passes.
        if (!capsRead)
        {
            return new(PrinterVerdict.BlockedUnknown,
                "The printer's graphics capabilities could not be read, so it cannot be trusted with a " +
                "fiscal coupon. Check that the printer is installed and reachable, or save the coupon " +
                "as PDF.");
        }

        // Only bit 0x0001 matters here; every other RASTERCAPS bit is ignored.
        if ((rasterCaps & RC_BITBLT) == 0)
        {
            return new(PrinterVerdict.BlockedIncapable,
                "The printer's driver reports that it cannot render images, so the coupon would print " +
                "without its QR code and logos. Install a graphics-capable driver, or save the coupon " +
                "as PDF.");
        }

        // Zero or below means unmeasured and skips the check; 39 mm is blocked while 40 mm passes.
        if (printableWidthMm > 0 && printableWidthMm < MinimumPrintableWidthMm)
        {
            return new(PrinterVerdict.BlockedPaperWidth,
                $"The printer can print only {printableWidthMm} mm wide. A fiscal coupon needs at least " +
                $"{MinimumPrintableWidthMm} mm to carry every required element. " +
                "Load wider paper, or save the coupon as PDF.");
        }

        return new(PrinterVerdict.Allowed, "");
    }

    // Driver names are normalised to lower-case letters and digits, and matched by contained marker,
    // so spacing and punctuation in the name do not matter.
    static readonly string[] TextOnlyMarkers = ["generictextonly", "textonly"];

    /// <summary>
    /// Null or blank names return false, so they reach the capability checks rather than being
    /// labelled text-only.
    /// </summary>
    public static bool IsTextOnlyDriver(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName)) return false;
        var normalized = Normalize(driverName);
        foreach (var marker in TextOnlyMarkers)
            if (normalized.Contains(marker, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// For example "Generic / Text Only" becomes "generictextonly"; digits are kept and everything
    /// else is dropped.
    /// </summary>
    static string Normalize(string value)
    {
        var buffer = new char[value.Length];
        int n = 0;
        foreach (var c in value)
            if (char.IsLetterOrDigit(c)) buffer[n++] = char.ToLowerInvariant(c);
        return new string(buffer, 0, n);
    }
}
