/*
 * Shows a full-screen modal that asks for a password and hands the answer back through a task
 * instead of a return value. ShowAsync builds the page, pushes it modally, focuses the entry and
 * awaits the completion source. Done, accept, cancel and the back button all go through
 * CompleteAsync, which closes the modal once and then sets the result: the entry text for submit,
 * null for cancel or back. Colors come from application resources by key, with hard-coded
 * fallbacks.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CalneRel.Views;

internal sealed class PasswordPromptPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously so the caller awaiting ShowAsync does not resume inline
    /// inside a button handler's TrySetResult call.
    /// </summary>
    private readonly TaskCompletionSource<string?> _completion;
    private readonly Entry _passwordEntry;
    /// <summary>
    /// Set by the first completion so further taps, Done presses or back presses do not pop a
    /// second modal, which would be whatever page lies beneath.
    /// </summary>
    private bool _closing;

    private PasswordPromptPage(string title, string message, string acceptText, string cancelText)
    {
        _completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Title = title;
        BackgroundColor = GetColor("Background", Colors.Black);

        _passwordEntry = new Entry
        {
            IsPassword = true,
            ReturnType = ReturnType.Done,
            BackgroundColor = GetColor("SurfaceContainer", Color.FromArgb("#171F33")),
            Placeholder = CalneRel.Resources.Strings.AppResources.PasswordPlaceholderWord,
            TextColor = GetColor("OnSurface", Colors.White),
            PlaceholderColor = GetColor("OnSurfaceVariant", Colors.Gray),
            HeightRequest = 46
        };

        // Pressing Done on the keyboard submits exactly like the accept button, passing the text
        // as typed without trimming.
        _passwordEntry.Completed += async (_, _) => await CompleteAsync(_passwordEntry.Text);

        var visibility = new Button
        {
            Text = "\uE8F4",
            FontFamily = "MaterialSymbols",
            FontSize = 18,
            BackgroundColor = Colors.Transparent,
            TextColor = GetColor("OnSurfaceVariant", Colors.Gray),
            WidthRequest = 44,
            Padding = 0
        };

        // The glyph is swapped together with the mask so the icon always reflects whether the text
        // is currently hidden.
        visibility.Clicked += (_, _) =>
        {
            _passwordEntry.IsPassword = !_passwordEntry.IsPassword;
            visibility.Text = _passwordEntry.IsPassword ? "\uE8F4" : "\uE8F5";
        };

        var entryLine = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        entryLine.Add(_passwordEntry);
        // The entry fills the star column and the toggle sits in the auto-width column to its
        // right.
        entryLine.Add(visibility, 1, 0);

        var entryShell = new Border
        {
            BackgroundColor = GetColor("SurfaceContainer", Color.FromArgb("#171C2B")),
            Stroke = GetColor("OutlineVariant", Colors.Gray),
            StrokeThickness = 1,
            Padding = new Thickness(13, 0),
            HeightRequest = 48,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
            Content = entryLine
        };

        var cancel = new Button
        {
            Text = cancelText,
            HeightRequest = 44,
            CornerRadius = 8,
            BackgroundColor = GetColor("SurfaceContainerHigh", Color.FromArgb("#222A3D")),
            TextColor = GetColor("OnSurface", Colors.White)
        };
        cancel.Clicked += async (_, _) => await CompleteAsync(null);

        var accept = new Button
        {
            Text = acceptText,
            HeightRequest = 44,
            CornerRadius = 8,
            BackgroundColor = GetColor("Primary", Colors.MediumPurple),
            TextColor = GetColor("OnPrimary", Colors.White)
        };
        accept.Clicked += async (_, _) => await CompleteAsync(_passwordEntry.Text);

        var actions = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        actions.Add(cancel, 0, 0);
        actions.Add(accept, 1, 0);

        var card = new Border
        {
            MaximumWidthRequest = 460,
            Padding = 22,
            BackgroundColor = GetColor("SurfaceContainerLow", Color.FromArgb("#111827")),
            Stroke = GetColor("OutlineVariant", Colors.Gray),
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
            Content = new VerticalStackLayout
            {
                Spacing = 15,
                Children =
                {
                    new Label
                    {
                        Text = title,
                        FontSize = 21,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = GetColor("OnSurface", Colors.White)
                    },
                    new Label
                    {
                        Text = message,
                        FontSize = 14,
                        TextColor = GetColor("OnSurfaceVariant", Colors.LightGray)
                    },
                    entryShell,
                    actions
                }
            }
        };

        // The padded grid keeps a 20-unit margin around the card, and the card's 460 maximum width
        // stops it stretching on wide screens.
        Content = new Grid
        {
            Padding = new Thickness(20),
            Children = { card }
        };

        card.HorizontalOptions = LayoutOptions.Center;
        card.VerticalOptions = LayoutOptions.Center;
    }

    public static async Task<string?> ShowAsync(Page owner, string title, string message, string acceptText, string cancelText)
    {
        var prompt = new PasswordPromptPage(title, message, acceptText, cancelText);
        await owner.Navigation.PushModalAsync(prompt);
        // Focus is queued on the dispatcher rather than called directly, so it runs in a later
        // dispatcher turn after the push has returned.
        prompt.Dispatcher.Dispatch(() => prompt._passwordEntry.Focus());
        // Resolves to the entry text on submit, or null on cancel or back.
        return await prompt._completion.Task;
    }

    private async Task CompleteAsync(string? result)
    {
        if (_closing)
            return;

        _closing = true;
        try
        {
            // If popping through this page's navigation throws, the Shell's navigation is tried,
            // but only when its modal stack is non-empty; errors there are swallowed.
            await Navigation.PopModalAsync();
        }
        catch (Exception)
        {
            try
            {
                var shellNav = Shell.Current?.Navigation;
                if (shellNav?.ModalStack?.Count > 0)
                    await shellNav.PopModalAsync();
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Set in finally so the awaiting caller is released even when both pops fail;
            // TrySetResult makes any later attempt a no-op.
            _completion.TrySetResult(result);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Returning true stops the platform's default back handling; the page closes through
        // CompleteAsync instead, with null meaning cancelled.
        _ = CompleteAsync(null);
        return true;
    }

    /// <summary>
    /// A resource is used only when the key exists and holds a Color; for example, a Brush stored
    /// under "Primary" yields the MediumPurple fallback.
    /// </summary>
    private static Color GetColor(string key, Color fallback)
        => Application.Current?.Resources.TryGetValue(key, out var value) == true &&
           value is Color color
            ? color
            : fallback;
}
