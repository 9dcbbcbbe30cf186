/*
 * Builds, in code rather than markup, the row shown for each readiness step in the panel.
 * CreateStepTemplate gives CreateStepRow to a DataTemplate, and every binding path is a
 * ReadinessStepItem property name, resolved against the row's binding context. Small helpers make
 * the status bars, status icons and outline buttons. FindStyle looks each style up first in the
 * panel's own resources and then in the application's. Colors are set as dynamic resources by key,
 * so they follow resource changes at runtime.
 */
using Microsoft.Maui.Controls;
using CalneRel.Resources.Strings;
using CalneRel.ViewModels;

namespace CalneRel.Controls;

public partial class SetupReadinessPanel
{
    /// <summary>
    /// The template calls CreateStepRow each time it needs a row, so each item gets its own views
    /// and none are shared.
    /// </summary>
    private DataTemplate CreateStepTemplate() => new DataTemplate(CreateStepRow);

    private View CreateStepRow()
    {
        var row = new Grid
        {
            Padding = new Thickness(0, 10),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 10,
        };
        row.SetBinding(VisualElement.OpacityProperty, nameof(ReadinessStepItem.Opacity));

        // Tapping anywhere on the row runs the item's OpenCommand with its Route as the parameter.
        // This is the same command and parameter the fix and specimen buttons use.
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ReadinessStepItem.OpenCommand));
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, nameof(ReadinessStepItem.Route));
        row.GestureRecognizers.Add(tap);

        // All three bars sit in column 0 and overlap. Each one is shown only while its flag is
        // true, so if more than one flag is true, the bars stack in the same cell.
        row.Children.Add(CreateStatusBar("Error", nameof(ReadinessStepItem.IsMissing)));
        row.Children.Add(CreateStatusBar("WarningColor", nameof(ReadinessStepItem.IsUnknown)));
        var okBar = CreateStatusBar("Tertiary", nameof(ReadinessStepItem.IsOk));
        // The OK bar is drawn fainter than the missing and unknown bars.
        okBar.Opacity = 0.35;
        row.Children.Add(okBar);

        var content = new VerticalStackLayout { Spacing = 4 };
        Grid.SetColumn(content, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
        };
        // The icons share header column 0 in the same way as the bars, with visibility bound to
        // the same three flags. The glyphs are code points in the MaterialSymbols font.
        header.Children.Add(CreateStatusIcon("\uF0BE", "Tertiary", nameof(ReadinessStepItem.IsOk)));
        header.Children.Add(CreateStatusIcon("\uF083", "WarningColor", nameof(ReadinessStepItem.IsUnknown)));
        header.Children.Add(CreateStatusIcon("\uF8B6", "Error", nameof(ReadinessStepItem.IsMissing)));

        var title = new Label
        {
            Style = FindStyle("BodyBase"),
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(title, 1);
        title.SetBinding(Label.TextProperty, nameof(ReadinessStepItem.Title));
        header.Children.Add(title);
        content.Children.Add(header);

        var detail = new Label
        {
            Style = FindStyle("BodyCompact"),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        detail.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        detail.SetBinding(Label.TextProperty, nameof(ReadinessStepItem.Detail));
        // The detail text and the fix button are both hidden unless ShowFix is true.
        detail.SetBinding(VisualElement.IsVisibleProperty, nameof(ReadinessStepItem.ShowFix));
        content.Children.Add(detail);

        var fixButton = CreateOutlineButton(AppResources.RdyFix, nameof(ReadinessStepItem.OpenCommand));
        fixButton.HorizontalOptions = LayoutOptions.Start;
        fixButton.SetBinding(Button.CommandParameterProperty, nameof(ReadinessStepItem.Route));
        fixButton.SetBinding(VisualElement.IsVisibleProperty, nameof(ReadinessStepItem.ShowFix));
        content.Children.Add(fixButton);

        // No command parameter is bound here, so ConfirmVatNotRegisteredCommand receives none.
        var vatButton = CreateOutlineButton(AppResources.RdyVatConfirmNotRegistered, nameof(ReadinessStepItem.ConfirmVatNotRegisteredCommand));
        vatButton.HorizontalOptions = LayoutOptions.Start;
        vatButton.SetBinding(VisualElement.IsVisibleProperty, nameof(ReadinessStepItem.ShowVatNotRegistered));
        content.Children.Add(vatButton);

        var specimenRow = new HorizontalStackLayout { Spacing = 8 };
        // The whole specimen row is hidden unless IsSpecimen is true. Inside it, the print button
        // stays visible but is disabled while CanPrintSpecimen is false.
        specimenRow.SetBinding(VisualElement.IsVisibleProperty, nameof(ReadinessStepItem.IsSpecimen));

        var specimenButton = CreateOutlineButton(AppResources.RdySpecimenButton, nameof(ReadinessStepItem.OpenCommand));
        specimenButton.SetBinding(Button.CommandParameterProperty, nameof(ReadinessStepItem.Route));
        specimenRow.Children.Add(specimenButton);

        var printButton = CreateOutlineButton(AppResources.RdySpecimenPrint, nameof(ReadinessStepItem.SpecimenPrintCommand));
        printButton.SetBinding(VisualElement.IsEnabledProperty, nameof(ReadinessStepItem.CanPrintSpecimen));
        specimenRow.Children.Add(printButton);

        content.Children.Add(specimenRow);
        row.Children.Add(content);
        return row;
    }

    private static BoxView CreateStatusBar(string colorKey, string visiblePath)
    {
        // A 3-unit-wide strip fills the row's height, less 2 units at the top and bottom.
        var bar = new BoxView
        {
            WidthRequest = 3,
            Margin = new Thickness(0, 2),
            VerticalOptions = LayoutOptions.Fill,
        };
        bar.SetDynamicResource(BoxView.ColorProperty, colorKey);
        bar.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
        return bar;
    }

    private static Label CreateStatusIcon(string glyph, string colorKey, string visiblePath)
    {
        // The text only renders as an icon if a font registered under the MaterialSymbols family
        // name is available.
        var icon = new Label
        {
            Text = glyph,
            FontFamily = "MaterialSymbols",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
        };
        icon.SetDynamicResource(Label.TextColorProperty, colorKey);
        icon.SetBinding(VisualElement.IsVisibleProperty, visiblePath);
        return icon;
    }

    /// <summary>
    /// The command path binds against the row's item. Callers set the parameter and any visibility
    /// binding themselves.
    /// </summary>
    private Button CreateOutlineButton(string text, string commandPath)
    {
        var button = new Button
        {
            Text = text,
            Style = FindStyle("OutlineButton"),
            HeightRequest = 34,
            Padding = new Thickness(14, 0),
        };
        button.SetBinding(Button.CommandProperty, commandPath);
        return button;
    }

    /// <summary>
    /// Keys in the panel's own resources win over the application's. If the key is in neither, or
    /// names something that is not a Style, the method returns null and the control keeps its
    /// default look.
    /// </summary>
    private Style FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var local) && local is Style localStyle)
            return localStyle;
        if (Application.Current != null
            && Application.Current.Resources.TryGetValue(key, out var shared)
            && shared is Style sharedStyle)
            return sharedStyle;
        return null;
    }
}
