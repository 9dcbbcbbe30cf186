/*
 * Shows a modal page with a title, an optional message, one text entry and cancel and accept
 * buttons, and hands what the user chose back to the caller as an awaited result. ShowAsync builds
 * the page, pushes it onto the owner's modal stack, then waits on a completion source that
 * CompleteAsync resolves. Accepting, by button or the entry's Done key, yields the entry text,
 * while cancel or the back button yields null. CompleteAsync pops the page once, guarded by a
 * flag, before it sets the result. Colors come from application resources by key, with fixed
 * fallbacks.
 */
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

/// <summary>
/// Modal text prompt shown as a page inside the app.
/// </summary>
internal sealed class AppPromptPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so the caller awaiting ShowAsync does not resume inline
    /// inside TrySetResult while a click handler is still on the stack.
    /// </summary>
    private readonly TaskCompletionSource<string?> _completion;
    private readonly Entry _entry;
    /// <summary>
    /// Set by the first completion and never reset, so later clicks, Done presses or back presses
    /// are ignored and the page is not popped twice.
    /// </summary>
    private bool _closing;

    private AppPromptPage(
        string title,
        string message,
        string acceptText,
        string cancelText,
        string? placeholder,
        string? initialValue,
        int maxLength,
        Keyboard? keyboard)
    {
        _completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Title = title;
        BackgroundColor = Color.FromRgba(0, 0, 0, 160);

        _entry = new Entry
        {
            Text = initialValue ?? "",
            Placeholder = placeholder ?? "",
            ReturnType = ReturnType.Done,
            Keyboard = keyboard ?? Keyboard.Default,
            BackgroundColor = Colors.Transparent,
            TextColor = GetColor("OnSurface", Colors.White),
            PlaceholderColor = GetColor("OnSurfaceVariant", Colors.Gray),
            HeightRequest = 46
        };
        // Zero or a negative value, such as the default of -1 from ShowAsync, leaves the entry
        // without a length limit.
        if (maxLength > 0) _entry.MaxLength = maxLength;
        // Pressing Done on the keyboard submits the current text, just as the accept button does.
        _entry.Completed += async (_, _) => await CompleteAsync(_entry.Text);

        var inputFrame = new Border
        {
            BackgroundColor = GetColor("SurfaceContainer", Color.FromArgb("#171C2B")),
            Stroke = GetColor("OutlineVariant", Colors.Gray),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(12, 0),
            Content = _entry
        };

        var cancel = SecondaryButton(cancelText);
        cancel.Clicked += async (_, _) => await CompleteAsync(null);

        var accept = PrimaryButton(acceptText);
        accept.Clicked += async (_, _) => await CompleteAsync(_entry.Text);

        var buttons = new Grid
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        buttons.Add(cancel, 0, 0);
        buttons.Add(accept, 1, 0);

        var card = new Border
        {
            MaximumWidthRequest = 460,
            Padding = 22,
            BackgroundColor = GetColor("SurfaceContainerLow", Color.FromArgb("#131B2E")),
            Stroke = GetColor("OutlineVariant", Color.FromArgb("#2A3247")),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = new VerticalStackLayout
            {
                Spacing = 14,
                Children =
                {
                    new Label
                    {
                        Text = title,
                        FontSize = 18,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = GetColor("OnSurface", Colors.White)
                    },
                    new Label
                    {
                        Text = message,
                        FontSize = 14,
                        LineBreakMode = LineBreakMode.WordWrap,
                        TextColor = GetColor("OnSurfaceVariant", Colors.Gray),
                        IsVisible = !string.IsNullOrWhiteSpace(message)
                    },
                    inputFrame,
                    buttons
                }
            }
        };

        Content = new Grid
        {
            Padding = 20,
            Children = { card }
        };
    }

    private Button PrimaryButton(string text) => new()
    {
        Text = text,
        BackgroundColor = GetColor("Primary", Color.FromArgb("#C6A8FF")),
        TextColor = GetColor("OnPrimary", Colors.Black),
        CornerRadius = 10,
        HeightRequest = 44
    };

    private Button SecondaryButton(string text) => new()
    {
        Text = text,
        BackgroundColor = GetColor("SurfaceContainerHigh", Color.FromArgb("#222A3D")),
        TextColor = GetColor("OnSurface", Colors.White),
        CornerRadius = 10,
        HeightRequest = 44
    };

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Focus is queued on the dispatcher instead of being called directly, so it runs after
        // OnAppearing has returned.
        Dispatcher.Dispatch(() => _entry.Focus());
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true consumes the back press, so the page is closed only through
        // CompleteAsync, which pops it and reports null as a cancel.
        _ = CompleteAsync(null);
        return true;
    }

    private async Task CompleteAsync(string? value)
    {
        if (_closing) return;
        _closing = true;
        // Any error from popping is swallowed so that the result below is still set; otherwise the
        // caller's await would never finish.
        try { await Navigation.PopModalAsync(); }
        catch (Exception) { }
        // The result is set after the pop, so the caller resumes only once the dialog has been
        // removed.
        _completion.TrySetResult(value);
    }

    public static async Task<string?> ShowAsync(
        Page owner,
        string title,
        string message,
        string? acceptText = null,
        string? cancelText = null,
        string? placeholder = null,
        string? initialValue = "",
        int maxLength = -1,
        Keyboard? keyboard = null)
    {
        // Null button texts are replaced by the localized OK and Cancel strings, and a null
        // initialValue becomes an empty entry.
        var dialog = new AppPromptPage(
            title,
            message,
            acceptText ?? AppResources.OkBtn,
            cancelText ?? AppResources.Cancel,
            placeholder,
            initialValue,
            maxLength,
            keyboard);
        await owner.Navigation.PushModalAsync(dialog);
        // Null means the user cancelled; accepting an empty entry returns an empty string instead,
        // so callers can tell the two apart.
        return await dialog._completion.Task;
    }

    /// <summary>
    /// Falls back when there is no current application, when the key is missing, or when the stored
    /// value is not a Color.
    /// </summary>
    private static Color GetColor(string key, Color fallback)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color
            ? color
            : fallback;
}
