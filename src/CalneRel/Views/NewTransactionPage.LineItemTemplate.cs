/*
 * Builds, as part of the page, the template that draws each transaction line as a framed row. The
 * product name and per-unit price sit stacked in a stretching first column, followed by auto-sized
 * columns for the editable quantity, the line total and a round remove button. Each row binds to
 * its own item, while the remove button reaches up to the page's binding context for its command.
 * FindConverter looks up the price converter in page resources first, then in application
 * resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class NewTransactionPage : ContentPage
{
    // Item template for a transaction line: name, unit price, quantity, total and remove button.
    private DataTemplate CreateLineItemTemplate()
    {
        // The factory runs for each row it realizes, so every row gets its own set of controls.
        return new DataTemplate(() =>
        {
            var frame = new Frame
            {
                Margin = new Thickness(0, 5),
                Padding = new Thickness(15)
            };
            // A dynamic resource makes the background follow theme changes while the page is
            // shown.
            frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "EntryBackgroundColor");

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var infoStack = new StackLayout();
            Grid.SetColumn(infoStack, 0);

            var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
            nameLabel.SetBinding(Label.TextProperty, "ProductName");
            infoStack.Children.Add(nameLabel);

            var unitPriceLabel = new Label { FontSize = 12 };
            // If FindConverter finds nothing, the binding gets a null converter and the
            // "PerUnitFormat" parameter has no effect.
            unitPriceLabel.SetBinding(Label.TextProperty,
                new Binding("UnitPrice", converter: FindConverter("LocFmt"), converterParameter: "PerUnitFormat"));
            unitPriceLabel.SetDynamicResource(Label.TextColorProperty, "SecondaryTextColor");
            infoStack.Children.Add(unitPriceLabel);

            grid.Children.Add(infoStack);

            var quantityStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(quantityStack, 1);

            quantityStack.Children.Add(new Label
            {
                Text = AppResources.Qty,
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            });

            var quantityEntry = new Entry
            {
                WidthRequest = 60,
                Keyboard = Keyboard.Numeric,
                FontSize = 12,
                BackgroundColor = Colors.Transparent
            };
            // Entry.Text binds two-way by default, so typed digits write back to the item's
            // Quantity.
            quantityEntry.SetBinding(Entry.TextProperty, "Quantity");
            quantityStack.Children.Add(quantityEntry);

            grid.Children.Add(quantityStack);

            var totalLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0)
            };
            Grid.SetColumn(totalLabel, 2);
            // A total of 12.5 shows as "12.50 €".
            totalLabel.SetBinding(Label.TextProperty, new Binding("TotalPrice", stringFormat: "{0:F2} €"));
            grid.Children.Add(totalLabel);

            var removeButton = new Button
            {
                Text = "🗑\uFE0F",
                TextColor = Colors.White,
                WidthRequest = 35,
                HeightRequest = 35,
                CornerRadius = 17,
                FontSize = 12
            };
            Grid.SetColumn(removeButton, 3);
            removeButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "ErrorColor");
            // The row's binding context is the item, so FindAncestor walks up to the enclosing
            // ContentPage to reach the page's RemoveItemCommand.
            removeButton.SetBinding(Button.CommandProperty,
                new Binding("BindingContext.RemoveItemCommand",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(ContentPage))));
            // "." passes the whole item, telling the command which line to remove.
            removeButton.SetBinding(Button.CommandParameterProperty, ".");
            grid.Children.Add(removeButton);

            frame.Content = grid;
            return frame;
        });
    }

    private IValueConverter FindConverter(string key)
    {
        // Page resources win over application ones under the same key; a non-converter value found
        // here returns null via as, without trying the application.
        if (Resources != null && Resources.TryGetValue(key, out var local))
            return local as IValueConverter;

        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var shared))
            return shared as IValueConverter;

        // Reached when neither dictionary has the key.
        return null;
    }
}
