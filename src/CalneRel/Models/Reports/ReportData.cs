/*
 * Row shapes for report queries: an overall count with sales and tax, totals per day, per payment
 * method and per hour, and quantity and revenue per product code and name.
 */
namespace CalneRel.Models.Reports;

public class ReportSummaryRow
{
    public int Cnt { get; set; }
    public decimal Sales { get; set; }
    public decimal Tax { get; set; }
}

public class ReportDayRow
{
    public long DayNum { get; set; }
    public decimal Amount { get; set; }
    public int Cnt { get; set; }
}

public class ReportPaymentRow
{
    public string Method { get; set; } = string.Empty;
    public int Cnt { get; set; }
    public decimal Amount { get; set; }
}

public class ReportHourRow
{
    public int Hour { get; set; }
    public decimal Amount { get; set; }
    public int Cnt { get; set; }
}

public class ReportProductRow
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Revenue { get; set; }
}
