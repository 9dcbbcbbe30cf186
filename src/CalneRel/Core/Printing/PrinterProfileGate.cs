using System.Globalization;

namespace CalneRel.Core.Printing;

/// <summary>
/// The decision the printing path asks for:
/// <i>may this profile print a fiscal coupon, and if not, what must the user do?</i>
/// A bare <c>bool</c> cannot answer that, so this carries its reason alongside the verdict.
/// </summary>
public sealed record ProfileGate(bool MayPrintFiscalCoupon, string Reason);

/// <summary>
/// Gate and fingerprint logic for <see cref="PrinterOutputProfile"/>.
/// </summary>
public static class PrinterProfilePolicy
{
    /// <summary>
    /// Downgrade a stored <c>Verification.Verified</c> to <c>Invalidated</c> when the fingerprint it
    /// was verified against no longer matches the current one. Invalidation only ever <em>removes</em>
    /// a grant; it never issues one.
    /// </summary>
    public static PrinterOutputProfile Revalidate(PrinterOutputProfile profile, string currentFingerprint)
    {
        // Verification states other than Verified are returned unchanged, so a Pending or
        // Invalidated profile is never promoted.
        ArgumentNullException.ThrowIfNull(profile);

        if (profile.Verification != ProfileVerification.Verified)
            return profile;

        // Never compare against an empty string. An empty stored fingerprint means this profile was
        // never verified against anything, and must not match an empty current one either.
        if (string.IsNullOrWhiteSpace(profile.VerifiedAgainstFingerprint)
            || !string.Equals(profile.VerifiedAgainstFingerprint, currentFingerprint, StringComparison.Ordinal))
        {
            // A copy is returned; the caller must store it for the downgrade to persist.
            return profile with { Verification = ProfileVerification.Invalidated };
        }

        return profile;
    }

    /// <summary>
    /// Whether a profile may issue a fiscal coupon, with a human-readable reason the UI can show
    /// verbatim.
    ///
    /// <para>
    /// PDF is never gated away.
    /// </para>
    /// </summary>
    public static ProfileGate MayPrintFiscalCoupon(PrinterOutputProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // PDF takes no precondition. Android USB printing is not implemented, so it declines clearly.
        if (profile.Transport == PrintTransport.Pdf)
            return new(true, "");
        // Checked before capabilities so this transport gets this message whatever its other
        // fields hold.
        if (profile.Transport == PrintTransport.AndroidUsbEscPos)
            return new(false, "USB printing is not implemented on Android. Use Bluetooth, or save the coupon as PDF.");

        // The order of these checks fixes which reason the user sees: capability first, then
        // width, then verification.
        if ((profile.Capabilities & PrintCapabilities.Raster) == 0)
            return new(false,
                "This printer cannot render images, so a coupon would lose its QR code and logos. Install " +
                "a graphics-capable driver, or save the coupon as PDF.");

        // Zero follows from a missing printable width or DPI on the spooler, a missing DotsPerLine
        // on ESC/POS, or a transport with no width rule.
        if (profile.RasterWidth <= 0)
            return new(false,
                "The printable width of this printer is unknown, so the coupon cannot be laid out. Run " +
                "the printer calibration, or save the coupon as PDF.");

        // Verification is read as stored; callers must run Revalidate first or a changed printer
        // still passes as Verified.
        return profile.Verification switch
        {
            ProfileVerification.Verified =>
                new(true, ""),
            ProfileVerification.Invalidated =>
                new(false, "The printer's configuration changed since it was verified. Run the " +
                    "calibration again, or save the coupon as PDF."),
            _ =>
                new(false, "This printer has not been verified for fiscal coupons yet. Run the printer " +
                "calibration, or save the coupon as PDF."),
        };
    }

    /// <summary>
    /// Identifies one printer configuration, so that <see cref="Revalidate"/> can tell a verified printer
    /// from one whose configuration has since changed.
    ///
    /// <para>
    /// Transport, driver or device name, port or address, nominal paper width and raster width are
    /// joined with <c>'|'</c>.
    /// </para>
    /// </summary>
    public static string Fingerprint(PrintTransport transport, string driverOrDevice, string portOrAddress,
                                     int nominalPaperWidthMm, int rasterWidth)
        => string.Join('|',
            transport.ToString(),
            (driverOrDevice ?? "").Trim(),
            (portOrAddress ?? "").Trim(),
            nominalPaperWidthMm.ToString(CultureInfo.InvariantCulture),
            rasterWidth.ToString(CultureInfo.InvariantCulture));
}
