using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;

namespace CalneRel.Views;

/// <summary>
/// Banner colour choice; Success is numbered after Danger, so order does not mean severity.
/// </summary>
public enum AlertBannerSeverity
{
    Info = 0,
    Warning = 1,
    Danger = 2,
    Success = 3
}

/// <summary>The one colour decision the whole dialog family makes, kept out of the view so it is testable.</summary>
internal enum AppDialogTone
{
    /// <summary>
    /// Dialogs have only three tones; a success message has to choose one of these.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2
}
