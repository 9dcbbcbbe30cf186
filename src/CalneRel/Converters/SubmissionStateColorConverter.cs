/*
 * Maps a SubmissionState stored as its member name to a status colour. The cases compare against
 * nameof, so renaming a member changes the text that is matched.
 */
using System.Globalization;
using CalneRel.Core;

namespace CalneRel.Converters;

/// <summary>Green once ATK confirmed, amber while unconfirmed, red when rejected, grey before sending.</summary>
public sealed class SubmissionStateColorConverter : IValueConverter
{
    /// <summary>
    /// Any other text, null or a non-string value, including the enum value itself, falls to grey.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Color.FromArgb((value as string) switch
        {
            nameof(SubmissionState.Confirmed) => "#10B981",
            nameof(SubmissionState.SentUnconfirmed) => "#F59E0B",
            nameof(SubmissionState.Rejected) => "#EF4444",
            _ => "#6B7280"
        });

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
