using CalneRel.Resources.Strings;
using CalneRel.Views;

namespace CalneRel.Services;

/// <summary>
/// Singleton-window-aware helpers for alerts, prompts, action sheets, and root-page replacement.
/// Uses Application.Current.Windows[0].Page so dialogs work from ViewModels without a page reference.
/// </summary>
public static class NavigationHelper
{
    /// <summary>The active root page, or Shell.Current if no window is available.</summary>
    public static Page? CurrentPage =>
        Application.Current?.Windows is { Count: > 0 } ws ? ws[0].Page : Shell.Current;

    /// <summary>Display an alert dialog. No-ops silently if no page is available (e.g. tests).</summary>
    public static Task AlertAsync(string title, string message, string? cancel = null) =>
        CurrentPage is { } page
            ? page.NotifyAsync(title, message, cancel ?? AppResources.OkBtn)
            : Task.CompletedTask;

    /// <summary>Display a yes/no confirmation dialog.</summary>
    public static Task<bool> ConfirmAsync(
        string title, string message, string? accept = null, string? cancel = null) =>
        CurrentPage is { } page
            ? page.ConfirmAsync(title, message, accept ?? AppResources.YesBtn, cancel ?? AppResources.NoBtn)
            : Task.FromResult(false);

    /// <summary>Display an action sheet. Returns the chosen action name or null.</summary>
    public static Task<string?> ActionSheetAsync(
        string title, string? cancel = null, string? destruction = null, params string[] buttons) =>
        CurrentPage is { } page
            ? AppActionSheetPage.ShowAsync(page, title, cancel ?? AppResources.Cancel, destruction, buttons)
            : Task.FromResult<string?>(null);

    /// <summary>Display a text-entry dialog and return the entered text, or null if cancelled.</summary>
    public static Task<string?> PromptAsync(
        string title,
        string message,
        string? accept = null,
        string? cancel = null,
        string? placeholder = null,
        int maxLength = -1,
        Keyboard? keyboard = null,
        string? initialValue = "") =>
        CurrentPage is { } page
            ? AppPromptPage.ShowAsync(page, title, message, accept, cancel, placeholder, initialValue, maxLength, keyboard)
            : Task.FromResult<string?>(null);

    /// <summary>
    /// Replaces the current root page in-place using the singleton window.
    /// Preferred over Application.Current?.Windows[0].Page = X.
    /// </summary>
    public static void SetRootPage(Page page)
    {
        if (Application.Current == null) return;
        var windows = Application.Current.Windows;
        // Only the first window is ever replaced. Any other windows are left unchanged.
        if (windows is { Count: > 0 })
            windows[0].Page = page;
        else
            Application.Current.OpenWindow(new Window(page));
    }
}
