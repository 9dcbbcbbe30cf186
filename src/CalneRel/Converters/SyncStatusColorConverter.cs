/*
 * Colours the sync status from the count of transactions waiting to be sent.
 */
using System.Globalization;

namespace CalneRel.Converters;

/// <summary>Green when nothing waits to be sent, amber otherwise.</summary>
public sealed class SyncStatusColorConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed int equal to 0 is green; null, a long zero or any other count shows amber.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Color.FromArgb(value is 0 ? "#10B981" : "#F59E0B");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
