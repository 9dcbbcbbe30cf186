/*
 * Alert service double for the report tests that records message texts in Shown instead of showing
 * dialogs. Errors are stored with an "error: " prefix, so a waiting test can tell a failure from a
 * success. Titles are dropped. Setting Confirm and Pick before a call controls what the code under
 * test receives from a confirmation or an action sheet.
 */
using CalneRel.Services.Interfaces;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The dialogs the view models open, recorded instead of shown; confirmations answer <see cref="Confirm"/>,
/// action sheets <see cref="Pick"/>.
/// </summary>
internal sealed class RecordingAlerts : IAlertService
{
    public bool Confirm { get; set; } = true;
    public string? Pick { get; set; }
    /// <summary>
    /// A plain list with no locking, filled in call order.
    /// </summary>
    public List<string> Shown { get; } = new();

    public Task ShowAlertAsync(string title, string message, string? cancel = null) { Shown.Add(message); return Task.CompletedTask; }
    public Task<bool> ShowConfirmationAsync(string title, string message, string? accept = null, string? cancel = null) => Task.FromResult(Confirm);
    public Task<string?> ShowPasswordPromptAsync(string title, string message, string? accept = null, string? cancel = null, string placeholder = "") => Task.FromResult<string?>(null);
    public Task<string?> ShowPromptAsync(string title, string message, string? accept = null, string? cancel = null, string placeholder = "", string initialValue = "", bool numeric = false) => Task.FromResult<string?>(null);
    /// <summary>
    /// With Pick left null, the action sheet returns no choice.
    /// </summary>
    public Task<string?> ShowActionSheetAsync(string title, string? cancel, string? destruction, params string[] buttons) => Task.FromResult(Pick);
    public Task ShowLoadingAsync(string? message = null) => Task.CompletedTask;
    public Task HideLoadingAsync() => Task.CompletedTask;
    public Task ShowToastAsync(string message, int duration = 3000) { Shown.Add(message); return Task.CompletedTask; }
    public Task ShowErrorAsync(string message, string? title = null) { Shown.Add("error: " + message); return Task.CompletedTask; }
    public Task ShowSuccessAsync(string message, string? title = null) { Shown.Add(message); return Task.CompletedTask; }
    public Task ShowWarningAsync(string message, string? title = null) { Shown.Add(message); return Task.CompletedTask; }
    public Task ShowInfoAsync(string message, string? title = null) { Shown.Add(message); return Task.CompletedTask; }
}
