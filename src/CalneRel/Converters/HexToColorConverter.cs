using System.Globalization;

namespace CalneRel.Converters;

/// <summary>
/// A hex colour text (such as Transaction.SyncStatusColor) as a Color; blank or unreadable text is
/// transparent.
/// </summary>
public sealed class HexToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is string hex && Color.TryParse(hex, out var color) ? color : Colors.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
