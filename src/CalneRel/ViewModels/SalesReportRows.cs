/*
 * Plain row types for sales report views, covering top products, payment methods, hourly and daily
 * sales, and fiscal status breakdowns.
 */
using System;

namespace CalneRel.ViewModels {
/// <summary>
/// Holds values only; the rank, percentages and icon are assigned by whoever fills the row.
/// </summary>
public class TopProductReport {
    public int Rank { get; set; }
    public string ProductName { get; set; }
    public string ProductCode { get; set; }
    public int QuantitySold { get; set; }
    public decimal Revenue { get; set; }
    public double SalesPercentage { get; set; }
}

public class PaymentMethodReport {
    public string PaymentMethod { get; set; }
    public int TransactionCount { get; set; }
    public decimal Amount { get; set; }
    public double Percentage { get; set; }
    public string Icon { get; set; }
}

/// <summary>
/// Hour and BarHeight are set from outside; nothing here bounds or scales them.
/// </summary>
public class HourlySalesReport {
    public int Hour { get; set; }
    public decimal Amount { get; set; }
    public int TransactionCount { get; set; }
    public double BarHeight { get; set; }
}

public class FiscalStatusReport {
    public string Status { get; set; }
    public int TransactionCount { get; set; }
    public decimal Amount { get; set; }
    public double Percentage { get; set; }
    public string Icon { get; set; }
}

/// <summary>
/// Label is a free string set alongside Date.
/// </summary>
public class DailySalesReport {
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public int TransactionCount { get; set; }
    public double BarHeight { get; set; }
    public string Label { get; set; }
}
}
