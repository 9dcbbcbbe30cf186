using CalneRel.Core.Printing;
using CalneRel.Services.Printing;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Print;

/// <summary>
/// A sale frozen by ReceiptSnapshotFactory, printed as far as this machine allows: the program's
/// own printer refuses at FiscalEmblemGate (the approved emblem is absent), and behind the gate
/// the same sealed coupon renders to PNG, PDF and ESC/POS bytes.
/// </summary>
[Collection("Headless")]
public sealed class CouponRenderingTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public CouponRenderingTests(HeadlessAppFixture app) { }

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task The_printer_refuses_a_sealed_coupon_at_the_emblem_gate()
    {
        var (db, prefs, sale, assets) = await CouponFixtures.IssuedSaleAsync(_profile);
        var printer = new CanonicalCouponPrinter(new CouponDocumentLoader(assets), prefs, db);

        var (pdf, outcome) = await printer.RenderPdfAsync(sale, isReprintCopy: false);
        Assert.Null(pdf);
        Assert.Contains(outcome.Problems, p => p.Field == "FiscalEmblem");

        // Artwork that is present but not the approved emblem is refused by the sheet as well.
        var blocked = ReceiptSheet.Compose(CouponFixtures.DocumentBehindGate(sale),
            Core.Fiscal.Document.ReceiptLanguage.Albanian, 58, 48, 203);
        Assert.Contains(Assert.IsType<SheetResult.Blocked>(blocked).Problems, p => p.Field == "FiscalEmblem");
        await db.GetDatabaseConnection().CloseAsync();
    }

    [Fact]
    public async Task Behind_the_gate_a_sealed_sale_renders_to_png_pdf_and_escpos()
    {
        var (db, _, sale, _) = await CouponFixtures.IssuedSaleAsync(_profile);
        var document = CouponFixtures.DocumentBehindGate(sale);
        Assert.Equal("NUIKF-PRINT-0001", document.Nuikf);
        Assert.Equal("5130484-812345678-11", document.TelradorId.Value);
        Assert.Equal("Shitorja Test", document.Party.TaxpayerName);

        var (sheet, geometry) = CouponFixtures.SheetBehindGate(document,
            CouponTransportGeometry.ForEscPos(58), RasterQuality.ThermalOneBit);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, sheet.Png[..4]);
        Assert.Equal(geometry.WidthPx, sheet.WidthPx);
        Assert.True(sheet.HeightPx > sheet.WidthPx, "a coupon is a long strip");

        var pdf = CouponFixtures.PdfBehindGate(sale);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

        var commands = ReceiptSheetEscPos.CommandSequence(sheet, cut: true, bandRows: 24);
        Assert.Equal(new byte[] { 0x1B, (byte)'@' }, commands[0]);
        Assert.Equal(new byte[] { 0x1D, (byte)'V', 66, 0 }, commands[^1]);
        // The bands between init and feed/cut carry the sheet's dots exactly.
        var (packed, widthBytes, rows) = EscPosRaster.Reconstruct(commands.Skip(1).Take(commands.Count - 3));
        var expected = ReceiptSheetEscPos.Pack(sheet);
        Assert.Equal((expected.WidthBytes, expected.Height), (widthBytes, rows));
        Assert.Equal(expected.Data, packed);
        // The single-stream form is the same job as the command sequence.
        Assert.Equal(commands.SelectMany(c => c).ToArray(), ReceiptSheetEscPos.Wrap(sheet));
        await db.GetDatabaseConnection().CloseAsync();
    }
}
