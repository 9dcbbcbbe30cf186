/*
 * Presents a modal action sheet and lets callers await the choice the user made. ShowAsync builds
 * the page, pushes it modally on the owner's navigation stack and awaits a completion source.
 * Every button and the back button go through CompleteAsync, which pops the page and then
 * publishes the chosen text, or null for cancel. The _closing flag makes only the first choice
 * count. Colours come from application resources by key, with built-in fallbacks.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

internal sealed class AppActionSheetPage : ContentPage
{
    /// <summary>
    /// Set once with the chosen button text, or null for cancel or back. Continuations run
    /// asynchronously, so the awaiting caller does not resume inline inside CompleteAsync.
    /// </summary>
    private readonly TaskCompletionSource<string?> _completion;
    /// <summary>
    /// Set by the first CompleteAsync call, so later taps or back presses while the pop is in
    /// flight are ignored.
    /// </summary>
    private bool _closing;

    private AppActionSheetPage(
        string? title,
        string? cancel,
        string? destruction,
        IReadOnlyList<string> buttons)
    {
        _completion = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Title = title;
        // An alpha of 160 out of 255 gives a semi-opaque scrim over the page beneath.
        BackgroundColor = Color.FromRgba(0, 0, 0, 160);

        var actions = new VerticalStackLayout { Spacing = 8 };
        // When a destructive option is given, it goes first in the list and returns its own text
        // as the result.
        if (!string.IsNullOrWhiteSpace(destruction))
        {
            var destructive = MakeButton(
                destruction!,
                GetColor("ErrorContainer", Color.FromArgb("#5A1D1D")),
                GetColor("OnErrorContainer", Color.FromArgb("#FFB4AB")));
            destructive.Clicked += async (_, _) => await CompleteAsync(destruction);
            actions.Add(destructive);
        }

        foreach (var buttonText in buttons)
        {
            // Blank entries are dropped rather than shown as empty buttons, so buttons {"Edit",
            // "", "Share"} yield two buttons.
            if (string.IsNullOrWhiteSpace(buttonText))
                continue;

            var button = MakeButton(
                buttonText,
                GetColor("SurfaceContainerHigh", Color.FromArgb("#222A3D")),
                GetColor("OnSurface", Colors.White));
            // Each handler returns the text of its own button.
            var captured = buttonText;
            button.Clicked += async (_, _) => await CompleteAsync(captured);
            actions.Add(button);
        }

        // A blank cancel label falls back to the localized resource string, so the sheet always
        // shows a cancel button.
        var cancelText = string.IsNullOrWhiteSpace(cancel)
            ? AppResources.Cancel
            : cancel!;
        var cancelButton = MakeButton(
            cancelText,
            Colors.Transparent,
            GetColor("OnSurfaceVariant", Colors.Gray));
        // Cancel resolves to null, the same result as the back button.
        cancelButton.Clicked += async (_, _) => await CompleteAsync(null);

        // The action list scrolls within at most 360 units of height, so long lists stay inside
        // the centred card. The title and the cancel button sit outside the scroll area and stay
        // in view.
        var card = new Border
        {
            MaximumWidthRequest = 460,
            Padding = 20,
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
                        TextColor = GetColor("OnSurface", Colors.White),
                        IsVisible = !string.IsNullOrWhiteSpace(title)
                    },
                    new ScrollView
                    {
                        MaximumHeightRequest = 360,
                        Content = actions,
                    },
                    cancelButton,
                }
            }
        };

        Content = new Grid
        {
            Padding = 20,
            Children = { card },
        };
    }

    private Button MakeButton(string text, Color background, Color foreground)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = background,
            TextColor = foreground,
            CornerRadius = 10,
            HeightRequest = 46,
            LineBreakMode = LineBreakMode.TailTruncation,
        };

        return button;
    }

    /// <summary>
    /// Returning true consumes the back press. CompleteAsync then pops the page, and the caller
    /// receives null.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CompleteAsync(null);
        return true;
    }

    /// <summary>
    /// Pops the modal first and then publishes the result. Any exception from the pop is swallowed,
    /// so the awaiting caller still gets a value.
    /// </summary>
    private async Task CompleteAsync(string? value)
    {
        if (_closing)
            return;

        _closing = true;
        try
        {
            await Navigation.PopModalAsync();
        }
        catch
        {
        }

        _completion.TrySetResult(value);
    }

    public static async Task<string?> ShowAsync(
        Page owner,
        string? title,
        string? cancel,
        string? destruction,
        params string[] buttons)
    {
        // A null params array is treated as no extra buttons.
        var dialog = new AppActionSheetPage(title, cancel, destruction, buttons ?? Array.Empty<string>());
        await owner.Navigation.PushModalAsync(dialog);
        // Completes only after a button or the back button has triggered CompleteAsync, not when
        // the push finishes.
        return await dialog._completion.Task;
    }

    /// <summary>
    /// Returns the application resource under key when it exists and is a Color. With no current
    /// application, a missing key or a non-Color value, the fallback is used.
    /// </summary>
    private static Color GetColor(string key, Color fallback)
    {
        return Application.Current?.Resources.TryGetValue(key, out var color) == true
            && color is Color themed
                ? themed
                : fallback;
    }
}
