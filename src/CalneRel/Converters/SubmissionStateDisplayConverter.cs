/*
 * Gives the localized label for a submission state saved as text. It matches the SubmissionState
 * member names by nameof.
 */
using System.Globalization;
using CalneRel.Core;
using CalneRel.Resources.Strings;

namespace CalneRel.Converters;

/// <summary>The localized label of a stored SubmissionState; an unknown state shows as stored.</summary>
public sealed class SubmissionStateDisplayConverter : IValueConverter
{
    /// <summary>
    /// NotSent, SentUnconfirmed, Confirmed and Rejected are translated. Any other string passes
    /// through unchanged, and null or a non-string value shows as empty.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => (value as string) switch
        {
            nameof(SubmissionState.NotSent) => AppResources.SubStateNotSent,
            nameof(SubmissionState.SentUnconfirmed) => AppResources.SubStateUnconfirmed,
            nameof(SubmissionState.Confirmed) => AppResources.SubStateConfirmed,
            nameof(SubmissionState.Rejected) => AppResources.SubStateRejected,
            var other => other ?? string.Empty
        };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
