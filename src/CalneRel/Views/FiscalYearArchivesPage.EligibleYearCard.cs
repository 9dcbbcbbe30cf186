/*
 * Builds the card view for one fiscal year on the archives page, with a style lookup helper. The
 * card's text, colours, visibility and enabled state come from bindings by property name, so one
 * card layout can show whichever year object becomes its binding context. Theme colours are set as
 * dynamic resources, so they follow later resource changes. The create button's click goes to
 * OnCreateClicked in this partial class.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class FiscalYearArchivesPage : SettingsSection
{
    /// <summary>
    /// Returns a new view on each call, so a list template can create one card per item.
    /// </summary>
    private View CreateArchiveYearCard()
    {
        var card = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(16, 14),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) }
        };
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerLowest");
        card.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");

        var content = new VerticalStackLayout { Spacing = 10 };

        // The Auto column takes the width of the year text and the Star column takes the rest,
        // which holds the badge.
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 12
        };

        var yearLabel = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(yearLabel, 0);
        yearLabel.SetBinding(Label.TextProperty, "Year");
        yearLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        header.Children.Add(yearLabel);

        // Start alignment keeps the badge only as wide as its text instead of filling the Star
        // column.
        var statusBadge = new Border
        {
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
        };
        Grid.SetColumn(statusBadge, 1);
        statusBadge.SetBinding(VisualElement.BackgroundColorProperty, "StatusColor");

        var statusLabel = new Label
        {
            TextColor = Colors.White,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        statusLabel.SetBinding(Label.TextProperty, "StatusText");
        statusBadge.Content = statusLabel;
        header.Children.Add(statusBadge);

        content.Children.Add(header);

        var countsLabel = new Label();
        countsLabel.SetBinding(Label.TextProperty, "CountsText");
        // The style is applied before the dynamic text colour, so the dynamic colour takes the
        // place of any colour the style sets.
        countsLabel.Style = FindStyle("BodyBase");
        countsLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        content.Children.Add(countsLabel);

        // Shown only while HasRejected is true; the blocker label below works the same way with
        // HasBlockers.
        var rejectedLabel = new Label { FontSize = 12 };
        rejectedLabel.SetBinding(Label.TextProperty, "RejectedInfo");
        rejectedLabel.SetBinding(VisualElement.IsVisibleProperty, "HasRejected");
        rejectedLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        content.Children.Add(rejectedLabel);

        var blockerLabel = new Label
        {
            FontSize = 13,
            TextColor = Color.FromArgb("#B45309")
        };
        blockerLabel.SetBinding(Label.TextProperty, "BlockerText");
        blockerLabel.SetBinding(VisualElement.IsVisibleProperty, "HasBlockers");
        content.Children.Add(blockerLabel);

        var createButton = new Button
        {
            Text = AppResources.ArchiveCreateButton,
            Style = FindStyle("PrimaryButton"),
            HorizontalOptions = DeviceInfo.Idiom == DeviceIdiom.Phone ? LayoutOptions.Fill : LayoutOptions.End
        };
        createButton.SetBinding(VisualElement.IsEnabledProperty, "CanCreate");
        createButton.Clicked += OnCreateClicked;
        content.Children.Add(createButton);

        card.Content = content;
        return card;
    }

    /// <summary>
    /// Searches the page resources first and then the application resources, and returns null when
    /// neither holds a Style under the key, which leaves the default look.
    /// </summary>
    private Style FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value) && value is Style style)
            return style;
        // The null-conditional check with == true also covers the case where no current
        // application is set.
        if (Application.Current?.Resources.TryGetValue(key, out var appValue) == true && appValue is Style appStyle)
            return appStyle;
        return null;
    }
}
