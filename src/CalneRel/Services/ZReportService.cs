/*
 * Aggregates one calendar day's transactions into a ZReport. Each transaction is counted as a
 * cancellation, return or sale, and its totals are added overall and per payment method. Each
 * item's amounts are added per tax code, with items fetched by one database call per transaction.
 * Both breakdowns are sorted before the report is returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

public class ZReportService : IZReportService
{
    private readonly IDatabaseService _db;

    public ZReportService(IDatabaseService db)
    {
        _db = db;
    }

    public async Task<ZReport> BuildAsync(DateTime forDate)
    {
        var start = forDate.Date;
        // For an input of 15:30, the range runs from 00:00:00 through 23:59:59.9999999 of that
        // day.
        var end = start.AddDays(1).AddTicks(-1);

        var txns = await _db.GetTransactionsByDateRangeAsync(start, end);

        var report = new ZReport { Date = start };

        foreach (var t in txns)
        {
            var status = (t.Status ?? "").ToLowerInvariant();
            // A status containing cancel wins even if the subtotal is negative. Cancelled and
            // returned transactions still add to every total below.
            if (status.Contains("cancel")) report.CancellationCount++;
            else if (status.Contains("refund") || t.SubTotal < 0m) report.ReturnCount++;
            else report.SaleCount++;

            // A blank method is booked as Cash. Matching ignores case, so card and Card merge into
            // the first line created, keeping its spelling.
            var method = string.IsNullOrWhiteSpace(t.PaymentMethod) ? "Cash" : t.PaymentMethod;
            var pm = report.ByPaymentMethod.FirstOrDefault(p => string.Equals(p.Method, method, StringComparison.OrdinalIgnoreCase));
            if (pm == null) { pm = new ZReportPaymentLine { Method = method }; report.ByPaymentMethod.Add(pm); }
            pm.Total += t.TotalAmount;

            report.GrandTotal += t.TotalAmount;
            report.GrandTax += t.TaxAmount;

            var items = await _db.GetTransactionItemsAsync(t.Id);
            foreach (var item in items)
            {
                // Tax codes match case-sensitively, unlike payment methods.
                var code = string.IsNullOrWhiteSpace(item.TaxRateCode) ? RateToCode(item.TaxRate) : item.TaxRateCode;
                var line = report.ByTaxRate.FirstOrDefault(l => l.TaxCode == code);
                if (line == null) { line = new ZReportTaxLine { TaxCode = code }; report.ByTaxRate.Add(line); }
                // An item of 118 total with 18 tax adds 100 net and 18 tax, so the line's gross
                // equals the sum of item totals.
                line.TotalNet += item.TotalAmount - item.TaxAmount;
                line.TotalTax += item.TaxAmount;
            }
        }

        // Sorting makes the output order independent of the order of the transactions.
        report.ByTaxRate = report.ByTaxRate.OrderBy(l => l.TaxCode).ToList();
        report.ByPaymentMethod = report.ByPaymentMethod.OrderBy(l => l.Method).ToList();

        return report;
    }

    // Map a tax percentage back to its tax-rate code. Only used as a
    // fallback for items stored without an explicit TaxRateCode.
    private static string RateToCode(decimal rate)
    {
        // Only exact 0, 8 and 18 percent are recognised. For example, 8.0m equals 8m and maps to
        // D, but 7.5 falls through to E.
        if (rate == 0m) return "C";
        if (rate == 8m) return "D";
        if (rate == 18m) return "E";
        return "E"; // unknown percentage treated as standard
    }
}
