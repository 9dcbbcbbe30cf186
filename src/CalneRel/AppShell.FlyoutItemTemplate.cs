/*
 * Builds a data template for sidebar flyout entries, each laid out as a three-column grid: an
 * empty narrow leading strip, a rounded icon tile, and the title filling the rest. The icon and
 * text bind to the item's Icon and Title, and colors come from dynamic resources so they follow
 * theme changes.
 */
namespace CalneRel;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

public partial class AppShell : Shell
{
    // Sidebar entry: a rounded icon tile followed by the item title.
    private static DataTemplate CreateFlyoutItemTemplate()
    {
        // The factory lambda runs for every entry created, so each entry gets its own grid and
        // controls.
        return new DataTemplate(() =>
        {
            // Column 0 is a fixed 4-unit strip left empty; column 1 sizes to the tile, 30 wide
            // plus 10 and 9 of margin, so 49 units; column 2 takes the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(4)),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                Padding = new Thickness(0),
                HeightRequest = 46,
                ColumnSpacing = 0,
                BackgroundColor = Colors.Transparent
            };

            var iconBorder = new Border
            {
                WidthRequest = 30,
                HeightRequest = 30,
                Padding = new Thickness(5),
                Margin = new Thickness(10, 0, 9, 0),
                VerticalOptions = LayoutOptions.Center,
                StrokeThickness = 0.6,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9, 9, 9, 9) }
            };
            Grid.SetColumn(iconBorder, 1);
            // Dynamic resource keys are re-resolved when the resource dictionary changes, so the
            // tile recolors without rebuilding the template.
            iconBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainer");
            iconBorder.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");

            var icon = new Image
            {
                HeightRequest = 18,
                WidthRequest = 18,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            // The binding path resolves against each entry's binding context.
            icon.SetBinding(Image.SourceProperty, "Icon");
            iconBorder.Content = icon;
            grid.Children.Add(iconBorder);

            var title = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontFamily = "InterMedium",
                FontSize = 13.25
            };
            Grid.SetColumn(title, 2);
            title.SetBinding(Label.TextProperty, "Title");
            title.SetDynamicResource(Label.TextColorProperty, "SidebarText");
            grid.Children.Add(title);

            return grid;
        });
    }
}
