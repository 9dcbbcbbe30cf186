/*
 * Declares the dialogs that view models call: alerts, yes/no confirmations, text and password
 * prompts, action sheets, a loading overlay, toasts, and four messages that differ by severity.
 */
namespace CalneRel.Services.Interfaces;

/// <summary>
/// Alerts, confirmations, prompts, the loading overlay and toasts, callable from view models.
/// </summary>
public interface IAlertService
{
    Task ShowAlertAsync(string title, string message, string? cancel = null);

    Task<bool> ShowConfirmationAsync(string title, string message, string? accept = null, string? cancel = null);

    /// <summary>Asks for a password; null when cancelled.</summary>
    Task<string?> ShowPasswordPromptAsync(string title, string message, string? accept = null, string? cancel = null, string placeholder = "");

    Task<string?> ShowPromptAsync(
        string title,
        string message,
        string? accept = null,
        string? cancel = null,
        string placeholder = "",
        string initialValue = "",
        bool numeric = false);

    /// <summary>
    /// cancel and destruction may be null, the other captions go in as a params array, and the
    /// nullable string result carries the outcome.
    /// </summary>
    Task<string?> ShowActionSheetAsync(string title, string? cancel, string? destruction, params string[] buttons);

    /// <summary>
    /// Opens the overlay that HideLoadingAsync closes, so the two are used as a pair.
    /// </summary>
    Task ShowLoadingAsync(string? message = null);

    Task HideLoadingAsync();

    Task ShowToastAsync(string message, int duration = 3000);

    Task ShowErrorAsync(string message, string? title = null);

    Task ShowSuccessAsync(string message, string? title = null);

    Task ShowWarningAsync(string message, string? title = null);

    Task ShowInfoAsync(string message, string? title = null);
}
