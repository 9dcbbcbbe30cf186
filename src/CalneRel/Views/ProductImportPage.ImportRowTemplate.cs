/*
 * Builds each row of the product import preview in code rather than XAML. The row is a ten-column
 * grid whose labels bind to ProductImportRowVm properties through the row's binding context.
 * Colors come from dynamic resources, so a theme change recolors rows that are already shown. The
 * action pill starts with a neutral background, and data triggers on ActionKind swap in a per-kind
 * color. Named styles are looked up on the page first, then on the application.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using CalneRel.ViewModels;

namespace CalneRel.Views;

public partial class ProductImportPage : ContentPage
{
    /// <summary>
    /// The factory overload calls BuildImportRow once for each row the items view creates, so rows
    /// never share control instances. The items view supplies each row's binding context.
    /// </summary>
    private DataTemplate CreateImportRowTemplate() => new DataTemplate(BuildImportRow);

    private object BuildImportRow()
    {
        // Seven columns have fixed widths that add up to 510, and nine gaps of 8 add 72. The three
        // star columns share the rest in a 1.5 : 1 : 2 ratio. For example, at 1040 wide minus 8 of
        // horizontal padding, 450 remains, giving name 150, category 100 and reason 200.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(36)),
                new ColumnDefinition(new GridLength(110)),
                new ColumnDefinition(new GridLength(1.5, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(88)),
                new ColumnDefinition(new GridLength(58)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(70)),
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(new GridLength(104)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
            },
            ColumnSpacing = 8,
            Padding = new Thickness(4, 8),
        };

        var sourceRowLabel = new Label
        {
            FontFamily = "JetBrainsMono",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        // The path resolves against the row's binding context. Using nameof keeps the path correct
        // if the property is renamed.
        sourceRowLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.SourceRow));
        grid.Add(sourceRowLabel, 0);

        var codeLabel = new Label
        {
            FontFamily = "JetBrainsMono",
            FontSize = 11.5,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        codeLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.Code));
        // A dynamic resource is looked up again whenever the keyed value changes. A static
        // assignment would keep the old theme color.
        codeLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");

        // The chip is set to Start so it fits the code text instead of stretching across the whole
        // 110-wide column. The label inside truncates when the code is too long.
        var codeBorder = new Border
        {
            Stroke = Brush.Transparent,
            Padding = new Thickness(8, 3),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
            Content = codeLabel,
        };
        codeBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerHigh");
        grid.Add(codeBorder, 1);

        var nameLabel = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center,
        };
        nameLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.Name));
        grid.Add(nameLabel, 2);

        var priceLabel = new Label
        {
            FontFamily = "JetBrainsMono",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        priceLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.PriceText));
        grid.Add(priceLabel, 3);

        var unitLabel = new Label
        {
            FontSize = 12.5,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center,
        };
        unitLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.UnitText));
        grid.Add(unitLabel, 4);

        var categoryLabel = new Label
        {
            FontSize = 12.5,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center,
        };
        categoryLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.CategoryText));
        categoryLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        grid.Add(categoryLabel, 5);

        var goodsCategoryLabel = new Label
        {
            FontFamily = "JetBrainsMono",
            FontSize = 11.5,
            VerticalOptions = LayoutOptions.Center,
        };
        goodsCategoryLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.GoodsCategoryText));
        grid.Add(goodsCategoryLabel, 6);

        var taxLabel = new Label
        {
            FontFamily = "JetBrainsMono",
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
        };
        taxLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.Tax));
        grid.Add(taxLabel, 7);

        var actionLabel = new Label
        {
            FontFamily = "InterBold",
            FontSize = 10.5,
        };
        actionLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.ActionText));
        actionLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");

        // If no "Pill" resource is found, or the resource isn't a Style, the cast gives null and
        // the border has no style. The local values set here take precedence over any style
        // setters.
        var actionBorder = new Border
        {
            Style = FindPageResource("Pill") as Style,
            Stroke = Brush.Transparent,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Content = actionLabel,
        };
        // This is the fallback background. It stays in place when ActionKind matches none of the
        // three triggers below.
        actionBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceVariant");
        // Each trigger fires only when ActionKind equals its string, and one value can match at
        // most one trigger. That makes the order in which the triggers are added irrelevant.
        actionBorder.Triggers.Add(CreateActionKindTrigger("insert", "TertiaryContainer"));
        actionBorder.Triggers.Add(CreateActionKindTrigger("update", "SecondaryContainer"));
        actionBorder.Triggers.Add(CreateActionKindTrigger("reject", "ErrorContainer"));
        grid.Add(actionBorder, 8);

        var reasonLabel = new Label
        {
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1,
            VerticalOptions = LayoutOptions.Center,
        };
        reasonLabel.SetBinding(Label.TextProperty, nameof(ProductImportRowVm.Reason));
        reasonLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        grid.Add(reasonLabel, 9);

        return grid;
    }

    /// <summary>
    /// The setter stores a DynamicResource rather than a resolved color. The container color
    /// therefore still follows theme changes while the trigger is active.
    /// </summary>
    private static DataTrigger CreateActionKindTrigger(string actionKind, string backgroundKey)
    {
        var trigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding(nameof(ProductImportRowVm.ActionKind)),
            Value = actionKind,
        };
        trigger.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = new DynamicResource(backgroundKey),
        });
        return trigger;
    }

    /// <summary>
    /// Resources defined on the page take priority over application-wide ones. When
    /// Application.Current is null, the comparison with true fails and the method returns null
    /// instead of throwing.
    /// </summary>
    private object? FindPageResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        return null;
    }
}
