using System.Globalization;

namespace CalneRel.Converters;

/// <summary>The sync icon for a count of transactions waiting to be sent.</summary>
public sealed class SyncStatusIconConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is 0 ? "✅" : "⏳";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
