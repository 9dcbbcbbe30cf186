using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalneRel.Services;

/// <summary>
/// A Z-Report line for one tax rate: the net turnover and tax collected at that
/// rate for the day. The two amounts sum to the line's gross takings.
/// </summary>
public class ZReportTaxLine
{
    public string TaxCode { get; set; } = "";          // A | B | C | D | E
    public decimal TotalNet { get; set; }              // excl. tax
    public decimal TotalTax { get; set; }              // tax at this rate
    /// <summary>
    /// Derived, not stored: net 100 and tax 20 give gross 120.
    /// </summary>
    public decimal TotalGross => TotalNet + TotalTax;
}

public class ZReportPaymentLine
{
    public string Method { get; set; } = "";   // Cash | Card | ...
    public decimal Total { get; set; }
}

public class ZReport
{
    /// <summary>
    /// Holds the start of the day (midnight); BuildAsync sets it from forDate.Date.
    /// </summary>
    public System.DateTime Date { get; set; }   // day covered (00:00 .. 23:59:59)
    public int SaleCount { get; set; }
    public int CancellationCount { get; set; }
    public int ReturnCount { get; set; }
    /// <summary>
    /// Sum of TotalAmount over every transaction of the day, cancellations and returns included.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public decimal GrandTax { get; set; }
    public List<ZReportTaxLine> ByTaxRate { get; set; } = new();
    public List<ZReportPaymentLine> ByPaymentMethod { get; set; } = new();
}

/// <summary>
/// Builds per-day Z-Report totals from the database: the day's takings by tax
/// rate and by payment method, with sale, return and cancellation counts.
/// </summary>
public interface IZReportService
{
    Task<ZReport> BuildAsync(System.DateTime forDate);
}
