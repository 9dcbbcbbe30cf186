using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class FiscalYearArchivesPage : SettingsSection
{
    /// <summary>Builds the card shown for one archived fiscal year.</summary>
    private object CreateArchiveCard()
    {
        // The idiom is read once per card, so the action layout is fixed when the card is built.
        bool isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;

        // Auto-Star-Auto: the year and state badge keep their natural width and the identity text
        // takes whatever space is left between them.
        var header = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var yearLabel = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        // Bindings resolve against the card's BindingContext; the page's own context is not used
        // here.
        yearLabel.SetBinding(Label.TextProperty, "Year");
        // Dynamic resources follow theme changes at runtime, unlike fixed colours.
        yearLabel.SetDynamicResource(Label.TextColorProperty, "OnSurface");
        Grid.SetColumn(yearLabel, 0);
        header.Children.Add(yearLabel);

        var identityLabel = new Label { VerticalOptions = LayoutOptions.Center };
        identityLabel.SetBinding(Label.TextProperty, "IdentityText");
        identityLabel.Style = FindStyle("BodyBase");
        identityLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        Grid.SetColumn(identityLabel, 1);
        header.Children.Add(identityLabel);

        var stateLabel = new Label
        {
            TextColor = Colors.White,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold
        };
        stateLabel.SetBinding(Label.TextProperty, "StateText");

        var stateBadge = new Border
        {
            Padding = new Thickness(10, 4),
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) },
            Content = stateLabel
        };
        // The badge colour comes from the bound item's StateColor while the label text stays
        // white, so each state colour needs enough contrast with white.
        stateBadge.SetBinding(VisualElement.BackgroundColorProperty, "StateColor");
        Grid.SetColumn(stateBadge, 2);
        header.Children.Add(stateBadge);

        var content = new VerticalStackLayout { Spacing = 8 };
        content.Children.Add(header);

        var countsLabel = new Label();
        countsLabel.SetBinding(Label.TextProperty, "CountsText");
        countsLabel.Style = FindStyle("BodyBase");
        countsLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        content.Children.Add(countsLabel);

        var createdLabel = new Label { FontSize = 12 };
        createdLabel.SetBinding(Label.TextProperty, "CreatedText");
        createdLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        content.Children.Add(createdLabel);

        var fileInfoLabel = new Label { FontSize = 12 };
        fileInfoLabel.SetBinding(Label.TextProperty, "FileInfoText");
        fileInfoLabel.SetDynamicResource(Label.TextColorProperty, "OnSurfaceVariant");
        content.Children.Add(fileInfoLabel);

        var actions = new Grid
        {
            ColumnSpacing = 8,
            RowSpacing = 8,
            Margin = new Thickness(0, 4, 0, 0)
        };
        actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        if (!isPhone)
            actions.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Phone layout stacks the four actions in one column over four rows; other idioms use a
        // 2x2 grid, so two rows are enough.
        int rowCount = isPhone ? 4 : 2;
        for (int row = 0; row < rowCount; row++)
            actions.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // Positions are (row, column). On a phone they run (0,0),(1,0),(2,0),(3,0); otherwise
        // Verify (0,0), PDF (0,1), CSV (1,0), Manifest (1,1). Each row/column pair must stay
        // inside the definitions added above.
        AddActionButton(actions, AppResources.ArchiveVerifyButton, 0, 0, OnVerifyClicked);
        AddActionButton(actions, AppResources.ArchiveExportPdfButton, isPhone ? 1 : 0, isPhone ? 0 : 1, OnExportPdfClicked);
        AddActionButton(actions, AppResources.ArchiveExportCsvButton, isPhone ? 2 : 1, 0, OnExportCsvClicked);
        AddActionButton(actions, AppResources.ArchiveExportManifestButton, isPhone ? 3 : 1, isPhone ? 0 : 1, OnExportManifestClicked);
        content.Children.Add(actions);

        var purgeButton = new Button
        {
            Text = AppResources.ArchivePurgeButton,
            BackgroundColor = new Color(0.7254902f, 0.10980392f, 0.10980392f, 1f),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 8,
            HeightRequest = 44,
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalOptions = LayoutOptions.Fill
        };
        // The purge button stays in the layout but is hidden unless the bound item's CanPurge is
        // true, so purging is only offered where allowed.
        purgeButton.SetBinding(VisualElement.IsVisibleProperty, "CanPurge");
        purgeButton.Clicked += OnPurgeClicked;
        content.Children.Add(purgeButton);

        var card = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(16, 14),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = content
        };
        card.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceContainerLowest");
        card.SetDynamicResource(Border.StrokeProperty, "OutlineVariant");
        return card;
    }

    private void AddActionButton(Grid grid, string text, int row, int column, EventHandler clicked)
    {
        var button = new Button { Text = text, Style = FindStyle("SecondaryButton") };
        Grid.SetRow(button, row);
        Grid.SetColumn(button, column);
        button.Clicked += clicked;
        grid.Children.Add(button);
    }

#if false // The same FindStyle as FiscalYearArchivesPage.EligibleYearCard.cs's, which is kept.
    /// <summary>
    /// Looks in the page's resources first, then the application's. Returns null when the key is
    /// missing or holds a non-Style value, which leaves the control with its default style.
    /// </summary>
    private Style FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value) && value is Style style)
            return style;
        // The null-conditional yields null when there is no current application; comparing with
        // true treats that as not found.
        if (Application.Current?.Resources.TryGetValue(key, out value) == true && value is Style appStyle)
            return appStyle;
        return null;
    }
#endif
}
