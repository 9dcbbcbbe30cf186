/*
 * Colours a transaction Status stored as plain text.
 */
using System.Globalization;

namespace CalneRel.Converters;

/// <summary>The colour of a transaction Status, as in Transaction.SyncStatusColor.</summary>
public sealed class TransactionStatusColorConverter : IValueConverter
{
    /// <summary>
    /// Five statuses have their own colour. Pending, Cancelled, Refunded and any other or missing
    /// status share the grey fallback.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Color.FromArgb((value as string) switch
        {
            "Completed" => "#10B981",
            "Fiscalized" => "#3B82F6",
            "Printed" => "#F59E0B",
            "Failed" => "#EF4444",
            "Draft" => "#9CA3AF",
            _ => "#6B7280"
        });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
