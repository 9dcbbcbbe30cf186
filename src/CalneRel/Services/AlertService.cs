/*
 * Shows user-facing feedback in two ways. Simple notices go to the injected toast service and
 * return at once. Confirmations, prompts, action sheets and the loading overlay are marshalled
 * onto the main thread and shown against the page resolved by CurrentPage. Each dialog method
 * catches its own exceptions and returns the same value a dismissal would give: false, null or the
 * cancel text. A loading overlay is expected to be shown and hidden in pairs, tracked by a shared
 * flag.
 */
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Views;

namespace CalneRel.Services;

/// <summary>
/// Service for displaying alerts and dialogs to the user
/// </summary>
public class AlertService : Interfaces.IAlertService
{
    private readonly Interfaces.IToastService _toast;
    /// <summary>
    /// Tracks whether a loading overlay is up, so repeated show calls do not stack overlays. It is
    /// only read and written inside main-thread callbacks, so those accesses never run
    /// concurrently.
    /// </summary>
    private bool _isLoadingVisible;

    public AlertService(Interfaces.IToastService toast)
    {
        _toast = toast;
    }

    /// <summary>
    /// Evaluated on every access. It uses the first window's page and falls back to Shell.Current
    /// when the application, window or page is null, so it may still be null.
    /// </summary>
    private Page CurrentPage => Microsoft.Maui.Controls.Application.Current?.Windows?.FirstOrDefault()?.Page ?? Shell.Current;

    public Task ShowAlertAsync(string title, string message, string? cancel = null)
    {
        // Acknowledge-only alerts are shown as a non-blocking toast instead of a modal.
        _toast.Show(message, ToastSeverity.Info);
        return Task.CompletedTask;
    }

    public Task<bool> ShowConfirmationAsync(string title, string message, string? accept = null, string? cancel = null)
    {
        // Missing button texts fall back to localized resources, so a call with only a title and
        // message gets the yes and no texts.
        var acceptText = accept ?? AppResources.YesBtn;
        var cancelText = cancel ?? AppResources.NoBtn;

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                if (CurrentPage != null)
                {
                    try
                    {
                        // The custom dialog is tried first. Only if it throws does the native
                        // alert below take over, with the same texts.
                        return await AppDialogPage.ShowAsync(CurrentPage, title, message, acceptText, cancelText, AppDialogTone.Info, 0, null);
                    }
                    catch (Exception pageEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"Error using custom dialog: {pageEx.Message}");
                        return await CurrentPage.DisplayAlertAsync(title, message, acceptText, cancelText);
                    }
                }
                // With no page to show on, the answer is reported as a decline, the same result as
                // an outer failure.
                return false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error showing confirmation: {ex.Message}");
                return false;
            }
        });
    }

    /// <inheritdoc />
    public Task<string?> ShowPasswordPromptAsync(string title, string message, string? accept = null, string? cancel = null, string placeholder = "")
    {
        var acceptText = accept ?? AppResources.OkBtn;
        var cancelText = cancel ?? AppResources.Cancel;

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var page = CurrentPage;
            // Null here is indistinguishable from a cancelled prompt, so callers treat a missing
            // page as cancellation.
            if (page == null) return null;

            try
            {
                return await PasswordPromptPage.ShowAsync(page, title, message, acceptText, cancelText);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error showing password prompt: {ex.Message}");
                return null;
            }
        });
    }

    public Task<string?> ShowPromptAsync(
        string title,
        string message,
        string? accept = null,
        string? cancel = null,
        string placeholder = "",
        string initialValue = "",
        bool numeric = false)
    {
        var acceptText = accept ?? AppResources.OkBtn;
        var cancelText = cancel ?? AppResources.Cancel;
        

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                if (CurrentPage != null)
                {
                    // An empty placeholder becomes null, and the numeric flag picks the keyboard.
                    // A null result from either branch or the catch means nothing was entered.
                    return await AppPromptPage.ShowAsync(
                        CurrentPage,
                        title,
                        message,
                        acceptText,
                        cancelText,
                        string.IsNullOrEmpty(placeholder) ? null : placeholder,
                        initialValue ?? string.Empty,
                        -1,  // No max length by default
                        numeric ? Keyboard.Numeric : Keyboard.Default);
                }
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error showing prompt: {ex.Message}");
                return null;
            }
        });
    }

    public Task<string?> ShowActionSheetAsync(string title, string? cancel, string? destruction, params string[] buttons)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                if (CurrentPage != null)
                {
                    // A null result from the sheet is mapped to the cancel text. Callers therefore
                    // compare against that string, and the same value comes back when there is no
                    // page or an error occurs.
                    return await AppActionSheetPage.ShowAsync(CurrentPage, title, cancel, destruction, buttons)
                        ?? cancel;
                }
                return cancel;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error showing action sheet: {ex.Message}");
                return cancel;
            }
        });
    }

    public Task ShowLoadingAsync(string? message = null)
    {
        var loadingMessage = message ?? AppResources.LoadingOverlayMsg;

        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                // A second call while an overlay is visible returns here without pushing another
                // page.
                if (_isLoadingVisible) return;

                // The flag is set before the page exists or is pushed. The catch below clears it
                // if building or pushing throws.
                _isLoadingVisible = true;

                // Create a simple loading overlay
                var loadingPage = new ContentPage
                {
                    BackgroundColor = Colors.Black.WithAlpha(0.7f),
                    Content = new StackLayout
                    {
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center,
                        Children =
                        {
                            new ActivityIndicator
                            {
                                IsRunning = true,
                                Color = Colors.White,
                                WidthRequest = 50,
                                HeightRequest = 50
                            },
                            new Label
                            {
                                Text = loadingMessage,
                                TextColor = Colors.White,
                                HorizontalOptions = LayoutOptions.Center,
                                Margin = new Thickness(0, 10, 0, 0),
                                FontSize = 16
                            }
                        }
                    }
                };

                if (CurrentPage != null)
                {
                    // The overlay is pushed modally without animation so it appears immediately.
                    // HideLoadingAsync removes it by popping the modal stack.
                    await CurrentPage.Navigation.PushModalAsync(loadingPage, false);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error showing loading: {ex.Message}");
                _isLoadingVisible = false;
            }
        });
    }

    public Task HideLoadingAsync()
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            try
            {
                if (!_isLoadingVisible) return;

                // The pop happens only when something is on the modal stack. The flag is cleared
                // afterwards either way, so a later show is not blocked.
                if (CurrentPage?.Navigation?.ModalStack?.Count > 0)
                {
                    await CurrentPage.Navigation.PopModalAsync(false);
                }
                _isLoadingVisible = false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error hiding loading: {ex.Message}");
                _isLoadingVisible = false;
            }
        });
    }

    public Task ShowToastAsync(string message, int duration = 3000)
    {
        // The duration value is passed through to the toast service unchanged.
        _toast.Show(message, ToastSeverity.Info, duration);
        return Task.CompletedTask;
    }

    public Task ShowErrorAsync(string message, string? title = null)
    {
        // The title argument is ignored by this and the following severity helpers; only the
        // message reaches the toast. Each returns a completed task.
        _toast.ShowError(message);
        return Task.CompletedTask;
    }

    public Task ShowSuccessAsync(string message, string? title = null)
    {
        _toast.ShowSuccess(message);
        return Task.CompletedTask;
    }

    public Task ShowWarningAsync(string message, string? title = null)
    {
        _toast.ShowWarning(message);
        return Task.CompletedTask;
    }

    public Task ShowInfoAsync(string message, string? title = null)
    {
        _toast.ShowInfo(message);
        return Task.CompletedTask;
    }
}
