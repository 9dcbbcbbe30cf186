namespace CalneRel.Views;

/// <summary>
/// Simple cross-page intent store: set PendingSection before navigating to the settings page.
/// </summary>
public static class SettingsNavigationIntent
{
    /// <summary>
    /// Static, so it persists across pages until a reader clears it.
    /// </summary>
    public static string PendingSection { get; set; }
}
