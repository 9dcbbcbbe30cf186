/*
 * Picks an emoji for a transaction Status stored as plain text.
 */
using System.Globalization;

namespace CalneRel.Converters;

/// <summary>The icon of a transaction Status, as in Transaction.SyncStatusDisplay.</summary>
public sealed class TransactionStatusIconConverter : IValueConverter
{
    /// <summary>
    /// Completed, Fiscalized, Printed, Failed and Draft have icons. Every other status, such as
    /// Pending or Refunded, and null show the question mark.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string) switch
        {
            "Completed" => "✅",
            "Fiscalized" => "🏛️",
            "Printed" => "🖨️",
            "Failed" => "❌",
            "Draft" => "📝",
            _ => "❓"
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
