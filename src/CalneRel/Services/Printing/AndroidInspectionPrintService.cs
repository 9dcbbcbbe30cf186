using Microsoft.Maui.Storage;

using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services.Printing;

/// <summary>
/// The one real behaviour the page exists to prove: a synthetic sheet,
/// rasterised to a column of uniform bands, delivered to a paired
/// printer. Nothing here is a fiscal coupon; the banner says so on
/// every page and the page text says so again. It does not drive the
/// Register, does not identify itself as fiscal, and must not be wired
/// into sale printing.
/// </summary>
public sealed class AndroidInspectionPrintService : IAndroidInspectionPrintService
{
    private readonly IBluetoothPrinterService _bluetooth;
    private readonly IDatabaseService _database;

    public AndroidInspectionPrintService(
        IBluetoothPrinterService bluetooth, IDatabaseService database)
    {
        _bluetooth = bluetooth;
        _database = database;
    }

    public bool IsSupported => _bluetooth.IsAvailable;

    public async Task<InspectionPrintReport> PrintAsync(
        int paperProfileMm = 80,
        CancellationToken ct = default)
    {
        // The device checks run before the printer address is known, so these refusals carry an
        // empty device.
        if (!_bluetooth.IsAvailable)
        {
            return Refused(string.Empty, paperProfileMm,
                "This device has no Bluetooth printing support.");
        }

        if (!_bluetooth.IsEnabled)
        {
            return Refused(string.Empty, paperProfileMm,
                "Bluetooth is turned off.");
        }

        string mac;
        try
        {
            // A missing setting and a null value both become empty text, and the blank check below
            // refuses them.
            mac = await _database.GetSettingAsync(
                "bluetooth.printer_address", null) ?? "";
        }
        catch (Exception ex)
        {
            return Refused(string.Empty, paperProfileMm,
                "The printer setting could not be read: " + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(mac))
        {
            return Refused(string.Empty, paperProfileMm,
                "No Bluetooth printer is paired in Settings.");
        }

        var snapshot = InspectionFixture.Sale();
        // If the packaged emblem cannot be read, null is passed on and the builder decides what to
        // do without it.
        byte[]? emblemPng = await InspectionEmblemAsync();

        // Built through the same builder the production path uses, with
        // fake fiscal identifiers standing in for real ones.
        RenderResult built = FiscalReceiptDocumentBuilder.Build(
            snapshot, null, emblemPng, false, false);

        if (built is not RenderResult.Ready ready)
        {
            // Every blocking problem is joined into one message so the user sees them all at once.
            return Refused(mac, paperProfileMm,
                string.Join("; ",
                    ((RenderResult.Blocked)built).Problems.Select(p => p.Reason)));
        }

        LayoutResult layout = ReceiptLayout.Build(
            ready.Document, ReceiptLanguage.Albanian);
        if (layout is not LayoutResult.Ready paginated)
        {
            return Refused(mac, paperProfileMm,
                "The inspection layout could not be produced.");
        }

        var geo = CouponTransportGeometry.ForEscPos(paperProfileMm);
        int headDots = CouponTransportGeometry.EscPosHeadDots(paperProfileMm);

        // One literal gap between bands: the user asked for it, and
        // nothing else discriminates a paginator defect from a paper
        // feed defect in what comes out. Forced for this sheet only.
        RasterSheet sheet = InspectionSheet.Paint(
            paginated.Blocks, headDots, geo.dpi,
            InspectionFixture.BannerLines);

        // Each band is a separate send unit. The count reported to the user is the number of
        // entries in this list.
        IReadOnlyList<byte[]> bands = ReceiptSheetEscPos.CommandSequence(
            sheet, cut: true, 24);

        PrintAttempt attempt = await _bluetooth.SendAsync(mac, bands, ct);

        int printablePixels = (int)Math.Round(
            CouponTransportGeometry.EscPosPrintableWidthMm(paperProfileMm));

        return new InspectionPrintReport(
            attempt.Printed,
            mac,
            "Bluetooth ESC/POS",
            printablePixels,
            paperProfileMm,
            attempt.Printed
                ? $"The inspection sheet was sent to the printer ({bands.Count} bounded bands). " +
                  "This is NOT a fiscal coupon."
                : attempt.Detail);
    }

    /// <summary>
    /// Reads the shipped MF emblem from the app package, the same asset
    /// the coupon itself prints, so the inspection is judged against the
    /// real input rather than a stand-in mark.
    /// </summary>
    private static async Task<byte[]?> InspectionEmblemAsync()
    {
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("mf-emblem.png");
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return buffer.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Refusals always report zero printable width, because no geometry was worked out for them.
    /// </summary>
    private static InspectionPrintReport Refused(
        string device, int profileMm, string message) =>
        new(false, device, "Bluetooth ESC/POS", 0, profileMm, message);
}
