using System.Globalization;

namespace CalneRel.Converters;

/// <summary>The sync card's tint: soft green when nothing waits to be sent, soft amber otherwise.</summary>
public sealed class SyncCardBackgroundConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Color.FromArgb(value is 0 ? "#2610B981" : "#26F59E0B");

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
