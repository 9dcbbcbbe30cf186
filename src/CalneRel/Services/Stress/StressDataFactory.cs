/*
 * Builds synthetic products and sales from an index, each from a Random seeded by that index, so a
 * given index yields the same row on every run. CreateProduct cycles small lookup arrays by index
 * and draws only the price at random. CreateSale recreates each product it references by calling
 * CreateProduct again instead of reading it back, prices each line with FiscalMath and sums the
 * lines into the sale. Returned items carry TransactionId 0 until the caller links them to the
 * stored sale.
 */
using CalneRel.Core;
using CalneRel.Models.Database;

namespace CalneRel.Services.Stress;

/// <summary>
/// Deterministic, offline-safe factory for stress fixtures. Everything is derived from an index so a
/// run is reproducible, and no number here is a real fiscal/ATK value.
/// </summary>
public static class StressDataFactory
{
    /// <summary>
    /// Name stems cycle every 20 indexes, and the 1-based index suffix keeps names distinct.
    /// </summary>
    private static readonly string[] Nouns =
    {
        "Buke", "Qumesht", "Djathe", "Uje", "Leng", "Kafe", "Caj", "Sheqer", "Kripe", "Vaj",
        "Oriz", "Miell", "Veze", "Gjalpe", "Mish", "Pule", "Peshk", "Domate", "Speca", "Patate",
    };

    private static readonly string[] Categories =
    {
        "Ushqimore", "Pije", "Mishtore", "Bulmet", "Perime", "Fruta", "Pastrim", "Higjiene", "Zyre", "Te tjera",
    };

    private static readonly string[] Units = { "cope", "kg", "liter", "pako" };

    /// <summary>
    /// Cycled by index: 0 gets E at 0.18, 1 gets D at 0.08, 2 gets C at 0.00, and 3 starts over
    /// with E.
    /// </summary>
    public static IReadOnlyList<(string Code, decimal Rate)> TaxRates { get; } =
        new[] { ("E", 0.18m), ("D", 0.08m), ("C", 0.00m) };

    public static Product CreateProduct(int index)
    {
        var r = new Random(index);
        var (code, rate) = TaxRates[index % TaxRates.Count];
        // NextDouble is in [0,1), so prices run from 0.20 up to 50.00 after rounding to four
        // places; a draw of 0.5 gives 0.20 + 24.90 = 25.10.
        var price = Math.Round(0.20m + (decimal)r.NextDouble() * 49.80m, 4, MidpointRounding.AwayFromZero);

        // For index 5 this gives SKU-0000006, tax C (5 % 3 = 2), the sixth noun and category, and
        // unit kg (5 % 4 = 1).
        return new Product
        {
            ProductCode = $"SKU-{index + 1:D7}",
            Name = $"{Nouns[index % Nouns.Length]} {index + 1}",
            Description = $"Synthetic stress product #{index + 1}",
            Price = price,
            TaxRate = rate,
            TaxRateCode = code,
            Category = Categories[index % Categories.Length],
            Unit = Units[index % Units.Length],
            IsActive = true,
            IsAutoCreated = false,
            CreatedDate = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// Builds one synthetic sale. The transaction total is the exact sum of its line totals so the
    /// verification harness never trips over rounding: both are recomputed from the same tax-inclusive
    /// prices using the production helpers.
    ///
    /// The status mix is deliberately skewed toward a fully fiscalized store.
    /// </summary>
    public static (Transaction Sale, List<TransactionItem> Items) CreateSale(
        int index, int productCount, DateTime endUtc, int spanDays, int maxItemsPerSale)
    {
        // The offset keeps sale draws apart from the product stream of the same index; the draw
        // order below (count, day, minute, per-line product and quantity, status, payment) is part
        // of the output, so reordering draws changes every sale.
        var r = new Random(1_000_003 + index);
        // maxItemsPerSale 4 gives r.Next(4) + 1, so 1 to 4 lines; zero or a negative value still
        // gives exactly one line.
        var itemCount = 1 + r.Next(Math.Max(1, maxItemsPerSale));

        // With spanDays 30, a draw of 30 days and 15 minutes falls 15 minutes before the window
        // and is clamped to earliest.
        var stamp = endUtc.AddDays(-r.Next(spanDays + 1)).AddMinutes(-r.Next(0, 1440));
        var earliest = endUtc.AddDays(-spanDays);
        if (stamp < earliest)
        {
            stamp = earliest;
        }
        if (stamp > endUtc)
        {
            stamp = endUtc;
        }

        var items = new List<TransactionItem>(itemCount);
        decimal grossTotal = 0m, taxAmount = 0m;

        for (var item = 0; item < itemCount; item++)
        {
            var productIndex = r.Next(productCount);
            // Recreated rather than queried, so it has the same price and tax as the row seeded
            // for that index; ProductId below is the same 1-based number as in the SKU.
            var product = CreateProduct(productIndex);
            var qty = 1 + r.Next(5);

            var unitNet = product.Price;
            var unitGross = FiscalMath.NetToGrossUnitPrice(unitNet, product.TaxRate);
            // Lines are rounded one by one and then summed, so the header total equals the sum of
            // stored line totals, and SubTotal is later taken as gross minus tax.
            var lineTotal = FiscalMath.RoundCents(unitGross * qty);
            var lineTax = FiscalMath.VatOfGross(lineTotal, product.TaxRate);

            grossTotal += lineTotal;
            taxAmount += lineTax;

            items.Add(new TransactionItem
            {
                TransactionId = 0, // patched after the parent row gets its id
                ProductId = productIndex + 1,
                ProductCode = product.ProductCode,
                ProductName = product.Name,
                Quantity = qty,
                UnitPrice = unitNet,
                UnitPriceGross = unitGross,
                DiscountGross = 0m,
                LineTotalGross = lineTotal,
                Unit = product.Unit,
                TaxRate = product.TaxRate,
                TaxRateCode = product.TaxRateCode,
                CategoryCode = null,
                TaxAmount = lineTax,
                TotalAmount = lineTotal,
                ReturnedQuantity = 0m,
                CreatedDate = stamp,
            });
        }

        grossTotal = FiscalMath.RoundCents(grossTotal);
        taxAmount = FiscalMath.RoundCents(taxAmount);

        // Fiscalized 90 / NotSent 6 (cash-register offline) / Rejected 3 / in-flight 1.
        var roll = r.Next(100);
        string status;
        string submissionState;
        string? atkId = "";
        var synced = false;
        var offline = false;

        // roll is 0..99: 0-89 Fiscalized, 90-95 NotSent, 96-98 Rejected, 99 SentUnconfirmed; only
        // the first branch sets AtkTransactionId, and the others keep the empty string.
        if (roll < 90)
        {
            submissionState = "Confirmed";
            status = "Fiscalized";
            // Computed as long because the base is beyond int range; index 0 gives 5000000000.
            atkId = (5_000_000_000L + index).ToString();
            synced = true;
        }
        else if (roll < 96)
        {
            submissionState = "NotSent";
            status = "Completed";
            offline = true;
        }
        else if (roll < 99)
        {
            submissionState = "Rejected";
            status = "Failed";
        }
        else
        {
            submissionState = "SentUnconfirmed";
            status = "Completed";
        }

        // Index 0 gives STR-000000001, and LastSubmissionUtc is null only for NotSent sales.
        var sale = new Transaction
        {
            Id = 0,
            TransactionNumber = $"STR-{index + 1:D9}",
            TransactionDate = stamp,
            SubTotal = grossTotal - taxAmount,
            TaxAmount = taxAmount,
            TotalAmount = grossTotal,
            DiscountAmount = 0m,
            PaymentMethod = r.Next(2) == 0 ? "Cash" : "Card",
            Status = status,
            CreatedDate = stamp,
            UserId = 1,
            IsSynced = synced,
            SubmissionState = submissionState,
            AtkTransactionId = atkId,
            AtkCouponId = FiscalMath.BuildGlobalCouponId(1, 1, index + 1),
            FiscalNumber = "NUIKF" + FiscalMath.ToBase36(index + 1),
            IsOffline = offline,
            IsTest = true,
            DailyCouponNumber = 0,
            LastSubmissionUtc = submissionState == "NotSent" ? null : stamp,
        };

        return (sale, items);
    }
}
