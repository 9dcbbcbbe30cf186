/*
 * Builds the payment line of a transaction. CouponPayments.Resolve turns its stored payments JSON,
 * payment method and total into method and amount pairs, and PaymentMethodLabel names each one.
 */
using System.Globalization;
using CalneRel.Core.Printing;
using CalneRel.Models.Database;

namespace CalneRel.Converters;

/// <summary>
/// A transaction's payments, each as label and amount ("Cash 5.00 € · Card 3.00 €"); Compact
/// shows the labels only ("Cash + Card").
/// </summary>
public sealed class PaymentSummaryConverter : IValueConverter
{
    /// <summary>
    /// Chosen per converter instance. True joins the labels alone with " + "; false pairs each
    /// label with its money text and joins the pairs with " · ".
    /// </summary>
    public bool Compact { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-transaction value gives an empty line.
        if (value is not Transaction transaction)
            return string.Empty;
        var payments = CouponPayments.Resolve(transaction.PaymentsJson, transaction.PaymentMethod, transaction.TotalAmount);
        return Compact
            ? string.Join(" + ", payments.Select(p => PaymentMethodLabel.For(p.method)))
            : string.Join(" · ", payments.Select(p => $"{PaymentMethodLabel.For(p.method)} {PaymentMethodLabel.Money(p.amount)}"));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
