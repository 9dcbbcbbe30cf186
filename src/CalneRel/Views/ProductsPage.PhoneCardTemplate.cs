/*
 * Builds in code the card that shows one product on the phone layout, and looks up the styles and
 * converters it needs. Product fields bind to the card's own BindingContext. The manage permission
 * and the edit and delete commands bind to the page's BindingContext through source: this. The
 * grid has three columns, from left to right: details, price, and action buttons. IsActive
 * triggers dim the card, recolour the status pill and hide the delete button.
 */
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;
using CalneRel.Controls;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using CalneRel.Models.Database;

namespace CalneRel.Views;

public partial class ProductsPage : ContentPage
{
    /// <summary>
    /// Each call builds a new, unshared element tree, so every card gets its own labels, triggers
    /// and gesture recognizers.
    /// </summary>
    private object LoadProductTemplate()
    {
        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(16, 6),
            Padding = new Thickness(16, 14)
        };

        // The star column takes whatever width the two auto-sized columns leave, so a long name
        // truncates instead of pushing the price and buttons off the card.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 12
        };

        // The trigger compares the bound IsActive with its Value. While they match, the whole grid
        // drops to 0.55 opacity, and the setter is undone when IsActive changes back.
        var inactiveTrigger = new DataTrigger(typeof(Grid))
        {
            Binding = new Binding("IsActive"),
            Value = "False"
        };
        inactiveTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.55 });
        grid.Triggers.Add(inactiveTrigger);

        // Name, status badge and details
        var infoStack = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(infoStack, 0);

        var headerStack = new HorizontalStackLayout { Spacing = 8 };

        var nameLabel = new Label
        {
            FontFamily = "InterBold",
            FontSize = 15,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        nameLabel.SetBinding(Label.TextProperty, "Name");
        // A dynamic resource rather than a fixed colour, so the text follows theme changes while
        // the card is on screen.
        nameLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        headerStack.Children.Add(nameLabel);

        var statusPill = new Border
        {
            Style = (Style)FindResource("Pill"),
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(7, 2),
            Stroke = Brush.Transparent
        };
        // SurfaceVariant is the base colour. The trigger below replaces it with TertiaryContainer
        // only while IsActive matches "True".
        statusPill.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceVariant");

        var activePillTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsActive"),
            Value = "True"
        };
        activePillTrigger.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = new DynamicResource("TertiaryContainer")
        });
        statusPill.Triggers.Add(activePillTrigger);

        var statusLabel = new Label
        {
            FontFamily = "InterBold",
            FontSize = 9.5,
            CharacterSpacing = 0.4
        };
        // Both display texts travel as one pipe-separated converter parameter, and
        // BoolToStringConverter decides which one appears for the bound IsActive.
        statusLabel.SetBinding(Label.TextProperty, new Binding(
            "IsActive",
            converter: (IValueConverter)FindResource("BoolToStringConverter"),
            converterParameter: "Aktiv|Joaktiv"));
        statusLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        var activeLabelTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("IsActive"),
            Value = "True"
        };
        activeLabelTrigger.Setters.Add(new Setter
        {
            Property = Label.TextColorProperty,
            Value = new DynamicResource("Tertiary")
        });
        statusLabel.Triggers.Add(activeLabelTrigger);

        statusPill.Content = statusLabel;
        headerStack.Children.Add(statusPill);
        infoStack.Children.Add(headerStack);

        // The FormattedString joins a fixed localized prefix span with a bound span, so only the
        // code itself uses the monospace font.
        var codeSpan = new Span { FontFamily = "JetBrainsMono" };
        codeSpan.SetBinding(Span.TextProperty, "ProductCode");
        var codeLabel = new Label
        {
            Style = (Style)FindResource("BodyCompact"),
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = AppResources.ProductCodePrefix },
                    codeSpan
                }
            }
        };
        codeLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        infoStack.Children.Add(codeLabel);

        var categorySpan = new Span();
        categorySpan.SetBinding(Span.TextProperty, new Binding(
            "Category",
            converter: (IValueConverter)FindResource("CategoryDisplayConverter")));
        var categoryLabel = new Label
        {
            Style = (Style)FindResource("BodyCompact"),
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = AppResources.CategoryPrefixSep },
                    categorySpan
                }
            }
        };
        categoryLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        infoStack.Children.Add(categoryLabel);

        var taxSpan = new Span();
        // The P0 format multiplies by 100 and keeps no decimals, so a TaxRate of 0.2 shows as 20
        // with the current culture's percent sign.
        taxSpan.SetBinding(Span.TextProperty, new Binding("TaxRate", stringFormat: "{0:P0}"));
        var taxLabel = new Label
        {
            Style = (Style)FindResource("BodyCompact"),
            FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = AppResources.TaxPrefix },
                    taxSpan
                }
            }
        };
        taxLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        infoStack.Children.Add(taxLabel);

        grid.Children.Add(infoStack);

        // Price and unit
        var priceStack = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End
        };
        Grid.SetColumn(priceStack, 1);

        var priceLabel = new Label
        {
            FontFamily = "JetBrainsMono",
            FontSize = 15,
            HorizontalTextAlignment = TextAlignment.End
        };
        // The F2 format always shows two decimals, so 12.5 becomes "12.50 €". The decimal
        // separator follows the current culture.
        priceLabel.SetBinding(Label.TextProperty, new Binding("PriceWithVat", stringFormat: "{0:F2} €"));
        priceLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        priceStack.Children.Add(priceLabel);

        var unitLabel = new Label
        {
            Style = (Style)FindResource("LabelCaps"),
            HorizontalTextAlignment = TextAlignment.End
        };
        unitLabel.SetBinding(Label.TextProperty, "Unit");
        unitLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        priceStack.Children.Add(unitLabel);

        grid.Children.Add(priceStack);

        // Edit and delete actions
        var actionStack = new VerticalStackLayout
        {
            Spacing = 8,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(actionStack, 2);
        // The card's BindingContext is the product, so the permission is read from the page's own
        // BindingContext. When CanManageProducts is false, both buttons disappear together with
        // their column.
        actionStack.SetBinding(VisualElement.IsVisibleProperty,
            new Binding("BindingContext.CanManageProducts", source: this));

        var editButton = new Border
        {
            WidthRequest = 36,
            HeightRequest = 36,
            Stroke = Brush.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
        };
        editButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "PrimaryContainer");

        var editTap = new TapGestureRecognizer();
        // The command sits on the page's view model, not on the product, hence the explicit page
        // source.
        editTap.SetBinding(TapGestureRecognizer.CommandProperty,
            new Binding("BindingContext.EditProductCommand", source: this));
        // The "." path passes the whole bound product item as the command parameter, so the
        // command knows which row was tapped.
        editTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        editButton.GestureRecognizers.Add(editTap);

        var editIcon = new Label
        {
            Text = "\uE3C9",
            FontFamily = "MaterialSymbols",
            FontSize = 17,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        editIcon.SetDynamicResource(Label.TextColorProperty, "OnPrimaryContainer");
        editButton.Content = editIcon;
        actionStack.Children.Add(editButton);

        var deleteButton = new Border
        {
            WidthRequest = 36,
            HeightRequest = 36,
            Stroke = Brush.Transparent
        };
        deleteButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "ErrorContainer");

        // Only the delete button hides for inactive products. The edit button stays visible so
        // inactive items can still be edited.
        var hideDeleteTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsActive"),
            Value = "False"
        };
        hideDeleteTrigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = false });
        deleteButton.Triggers.Add(hideDeleteTrigger);

        // The corner shape matches the edit button's 8-unit radius, which gives both buttons the
        // same look.
        deleteButton.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) };

        var deleteTap = new TapGestureRecognizer();
        deleteTap.SetBinding(TapGestureRecognizer.CommandProperty,
            new Binding("BindingContext.DeleteProductCommand", source: this));
        // As with edit, the product item itself becomes the parameter of DeleteProductCommand.
        deleteTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        deleteButton.GestureRecognizers.Add(deleteTap);

        var deleteIcon = new Label
        {
            Text = "\uE872",
            FontFamily = "MaterialSymbols",
            FontSize = 17,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        deleteIcon.SetDynamicResource(Label.TextColorProperty, "OnErrorContainer");
        deleteButton.Content = deleteIcon;
        actionStack.Children.Add(deleteButton);

        grid.Children.Add(actionStack);

        card.Content = grid;
        return card;
    }

    /// <summary>
    /// Searches the page's resource dictionary first, then the application's. The first match wins,
    /// so a page-level key shadows an application-level key with the same name.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // If Application.Current is null, the conditional access yields null, which does not equal
        // true, so the method returns null. Call sites cast the result directly. A missing key
        // therefore gives a null style or converter, while a value of the wrong type throws
        // InvalidCastException.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
