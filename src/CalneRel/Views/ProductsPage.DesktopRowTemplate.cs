/*
 * Builds in code the visual tree for one product row: an outer two-row Grid holding an
 * eight-column content row and a thin separator under it. Cells bind to properties of the row's
 * Product binding context. The action icons bind to commands and a permission flag on the page's
 * own binding context, reached through the element named "ProductsPageRoot". Styles and converters
 * come from FindStaticResource, which checks the page's resources and then the application's. The
 * root field must be assigned before LoadDataTemplate runs, because the page lookup goes through
 * it.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using CalneRel.Models.Database;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class ProductsPage : ContentPage
{
    private sealed partial class ProductRowTemplate
    {
        /// <summary>
        /// Owning page, set to null! here; calling LoadDataTemplate before it is assigned throws a
        /// NullReferenceException at the FindByName call.
        /// </summary>
        internal ProductsPage root = null!;

        /// <summary>
        /// Builds a new Grid on every call, so each row gets its own controls. Bindings created
        /// without a source resolve against the Product that the list sets as the row's binding
        /// context.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Used below as an explicit binding Source, so the command and permission paths
            // resolve against the page's binding context instead of the row's Product.
            object pageRoot = root.FindByName<object>("ProductsPageRoot");

            // Row 0 holds the content and row 1 the separator; both rows are Auto, so the row
            // height follows its content.
            var grid = new Grid
            {
                Padding = new Thickness(20, 0),
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto))
            };

            // Star columns share what is left after the fixed widths (72+62+90+78=302) and seven
            // gaps of 12 (84). For example, at 960 wide, 574 remains, one star is 574/6.8 ≈ 84.4,
            // and the name column gets 2.6 × 84.4 ≈ 219.5.
            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(2.6, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.7, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(72)),
                    new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(62)),
                    new ColumnDefinition(new GridLength(90)),
                    new ColumnDefinition(new GridLength(78))),
                ColumnSpacing = 12,
                Padding = new Thickness(0, 14)
            };
            // Dims inactive products to half opacity; when IsActive turns true the trigger removes
            // its setter and opacity returns to 1.
            rowGrid.Triggers.Add(new DataTrigger(typeof(Grid))
            {
                Binding = new Binding(nameof(Product.IsActive)),
                Value = "False",
                Setters = { new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 } }
            });

            // Name
            var nameLabel = new Label
            {
                FontFamily = "InterBold",
                FontSize = 14.5,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(nameLabel, 0);
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.Name)));
            // Colors are set as dynamic resources throughout so that they follow runtime changes
            // to the resource dictionary, such as a theme switch.
            nameLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
            rowGrid.Children.Add(nameLabel);

            // Product code
            var codeBorder = new Border
            {
                Stroke = Brush.Transparent,
                Padding = new Thickness(8, 3),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) }
            };
            Grid.SetColumn(codeBorder, 1);
            // The Stroke is transparent, so only this background color marks the code chip.
            codeBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh");
            var codeLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 11.5,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            codeLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.ProductCode)));
            codeLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            codeBorder.Content = codeLabel;
            rowGrid.Children.Add(codeBorder);

            // Category
            var categoryLabel = new Label
            {
                Style = (Style)FindStaticResource("BodyCompact"),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            Grid.SetColumn(categoryLabel, 2);
            // FindStaticResource returns null for a missing key, which leaves the binding without
            // a converter; a value of the wrong type would throw InvalidCastException on the cast.
            categoryLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.Category),
                converter: (IValueConverter)FindStaticResource("CategoryDisplayConverter")));
            categoryLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            rowGrid.Children.Add(categoryLabel);

            // Unit
            var unitLabel = new Label
            {
                Style = (Style)FindStaticResource("BodyCompact"),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            Grid.SetColumn(unitLabel, 3);
            unitLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.Unit)));
            unitLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            rowGrid.Children.Add(unitLabel);

            // Price with VAT
            var priceLabel = new Label
            {
                FontFamily = "JetBrainsMono",
                FontSize = 13,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(priceLabel, 4);
            // F2 always shows two decimals, so 12.5 becomes "12.50 €", with the decimal separator
            // taken from the current culture.
            priceLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.PriceWithVat), stringFormat: "{0:F2} €"));
            priceLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
            rowGrid.Children.Add(priceLabel);

            // Tax rate
            var taxLabel = new Label
            {
                Style = (Style)FindStaticResource("BodyCompact"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(taxLabel, 5);
            // P0 multiplies by 100 and drops decimals, so a rate stored as 0.2 shows as 20
            // percent; spacing and sign placement follow the current culture.
            taxLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.TaxRate), stringFormat: "{0:P0}"));
            taxLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            rowGrid.Children.Add(taxLabel);

            // Status pill
            var statusBorder = new Border
            {
                Style = (Style)FindStaticResource("Pill"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Stroke = Brush.Transparent
            };
            Grid.SetColumn(statusBorder, 6);
            statusBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceVariant");
            // The pill defaults to SurfaceVariant, and this trigger switches it to
            // TertiaryContainer for active products. Wrapping the key in a DynamicResource keeps
            // the swapped color tied to the resource as well.
            statusBorder.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding(nameof(Product.IsActive)),
                Value = "True",
                Setters =
                {
                    new Setter
                    {
                        Property = VisualElement.BackgroundColorProperty,
                        Value = new Microsoft.Maui.Controls.Internals.DynamicResource("TertiaryContainer")
                    }
                }
            });
            var statusLabel = new Label
            {
                FontFamily = "InterBold",
                FontSize = 10.5,
                CharacterSpacing = 0.4
            };
            // The text comes from the bool converter with the pipe-separated parameter passed
            // through unchanged; how it splits that parameter is up to the converter.
            statusLabel.SetBinding(Label.TextProperty, new Binding(nameof(Product.IsActive),
                converter: (IValueConverter)FindStaticResource("BoolToStringConverter"),
                converterParameter: "Aktiv|Joaktiv"));
            statusLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
            // Gives active products a text color that matches the pill's TertiaryContainer
            // background; inactive ones keep OnSurfaceVariant.
            statusLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(Product.IsActive)),
                Value = "True",
                Setters =
                {
                    new Setter
                    {
                        Property = Label.TextColorProperty,
                        Value = new Microsoft.Maui.Controls.Internals.DynamicResource("Tertiary")
                    }
                }
            });
            statusBorder.Content = statusLabel;
            rowGrid.Children.Add(statusBorder);

            // Actions
            var actions = new HorizontalStackLayout
            {
                Spacing = 6,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(actions, 7);
            // Hides both icons when the page's CanManageProducts is false; the column keeps its
            // fixed 78 width, so the other columns do not shift.
            actions.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.CanManageProducts", source: pageRoot));

            var editLabel = new Label
            {
                Text = "\uE3C9",
                FontFamily = "MaterialSymbols",
                FontSize = 18
            };
            editLabel.SetDynamicResource(Label.TextColorProperty, "Primary");
            ToolTipProperties.SetText(editLabel, AppResources.ProdEditAction);
            var editTap = new TapGestureRecognizer();
            // The command comes from the page's binding context, while the "." binding on the next
            // line passes the row's own Product as the parameter.
            editTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.EditProductCommand", source: pageRoot));
            editTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            editLabel.GestureRecognizers.Add(editTap);
            actions.Children.Add(editLabel);

            var deactivateLabel = new Label
            {
                Text = "\uE872",
                FontFamily = "MaterialSymbols",
                FontSize = 18,
                Margin = new Thickness(6, 0, 0, 0)
            };
            deactivateLabel.SetDynamicResource(Label.TextColorProperty, "Error");
            // Only active products show this icon, so inactive rows offer just the edit action;
            // its tap runs DeleteProductCommand with the row's Product.
            deactivateLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(Product.IsActive)));
            ToolTipProperties.SetText(deactivateLabel, AppResources.ProdDeactivateAction);
            var deactivateTap = new TapGestureRecognizer();
            deactivateTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.DeleteProductCommand", source: pageRoot));
            deactivateTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            deactivateLabel.GestureRecognizers.Add(deactivateTap);
            actions.Children.Add(deactivateLabel);

            rowGrid.Children.Add(actions);
            grid.Children.Add(rowGrid);

            // Separator
            var separator = new BoxView
            {
                HeightRequest = 1,
                Opacity = 0.5
            };
            // The outer grid has no column definitions, so the separator fills the full width
            // inside the 20-unit side padding.
            Grid.SetRow(separator, 1);
            separator.SetDynamicResource(VisualElement.BackgroundColorProperty, "OutlineVariant");
            grid.Children.Add(separator);

            return grid;
        }

        private object FindStaticResource(string key)
        {
            object value;
            // Page resources are checked first, so a key defined there takes precedence over one
            // with the same name in the application.
            if (root is VisualElement page && page.Resources.TryGetValue(key, out value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // Returning null instead of throwing lets callers go on without the style or converter
            // when a key is missing.
            return null;
        }
    }
}
