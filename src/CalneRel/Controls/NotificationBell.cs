using System.Globalization;
using CalneRel.Resources.Strings;
using CalneRel.Services.Notifications;
using Microsoft.Maui.Controls.Shapes;

namespace CalneRel.Controls;

/// <summary>
/// The pages' title-bar bell: the glyph with the badge count of a <see cref="BadgeState"/>. A tap
/// opens or closes the notification dropdown through the shared <see cref="NotificationDropdownController"/>.
/// </summary>
public class NotificationBell : ContentView
{
    private readonly Border _badge;
    private readonly Label _count;

    public NotificationBell()
    {
        var glyph = new Label
        {
            Text = "\uE7F4",
            FontFamily = "MaterialSymbols",
            FontSize = 22,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        glyph.SetDynamicResource(Label.TextColorProperty, "OnSurface");

        _count = new Label
        {
            FontFamily = "InterBold",
            FontSize = 10,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        _count.SetDynamicResource(Label.TextColorProperty, "OnError");

        _badge = new Border
        {
            IsVisible = false,
            Padding = new Thickness(5, 1),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start,
            Content = _count
        };
        _badge.SetDynamicResource(VisualElement.BackgroundColorProperty, "Error");

        Content = new Grid
        {
            WidthRequest = 40,
            HeightRequest = 40,
            Children = { glyph, _badge }
        };

        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => Application.Current?.Handler?.MauiContext?.Services
            .GetService<NotificationDropdownController>()?.Toggle();
        GestureRecognizers.Add(tap);
    }

    /// <summary>
    /// Shows the state; the badge hides at zero. Safe to call from any thread: the badge service
    /// reports changes from wherever the notification was recorded.
    /// </summary>
    public void Apply(BadgeState state)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _count.Text = state.Text;
            _badge.IsVisible = state.Count > 0;
            SemanticProperties.SetDescription(this, string.Format(
                CultureInfo.CurrentCulture, AppResources.NotificationsBellAccessibilityFormat, state.Count));
        });
    }
}
