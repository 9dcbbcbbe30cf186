using System.Globalization;
using CalneRel.Core.Fiscal.Document;

namespace CalneRel.Core.Printing;

/// <summary>
/// A description of a printer's output for fiscal purposes, together with its verification state.
/// </summary>
public sealed record PrinterOutputProfile
{
    /// <summary>
    /// Selects how RasterWidth is derived; PDF and any other transport yield a raster width of
    /// zero.
    /// </summary>
    public required PrintTransport Transport { get; init; }

    /// <summary>Driver name for the spooler, Bluetooth name for thermal.</summary>
    public required string DeviceName { get; init; }

    /// <summary>Identifies the device configuration the profile describes.</summary>
    public required string DeviceFingerprint { get; init; }

    /// <summary>Nominal paper width in millimetres.</summary>
    public required int NominalPaperWidthMm { get; init; }

    /// <summary>Printable width in hundredths of a millimetre; <c>null</c> when unknown.</summary>
    public float? PrintableWidthHundredths { get; init; }

    /// <summary>Device resolution in dots per inch; <c>null</c> when unknown.</summary>
    public float? Dpi { get; init; }

    /// <summary>Dots per line for ESC/POS printers.</summary>
    public int? DotsPerLine { get; init; }

    /// <summary>
    /// Flags enum; the gate tests only the Raster bit.
    /// </summary>
    public required PrintCapabilities Capabilities { get; init; }
    public required ProfileVerification Verification { get; init; }

    /// <summary>
    /// The fingerprint the profile was verified against, not the printer's current one.
    /// </summary>
    public string VerifiedAgainstFingerprint { get; init; }
    /// <summary>
    /// Kept as a string; nothing in this type parses it.
    /// </summary>
    public string VerifiedAtUtcTicks { get; init; }

    /// <summary>
    /// Dots per line available to printed content: derived from the printable width and resolution
    /// for the spooler, <see cref="DotsPerLine"/> for ESC/POS transports, otherwise zero.
    /// </summary>
    public int RasterWidth => Transport switch
    {
        PrintTransport.WindowsSpooler when
            PrintableWidthHundredths is { } hundredths && Dpi is { } dpi && dpi > 0
            => (int)Math.Floor(hundredths / 100f / 25.4f * dpi),
        PrintTransport.AndroidBluetoothEscPos or PrintTransport.AndroidUsbEscPos => DotsPerLine ?? 0,
        _ => 0,
    };

    /// <summary>
    /// Invariant formatting keeps the width free of locale digit grouping.
    /// </summary>
    public override string ToString()
        => $"{Transport} · {DeviceName} · {NominalPaperWidthMm} mm nominal · {RasterWidth.ToString(CultureInfo.InvariantCulture)} px/dots · {Verification}";
}
