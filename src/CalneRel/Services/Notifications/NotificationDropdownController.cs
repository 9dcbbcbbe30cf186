namespace CalneRel.Services.Notifications;

/// <summary>
/// Open/closed state of the title-bar notification dropdown.
/// Pure logic — the host page shows/hides its dim/panel/tap-catcher by
/// subscribing to <see cref="OpenChanged"/>, which keeps the lifecycle testable.
/// </summary>
public class NotificationDropdownController
{
    /// <summary>True while the dropdown panel should be displayed.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Fires only on an actual open-state change (params: new state).</summary>
    public event EventHandler<bool>? OpenChanged;

    public void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    public void Open() => Set(true);

    public void Close() => Set(false);

    /// <summary>
    /// Calling Open on an open panel, or Close on a closed one, raises no event.
    /// </summary>
    private void Set(bool open)
    {
        if (IsOpen == open) return; // no phantom transitions
        IsOpen = open;
        // State is updated before handlers run, so a handler that throws cannot leave IsOpen out
        // of step with the event.
        try { OpenChanged?.Invoke(this, open); }
        catch (Exception) { }
    }
}
