/*
 * Converts stored transaction lines into cart items and sends them to the thermal printer service.
 * If the printer reports that it did not print, the same receipt is rendered as a coupon PDF and
 * returned. Callers therefore get either a printed flag or the rendered document.
 */
using System.Diagnostics;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;
using CalneRel.ViewModels;

namespace CalneRel.Services.Connector;

public sealed class ConnectorPrintGateway(IThermalPrinterService printer) : IConnectorPrintGateway
{
    public async Task<ConnectorPrintResult> PrintOrRenderAsync(
        Transaction transaction,
        IReadOnlyList<TransactionItem> items,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var cart = items.Select(ToCartItem).ToList();
        var stopwatch = Stopwatch.StartNew();
        var printResult = await printer.PrintReceiptAsync(transaction, cart);
        _ = stopwatch.ElapsedMilliseconds;
        // A printed receipt ends the call with no PDF; only a failed print leads to rendering.
        if (printResult.Printed) return new ConnectorPrintResult(true, null);
        stopwatch.Restart();
        var pdf = await printer.RenderCouponPdfAsync(transaction, cart, isReprint: false);
        return new ConnectorPrintResult(false, pdf);
    }

    internal static CartItem ToCartItem(TransactionItem item)
    {
        // A TaxRate below 1 is read as a fraction and anything else as a percentage, so 0.18 stays
        // 0.18 and 18 becomes 0.18.
        var taxFraction = item.TaxRate < 1m ? item.TaxRate : item.TaxRate / 100m;
        // Takes the stored gross unit price when it is positive; otherwise it derives one from
        // UnitPrice using the normalised fraction.
        var net = item.UnitPriceGross > 0m ? item.UnitPriceGross : Core.FiscalMath.NetToGrossUnitPrice(item.UnitPrice, taxFraction);
        // A non-positive LineTotalGross falls back to TotalAmount plus TaxAmount.
        var gross = item.LineTotalGross > 0m ? item.LineTotalGross : item.TotalAmount + item.TaxAmount;
        return new CartItem
        {
            Product = new Product
            {
                Id = item.ProductId,
                ProductCode = item.ProductCode,
                Name = item.ProductName,
                Price = item.UnitPrice,
                Unit = item.Unit,
                CategoryCode = item.CategoryCode,
                TaxRate = taxFraction,
                TaxRateCode = item.TaxRateCode
            },
            Quantity = item.Quantity,
            UnitPrice = net,
            TotalPrice = gross,
            GrossUnitPriceOverride = item.UnitPriceGross == 0m ? null : Math.Abs(item.UnitPriceGross),
            LineDiscountGross = Math.Abs(item.DiscountGross),
            LinePaidGross = item.LineTotalGross == 0m ? null : Math.Abs(item.LineTotalGross)
        };
    }
}
