using System.Reflection;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Printing;
using SkiaSharp;

namespace CalneRel.Tests.Print;

/// <summary>
/// A sale as the program issues it (stored with its items, then frozen by ReceiptSnapshotFactory),
/// and the part of the coupon pipeline that lies behind FiscalEmblemGate. The approved emblem
/// artwork is absent, so everything behind the gate is run with a plain stand-in emblem PNG that
/// the gate itself refuses.
/// </summary>
internal static class CouponFixtures
{
    public const string QrPayload = "https://verify.invalid/coupon?nuikf=NUIKF-PRINT-0001";

    public static async Task<(DatabaseService Db, PreferencesService Prefs, Transaction Sale, CouponAssetStore Assets)> IssuedSaleAsync(TestProfile profile)
    {
        var db = profile.Database();
        await db.InitializeDatabaseAsync();
        var prefs = new PreferencesService();
        await prefs.SetAsync("fiscal_business_name", "Shitorja Test");
        await prefs.SetAsync("fiscal_business_id", "812345678");
        await prefs.SetAsync("fiscal_branch_id", "5130484");
        await prefs.SetAsync("fiscal_pos_id", "11");
        await prefs.SetAsync("fiscal_unit_name", "Njesia Qender");

        var now = DateTime.Now;
        var sale = new Transaction
        {
            TransactionNumber = "RCP" + now.ToString("yyyyMMddHHmmssfff"), TransactionDate = now, CreatedDate = now,
            SubTotal = 10m, TaxAmount = 1.8m, TotalAmount = 11.8m, PaymentMethod = "Cash", CashTendered = 20m, ChangeReturned = 8.2m,
            Status = "Fiscalized", SubmissionState = "Confirmed", DailyCouponNumber = 7, FiscalNumber = "NUIKF-PRINT-0001",
            FiscalIssuedAtUtc = now.ToUniversalTime(), UserId = 1, OperatorNameOverride = "Arta",
        };
        var items = new List<TransactionItem>
        {
            new() { ProductCode = "KAF-01", ProductName = "Kafe", Quantity = 2m, UnitPrice = 2.5m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m },
            new() { ProductCode = "UJ-02", ProductName = "Uje", Quantity = 5m, UnitPrice = 1m, TaxRate = 0.18m, TaxAmount = 0.9m, TotalAmount = 5m },
        };
        sale = (await db.CreateTransactionWithItemsAsync(sale, items))!;

        var assets = new CouponAssetStore(ProfilePaths.DataDirectory);
        var factory = new ReceiptSnapshotFactory(prefs, db, QrOnlyFiscal.Create(QrPayload), assets);
        var captured = await factory.CaptureAsync(sale, items, items.Select(i => (decimal?)(i.UnitPrice * (1 + i.TaxRate))).ToList(), FiscalDocumentKind.Sale);
        Assert.True(captured, "the sale's snapshot was not captured");
        return (db, prefs, (await db.GetTransactionByIdAsync(sale.Id))!, assets);
    }

    /// <summary>A plain PNG in the emblem's place: present, but not the approved artwork.</summary>
    public static byte[] StandInEmblemPng()
    {
        using var bitmap = new SKBitmap(64, 64);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawCircle(32, 32, 24, new SKPaint { Color = SKColors.Black });
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>The sealed snapshot opened and built into its document, with the stand-in emblem.</summary>
    public static FiscalReceiptDocument DocumentBehindGate(Transaction sale)
    {
        var opened = FiscalReceiptSnapshotSeal.Open(sale.ReceiptSnapshotJson, sale.ReceiptSnapshotVersion ?? 0, sale.ReceiptSnapshotHash);
        Assert.True(opened.IsValid, opened.Problem?.Reason);
        var built = FiscalReceiptDocumentBuilder.Build(opened.Snapshot!, null, StandInEmblemPng(), false, false);
        return Assert.IsType<RenderResult.Ready>(built).Document;
    }

    /// <summary>What ReceiptSheet.Compose does after its gate: layout, then the raster.</summary>
    public static (RasterSheet Sheet, ReceiptSheetGeometry Geometry) SheetBehindGate(
        FiscalReceiptDocument document, (float Nominal, float Printable, float Dpi) device, RasterQuality quality)
    {
        var layout = Assert.IsType<LayoutResult.Ready>(ReceiptLayout.Build(document, ReceiptLanguage.Albanian));
        var geometry = new ReceiptSheetGeometry(device.Nominal, device.Printable, device.Dpi);
        return (ReceiptRasterRenderer.Render(layout.Blocks, geometry.WidthPx, geometry.Dpi, null, quality), geometry);
    }

    /// <summary>The coupon PDF as CanonicalCouponPrinter.RenderPdfAsync makes it, behind the gate.</summary>
    public static byte[] PdfBehindGate(Transaction sale)
    {
        var (sheet, geometry) = SheetBehindGate(DocumentBehindGate(sale),
            CouponTransportGeometry.ForDigitalArtifact(58, 600f), RasterQuality.HighFidelity);
        return ReceiptSheetPdf.Wrap(sheet, geometry);
    }

    /// <summary>The fiscal service's QR payload only; the rest of IFiscalService is not used here.</summary>
    public class QrOnlyFiscal : DispatchProxy
    {
        private string _payload = "";

        public static IFiscalService Create(string payload)
        {
            var proxy = Create<IFiscalService, QrOnlyFiscal>();
            ((QrOnlyFiscal)(object)proxy)._payload = payload;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            targetMethod?.Name == nameof(IFiscalService.GenerateReceiptQrCodeAsync)
                ? Task.FromResult<string?>(_payload)
                : throw new NotSupportedException(targetMethod?.Name);
    }
}
