/*
 * Shows a modal confirmation dialog whose outcome callers await as a bool: true for accept, false
 * for cancel or back. ShowAsync constructs the page, pushes it modally and awaits a completion
 * source. CompleteAsync fills that source after popping the page. When both an auto-accept
 * duration and a countdown format are given, the constructor starts RunCountdownAsync, which
 * updates a label each second and accepts when it reaches zero. CompleteAsync cancels that
 * countdown through a shared token, and the _closing flag makes only the first outcome count.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CalneRel.Views;

internal sealed class AppDialogPage : ContentPage
{
    /// <summary>
    /// Set once with the dialog outcome. Asynchronous continuations keep the awaiting caller from
    /// resuming inside CompleteAsync.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion;
    /// <summary>
    /// Cancelled by CompleteAsync, so a running countdown stops waiting as soon as the dialog
    /// closes.
    /// </summary>
    private readonly CancellationTokenSource _countdownCancellation;
    /// <summary>
    /// Set by the first CompleteAsync call. Later buttons, back presses or the countdown end then
    /// do nothing.
    /// </summary>
    private bool _closing;

    private AppDialogPage(
        string title,
        string message,
        string acceptText,
        string? cancelText,
        AppDialogTone tone,
        int autoAcceptAfterSeconds,
        string? countdownFormat)
    {
        _completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _countdownCancellation = new CancellationTokenSource();
        Title = title;
        BackgroundColor = Color.FromRgba(0, 0, 0, 160);

        // The tone picks the accent used for the card border and the countdown text. Info, and any
        // value not listed, uses the primary colour.
        var accent = tone switch
        {
            AppDialogTone.Warning => GetColor("Tertiary", Color.FromArgb("#FFD166")),
            AppDialogTone.Error => GetColor("Error", Color.FromArgb("#FFB4AB")),
            _ => GetColor("Primary", Color.FromArgb("#C6A8FF"))
        };

        var content = new VerticalStackLayout { Spacing = 12 };
        content.Children.Add(new Label
        {
            Text = title,
            FontSize = 21,
            FontAttributes = FontAttributes.Bold,
            TextColor = GetColor("OnSurface", Colors.White)
        });
        content.Children.Add(new Label
        {
            Text = message,
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap,
            TextColor = GetColor("OnSurfaceVariant", Colors.LightGray)
        });

        Label? countdownLabel = null;
        // Auto-accept needs both a positive duration and a non-blank format. If either is missing,
        // no countdown label is created and the dialog waits for the user.
        if (autoAcceptAfterSeconds > 0 && !string.IsNullOrWhiteSpace(countdownFormat))
        {
            countdownLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = accent
            };
            content.Children.Add(countdownLabel);
        }

        var acceptButton = new Button
        {
            Text = acceptText,
            HeightRequest = 44,
            CornerRadius = 9,
            BackgroundColor = GetColor("Primary", Color.FromArgb("#C6A8FF")),
            TextColor = GetColor("OnPrimary", Color.FromArgb("#251044"))
        };
        acceptButton.Clicked += async (_, _) => await CompleteAsync(true);

        // Without cancel text the dialog shows only the accept button. Otherwise cancel and accept
        // share two equal-width columns, with cancel on the left.
        if (string.IsNullOrWhiteSpace(cancelText))
        {
            content.Children.Add(acceptButton);
        }
        else
        {
            var cancelButton = new Button
            {
                Text = cancelText,
                HeightRequest = 44,
                CornerRadius = 9,
                BackgroundColor = GetColor("SurfaceContainerHigh", Color.FromArgb("#222A3D")),
                TextColor = GetColor("OnSurface", Colors.White)
            };
            cancelButton.Clicked += async (_, _) => await CompleteAsync(false);

            var actions = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 10,
            };
            actions.Add(cancelButton, 0);
            actions.Add(acceptButton, 1);
            content.Children.Add(actions);
        }

        var card = new Border
        {
            MaximumWidthRequest = 500,
            Padding = 22,
            BackgroundColor = GetColor("SurfaceContainerLow", Color.FromArgb("#131B2E")),
            Stroke = accent,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Content = content,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };

        Content = new Grid
        {
            Padding = 20,
            Children = { card }
        };

        // The countdown starts here, during construction and before ShowAsync pushes the page, and
        // it runs without being awaited.
        if (countdownLabel is not null)
            _ = RunCountdownAsync(countdownLabel, autoAcceptAfterSeconds, countdownFormat!);
    }

    public static async Task<bool> ShowAsync(
        Page owner,
        string title,
        string message,
        string acceptText,
        string? cancelText = null,
        AppDialogTone tone = AppDialogTone.Info,
        int autoAcceptAfterSeconds = 0,
        string? countdownFormat = null)
    {
        var dialog = new AppDialogPage(
            title,
            message,
            acceptText,
            cancelText,
            tone,
            autoAcceptAfterSeconds,
            countdownFormat);
        await owner.Navigation.PushModalAsync(dialog);
        return await dialog._completion.Task;
    }

    /// <summary>
    /// For example, a remainingSeconds of 3 shows the format with 3, 2 and 1, one second apart,
    /// then accepts about three seconds after starting. Cancelling during a delay throws
    /// OperationCanceledException. The catch swallows it, so an abandoned countdown ends quietly
    /// without completing the dialog.
    /// </summary>
    private async Task RunCountdownAsync(Label countdown, int remainingSeconds, string format)
    {
        try
        {
            for (var seconds = remainingSeconds; seconds > 0; seconds--)
            {
                countdown.Text = string.Format(format, seconds);
                await Task.Delay(TimeSpan.FromSeconds(1), _countdownCancellation.Token);
            }

            await CompleteAsync(true);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The first call wins: it stops the countdown, tries to pop the modal, and always records the
    /// result in finally, so an exception from the pop still releases the awaiting caller. A
    /// countdown that finishes just after a button tap finds _closing set and returns.
    /// </summary>
    private async Task CompleteAsync(bool result)
    {
        if (_closing)
            return;

        _closing = true;
        _countdownCancellation.Cancel();
        try
        {
            await Navigation.PopModalAsync();
        }
        catch
        {
        }
        finally
        {
            _completion.TrySetResult(result);
        }
    }

    /// <summary>
    /// Returning true handles the back press here and treats it as cancel. CompleteAsync pops the
    /// page and the caller receives false.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CompleteAsync(false);
        return true;
    }

    /// <summary>
    /// Uses the same lookup as the action sheet: a Color resource under key, otherwise the
    /// fallback.
    /// </summary>
    private static Color GetColor(string key, Color fallback)
    {
        return Application.Current?.Resources.TryGetValue(key, out var color) == true
            && color is Color themed
                ? themed
                : fallback;
    }
}
