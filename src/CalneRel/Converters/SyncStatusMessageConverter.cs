/*
 * Turns the number of transactions waiting to be sent into the sync status sentence from the app
 * resources.
 */
using System.Globalization;
using CalneRel.Resources.Strings;

namespace CalneRel.Converters;

/// <summary>The sync line for a count of transactions waiting to be sent.</summary>
public sealed class SyncStatusMessageConverter : IValueConverter
{
    /// <summary>
    /// Zero and one have their own texts. A larger int fills the format in the binding culture, so
    /// 3 is formatted into the N-waiting text. Negatives, null and non-int values read as unknown.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value switch
        {
            0 => AppResources.SyncedAllMsg,
            1 => AppResources.Sync1Waiting,
            int waiting when waiting > 1 => string.Format(culture, AppResources.SyncNWaitingFormat, waiting),
            _ => AppResources.SyncStatusUnknown
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
